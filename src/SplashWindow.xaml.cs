/*
 * A window that only loads its XAML-defined content.
 */
using System.Windows;

namespace SpeedTest;

public partial class SplashWindow : Window
{
    public SplashWindow()
    {
        InitializeComponent();
    }
}
