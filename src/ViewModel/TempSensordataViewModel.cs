/*
 * Keeps four temperatures as static strings shared by the class rather than its Instance; unlike
 * the other view models, setting them raises no change notification.
 */
namespace SolreTor.ViewModel
{
    /// <summary>The Bluetooth device's temperatures as shown, with their unit.</summary>
    public class TempSensordataViewModel
    {
        public static TempSensordataViewModel Instance { get; } = new TempSensordataViewModel();

        public static string ExternalTemperature { get; set; }
        public static string InternalTemperature { get; set; }
        public static string PrimaryHeaterTemperature { get; set; }
        public static string SecondaryHeaterTemperature { get; set; }
    }
}
