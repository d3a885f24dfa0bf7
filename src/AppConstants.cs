/*
 * Groups the app's fixed values into nested static classes by use: message keys, device type,
 * defaults, units, placeholder texts, alert texts, data-mode keys, tab index, timings, image file
 * names and connection types. Every member is const, so its value is compiled into each place that
 * reads it, and changing one means rebuilding everything that uses it.
 */
namespace SolreTor;

/// <summary>
/// The Bluetooth dashboard's keys, texts and timings. The message keys are case labels of the
/// dashboard's message switch, so each is a constant and each is distinct.
/// </summary>
public static class AppConstants
{
    public static class Messages
    {
        /// <summary>
        /// nameof makes each key's value equal to its own name, so renaming a constant also changes
        /// the key text sent and matched; keys stay distinct as long as their names differ.
        /// </summary>
        public const string BLELedSettingSuccessFinal = nameof(BLELedSettingSuccessFinal);
        public const string BLESpy1BatteryTemperatureData = nameof(BLESpy1BatteryTemperatureData);
        public const string BLELocationChanged = nameof(BLELocationChanged);
        public const string BLEBatteryLever = nameof(BLEBatteryLever);
        public const string BLESensorptr = nameof(BLESensorptr);
        public const string BLESensortemp = nameof(BLESensortemp);
        public const string BLESpy1HomeTemperatureData = nameof(BLESpy1HomeTemperatureData);
        public const string BLEAccelerometer = nameof(BLEAccelerometer);
        public const string BLETelemetry = nameof(BLETelemetry);
        public const string BLEBatteryPresent = nameof(BLEBatteryPresent);
        public const string BLEFluidPressure = nameof(BLEFluidPressure);
        public const string BLELed = nameof(BLELed);
        public const string BLELedDefault = nameof(BLELedDefault);
        public const string BLEBoxChecked = nameof(BLEBoxChecked);
        public const string BLESite = nameof(BLESite);
        public const string BLERefresh = nameof(BLERefresh);
        public const string BLEConnected = nameof(BLEConnected);
        public const string BLEBatteryConnect = nameof(BLEBatteryConnect);
        public const string BLEConnectedName = nameof(BLEConnectedName);
        public const string BLESendCommand = nameof(BLESendCommand);
        public const string OnProcessCenter = nameof(OnProcessCenter);
        public const string BLEState = nameof(BLEState);
        public const string BLEDataMode = nameof(BLEDataMode);
        public const string ReceivedPayload = nameof(ReceivedPayload);
        /// <summary>
        /// Unlike the keys above, these four values are display sentences rather than their own
        /// names, so rewording one changes both what is shown and what any comparison against it
        /// matches.
        /// </summary>
        public const string BLECommandSuccess = "Command sent successfully";
        public const string BLECommandfailed = "Command failed";
        public const string FirmwareBleRetryExpired = "Bluetooth retries expired";
        public const string BleRebootMessageText = "Rebooting the device";
    }

    public static class Devices
    {
        /// <summary>
        /// Matched as a prefix with case ignored by BluetoothManager.IsObmedor, so "obmedor-12"
        /// counts, while a name that contains it only later does not.
        /// </summary>
        public const string Obmedor = "Obmedor";
    }

    public static class System
    {
        public const int DefaultDecimal = 1;
        public const double DefaultHeaterTemperature = -127;
    }

    public static class Units
    {
        public const string Celsius = "°C";
    }

    public static class EmptyValues
    {
        public const string NotAvailable = "N/A";
        public const string Sync = "Sync";
    }

    public static class Alerts
    {
        public const string FLUID_LOW = "Fluid pressure low";
        public const string FLUID_HIGH = "Fluid pressure high";
    }

    public static class DataModeKeys
    {
        /// <summary>
        /// Literal strings rather than nameof, so the value stays the same if a constant is
        /// renamed.
        /// </summary>
        public const string DataCollection = "DataCollection";
        public const string State = "State";
    }

    public static class MessageTypes
    {
        public const string PromptBluetoothTurnOn = nameof(PromptBluetoothTurnOn);
    }

    public static class TabIndexes
    {
        public const int DASHBOARD = 0;
    }

    public static class Timings
    {
        /// <summary>
        /// The unit is in each name, seconds here and milliseconds below; using one where the other
        /// is meant scales the wait by a thousand.
        /// </summary>
        public const int SyncTimeDelaySeconds = 30;
        public const int ProcessTimeoutMilliseconds = 2000;
        public const int MessageDelayMilliseconds = 500;
        /// <summary>
        /// Same value as MessageDelayMilliseconds but a separate constant, so the two delays can be
        /// changed independently.
        /// </summary>
        public const int MessageDelayMilliseconds2 = 500;
    }

    public static class FilePaths
    {
        /// <summary>
        /// Bare file names with no folder.
        /// </summary>
        public const string WifiActionImage = "wifiaction.png";
        public const string BluetoothActionImage = "bluetoothaction.png";
    }

    public static class ConnectionTypes
    {
        public const string Wifi = "WiFi";
        public const string Bluetooth = "Bluetooth";
    }
}
