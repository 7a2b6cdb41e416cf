/*
 * Saves settings with Arabic and native reading selected. It then checks the written JSON and that
 * Lang lookups follow the language, and finally restores the user's real settings file.
 * AppSettings.Current and the file are shared global state, so test parallelization is switched
 * off for the assembly.
 */
using InspectSpy.Core;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace InspectSpy.Tests;

/// <summary>Settings and language, which every Lang.L message in Core reads.</summary>
public class SettingsTests
{
    [Fact]
    public void SavedSettingsSwitchTheLanguage()
    {
        var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Inspect-Spy", "settings.json");
        // Keep any existing file so the finally block can put it back or remove the one the test
        // created.
        var before = File.Exists(file) ? File.ReadAllText(file) : null;
        var settings = AppSettings.Current;
        try
        {
            settings.Language = "ar";
            settings.ReadMode = ReadMode.Native;
            settings.Save();
            var json = File.ReadAllText(file);
            // The enum must be written by name, not as a number.
            Assert.Contains("\"ReadMode\": \"Native\"", json);
            Assert.DoesNotContain("IsArabic", json);
            Assert.Equal("فتح", Lang.T("OPEN"));
            // A key missing from the table comes back unchanged.
            Assert.Equal("not in the table", Lang.T("not in the table"));
            // With Arabic active, L returns its first argument.
            Assert.Equal("ع", Lang.L("ع", "e"));
        }
        finally
        {
            settings.Language = "en";
            settings.ReadMode = ReadMode.Auto;
            if (before == null) File.Delete(file); else File.WriteAllText(file, before);
        }
        // Only the in-memory settings were reset, and the lookup already follows them.
        Assert.Equal("OPEN", Lang.T("OPEN"));
    }
}
