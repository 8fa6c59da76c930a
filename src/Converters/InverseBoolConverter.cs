using System.Globalization;
using System.Windows.Data;

namespace SpeedTest.Converters;

/// <summary>
/// Returns the logical inverse of a boolean value.
/// Apply as <c>{Binding YourBoolProperty, Converter={StaticResource InverseBoolConverter}}</c>.
/// </summary>
public class InverseBoolConverter : IValueConverter
{
    /// <summary>
    /// Shared instance for use from code or x:Static without declaring a resource.
    /// </summary>
    public static readonly InverseBoolConverter Instance = new();

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Non-boolean values, including null, pass through unchanged in both directions, so the
        // binding receives the original object.
        if (value is bool b)
            return !b;
        return value;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is bool b)
            return !b;
        return value;
    }
}
