using System.Globalization;
using SolreTor.Model;
using SolreTor.View.Models;

namespace SolreTor;

/// <summary>
/// A device name as the initials the dashboard's header shows: the first letters of its first two
/// words ("Pump House" gives "PH"), or its first two letters when it is one word ("SLT-100001" gives "SL").
/// </summary>
public class DeviceNameToInitialsConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var words = (value as string ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var initials = words.Length > 1 ? $"{words[0][0]}{words[1][0]}" : words.FirstOrDefault() is { } word ? word[..Math.Min(2, word.Length)] : string.Empty;
        return initials.ToUpperInvariant();
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();

    /// <summary>The header's model of a device: the chosen device, with its id and site as the backend gives them.</summary>
    public static object DeviceInfoModelWithInitals(DeviceListModel device, GetDeviceById apiDevice) => new DeviceListModel
    {
        Id = apiDevice?.result?.Id ?? device.Id,
        DeviceName = device.DeviceName,
        SiteLocationId = apiDevice?.result?.SiteLocationId ?? device.SiteLocationId,
        Location = device.Location
    };
}
