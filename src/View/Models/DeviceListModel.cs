namespace SolreTor.View.Models
{
    /// <summary>The device a dashboard, its chart, its grid and the chart menu are opened for.</summary>
    public class DeviceListModel
    {
        public long? Id { get; set; }
        public string DeviceName { get; set; }
        public long? SiteLocationId { get; set; }
        public string Location { get; set; }
    }
}
