using System.Windows;
using System.Windows.Input;
using ZALNEVIK.App.Stage;
using ZALNEVIK.App.ViewModels;
using ZALNEVIK.Core.Lyrics;
using ZALNEVIK.Core.Settings;
using ZALNEVIK.App.Views;
using Microsoft.Win32;

namespace ZALNEVIK.App.Services;

/// <summary>Manages the external stage windows, one for each display the user switched on.</summary>
public sealed class OutputWindowManager
{
    private readonly Dictionary<string, OutputWindow> _windows = new();
    private readonly object _dataContext;
    private readonly AppSettings _settings;
    private readonly Action _save;

    /// <summary>"Switch the outputs off / on" toggle: every window is hidden at once, without touching the
    /// saved outputs, and the state is transient (it is kept in memory only).</summary>
    public bool IsSuspended { get; private set; }

    /// <summary>Fires when something the user should see in the control window changed outside a user click
    /// (a display unplugging, the outputs switching off…) — so its toggle buttons can refresh.</summary>
    public event Action? Changed;

    public bool HasWindows => _windows.Count > 0;

    public void Suspend(bool suspended)
    {
        // Suspending with no windows would leave a hidden state that has nothing to hide, so the
        // request becomes a "show" and is then a no-op.
        if (suspended && !HasWindows) suspended = false; // nothing on, nothing to switch off
        // Returning early here keeps Changed from firing when the state is unchanged.
        if (IsSuspended == suspended) return;
        IsSuspended = suspended;
        foreach (var window in _windows.Values)
        {
            if (suspended) window.Hide();
            else window.Show();
        }
        Changed?.Invoke();
    }

    public OutputWindowManager(object dataContext, AppSettings settings, Action save)
    {
        _dataContext = dataContext;
        _settings = settings;
        _save = save;
        // A display preference is per physical display (its DeviceName) — switching a monitor off and back on
        // doesn't renumber it, so the outputs come back in place; rerun the diff on top for a plugged/unplugged screen.
        SystemEvents.DisplaySettingsChanged += (_, _) => Application.Current?.Dispatcher.BeginInvoke(Reopen);
    }

    /// <summary>Everything Windows sees right now.</summary>
    public static IReadOnlyList<System.Windows.Forms.Screen> Screens => System.Windows.Forms.Screen.AllScreens;

    public bool IsOn(System.Windows.Forms.Screen screen) =>
        _settings.OutputScreens.Contains(screen.DeviceName, StringComparer.OrdinalIgnoreCase);

    /// <summary>Switches the output on a screen on or off, saves the selection and reflects it in windows.</summary>
    public void Toggle(System.Windows.Forms.Screen screen)
    {
        // RemoveAll drops every case variant of the name, so duplicates left in the saved list
        // can't keep the output on.
        if (IsOn(screen))
            _settings.OutputScreens.RemoveAll(d => string.Equals(d, screen.DeviceName, StringComparison.OrdinalIgnoreCase));
        else
        {
            _settings.OutputScreens.Add(screen.DeviceName);
            Suspend(false); // turning an output on is a "show" gesture — the switched-off state goes too
        }
        // The selection is saved before Apply, so it stays stored even when the screen is not
        // connected now.
        _save();
        Apply();
    }

    /// <summary>Reflect the selection in windows: close the out-selected ones, open missing ones.</summary>
    public void Apply()
    {
        // Screens are matched by DeviceName ignoring case, the same way as IsOn, so a saved name
        // that differs only in case still finds its window.
        var wanted = Screens.Where(IsOn).ToDictionary(s => s.DeviceName, StringComparer.OrdinalIgnoreCase);
        // The keys are copied with ToList before the loop because the dictionary is modified
        // inside it.
        foreach (var device in _windows.Keys.Where(d => !wanted.ContainsKey(d)).ToList())
        {
            _windows[device].Close();
            _windows.Remove(device);
        }
        // Read off the control window's own monitor. `FromHandle` matters here: `FromPoint` with the window's top-left
        // corner says "primary" when the window hangs half on it.
        var controlScreen = Application.Current.MainWindow is { } main
            ? System.Windows.Forms.Screen.FromHandle(new System.Windows.Interop.WindowInteropHelper(main).Handle).DeviceName : null;
        foreach (var (device, screen) in wanted)
        {
            // The PC's own monitor is counted with the stage windows, but it is the one the control window sits on.
            bool pcScreen = string.Equals(device, controlScreen, StringComparison.OrdinalIgnoreCase);
            if (!_windows.ContainsKey(device))
            {
                // The window is created only when no window exists for the device, so calling
                // Apply again never duplicates a window; an open window keeps the pcScreen flag it
                // was created with.
                var window = new OutputWindow(screen, _dataContext, pcScreen);
                if (pcScreen)
                {
                    // Activated on show, so the double-click below reaches the window.
                    window.ShowActivated = true;
                    window.MouseDoubleClick += (_, e) =>
                    {   // a left double-click switches this output off (a click on the chord frame is handled by the frame itself)
                        if (e.ChangedButton == MouseButton.Left && !LyricsStageControl.IsChordFrameClick(e)) Toggle(screen);
                    };
                }
                window.KeyDown += (_, e) =>
                {
                    // When an earlier handler has already handled the key, the action stays null;
                    // only Escape can still toggle the output then.
                    var action = e.Handled ? null : Hotkeys.ActionOf(e);
                    if (e.Key == Key.Escape || action == "FullScreen")
                        Toggle(screen);
                    else if (action == "PlayPause" && _dataContext is MainViewModel vm) vm.PlayPauseCommand.Execute(null);
                    // Shortcuts in the outputs work as if they launched from the control window: Guía/Acordes from both, symmetrically.
                    else if (action == "GuideVoice" && _dataContext is MainViewModel gw) gw.ToggleGuideVoiceCommand.Execute(null);
                    else if (action == "Chords" && _dataContext is MainViewModel cw) cw.ToggleChordsCommand.Execute(null);
                };
                // Ctrl+wheel over the lyrics zooms them, only on the screens the zoom applies to.
                window.PreviewMouseWheel += (_, e) =>
                {
                    if (Keyboard.Modifiers != ModifierKeys.Control || _dataContext is not MainViewModel vm) return;
                    // A wheel step of +120 or -120 becomes a single step of +1 or -1, so large
                    // deltas don't zoom faster; the event is still marked handled when the delta
                    // is zero.
                    if (e.Delta != 0) vm.ChangeFontScale(Math.Sign(e.Delta), LiveLyricsModes.AppliesTo(vm.LiveLyrics, pcScreen, false));
                    e.Handled = true;
                };
                _windows[device] = window;
                // A window that opens while the outputs are switched off is created hidden and is
                // shown later by Suspend(false).
                if (!IsSuspended) window.Show();
            }
        }
        // Everything off again: the suspended state has nothing left to suspend until a window comes back
        // (`IsSuspended` in memory only — turning an output back on is the user's call).
        if (!HasWindows) IsSuspended = false;
        Changed?.Invoke();
    }

    /// <summary>
    /// Every window is closed and rebuilt, not just diffed, so each window picks up the new screen
    /// bounds and the current monitor of the control window.
    /// </summary>
    private void Reopen()
    {
        foreach (var window in _windows.Values) window.Close();
        _windows.Clear();
        Apply();
    }
}
