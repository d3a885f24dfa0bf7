// Stand-in for MAUI Essentials on the headless host: the plain net10.0 build of MAUI has no
// platform, so these types, compiled into the app under the same full names, take the place of
// the package's (CS0436). Only the members the app calls.
using System.Collections.Concurrent;
using System.Globalization;
using Microsoft.Maui.Dispatching;

namespace Microsoft.Maui.Storage
{
    /// <summary>The phone's preferences, kept in memory for the run.</summary>
    public static class Preferences
    {
        static readonly ConcurrentDictionary<string, object> values = new();

        /// <summary>As on the phone, a value is read only under the type it was stored with.</summary>
        static T Read<T>(string key, T defaultValue) =>
            values.TryGetValue(key, out var v) && v != null
                ? (v is T t ? t : throw new InvalidCastException($"Preference '{key}' holds a {v.GetType().Name}, not a {typeof(T).Name}."))
                : defaultValue;

        static void Write(string key, object value)
        {
            if (value == null) values.TryRemove(key, out _); else values[key] = value;
        }

        public static string Get(string key, string defaultValue) => Read(key, defaultValue);
        public static int Get(string key, int defaultValue) => Read(key, defaultValue);
        public static long Get(string key, long defaultValue) => Read(key, defaultValue);
        public static void Set(string key, string value) => Write(key, value);
        public static void Set(string key, long value) => Write(key, value);
        public static bool ContainsKey(string key) => values.ContainsKey(key);
        public static void Remove(string key) => values.TryRemove(key, out _);
        public static void Clear() => values.Clear();
    }

    /// <summary>The phone's secure storage, kept in memory for the run.</summary>
    public class SecureStorage
    {
        public static SecureStorage Default { get; } = new();
        readonly ConcurrentDictionary<string, string> values = new();

        public Task<string> GetAsync(string key) => Task.FromResult(values.TryGetValue(key, out var v) ? v : null);
        public Task SetAsync(string key, string value) { values[key] = value; return Task.CompletedTask; }
    }
}

namespace Microsoft.Maui.ApplicationModel
{
    /// <summary>The UI thread is the host's dispatcher thread.</summary>
    public static class MainThread
    {
        static IDispatcher Dispatcher => DispatcherProvider.Current.GetForCurrentThread();

        public static bool IsMainThread => Dispatcher?.IsDispatchRequired == false;

        public static void BeginInvokeOnMainThread(Action action)
        {
            if (IsMainThread || Dispatcher == null) action(); else Dispatcher.Dispatch(action);
        }

        public static Task InvokeOnMainThreadAsync(Func<Task> action) =>
            Dispatcher == null ? action() : Dispatcher.DispatchAsync(action);
    }

    /// <summary>Every permission the app asks for is granted.</summary>
    public static class Permissions
    {
        public abstract class BasePermission
        {
        }

        public class LocationWhenInUse : BasePermission { }
        public class Camera : BasePermission { }

        public static Task<PermissionStatus> CheckStatusAsync<T>() where T : BasePermission, new() =>
            Task.FromResult(PermissionStatus.Granted);

        public static Task<PermissionStatus> RequestAsync<T>() where T : BasePermission, new() =>
            Task.FromResult(PermissionStatus.Granted);
    }

    /// <summary>The foreground activity; it records the actions of the intents it is asked to start.</summary>
    public static class Platform
    {
        public static Activity CurrentActivity { get; } = new();

        public class Activity
        {
            public List<string> StartedActions { get; } = new();

            public void StartActivity(Android.Content.Intent intent) => StartedActions.Add(intent.Action);
        }
    }
}

namespace Microsoft.Maui.Devices
{
    /// <summary>A phone-sized screen.</summary>
    public static class DeviceDisplay
    {
        public static DisplayInfo MainDisplayInfo { get; } =
            new DisplayInfo(1080, 2400, 2.75, DisplayOrientation.Portrait, DisplayRotation.Rotation0);
    }
}

namespace Microsoft.Maui.Devices.Sensors
{
    /// <summary>
    /// The phone's position: the environment variable SOLRETOR_LOCATION gives it as
    /// "latitude,longitude"; "off" means location services are off (no position).
    /// </summary>
    public static class Geolocation
    {
        public static Task<Location> GetLocationAsync(GeolocationRequest request) => Task.FromResult(Current());

        static Location Current()
        {
            var setting = Environment.GetEnvironmentVariable("SOLRETOR_LOCATION");
            if (string.Equals(setting, "off", StringComparison.OrdinalIgnoreCase))
                return null;
            var parts = (string.IsNullOrEmpty(setting) ? "52.3702,4.8952" : setting).Split(',');
            return new Location(double.Parse(parts[0], CultureInfo.InvariantCulture),
                double.Parse(parts[1], CultureInfo.InvariantCulture));
        }
    }
}
