// Working replacement for Microsoft.Azure.Devices.IotHubConnectionStringBuilder (the IoT Hub
// service SDK is not served here): Create parses "Key=Value;..." and throws on a string that is
// malformed or lacks what the format needs: a HostName, a key (a SharedAccessKey in base64), and a
// DeviceId or a SharedAccessKeyName.
namespace Microsoft.Azure.Devices
{
    public class IotHubConnectionStringBuilder
    {
        IotHubConnectionStringBuilder()
        {
        }

        public static IotHubConnectionStringBuilder Create(string iotHubConnectionString)
        {
            if (string.IsNullOrWhiteSpace(iotHubConnectionString))
                throw new ArgumentNullException(nameof(iotHubConnectionString));
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var part in iotHubConnectionString.Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                var equals = part.IndexOf('=');
                if (equals <= 0 || equals == part.Length - 1)
                    throw new FormatException($"Malformed token '{part}' in the connection string.");
                if (!values.TryAdd(part[..equals].Trim(), part[(equals + 1)..].Trim()))
                    throw new FormatException($"Duplicate key '{part[..equals]}' in the connection string.");
            }
            if (!values.TryGetValue("HostName", out var hostName) || Uri.CheckHostName(hostName) != UriHostNameType.Dns)
                throw new ArgumentException("The connection string needs a valid HostName.");
            if (!values.ContainsKey("SharedAccessKey") && !values.ContainsKey("SharedAccessSignature"))
                throw new ArgumentException("The connection string needs a SharedAccessKey or a SharedAccessSignature.");
            if (!values.ContainsKey("DeviceId") && !values.ContainsKey("SharedAccessKeyName"))
                throw new ArgumentException("The connection string needs a DeviceId or a SharedAccessKeyName.");
            if (values.TryGetValue("SharedAccessKey", out var key))
                Convert.FromBase64String(key); // throws FormatException for a key that is not base64
            return new IotHubConnectionStringBuilder();
        }
    }
}
