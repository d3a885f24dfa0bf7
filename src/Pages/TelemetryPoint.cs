/*
 * Holds one timestamped value of a named telemetry property.
 */
namespace SolreTor.Pages;

public class TelemetryPoint
{
    public DateTime Timestamp { get; set; }
    public string? Property { get; set; }
    public object? Value { get; set; }
}
