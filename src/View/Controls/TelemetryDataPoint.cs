namespace SolreTor.View.Controls;

/// <summary>
/// Represents a single telemetry data point with timestamp and value.
/// </summary>
public class TelemetryDataPoint
{
    /// <summary>
    /// Gets or sets the timestamp of the data point.
    /// </summary>
    public DateTime Timestamp { get; set; }

    /// <summary>
    /// Gets or sets the value of the data point.
    /// </summary>
    public double Value { get; set; }

    /// <summary>
    /// Gets or sets the property name this data point belongs to.
    /// </summary>
    public string PropertyName { get; set; }
}
