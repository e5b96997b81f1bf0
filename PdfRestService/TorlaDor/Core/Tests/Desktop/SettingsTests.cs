/*
 * Checks that the settings service writes a settings file and reads the same values back, and that
 * the operation catalog lists the XFA-to-AcroForm job among all operations but leaves it out of
 * the available ones. The first test points the static SettingsPath at a temp folder and puts it
 * back afterwards, because that path is shared by every test in the process.
 */
using TorlaDor.Local.Operations;
using TorlaDor.Local.Services;

namespace TorlaDor.Core.Tests.Desktop;

/// <summary>The app's settings file and the catalog's Forms Module gate.</summary>
public class SettingsTests
{
    [Fact]
    public void SettingsService_SavesAndLoadsThroughItsFile()
    {
        // Kept so the finally block can restore the shared static path even when an assertion
        // fails.
        var original = SettingsService.SettingsPath;
        var dir = Directory.CreateTempSubdirectory("torladorsettings").FullName;
        // The Configs subfolder does not exist in the fresh temp directory, so the File.Exists
        // check below also shows that Save creates the missing folder.
        SettingsService.SettingsPath = Path.Combine(dir, "Configs", "settings.json");
        try
        {
            SettingsService.Save(new UserSettings
            {
                SaveMode = SaveMode.UseDefaultFolder,
                DefaultOutputFolder = dir,
                Theme = AppTheme.Dark,
                RecentToolIds = { "merge", "rotate" },
            });

            var loaded = SettingsService.Load();

            Assert.True(File.Exists(SettingsService.SettingsPath));
            Assert.Equal(SaveMode.UseDefaultFolder, loaded.SaveMode);
            Assert.Equal(dir, loaded.DefaultOutputFolder);
            Assert.Equal(AppTheme.Dark, loaded.Theme);
            // The recent tool list must come back in the order it was saved.
            Assert.Equal(new[] { "merge", "rotate" }, loaded.RecentToolIds);
        }
        finally
        {
            SettingsService.SettingsPath = original;
            Directory.Delete(dir, recursive: true);
        }
    }

    [Fact]
    public void Catalog_WithoutFormsModule_HidesXfaToAcroForm()
    {
        // The switch (TORLADOR_FORMS_MODULE) is never set by the tests: the gate stays closed.
        Assert.Contains(OperationCatalog.All, d => d.Id == "xfa-to-acroform");
        Assert.DoesNotContain(OperationCatalog.Available, d => d.Id == "xfa-to-acroform");
    }
}
