/*
 * Lets a binding test whether text contains a fragment, for example to show an element only for
 * matching text; bindings can share the one Instance.
 */
using System.Globalization;

namespace SolreTor;

/// <summary>True when the bound text contains the converter parameter.</summary>
public class StringContainsConverter : IValueConverter
{
    public static StringContainsConverter Instance { get; } = new();

    /// <summary>
    /// A value or parameter that is null or not a string gives false; Contains is ordinal, so
    /// "Error 5" with "error" gives false.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is string text && parameter is string part && text.Contains(part);

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
