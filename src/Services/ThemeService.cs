/*
 * Keeps the app's light or dark look in step with a chosen mode. Initialize, SetTheme and
 * ToggleTheme change the mode and all go through ApplyTheme. ApplyTheme turns Light, Dark or
 * System into a dark flag, swaps the theme dictionary in the application's merged resources, and
 * raises ThemeChanged. In System mode the look follows the Windows apps setting read from the
 * registry, and a system preference change re-applies it on the UI thread. Dispose detaches from
 * the static SystemEvents hook.
 */
using System.Windows;
using Microsoft.Win32;
using SpeedTest.Models;
using ThemeMode = SpeedTest.Models.ThemeMode;

namespace SpeedTest.Services;

public sealed class ThemeService : IDisposable
{
    private static ThemeService? _instance;
    private static readonly object _lock = new();
    
    public static ThemeService Instance
    {
        get
        {
            if (_instance == null)
            {
                lock (_lock)
                {
                    // Checked again under the lock so two threads that both pass the outer null
                    // check still create only one instance.
                    _instance ??= new ThemeService();
                }
            }
            return _instance;
        }
    }
    
    private ThemeMode _currentMode = ThemeMode.System;
    private bool _isDarkTheme = false;
    private bool _disposed = false;

    public ThemeMode CurrentMode => _currentMode;
    public bool IsDarkTheme => _isDarkTheme;

    public event Action<bool>? ThemeChanged;

    private ThemeService()
    {
        // SystemEvents is static and keeps this handler, so the instance stays subscribed until
        // Dispose removes it.
        SystemEvents.UserPreferenceChanged += OnSystemPreferenceChanged;
    }

    public void Initialize(ThemeMode mode)
    {
        _currentMode = mode;
        ApplyTheme();
    }

    public void ToggleTheme()
    {
        // The toggle switches away from the look that is showing, so from System mode it goes to
        // the opposite of the system look.
        _currentMode = _isDarkTheme ? ThemeMode.Light : ThemeMode.Dark;
        ApplyTheme();
    }
    
    public void SetTheme(ThemeMode mode)
    {
        // An unchanged mode returns before ApplyTheme, so SetTheme(System) while already in System
        // does not re-read the registry.
        if (_currentMode == mode) return;
        _currentMode = mode;
        ApplyTheme();
    }

    private void ApplyTheme()
    {
        bool newIsDark = _currentMode switch
        {
            ThemeMode.Light => false,
            ThemeMode.Dark => true,
            _ => IsSystemDarkTheme()
        };

        // The count check forces the first apply even when the flag already matches: _isDarkTheme
        // starts false, so Light at startup with nothing merged still loads LightTheme.xaml.
        if (_isDarkTheme == newIsDark && Application.Current.Resources.MergedDictionaries.Count > 0)
            return;
            
        _isDarkTheme = newIsDark;

        var themeUri = newIsDark
            ? new Uri("pack://application:,,,/Themes/DarkTheme.xaml", UriKind.Absolute)
            : new Uri("pack://application:,,,/Themes/LightTheme.xaml", UriKind.Absolute);

        var themeDict = new ResourceDictionary { Source = themeUri };

        var resources = Application.Current.Resources;
        
        // Find and remove existing theme dictionary
        ResourceDictionary? existingTheme = null;
        foreach (ResourceDictionary dict in resources.MergedDictionaries)
        {
            // Matches by substring, so the first merged dictionary whose Source contains
            // "Theme.xaml" is treated as the old theme; dictionaries without a Source are skipped.
            if (dict.Source?.ToString().Contains("Theme.xaml") == true)
            {
                existingTheme = dict;
                break;
            }
        }

        if (existingTheme != null)
        {
            resources.MergedDictionaries.Remove(existingTheme);
        }

        // Insert at position 0 so theme comes before shared styles
        resources.MergedDictionaries.Insert(0, themeDict);
        // Raised only after the new dictionary is merged, so handlers already see the new
        // resources.
        ThemeChanged?.Invoke(newIsDark);
    }

    private static bool IsSystemDarkTheme()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            
            var value = key?.GetValue("AppsUseLightTheme");
            if (value is int intValue)
            {
                // A value of 0 means dark; 1, a missing key or value, a non-integer value or any
                // registry error all end as light.
                return intValue == 0;
            }
        }
        catch
        {
            // Ignore registry errors
        }
        
        return false;
    }

    private void OnSystemPreferenceChanged(object sender, UserPreferenceChangedEventArgs e)
    {
        // Posted through the dispatcher because this handler may run off the UI thread, while
        // ApplyTheme changes Application resources.
        if (e.Category == UserPreferenceCategory.General && _currentMode == ThemeMode.System)
        {
            Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
            {
                ApplyTheme();
            }));
        }
    }

    public (string Icon, string Tooltip) GetThemeIconAndTooltip()
    {
        return _isDarkTheme
            ? ("◑", "Theme: Dark (click for Light)")
            : ("◐", "Theme: Light (click for Dark)");
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        SystemEvents.UserPreferenceChanged -= OnSystemPreferenceChanged;
    }
}
