using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace SpeedTest.Converters;

/// <summary>
/// Converts a CSS/WPF hex color string (e.g. "#FF0000") into a SolidColorBrush.
/// </summary>
public class StringToBrushConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is string hex && !string.IsNullOrEmpty(hex))
        {
            try
            {
                // ConvertFromString throws on malformed text; the empty catch below sends such
                // input to the fallback brush.
                var converted = (Color)ColorConverter.ConvertFromString(hex);

                // If the config returns Black (#000000), force it to the theme's primary text brush
                if (converted == Colors.Black)
                    return Application.Current.TryFindResource("PrimaryTextBrush") as Brush
                           ?? Brushes.Black;

                return new SolidColorBrush(converted);
            }
            catch { }
        }
        // Used for null, empty, non-string or unparseable input; falls back to plain black when
        // the theme lacks PrimaryTextBrush.
        return Application.Current.TryFindResource("PrimaryTextBrush") as Brush
               ?? Brushes.Black;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotImplementedException();
}
