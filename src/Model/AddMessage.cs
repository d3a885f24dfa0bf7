namespace SolreTor.Model
{
    /// <summary>
    /// A Bluetooth message between the pages and the Bluetooth part of the app, sent through
    /// WeakReferenceMessenger: its key, the device it is for and what it carries.
    /// </summary>
    public class AddMessage
    {
        public AddMessage(string messageText, object device)
        {
            Device = device;
            Value = new AddMessageValue { MessageText = messageText, Device = device };
        }

        public object Device { get; }

        public AddMessageValue Value { get; set; }
    }

    /// <summary>What a message carries: its key, its device and its outcome; or, set from a string, a value alone.</summary>
    public class AddMessageValue
    {
        public string MessageText { get; set; }

        public object Device { get; set; }

        public bool Arg { get; set; }

        public string Text { get; set; }

        public static implicit operator AddMessageValue(string text) => new AddMessageValue { Text = text };
    }
}
