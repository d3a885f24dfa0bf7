namespace SolreTor.Model;

/// <summary>A sensor's readings as SensorResultPage shows them; StatusColor is "Red" or "Green".</summary>
public class ReadDataModel
{
    public string Name { get; set; }
    public string Status { get; set; }
    public string StatusColor { get; set; }
    public string ReadingsText { get; set; }
}
