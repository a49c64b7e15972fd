/*
 * Round-trips AppSettings through SettingsService on disk and checks what Load repairs: missing
 * files, null sections, broken JSON and blank server URLs. It also checks the recent-projects list
 * and shortcut rebinding.
 */
using RalvaNo.App.Services;
using RalvaNo.Core;
using RalvaNo.Core.Models;

namespace RalvaNo.App.Tests;

public sealed class SettingsTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temporary folder, so tests never share a settings file.
    /// Dispose removes the folder if a test created it.
    /// </summary>
    readonly string _dir = Path.Combine(Path.GetTempPath(), "ralvano-" + Guid.NewGuid().ToString("N"));
    string File_ => Path.Combine(_dir, "settings.json");

    public void Dispose() { if (Directory.Exists(_dir)) Directory.Delete(_dir, true); }

    [Fact]
    public void SavedSettingsComeBackAsSaved()
    {
        // SoloVolume is NaN here; the test only requires that it saves and reloads without
        // breaking the byte-identical second save.
        var s = new AppSettings { OscEnabled = true, OscPort = 9000, OscFeedbackHost = "10.0.0.5", UseGpu = false, SoloVolume = double.NaN };
        s.Sync.MachineName = "Palco";
        // AddRecent also sets LastProjectPath, which the assertion after the reload relies on.
        SettingsService.AddRecent(s, @"C:\shows\a.rvn");
        SettingsService.Save(s, File_);
        var text = File.ReadAllText(File_);

        var back = SettingsService.Load(File_);
        Assert.Equal((true, 9000, "10.0.0.5", false, "Palco"), (back.OscEnabled, back.OscPort, back.OscFeedbackHost, back.UseGpu, back.Sync.MachineName));
        Assert.Equal(@"C:\shows\a.rvn", back.LastProjectPath);
        // Saving the reloaded settings must give exactly the same text, so Load followed by Save
        // loses or reorders nothing.
        SettingsService.Save(back, File_);
        Assert.Equal(text, File.ReadAllText(File_));
    }

    [Fact]
    public void MissingFileGivesTheDefaultsCallersRelyOn()
    {
        // The folder was never created, so this is Load with no file at all; it must still return
        // a fully populated object.
        var s = SettingsService.Load(File_);
        Assert.Equal((7000, 7001, 8088, 8099), (s.OscPort, s.OscFeedbackPort, s.ApiHttpPort, s.ApiTcpPort));
        Assert.Equal((false, false), (s.OscEnabled, s.ApiEnabled));
        Assert.Equal(ServerInfo.PrimaryUrl, s.LicenseServerUrl);
        Assert.Equal((true, 5, true, true), (s.AutoSave, s.AutoSaveMinutes, s.UseGpu, s.CheckForUpdates));
        Assert.Equal(1.0, s.SoloVolume);
        Assert.Null(s.Shortcuts);
        Assert.Empty(s.RecentProjects);
    }

    /// <summary>
    /// Each case breaks the file differently: null sections, a padded or blank server URL, or text
    /// that isn't JSON. Load must still return non-null sections, OscPort 7000 wherever the file
    /// gives none, and PrimaryUrl as the server.
    /// </summary>
    [Theory]
    [InlineData("""{ "OscPort": 9000, "Defaults": null, "Encoding": null, "Sync": null, "RecentProjects": null }""", 9000)]
    [InlineData("""{ "LicenseServerUrl": "https://ralvano.server.example/" }""", 7000)]
    [InlineData("""{ "LicenseServerUrl": "  " }""", 7000)]
    [InlineData("{ not json", 7000)]
    public void AFileWithHolesStillLoads(string json, int oscPort)
    {
        // Load reads from this folder, so it must exist before the JSON is written into it.
        Directory.CreateDirectory(_dir);
        File.WriteAllText(File_, json);
        var s = SettingsService.Load(File_);
        Assert.Equal((oscPort, 7001), (s.OscPort, s.OscFeedbackPort));
        Assert.NotNull(s.Defaults);
        Assert.NotNull(s.Encoding);
        Assert.NotNull(s.Sync);
        Assert.NotNull(s.RecentProjects);
        Assert.Equal(ServerInfo.PrimaryUrl, s.LicenseServerUrl);
    }

    [Fact]
    public void RecentProjectsKeepTheLastTenNewestFirstWithoutRepeats()
    {
        var s = new AppSettings();
        // Twelve adds leave ten entries, newest first: p11 down to p2, with p0 and p1 dropped.
        for (var i = 0; i < 12; i++) SettingsService.AddRecent(s, $@"C:\p{i}.rvn");
        // This path differs from C:\p5.rvn only in case, so it replaces that entry and moves to
        // the front. The count stays at ten and the new spelling is kept.
        SettingsService.AddRecent(s, @"c:\P5.RVN");
        Assert.Equal(10, s.RecentProjects.Count);
        Assert.Equal([@"c:\P5.RVN", @"C:\p11.rvn", @"C:\p10.rvn"], s.RecentProjects.Take(3));
        Assert.DoesNotContain(@"C:\p5.rvn", s.RecentProjects);
        Assert.Equal(@"c:\P5.RVN", s.LastProjectPath);
    }

    [Fact]
    public void RebindingTakesTheKeyFromItsCommandAndSurvivesARestart()
    {
        var s = new AppSettings();
        var enter = new KeyChord("Enter");
        // Assign returns the changed bindings and the command that held the chord before. Enter
        // belonged to Take, so Take loses it.
        var (changes, took) = ShortcutMap.Assign(false, s.Shortcuts, ShortcutCommands.Cut, enter);
        s.Shortcuts = changes;
        SettingsService.Save(s, File_);
        try
        {
            // Shortcuts is shared static state; the finally block reloads the defaults so later
            // tests don't see this rebinding.
            Shortcuts.Load(SettingsService.Load(File_).Shortcuts);
            Assert.Equal(ShortcutCommands.Take, took);
            Assert.Equal(ShortcutCommands.Cut, Shortcuts.Current.Command(enter));
            Assert.Empty(Shortcuts.Current.Chords(ShortcutCommands.Take));
            // Bindings the change didn't touch keep their defaults, as Remove's Shift+Del shows.
            Assert.Equal("Shift+Del", Shortcuts.Current.Display(ShortcutCommands.Remove));

            // Loading null restores the defaults, which hand Enter back to Take.
            Shortcuts.Load(null);
            Assert.Equal(ShortcutCommands.Take, Shortcuts.Current.Command(enter));
        }
        finally { Shortcuts.Load(null); }
    }
}
