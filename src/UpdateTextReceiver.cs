/*
 * Forwards Android broadcasts to static event subscribers. A text-update action raises an event
 * carrying the intent's string extra, a UI-update action raises one with no payload, and other
 * actions are ignored. Whether the intent's string form contains a set name picks which of two
 * event pairs fires. Static events keep their subscribers alive until they unsubscribe.
 */
using Android.App;
using Android.Content;
using Android.Content.Res;
using Android.Net;
using Android.OS;
using Android.Views;
using Android.Widget;

namespace SolreTor
{
    [BroadcastReceiver(Enabled = true)]
    [IntentFilter(new[] { ConnectivityManager.ConnectivityAction })]
    public class UpdateTextReceiver : BroadcastReceiver
    {

        private static event EventHandler<string> _updateTextRecieved;
        private static event EventHandler _updateUIRecieved;

        public static event EventHandler<string> UpdateTextRecieved
        {
            // Removing the handler before adding it means the same delegate added twice stays
            // subscribed once and runs once per broadcast.
            add
            {
                if (_updateTextRecieved != null)
                {
                    _updateTextRecieved -= value;
                }
                _updateTextRecieved += value;
            }
            remove
            {
                _updateTextRecieved -= value;
            }
        }

        public static event EventHandler UpdateUIRecieved
        {
            add
            {
                if (_updateUIRecieved != null)
                {
                    _updateUIRecieved -= value;
                }
                _updateUIRecieved += value;
            }
            remove
            {
                _updateUIRecieved -= value;
            }
        }
        public override void OnReceive(Context context, Intent intent)
        {
            if (intent is not null)
            {

                // Matches the name against the intent's ToString text. A match routes to
                // OnUpdateText or OnUpdateUI instead of the deduplicated events.
                bool IsPackageContainName = intent.ToString() is not null ? intent.ToString()!.Contains(Constants.AppointmentOnBoardingName) : false;
                if (intent.Action is not null ? intent.Action.Equals(Constants.TextViewValueName) : false)
                {
                    if (IsPackageContainName)
                    {
                        OnUpdateText?.Invoke(this, intent.GetStringExtra(Constants.EventInfoName));
                    }
                    else
                        _updateTextRecieved?.Invoke(this, intent.GetStringExtra(Constants.EventInfoName));
                }
                else if (intent.Action is not null ? intent.Action.Equals(Constants.UpdateUINotificationValueName) : false)
                {
                    if (IsPackageContainName)
                    {
                        OnUpdateUI?.Invoke(this, EventArgs.Empty);
                    }
                    else
                        _updateUIRecieved?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        // These events use default accessors, so unlike the ones above, a handler added twice runs
        // twice.
        public static event EventHandler<string> OnUpdateText;
        public static event EventHandler OnUpdateUI;
    }
}
