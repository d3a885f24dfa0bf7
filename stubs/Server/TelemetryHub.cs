// Stand-in for the backend's live telemetry SignalR hub. A client that calls SubscribeToTelemetry
// with a device, its properties and a window is sent, every second while it stays connected and the
// window lasts, that device's readings of those properties from data.json as telemetry JSON (the
// shape the app reads: Result.Timestamps and Result.Properties[].Name/Type/Values).
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.SignalR;

namespace SolreTor.Server
{
    public sealed class TelemetryHub : Hub
    {
        public const string Path = "/signalr-telemetry";

        private static readonly TimeSpan Period = TimeSpan.FromSeconds(1);
        private static readonly ConcurrentDictionary<string, CancellationTokenSource> Subscriptions = new();

        private readonly BackendData data;
        private readonly IHubContext<TelemetryHub> hub;

        public TelemetryHub(BackendData data, IHubContext<TelemetryHub> hub)
        {
            this.data = data;
            this.hub = hub;
        }

        public Task SubscribeToTelemetry(JsonObject request)
        {
            if (!data.IsAuthorized(Context.GetHttpContext().Request))
                throw new HubException("Current user did not login to the application!");

            var cts = new CancellationTokenSource();
            Subscriptions.AddOrUpdate(Context.ConnectionId, cts, (_, old) => { old.Cancel(); return cts; });
            var client = hub.Clients.Client(Context.ConnectionId);
            var until = DateTime.Parse((string)request["toDate"], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
            _ = Task.Run(async () =>
            {
                try
                {
                    while (DateTime.UtcNow <= until)
                    {
                        await client.SendAsync("ReceiveTelemetry", Readings(request), cts.Token);
                        await Task.Delay(Period, cts.Token);
                    }
                }
                catch (OperationCanceledException)
                {
                }
            });
            return Task.CompletedTask;
        }

        public override Task OnDisconnectedAsync(Exception exception)
        {
            if (Subscriptions.TryRemove(Context.ConnectionId, out var cts))
                cts.Cancel();
            return base.OnDisconnectedAsync(exception);
        }

        /// <summary>The subscription's readings from its start up to now, as the app's TelemetryResponse JSON.</summary>
        private string Readings(JsonObject request)
        {
            var series = data.Series(new JsonObject
            {
                ["from"] = request["fromDate"].DeepClone(),
                ["to"] = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
                ["deviceId"] = request["deviceId"].DeepClone(),
                ["properties"] = request["properties"]?.DeepClone(),
                ["aggregation"] = request["aggregation"]?.DeepClone(),
                ["interval"] = request["interval"]?.DeepClone()
            });
            var properties = series["properties"].AsArray().Select(p => (JsonNode)new JsonObject
            {
                ["Name"] = p["name"].DeepClone(),
                ["Type"] = p["type"].DeepClone(),
                ["Values"] = p["values"].DeepClone()
            });
            return new JsonObject
            {
                ["Result"] = new JsonObject { ["Timestamps"] = series["timestamps"].DeepClone(), ["Properties"] = new JsonArray(properties.ToArray()) }
            }.ToJsonString();
        }
    }
}
