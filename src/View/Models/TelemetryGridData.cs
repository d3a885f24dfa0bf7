namespace SolreTor.View.Models
{
    /// <summary>One row of the telemetry table: a timestamp and a value per property.</summary>
    public class TelemetryGridData
    {
        public DateTime Timestamp { get; set; }
        public string Date => Timestamp.ToString("dd/MM/yyyy");
        public string Time => Timestamp.ToString("hh:mm:ss tt");
        public Dictionary<string, object> DynamicProperties { get; set; } = new Dictionary<string, object>();
        public List<DynamicProperty> DynamicPropertyList { get; set; } = new List<DynamicProperty>();
    }

    /// <summary>One cell of a telemetry row, in the order of the table's headers.</summary>
    public class DynamicProperty
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }
}
