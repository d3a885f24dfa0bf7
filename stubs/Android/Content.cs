// Stand-in for Android's Java API (Android.Content), which the plain net10.0 build has not:
// only the members the app calls.
namespace Android.Content
{
    public class Intent
    {
        readonly Dictionary<string, string> extras = new();

        public Intent(string action) => Action = action;

        public string Action { get; set; }

        public Intent PutExtra(string name, string value)
        {
            extras[name] = value;
            return this;
        }

        public string GetStringExtra(string name) => extras.TryGetValue(name, out var value) ? value : null;

        public override string ToString() => $"Intent {{ act={Action} }}";
    }

    /// <summary>The app's context: its assets and its system services.</summary>
    public class Context : Java.Lang.Object
    {
        public const string BluetoothService = "bluetooth";

        public Res.AssetManager Assets { get; } = new();

        public object GetSystemService(string name) =>
            name == BluetoothService ? new Android.Bluetooth.BluetoothManager() : null;
    }

    public abstract class BroadcastReceiver : Java.Lang.Object
    {
        public abstract void OnReceive(Context context, Intent intent);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class BroadcastReceiverAttribute : Attribute
    {
        public bool Enabled { get; set; }
    }
}

namespace Android.Content.Res
{
    /// <summary>The app's assets: the files under the app's base directory.</summary>
    public class AssetManager
    {
        internal string PathOf(string asset) => Path.Combine(AppContext.BaseDirectory, asset);
    }
}

namespace Android.Content.PM
{
}
