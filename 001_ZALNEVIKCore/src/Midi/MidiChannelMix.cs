using System.Text.Json.Serialization;

namespace ZALNEVIK.Core.Midi;

/// <summary>
/// One channel's mix, the user's way of overriding what a MIDI file asked
/// for. The song may expect every channel at full volume and dead centre,
/// but the way it sounds in this system is outside the file's reach.
/// </summary>
/// <remarks>
/// <para>
/// <b>Volume</b> is 0..100 as a percentage: 100 leaves the file's own level
/// unchanged, 0 mutes the channel, anything in between dials it down. It's
/// applied via the channel's volume control (controller 7), scaling against
/// whatever the file set in that context.
/// </para>
/// <para>
/// <b>Pan</b> is -64..+63 as an offset from centre: 0 keeps the file's own
/// pan, 63 pushes it hard right, 32 halfway. Since there's no way to ask a
/// channel what its pan currently is without parsing the stream again, this
/// goes via offset rather than an absolute value.
/// </para>
/// <para>
/// <b>Reverb</b> and <b>Chorus</b> are send levels relative to what the file
/// asked for: positive values up to 127 are added on top, negative values
/// dial the file's own level down; applied via controllers 91 and 93.
/// </para>
/// <para>
/// <b>Mute</b> and <b>Solo</b> are interactive. When at least one channel is
/// soloed, everything not soloed is muted; Mute is an overriding mute that
/// takes precedence over Solo.
/// </para>
/// <para>
/// <b>Bank</b> is the channel's bank-select MSB, 0..127; it only takes effect
/// when <see cref="Program"/> is set.
/// </para>
/// <para>
/// <b>Program</b> is a GM program number (0..127) to substitute on this
/// channel, overriding whatever the file asked for. -1 means leave it as the
/// file had it.
/// </para>
/// <para>
/// <b>Octave</b> is -2..+2, added as 12 semitones per step on top of the
/// channel's normal notes (never applied to the drum channels, where a note
/// number means something else).
/// </para>
/// </remarks>
public sealed class MidiChannelMix
{
    /// <summary>Octave offsets beyond this are allowed but rarely audible usefully.</summary>
    public const int MaxOctave = 2;

    /// <summary>0..100, where 100 is "the file's own level"</summary>
    public int Volume { get; set; } = 100;
    /// <summary>-64..+63 offset from the file's own pan, 0 leaves it untouched</summary>
    public int Pan { get; set; }
    /// <summary>-127..127 relative to the file's own reverb send</summary>
    public int Reverb { get; set; }
    /// <summary>-127..127 relative to the file's own chorus send</summary>
    public int Chorus { get; set; }
    /// <summary>
    /// Mute takes precedence over Solo. When any channel is soloed, channels that are not soloed
    /// are silenced through their volume.
    /// </summary>
    public bool Mute { get; set; }
    public bool Solo { get; set; }
    /// <summary>Bank-select MSB, 0..127</summary>
    public int Bank { get; set; }
    /// <summary>
    /// Multiplied by 12 and added to Transpose. The result is not clamped here, and notes pushed
    /// beyond 0..127 are dropped.
    /// </summary>
    public int Octave { get; set; }
    /// <summary> reads files written before the per-instrument octave </summary>
    [JsonPropertyName("Transpose"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int LegacyTranspose { get; set; }
    /// <summary>This channel's patch number, or -1 to leave the file's own choice in place</summary>
    public int Program { get; set; } = -1;
    /// <summary>
    /// IsDefault treats any non-null Name, even an empty one, as a change from default.
    /// </summary>
    public string? Name { get; set; }

    /// <summary>True when everything's at the "leave it alone" position - no overrides at all.</summary>
    public bool IsDefault => Volume is 100 && Pan == 0 && Reverb == 0 && Chorus == 0
        && !Mute && !Solo && Program < 0 && Bank == 0 && Octave == 0 && Name == null;
}
