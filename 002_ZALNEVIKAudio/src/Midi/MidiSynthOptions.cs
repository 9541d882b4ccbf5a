using ZALNEVIK.Core.Midi;
using ZALNEVIK.Core.Settings;

namespace ZALNEVIK.Audio.Midi;

/// <summary>I parametri del synth SoundFont presi dalle impostazioni.</summary>
public static class MidiSynthOptions
{
    /// <summary>Dove GeneralUser GS sta accanto all'eseguibile. Gli altri percorsi si risolvono a runtime
    /// (<see cref="Resolve"/>), perché l'utente li cambia.</summary>
    public static readonly string DefaultSoundFont = Path.Combine(AppContext.BaseDirectory, "SoundFonts", "GeneralUser-GS.sf2");

    /// <summary>
    /// Replaced by Apply. It may name a file that no longer exists, which Resolve checks.
    /// </summary>
    public static string SoundFontPath { get; private set; } = DefaultSoundFont;
    /// <summary>Il banco che quel brano dichiara di voler, se c'è e si apre: sennò quello delle impostazioni, infine quello di default.</summary>
    public static string Resolve(string? songSoundFont)
        => new[] { songSoundFont, SoundFontPath }.FirstOrDefault(p => !string.IsNullOrEmpty(p) && File.Exists(p))
           ?? DefaultSoundFont;

    public static double OutputDelayMs { get; private set; }

    public sealed record Values(int GainDb, int Polyphony, bool Reverb, int ReverbPercent, bool Chorus, int ChorusPercent);

    public static Values Current { get; private set; } = new(0, 256, true, 100, true, 100);

    public static void Apply(AppSettings s)
    {
        // With no SoundFont set, the bundled default is used.
        SoundFontPath = s.MidiSoundFont ?? DefaultSoundFont;
        OutputDelayMs = s.MidiOutputDelayMs;
        Current = new Values(s.MidiGainDb, s.MidiPolyphony, s.MidiReverb, s.MidiReverbPercent, s.MidiChorus, s.MidiChorusPercent);
    }
}
