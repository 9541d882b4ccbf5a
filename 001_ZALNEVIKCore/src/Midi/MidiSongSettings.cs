using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZALNEVIK.Core.Midi;

/// <summary>
/// What the user set for one MIDI song: the mix of its 16 channels, the melody channel chosen by
/// hand, the SoundFont and the code page of its lyrics. Saved as JSON in <c>song_meta.midi</c>.
/// </summary>
public sealed class MidiSongSettings
{
    /// <summary>The guide voice of a karaoke MIDI sings on channel 4, index 3.</summary>
    public const int GuideChannel = 3;

    public MidiChannelMix[] Channels { get; set; } = [.. Enumerable.Range(0, 16).Select(_ => new MidiChannelMix())];
    /// <summary>Channel index of the melody; null lets it be found from the lyrics.</summary>
    public int? MelodyChannel { get; set; }
    /// <summary>SoundFont path; null means the one in the options.</summary>
    public string? SoundFont { get; set; }
    /// <summary>Code page of the lyrics; null means the one in the options.</summary>
    public int? CodePage { get; set; }

    [JsonIgnore]
    public bool GuideOn => IsAudible(GuideChannel);

    /// <summary>Not muted, and not left out by another channel's solo.</summary>
    public bool IsAudible(int ch) => !Channels[ch].Mute && (Channels[ch].Solo || !Channels.Any(o => o.Solo));

    public void SetAudible(int ch, bool on)
    {
        var m = Channels[ch];
        m.Mute = !on;
        // While others are soloed, a channel is heard only by joining the solo.
        if (on && !m.Solo && Channels.Any(o => o.Solo)) m.Solo = true;
    }

    public void SetGuide(bool on) => SetAudible(GuideChannel, on);

    /// <summary>Mutes every channel <paramref name="keep"/> turns down, unmutes the rest and clears every solo.</summary>
    public void KeepOnly(Func<int, bool> keep)
    {
        for (var ch = 0; ch < Channels.Length; ch++)
        {
            Channels[ch].Mute = !keep(ch);
            Channels[ch].Solo = false;
        }
    }

    public MidiSongSettings WithGuide(bool on)
    {
        var copy = Clone();
        copy.SetGuide(on);
        return copy;
    }

    /// <summary>A copy with the guide voice on or off as it is in <paramref name="other"/>.</summary>
    public MidiSongSettings WithGuideOf(MidiSongSettings other) => WithGuide(other.GuideOn);

    public MidiSongSettings Clone() => FromJson(ToJson());

    public string ToJson() => JsonSerializer.Serialize(this);

    /// <summary>Settings from their JSON; null gives the defaults.</summary>
    public static MidiSongSettings FromJson(string? json)
    {
        if (json == null) return new();
        var s = JsonSerializer.Deserialize<MidiSongSettings>(json) ?? new();
        foreach (var m in s.Channels)
        {
            // Files from before the per-instrument octave kept a transpose in semitones: it
            // becomes the nearest octave.
            if (m.Octave == 0) m.Octave = (int)Math.Round(m.LegacyTranspose / 12.0, MidpointRounding.AwayFromZero);
            m.LegacyTranspose = 0;
        }
        return s;
    }
}
