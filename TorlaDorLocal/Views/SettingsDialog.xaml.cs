/*
 * Settings window that copies the values from SettingsService.Current into its controls when it
 * opens. On save it writes the control values back onto the object returned by
 * SettingsService.Current. It then passes that object to SettingsService.Save and gives its theme
 * to ThemeManager.Apply. Cancel closes the window without writing anything.
 */
using System.Windows;
using Microsoft.Win32;
using TorlaDor.Local.Services;

namespace TorlaDor.Local.Views;

public partial class SettingsDialog : Window
{
    public SettingsDialog()
    {
        InitializeComponent();
        Load(SettingsService.Current);
    }

    private void Load(UserSettings s)
    {
        DefaultRadio.IsChecked = s.SaveMode == SaveMode.UseDefaultFolder;
        // Any save mode other than UseDefaultFolder is shown as "ask". OnSave writes AskEveryTime
        // for that case.
        AskRadio.IsChecked = s.SaveMode != SaveMode.UseDefaultFolder;
        FolderBox.Text = s.DefaultOutputFolder ?? "";
        RevealCheck.IsChecked = s.OpenFolderAfterSave;
        // Load selects the theme by index, but OnSave reads the selected item's Tag. The item
        // order and the Tags must therefore agree: index 1 must have the Tag "Dark" and index 2
        // the Tag "System".
        ThemeBox.SelectedIndex = s.Theme switch { AppTheme.Dark => 1, AppTheme.System => 2, _ => 0 };
        OcrBox.Text = s.DefaultOcrLanguage;
    }

    private void OnBrowse(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog { Title = "Choose a default output folder" };
        if (!string.IsNullOrWhiteSpace(FolderBox.Text))
        {
            dialog.InitialDirectory = FolderBox.Text;
        }

        if (dialog.ShowDialog(this) == true)
        {
            FolderBox.Text = dialog.FolderName;
        }
    }

    private void OnSave(object sender, RoutedEventArgs e)
    {
        var s = SettingsService.Current;
        s.SaveMode = DefaultRadio.IsChecked == true ? SaveMode.UseDefaultFolder : SaveMode.AskEveryTime;
        // An empty or whitespace-only folder is stored as null. Any other text is trimmed, so "
        // Out " is saved as "Out".
        s.DefaultOutputFolder = string.IsNullOrWhiteSpace(FolderBox.Text) ? null : FolderBox.Text.Trim();
        s.OpenFolderAfterSave = RevealCheck.IsChecked == true;
        // If nothing is selected, or the Tag is anything other than "Dark" or "System", the theme
        // becomes Light.
        s.Theme = (ThemeBox.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString() switch
        {
            "Dark" => AppTheme.Dark,
            "System" => AppTheme.System,
            _ => AppTheme.Light
        };
        // A blank OCR field is saved as "English".
        s.DefaultOcrLanguage = string.IsNullOrWhiteSpace(OcrBox.Text) ? "English" : OcrBox.Text.Trim();
        SettingsService.Save(s);
        ThemeManager.Apply(s.Theme);
        DialogResult = true;
        Close();
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
