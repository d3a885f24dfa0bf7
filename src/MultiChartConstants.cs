/// <summary>
/// Enumerations choosing a historical or real-time dashboard mode, and a telemetry chart-view or
/// data-grid source page.
/// </summary>
public enum DashboardMode
{
    Historical,
    RealTime
}

public enum SourcePage
{
    TelemetryChartView,
    TelemetryDataGrid
}
