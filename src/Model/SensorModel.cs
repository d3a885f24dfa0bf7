namespace SolreTor.Model;

/// <summary>A sensor's configuration line as SensorResultPage shows it.</summary>
public class SensorModel
{
    public string Name { get; set; }
    public string SlaveId { get; set; }
    public string BaudRate { get; set; }
    public string Delay { get; set; }
}
