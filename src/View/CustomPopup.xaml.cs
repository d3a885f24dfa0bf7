/*
 * Shows a message in a popup whose title reads Error in red or Info in black, and closes it
 * through a command bound to the popup itself.
 */
using CommunityToolkit.Maui.Views;
using System.Windows.Input;

namespace SolreTor.View
{
    public partial class CustomPopup : Popup
    {
        public ICommand CloseCommand { get; private set; }

        public CustomPopup(string message, bool isError = false)
        {
            // This must run first, because it creates TitleLabel and MessageLabel, which are set
            // below.
            InitializeComponent();

            // Set the title and message based on whether it's an error or info
            if (isError)
            {
                TitleLabel.Text = "Error";
                TitleLabel.TextColor = Colors.Red;
            }
            else
            {
                TitleLabel.Text = "Info";
                TitleLabel.TextColor = Colors.Black;
            }

            MessageLabel.Text = message;

            // CloseCommand's setter raises no change notification, so it is assigned before the
            // popup becomes its own binding context.
            CloseCommand = new Command(ClosePopup);

            // Bind the command
            this.BindingContext = this;
        }

        private void ClosePopup()
        {
            Close();
        }
    }
}
