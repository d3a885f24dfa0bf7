/*
 * Keeps one app-wide list of notifications, each prefixed with its kind so a view bound to the
 * list can tell them apart.
 */
using System.Collections.ObjectModel;

namespace SolreTor.Services
{
    /// <summary>The notifications the Bluetooth dashboard posts, newest last.</summary>
    public static class PostNotification
    {
        /// <summary>
        /// Observable, so bound views update on each add; this class only adds, so the list keeps
        /// growing unless other code clears it.
        /// </summary>
        public static ObservableCollection<string> Notifications { get; } = new ObservableCollection<string>();

        public static void AddPassed(string text) => Notifications.Add("Passed: " + text);

        public static void AddEvent(string text) => Notifications.Add("Event: " + text);

        public static void AddFault(string text) => Notifications.Add("Fault: " + text);
    }
}
