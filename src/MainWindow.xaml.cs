/*
 * Hosts the main view model and forwards window events to it. The model is built and bound in the
 * constructor, and its pending auto-start runs once the window has loaded. On closing, it saves
 * and is then disposed. The toolbar handlers reload settings from storage each time they run, and
 * the chat box's keys and text changes go to the chat part of the view model.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SpeedTest.Models;
using SpeedTest.Services;
using SpeedTest.ViewModels;

namespace SpeedTest;

public partial class MainWindow : Window
{
    private readonly MainViewModel _vm;

    public MainWindow()
    {
        InitializeComponent();
        // Built here, on the UI thread: the view model uses the application's dispatcher.
        _vm = new MainViewModel();
        DataContext = _vm;
        Loaded += (_, _) => _vm.RunPendingAutoStart();
        Closing += (_, _) =>
        {
            _vm.SaveOnClose();
            _vm.Dispose();
        };
    }

    private void Settings_Click(object sender, RoutedEventArgs e)
    {
        var window = new SettingsWindow(AppSettings.Load()) { Owner = this };
        window.ShowDialog();
        // Thresholds are reloaded only when the dialog reports a save, so a cancelled dialog
        // leaves the view model alone.
        if (window.Saved)
            _vm.ReloadThresholds();
    }

    private void Theme_Click(object sender, RoutedEventArgs e)
    {
        ThemeService.Instance.ToggleTheme();
        var settings = AppSettings.Load();
        settings.Theme = ThemeService.Instance.CurrentMode;
        settings.Save();
    }

    private void Clear_Click(object sender, RoutedEventArgs e) => _vm.ClearAll();

    private void ChatInput_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            // Enter sends the message and Up/Down step through history. Marking each of these keys
            // handled keeps the text box from also acting on it, for example by moving the caret.
            case Key.Enter:
                _vm.Chat.SendMessageCommand.Execute(null);
                e.Handled = true;
                break;
            case Key.Up:
            case Key.Down:
                _vm.Chat.NavigateHistory(e.Key == Key.Up);
                e.Handled = true;
                break;
        }
    }

    private void ChatInput_TextChanged(object sender, TextChangedEventArgs e) =>
        _vm.Chat.UpdateSlashHints(((TextBox)sender).Text);

    private void Peers_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if ((e.OriginalSource as FrameworkElement)?.DataContext is ChatPeer peer)
            _vm.Chat.PeerDoubleClickCommand.Execute(peer);
    }
}
