namespace SolreTor.Model
{
    /// <summary>What the live telemetry hub is asked to stream: a device's properties over a window.</summary>
    public class TelemetrySubscriptionRequest
    {
        public DateTime FromDate { get; set; }
        public DateTime ToDate { get; set; }
        public List<string> Properties { get; set; }
        public string DeviceId { get; set; }
        public string NodeId { get; set; }
        public string Aggregation { get; set; }
        public int Interval { get; set; }
    }
}
