using ZALNEVIK.Core.I18n;

namespace ZALNEVIK.Core.Midi;

/// <summary>How hard a part is to sing, from the span of its melody.</summary>
public static class MelodyRange
{
    /// <summary>The melody's extent in semitones (robust: ignores the top and bottom 1% of
    /// notes, so a grace note at the edge doesn't count); null if there's nothing to judge by.</summary>
    public static int? Semitones(MidiFile file, int channel)
    {
        // Every note-on is counted, repeats included, so the trim is taken over notes, not
        // distinct pitches.
        var pitches = file.Events.Where(e => e.IsNoteOn && e.Channel == channel)
            .Select(e => e.Data1).Order().ToArray();
        // Fewer than eight notes are too few to judge.
        if (pitches.Length < 8) return null;
        // Integer division: under 200 notes trims one from each end at most; below 100 notes
        // nothing is trimmed.
        var trim = pitches.Length / 100;
        return pitches[^(trim + 1)] - pitches[trim];
    }

    /// <summary>A human judgment of a span, in words (e.g. "Estensione 10 semitoni (facile)").</summary>
    public static string Text(int semitones) =>
        L.T("Estensione {0} semitoni ({1})", semitones,
            semitones <= 12 ? L.T("facile") : semitones <= 16 ? L.T("media") : semitones <= 19 ? L.T("impegnativa") : L.T("difficile"));
}
