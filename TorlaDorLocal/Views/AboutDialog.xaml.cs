/*
 * About box that shows the assembly version as major.minor.build and the engine's working folder.
 * It also opens links in the default handler and runs a manual update check.
 */
using System.Windows;
using System.Windows.Navigation;
using TorlaDor.Local.Services;

namespace TorlaDor.Local.Views;

public partial class AboutDialog : Window
{
    public AboutDialog()
    {
        InitializeComponent();
        var version = typeof(App).Assembly.GetName().Version;
        VersionText.Text = "Version " + (version is null ? "1.0.0" : $"{version.Major}.{version.Minor}.{version.Build}");
        DataPathText.Text = "Working folder: " + PdfEngine.DataRoot;
    }

    private void OnNavigate(object sender, RequestNavigateEventArgs e)
    {
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true }); }
        catch { /* no handler */ }
        e.Handled = true;
    }

    private async void OnCheckUpdates(object sender, RoutedEventArgs e)
    {
        // The button stays disabled while the check runs, and finally restores it even if the
        // check throws.
        UpdateButton.IsEnabled = false;
        UpdateButton.Content = "Checking…";
        try { await UpdateService.CheckManuallyAsync(this); }
        finally
        {
            UpdateButton.IsEnabled = true;
            UpdateButton.Content = "Check for updates";
        }
    }

    private void OnClose(object sender, RoutedEventArgs e) => Close();
}
