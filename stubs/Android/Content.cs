// Stand-in for Android's Java API (Android.Content), which the plain net10.0 build has not:
// only the members the app calls.
namespace Android.Content
{
    public class Intent
    {
        public Intent(string action) => Action = action;

        public string Action { get; set; }
    }
}
