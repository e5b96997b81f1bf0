/*
 * Licence activation dialog that shows the current licence state and sends a trimmed key to
 * LicenseService.ActivateAsync. On success it closes with DialogResult true; otherwise it shows
 * the returned message inline. A separate button opens the subscription page in the default
 * browser.
 */
using System.Diagnostics;
using System.Windows;
using TorlaDor.Local.Services;

namespace TorlaDor.Local.Views;

public partial class ActivationDialog : Window
{
    public ActivationDialog()
    {
        InitializeComponent();
        StateText.Text = LicenseService.GetState().Message;
    }

    private async void OnActivate(object sender, RoutedEventArgs e)
    {
        var key = KeyBox.Text?.Trim();
        // A null or blank key is caught here, so whitespace-only input never reaches the service.
        if (string.IsNullOrWhiteSpace(key))
        {
            ShowMessage("Enter your license key.");
            return;
        }

        ActivateButton.IsEnabled = false;
        ActivateButton.Content = "Activating…";
        try
        {
            var (ok, message) = await LicenseService.ActivateAsync(key);
            if (ok)
            {
                DialogResult = true;
                Close();
            }
            else
            {
                // A null message from the service is replaced with a generic failure text.
                ShowMessage(message ?? "Activation failed.");
            }
        }
        finally
        {
            // The finally block runs after both success and failure, and also when ActivateAsync
            // throws.
            ActivateButton.IsEnabled = true;
            ActivateButton.Content = "Activate";
        }
    }

    private void OnSubscribe(object sender, RoutedEventArgs e)
    {
        try { Process.Start(new ProcessStartInfo(LicenseService.ApiBase + "/Account/Subscription") { UseShellExecute = true }); }
        catch { /* no handler */ }
    }

    private void OnClose(object sender, RoutedEventArgs e) => Close();

    private void ShowMessage(string text)
    {
        MessageText.Text = text;
        MessageText.Visibility = Visibility.Visible;
    }
}
