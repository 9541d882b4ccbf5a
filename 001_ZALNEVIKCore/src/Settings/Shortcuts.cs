/*
 * Maps action names to keyboard gesture strings and checks those gestures. Normalize builds the
 * map that is used: for each action in Defaults order it takes the user's gesture or the default,
 * and blanks any gesture that is not allowed or is already held by an earlier action. ActionOf
 * does the reverse lookup. MidiChannelOf reads Ctrl digit gestures as MIDI channels, separately
 * from the action map.
 */
namespace ZALNEVIK.Core.Settings;

public static class Shortcuts
{
    public const string PlayPause = "PlayPause";
    public const string FullScreen = "FullScreen";
    public const string Search = "Search";
    public const string ScanLibrary = "ScanLibrary";
    public const string GuideVoice = "GuideVoice";
    public const string MidiPanic = "MidiPanic";
    public const string Chords = "Chords";

    // Default di ogni azione; stringa vuota resta senza tasto assegnato
    public static readonly IReadOnlyList<(string Action, string Gesture)> Defaults =
    [
        (PlayPause, "Space"),
        (FullScreen, "F11"),
        (Search, "Ctrl+F"),
        (ScanLibrary, "F5"),
        (GuideVoice, "F4"),
        (MidiPanic, "F9"),
        (Chords, "F7"),
    ];

    // Tasti ammessi: qualsiasi combinazione con Ctrl o Alt, oppure, anche con Shift, Space, Pause e F1-F24
    public static bool IsAllowed(string gesture)
    {
        if (gesture.StartsWith("Ctrl+", StringComparison.Ordinal) || gesture.StartsWith("Alt+", StringComparison.Ordinal))
        {
            return true;
        }
        var key = gesture.StartsWith("Shift+", StringComparison.Ordinal) ? gesture[6..] : gesture;
        // F-keys must parse as 1 to 24, so "F0" and "F25" are rejected.
        return (key is "Space" or "Pause") ||
            (key.Length is 2 or 3 && key[0] == 'F' && int.TryParse(key[1..], out var number) && number is >= 1 and <= 24);
    }

    // Canale MIDI (da 0) per un tasto numerico: Ctrl+1..9 i canali 0-8, Ctrl+0 il canale 9,
    // Ctrl+Shift+1..6 i canali 10-15
    public static int? MidiChannelOf(string gesture)
    {
        bool shift = gesture.StartsWith("Ctrl+Shift+", StringComparison.Ordinal);
        if (!shift && !gesture.StartsWith("Ctrl+", StringComparison.Ordinal))
        {
            return null;
        }
        // 11 and 5 are the lengths of "Ctrl+Shift+" and "Ctrl+".
        var key = gesture[(shift ? 11 : 5)..];
        // Digits come as "D3" or "NumPad3"; e.g. "Ctrl+Shift+NumPad4" gives digit 4 and so channel
        // 13.
        var digit = key.StartsWith("NumPad", StringComparison.Ordinal) ? key[6..] : key.StartsWith('D') ? key[1..] : "";
        if (digit.Length != 1 || digit[0] is < '0' or > '9')
        {
            return null;
        }
        int d = digit[0] - '0';
        if (shift)
        {
            return d is >= 1 and <= 6 ? 9 + d : null;
        }
        // E.g. Ctrl+D1 gives channel 0 and Ctrl+D0 gives channel 9.
        return d == 0 ? 9 : d - 1;
    }

    /// <summary>
    /// An empty gesture matches nothing. When no action holds the gesture, FirstOrDefault returns a
    /// default pair whose Key is null.
    /// </summary>
    public static string? ActionOf(IReadOnlyDictionary<string, string> map, string gesture) =>
        gesture.Length > 0 ? map.FirstOrDefault(p => p.Value == gesture).Key : null;

    public static Dictionary<string, string> Normalize(IReadOnlyDictionary<string, string>? map)
    {
        var result = new Dictionary<string, string>();
        foreach (var (action, defaultGesture) in Defaults)
        {
            // An action missing from map gets its default, while one present with null or "" stays
            // unassigned. Actions not in Defaults are dropped.
            var wanted = map != null && map.TryGetValue(action, out var chosen) ? chosen ?? "" : defaultGesture;
            // E.g. if map gives Search "F11", FullScreen already holds F11, so Search gets "".
            result[action] = wanted.Length > 0 && IsAllowed(wanted) && !result.ContainsValue(wanted) ? wanted : "";
        }
        return result;
    }
}
