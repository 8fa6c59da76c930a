using System.Globalization;
using System.Windows.Data;

namespace SpeedTest.Converters;

/// <summary>
/// Converts a 0–100 percentage into a pixel width, for use in progress bars.
/// Pass the maximum pixel width as <c>ConverterParameter</c> (defaults to 100).
/// </summary>
public class PercentToWidthConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Only a boxed double is accepted; an int or float percentage yields zero width.
        if (value is not double pct) return 0.0;
        var maxWidth = 100.0;
        // String parameters from XAML parse with invariant culture, so "150.5" works on any
        // locale; an unparseable string keeps the default of 100.
        if (parameter is string s && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var p))
            maxWidth = p;
        else if (parameter is double d)
            maxWidth = d;
        // Clamped to [0, maxWidth]: with maxWidth 200, 45 gives 90, 130 gives 200 and -5 gives 0.
        return Math.Max(0, Math.Min(maxWidth, (pct * maxWidth / 100)));
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotImplementedException();
}
