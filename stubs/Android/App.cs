// Stand-in for Android's Java API (Android.App), which the plain net10.0 build has not: only the
// members the app calls.
namespace Android.App
{
    public static class Application
    {
        public static Android.Content.Context Context { get; } = new();
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions) => Actions = actions;

        public string[] Actions { get; }
    }
}
