/*
 * Turns a symbolic key string into a theme brush: the key is mapped to a resource name and looked
 * up in the application's resources, and any miss falls back to PrimaryTextBrush and then to
 * black.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace SpeedTest.Converters;

/// <summary>
/// Maps a symbolic colour key (e.g. "Success", "Error") to its corresponding theme resource brush.
/// </summary>
public class ResultColorConverter : IValueConverter
{
    /// <summary>
    /// Keys match case-sensitively under the default string comparer, so "success" or any key
    /// absent here takes the fallback path.
    /// </summary>
    private static readonly Dictionary<string, string> _keyToBrush = new()
    {
        ["ResultHeader"]    = "ResultHeaderBrush",
        ["ResultLabel"]     = "ResultLabelBrush",
        ["ResultValue"]     = "ResultValueBrush",
        ["ResultAccent"]    = "ResultAccentBrush",
        ["ResultLatency"]   = "ResultLatencyBrush",
        ["ResultTimestamp"] = "ResultTimestampBrush",
        ["ResultSeparator"] = "ResultSeparatorBrush",
        ["Success"]         = "SuccessTextBrush",
        ["Error"]           = "ErrorTextBrush",
        ["Warning"]         = "WarningTextBrush",
        ["Accent"]          = "AccentBrush",
        ["DownloadColor"]   = "DownloadTextBrush",
        ["UploadColor"]     = "UploadTextBrush",
    };

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is string key && !string.IsNullOrEmpty(key)
            && _keyToBrush.TryGetValue(key, out var brushKey))
        {
            // A mapped key whose resource is missing or is not a Brush also drops to the fallback,
            // e.g. "Success" with no SuccessTextBrush defined yields the primary text brush.
            var brush = Application.Current.TryFindResource(brushKey) as Brush;
            if (brush is not null) return brush;
        }
        return Application.Current.TryFindResource("PrimaryTextBrush") as Brush
               ?? Brushes.Black;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotImplementedException();
}
