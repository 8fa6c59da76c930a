using System.Globalization;
using System.Windows.Data;

namespace SpeedTest.Converters;

/// <summary>
/// Converts bits-per-second values into human-readable strings using a 1000-base
/// unit system (bps, Kbps, Mbps, Gbps).
/// Apply as <c>{Binding YourBpsProperty, Converter={StaticResource BandwidthFormatConverter}}</c>.
/// </summary>
public class BandwidthFormatConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Non-double values, including boxed ints, longs or null, as well as NaN and negative
        // rates, all display as "0 bps" rather than throwing.
        if (value is not double bps || double.IsNaN(bps) || bps < 0)
            return "0 bps";

        // Thresholds use decimal (1000-based) units, so 1,500,000 shows as "1.50 Mbps"; F2 formats
        // with the current thread culture, not the culture argument.
        if (bps >= 1_000_000_000) return $"{bps / 1_000_000_000:F2} Gbps";
        if (bps >= 1_000_000) return $"{bps / 1_000_000:F2} Mbps";
        if (bps >= 1000) return $"{bps / 1000:F2} Kbps";
        return $"{bps:F0} bps";
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotImplementedException();
}
