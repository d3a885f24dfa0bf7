/*
 * The telemetry series reply: one list of timestamps shared by all properties, each property
 * holding values aligned to it by index.
 */
namespace SolreTor.Model
{
    /// <summary>Readings of several properties at shared timestamps.</summary>
    public class TelemetryResponse
    {
        public TelemetryResult Result { get; set; }
    }

    public class TelemetryResult
    {
        public List<DateTime> Timestamps { get; set; }
        public List<TelemetryProperty> Properties { get; set; }
    }

    public class TelemetryProperty
    {
        public string Name { get; set; }
        public string Type { get; set; }
        /// <summary>
        /// A null entry marks a missing reading; TelemetryDataStore charts it as NaN at the
        /// timestamp with the same index.
        /// </summary>
        public List<double?> Values { get; set; }
    }

    public class TelemetrySeriesData
    {
        public TelemetryResult Result { get; set; }
    }
}
