/*
 * Main window bound to a MainViewModel. It restores its saved size and maximized state and saves
 * them again on close. It opens the about, settings and activation dialogs, and asks the view
 * model to re-read the licence state after activation and after the async licence refresh on load.
 */
using System;
using System.ComponentModel;
using System.Windows;
using TorlaDor.Local.Services;
using TorlaDor.Local.ViewModels;
using TorlaDor.Local.Views;

namespace TorlaDor.Local;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        DataContext = new MainViewModel();

        RestoreWindowPlacement();
        Closing += OnClosing;

        // Refresh the licence state without blocking startup.
        Loaded += async (_, _) =>
        {
            await LicenseService.RefreshAsync();
            if (DataContext is MainViewModel vm) vm.RefreshLicense();
        };
    }

    private void OnActivate(object sender, RoutedEventArgs e)
    {
        var dialog = new ActivationDialog { Owner = this };
        dialog.ShowDialog();
        if (DataContext is MainViewModel vm) vm.RefreshLicense();
    }

    private void RestoreWindowPlacement()
    {
        var win = SettingsService.Current.Window;
        // A stored size of 200 or less is ignored, which keeps the size from the XAML, so a bad
        // saved value cannot give a tiny window.
        if (win.Width > 200) Width = win.Width;
        if (win.Height > 200) Height = win.Height;
        if (win.Maximized) WindowState = WindowState.Maximized;
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        var settings = SettingsService.Current;
        settings.Window.Maximized = WindowState == WindowState.Maximized;
        // When the window is maximized or minimized, Left, Top, Width and Height describe that
        // state, so RestoreBounds supplies the normal-state size instead.
        var bounds = WindowState == WindowState.Normal
            ? new Rect(Left, Top, Width, Height)
            : RestoreBounds;
        // Both sides must exceed 200 before the size is saved, matching the check used on restore.
        if (bounds.Width > 200 && bounds.Height > 200)
        {
            settings.Window.Width = bounds.Width;
            settings.Window.Height = bounds.Height;
        }
        SettingsService.Save(settings);
    }

    private void OnAbout(object sender, RoutedEventArgs e)
    {
        new AboutDialog { Owner = this }.ShowDialog();
    }

    private void OnSettings(object sender, RoutedEventArgs e)
    {
        new SettingsDialog { Owner = this }.ShowDialog();
    }
}
