// Stand-in for Android's Java API (Android.Provider, Android.Net, Android.Graphics,
// Android.Widget), which the plain net10.0 build has not: only the members the app calls.
namespace Android.Provider
{
    public static class Settings
    {
        public const string ActionBluetoothSettings = "android.settings.BLUETOOTH_SETTINGS";
    }
}

namespace Android.Net
{
    public static class ConnectivityManager
    {
        public const string ConnectivityAction = "android.net.conn.CONNECTIVITY_CHANGE";
    }
}

namespace Android.Graphics
{
    public class Typeface
    {
        Typeface()
        {
        }

        /// <summary>Loads a font from the app's assets; a missing asset throws, as on Android.</summary>
        public static Typeface CreateFromAsset(Android.Content.Res.AssetManager mgr, string path)
        {
            var file = mgr.PathOf(path);
            if (!File.Exists(file))
                throw new FileNotFoundException("Font asset not found " + path);
            return new Typeface();
        }
    }
}

namespace Android.Widget
{
    public class TextView
    {
        public TextView(Android.Content.Context context)
        {
        }

        public Android.Graphics.Typeface Typeface { get; set; }
    }
}

namespace Android.OS
{
}

namespace Android.Views
{
}

namespace Android.Print
{
}
