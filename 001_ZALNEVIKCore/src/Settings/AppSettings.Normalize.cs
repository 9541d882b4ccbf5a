using ZALNEVIK.Core.Lyrics;

namespace ZALNEVIK.Core.Settings;

public sealed partial class AppSettings {
    /// <summary>
    /// Brings values read from a file (older, newer or edited by hand) back within the limits
    /// and choices defined above and beside this class. Values already inside are left alone, so
    /// a second call changes nothing. Returns this.
    /// </summary>
    public AppSettings Normalize() {
        MetronomeVolumePercent = Math.Clamp(MetronomeVolumePercent, 0, MaxMetronomeVolumePercent);
        // A delay of zero is no delay, and a missing key already means that.
        OutputDelaysMs = (OutputDelaysMs ?? []).Where(d => d.Value > 0)
            .ToDictionary(d => d.Key, d => Math.Min(d.Value, MaxOutputDelayMs));
        if (Theme is not (ThemeDark or ThemeLight or ThemeSystem)) Theme = ThemeDark;
        RemoteQrSeconds = Math.Clamp(RemoteQrSeconds, 0, MaxRemoteQrSeconds);
        RemoteControlLockHoldSeconds = Math.Clamp(RemoteControlLockHoldSeconds, 1, MaxLockHoldSeconds);
        RemoteControlAutoLockSeconds = Math.Clamp(RemoteControlAutoLockSeconds, 1, MaxAutoLockSeconds);
        StatsPeriodAmount = Math.Clamp(StatsPeriodAmount, 1, MaxStatsPeriodAmount);
        if (!StatsLimits.Contains(StatsLimit)) StatsLimit = 50;
        if (!VoiceFxBufferOptions.Contains(VoiceFxBufferMs)) VoiceFxBufferMs = 20;
        if (!UiScaleOptions.Contains(UiScalePercent)) UiScalePercent = 100;
        MainSplit = NormalizeSplit(MainSplit);
        PlaylistsSplit = NormalizeSplit(PlaylistsSplit);
        SecondPlaylistSplit = NormalizeSplit(SecondPlaylistSplit);
        IdleNextSingers = Math.Clamp(IdleNextSingers, 0, IdleScreen.MaxNextSingers);
        IdleLogo = IdleScreen.CleanLogo(IdleLogo);
        ScreenName = IdleScreen.CleanScreenName(ScreenName);
        VoiceColors = DuetColors.Normalize(VoiceColors);
        if (!QrCorners.All.Contains(RemoteQrCorner)) RemoteQrCorner = QrCorners.BottomRight;
        if (!VoiceFxOutputs.All.Contains(VoiceFxOutputKind)) VoiceFxOutputKind = VoiceFxOutputs.Karaoke;
        if (!LiveLyricsModes.Modes.Contains(LiveLyrics)) LiveLyrics = LiveLyricsModes.Off;
        Modules = (Modules ?? new()).Normalize();
        VoiceFx = (VoiceFx ?? new()).Normalize();
        MasterFx = (MasterFx ?? new()).Normalize();
        Shortcuts = Settings.Shortcuts.Normalize(Shortcuts);
        WifiName = WifiInfo.Clean(WifiName);
        WifiPassword = WifiInfo.Clean(WifiPassword);
        // An invalid key is dropped; the remote control makes a new one when it needs it.
        if (RemoteControlKey is { } key && !ControlKey.IsValid(key)) RemoteControlKey = null;
        // Layouts saved for an older set of columns no longer fit it.
        if (LibraryColumnsRevision != LibraryColumns.Revision) {
            LibraryColumnLayouts = [];
            LibraryColumnsRevision = LibraryColumns.Revision;
        }
        LibraryColumnLayouts ??= [];
        // Only known names, each once, and never every column hidden.
        LibraryHiddenColumns = [.. (LibraryHiddenColumns ?? []).Where(LibraryColumns.All.Contains).Distinct()];
        if (LibraryHiddenColumns.Count == LibraryColumns.All.Count) LibraryHiddenColumns.Clear();
        TopBarHiddenButtons = [.. (TopBarHiddenButtons ?? []).Where(TopBarButtons.All.Contains).Distinct()];
        return this;
    }
}
