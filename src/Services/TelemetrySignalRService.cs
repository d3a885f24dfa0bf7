/*
 * Streams live telemetry over SignalR. StartConnectionAsync replaces any earlier connection,
 * connects to the hub under the current base URL with the stored access token, and asks the hub to
 * subscribe to the request. Each message then reaches the callback passed to that start and every
 * OnTelemetryReceived subscriber. Only one connection is held at a time, in _connection.
 */
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Storage;
using SolreTor.Model;

namespace SolreTor.Services
{
    /// <summary>
    /// Live telemetry from the backend's SignalR hub. Each message is the telemetry JSON of one
    /// reading; it goes to the callback given at start and to OnTelemetryReceived.
    /// </summary>
    public class TelemetrySignalRService
    {
        public static string HubUrl => ApiLinks.Api + "/signalr-telemetry";

        private readonly ILogger<TelemetrySignalRService> _logger;
        private HubConnection _connection;

        public event Action<string> OnTelemetryReceived;

        public bool IsConnected => _connection?.State == HubConnectionState.Connected;
        public string ConnectionId => _connection?.ConnectionId;
        public HubConnectionState ConnectionState => _connection?.State ?? HubConnectionState.Disconnected;

        public TelemetrySignalRService(ILogger<TelemetrySignalRService> logger)
        {
            _logger = logger;
        }

        public async Task StartConnectionAsync(TelemetrySubscriptionRequest request, Action<string> onTelemetryReceived)
        {
            // Stopping first keeps an earlier connection from streaming into its old callback
            // alongside the new one.
            await StopConnectionAsync();

            _connection = new HubConnectionBuilder()
                .WithUrl(HubUrl, options => options.AccessTokenProvider = () => Task.FromResult(Preferences.Get("accessToken", string.Empty)))
                .Build();

            _connection.On<string>("ReceiveTelemetry", telemetryJson =>
            {
                onTelemetryReceived?.Invoke(telemetryJson);
                OnTelemetryReceived?.Invoke(telemetryJson);
            });

            // The handler is registered before starting, and the subscription is made after the
            // connection is up, so the first message isn't missed.
            await _connection.StartAsync();
            await _connection.InvokeAsync("SubscribeToTelemetry", request);
            _logger?.LogInformation($"Subscribed to telemetry of {request.DeviceId} on connection {_connection.ConnectionId}");
        }

        public async Task StopConnectionAsync()
        {
            if (_connection == null)
                return;

            await _connection.DisposeAsync();
            // Cleared so a second stop returns early and IsConnected and ConnectionState report
            // Disconnected.
            _connection = null;
        }
    }
}
