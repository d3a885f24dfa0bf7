namespace SolreTor.View;

/// <summary>
/// Pairs a telemetry field key with the text shown for it in the carousel: the reading's name,
/// its value and unit, and the range the value was taken over.
/// </summary>
public class TelemetryItem
{
    public string FieldName { get; set; }
    public string DisplayName { get; set; }
    public string Name { get; set; }
    public string Value { get; set; }
    public string Unit { get; set; }
    public string Range { get; set; }
}
