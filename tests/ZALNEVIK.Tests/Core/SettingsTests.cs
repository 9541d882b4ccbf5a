/*
 * Checks the settings store and AppSettings.Normalize against real JSON files in a temp folder
 * made for each test. The tests cover a save and load round trip, the repair of out-of-range or
 * unknown values on load, normalization of an object in memory, and recovery from a file that is
 * not JSON. Each test builds its own SettingsStore on the same path, so a Load sees only what that
 * test wrote.
 */
using Xunit;
using ZALNEVIK.Core.Settings;

namespace ZALNEVIK.Tests.Core;

public sealed class SettingsTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own folder, which Dispose
    /// deletes with everything in it.
    /// </summary>
    private readonly string dir = Directory.CreateTempSubdirectory("zalnevik-settings-").FullName;
    private string FilePath => Path.Combine(dir, "settings.json");

    public void Dispose() => Directory.Delete(dir, true);

    [Fact]
    public void Settings_are_saved_and_loaded_back()
    {
        var store = new SettingsStore(FilePath);
        var settings = store.Load();
        settings.VolumePercent = 55;
        settings.LibraryRoots.Add("/music");
        settings.VoiceFxOn = true;
        store.Save(settings);

        var loaded = store.Load();
        // VoiceFxOn was saved as true but is expected back as false, so that switch does not
        // survive a reload.
        Assert.Equal((55, "/music", false), (loaded.VolumePercent, loaded.LibraryRoots.Single(), loaded.VoiceFxOn));
        Assert.False(File.Exists(FilePath + ".tmp"));
    }

    [Fact]
    public void Loading_brings_values_back_within_their_limits()
    {
        // Every value here is out of range, unknown or malformed; the asserts below give what Load
        // turns each one into.
        File.WriteAllText(FilePath, """
            {
              "MetronomeVolumePercent": 999, "OutputDelaysMs": { "a": 5000, "b": 0, "c": 120 },
              "Theme": "neon", "RemoteQrSeconds": 5000, "StatsPeriodAmount": 0, "StatsLimit": 7,
              "VoiceFxBufferMs": 33, "UiScalePercent": 90, "MainSplit": 0.99, "PlaylistsSplit": 1.5,
              "IdleNextSingers": 9, "IdleLogo": "../x/logo.png", "ScreenName": "  ",
              "RemoteControlKey": "xyz", "RemoteControlLockHoldSeconds": 0, "RemoteQrCorner": "Middle",
              "WifiName": "  Home  ", "WifiPassword": " ", "VoiceColors": ["#123456"],
              "Modules": { "Singers": false, "Battle": true, "Effects": "Loud" },
              "LibraryColumnsRevision": 0, "LibraryColumnLayouts": { "Title": { "Width": 2 } },
              "LibraryHiddenColumns": ["Flags", "Bogus", "Flags"], "TopBarHiddenButtons": ["Nope"],
              "Shortcuts": { "PlayPause": "Q", "FullScreen": "F11", "Search": "F11" }
            }
            """);

        var s = new SettingsStore(FilePath).Load();

        // Metronome 999 drops to 300, QR seconds 5000 drop to 600, a period of 0 rises to 1, and a
        // stats limit of 7 becomes 50.
        Assert.Equal((300, 600, 1, 50), (s.MetronomeVolumePercent, s.RemoteQrSeconds, s.StatsPeriodAmount, s.StatsLimit));
        // Delay "a" at 5000 is cut to 1000, "b" at 0 is removed from the map, and "c" at 120 is
        // kept.
        Assert.Equal(new Dictionary<string, int> { ["a"] = 1000, ["c"] = 120 }, s.OutputDelaysMs);
        Assert.Equal(("dark", 20, 100), (s.Theme, s.VoiceFxBufferMs, s.UiScalePercent));
        Assert.Equal((0.95, (double?)null), (s.MainSplit, s.PlaylistsSplit));
        Assert.Equal((5, (string?)null, "Ixletia Karaoke Player"), (s.IdleNextSingers, s.IdleLogo, s.ScreenName));
        Assert.Equal(((string?)null, 1, "BottomRight"), (s.RemoteControlKey, s.RemoteControlLockHoldSeconds, s.RemoteQrCorner));
        Assert.Equal(("Home", (string?)null), (s.WifiName, s.WifiPassword));
        // The one stored colour stays first, and the defaults fill the list up to five.
        Assert.Equal(new[] { "#123456", "#D9579B", "#8BC34A", "#9C7CE8", "#FF7A59" }, s.VoiceColors);
        // With Singers false, Battle comes back false, and the unknown effects value "Loud"
        // becomes "Full".
        Assert.Equal((false, "Full"), (s.Modules.Battle, s.Modules.Effects));
        Assert.Equal((1, 0), (s.LibraryColumnsRevision, s.LibraryColumnLayouts.Count));
        Assert.Equal(new[] { "Flags" }, s.LibraryHiddenColumns);
        Assert.Empty(s.TopBarHiddenButtons);
        // "Q" is cleared, FullScreen keeps F11, and the second use of F11, on Search, is cleared.
        Assert.Equal(("", "F11", ""), (s.Shortcuts["PlayPause"], s.Shortcuts["FullScreen"], s.Shortcuts["Search"]));
    }

    [Fact]
    public void Normalizing_keeps_good_values_and_never_hides_every_column()
    {
        var s = new AppSettings { RemoteControlKey = ControlKey.New(), Theme = AppSettings.ThemeSystem, IdleLogo = "logo.PNG" };
        s.LibraryHiddenColumns.AddRange(ZALNEVIK.Core.Settings.LibraryColumns.All);

        s.Normalize();

        Assert.True(ControlKey.IsValid(s.RemoteControlKey!));
        Assert.Equal(("system", "logo.PNG"), (s.Theme, s.IdleLogo));
        // When every column is hidden, the hidden list is emptied so that no column is lost.
        Assert.Empty(s.LibraryHiddenColumns);
    }

    [Fact]
    public void An_unreadable_file_is_set_aside_and_defaults_load()
    {
        File.WriteAllText(FilePath, "{ not json");

        var s = new SettingsStore(FilePath).Load();

        Assert.Equal(100, s.VolumePercent);
        // The unreadable text is kept in a .bad file beside the settings file, and the defaults
        // load, with volume 100.
        Assert.Equal("{ not json", File.ReadAllText(FilePath + ".bad"));
    }
}
