/*
 * Defines an attached CornerRadius dependency property that any DependencyObject can carry,
 * defaulting to zero on every corner; the static Get and Set methods read and write it.
 */
using System.Windows;

namespace SpeedTest.Controls;

public static class ButtonProperties
{
    public static readonly DependencyProperty CornerRadiusProperty =
        DependencyProperty.RegisterAttached(
            "CornerRadius",
            typeof(CornerRadius),
            typeof(ButtonProperties),
            new FrameworkPropertyMetadata(new CornerRadius(0)));

    public static CornerRadius GetCornerRadius(DependencyObject obj)
        => (CornerRadius)obj.GetValue(CornerRadiusProperty);

    public static void SetCornerRadius(DependencyObject obj, CornerRadius value)
        => obj.SetValue(CornerRadiusProperty, value);
}
