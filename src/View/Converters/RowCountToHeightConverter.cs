using System.Globalization;

namespace SolreTor.View.Converters
{
    /// <summary>Turns the telemetry table's row count into the height of its body.</summary>
    public class RowCountToHeightConverter : IValueConverter
    {
        private const double RowHeight = 50;

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
            value is int count ? count * RowHeight : 0d;

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
            throw new NotSupportedException();
    }
}
