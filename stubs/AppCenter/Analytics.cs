// Stand-in for Microsoft.AppCenter.Analytics (not served here): TrackEvent writes the event to the
// console instead of sending it to App Center.
namespace Microsoft.AppCenter.Analytics
{
    public static class Analytics
    {
        public static void TrackEvent(string name) => Console.WriteLine("[Analytics] " + name);
    }
}
