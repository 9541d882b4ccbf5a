using System.Windows;
using System.Windows.Input;
using ZALNEVIK.App.ViewModels;
using ZALNEVIK.Core.Settings;

namespace ZALNEVIK.App.Services;

/// <summary>
/// The keyboard shortcuts of the settings. A gesture is written "Ctrl+Alt+Shift+Key" with the
/// WPF key name (F9, Space, D1, NumPad1…), as Core's <see cref="Shortcuts"/> reads it.
/// </summary>
public static class Hotkeys
{
    /// <summary>The gesture of a key press; empty for a modifier key alone.</summary>
    public static string GestureOf(KeyEventArgs e)
    {
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        if (key is Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt or Key.LeftShift or Key.RightShift
            or Key.LWin or Key.RWin or Key.None) return "";
        var mods = Keyboard.Modifiers;
        return (mods.HasFlag(ModifierKeys.Control) ? "Ctrl+" : "") + (mods.HasFlag(ModifierKeys.Alt) ? "Alt+" : "")
             + (mods.HasFlag(ModifierKeys.Shift) ? "Shift+" : "") + key;
    }

    /// <summary>The action the settings give this key press ("PlayPause", "FullScreen", …), or null.</summary>
    public static string? ActionOf(KeyEventArgs e) => Shortcuts.ActionOf(App.Current.Settings.Shortcuts, GestureOf(e));

    /// <summary>A gesture as the user reads it: "Ctrl+D1" is "Ctrl+1", "NumPad1" is "Num 1".</summary>
    public static string Display(string gesture) => string.Join("+", gesture.Split('+').Select(k =>
        k.Length == 2 && k[0] == 'D' && char.IsDigit(k[1]) ? k[1..]
        : k.StartsWith("NumPad", StringComparison.Ordinal) ? "Num " + k[6..]
        : k));

    /// <summary>The MIDI panic key works in every window of the program.</summary>
    public static void RegisterMidiPanic(MainViewModel vm) =>
        EventManager.RegisterClassHandler(typeof(Window), UIElement.KeyDownEvent, (KeyEventHandler)((_, e) =>
        {
            if (ActionOf(e) != Shortcuts.MidiPanic) return;
            vm.MidiPanicCommand.Execute(null);
            e.Handled = true;
        }));

    /// <summary>Ctrl+1…9, Ctrl+0 and Ctrl+Shift+1…6 switch MIDI channels 1-16 on and off, in every window.</summary>
    public static void RegisterMidiChannels(MainViewModel vm) =>
        EventManager.RegisterClassHandler(typeof(Window), UIElement.KeyDownEvent, (KeyEventHandler)((_, e) =>
        {
            // A key that did nothing (no MIDI song, background music playing) goes on to the window.
            if (Shortcuts.MidiChannelOf(GestureOf(e)) is { } channel && vm.ToggleMidiChannel(channel)) e.Handled = true;
        }));
}
