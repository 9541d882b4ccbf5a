using System.ComponentModel;
using ZALNEVIK.Core.Data;

namespace ZALNEVIK.Core.Data;

/// Βάση για γραμμές με ρυθμιζόμενο pitch σε ημιτόνια· ειδοποιεί για κάθε αλλαγή.
public abstract class PitchedEntry : INotifyPropertyChanged
{
    private int _pitch;

    public int Pitch
    {
        get => _pitch;
        set
        {
            // Setting the same value raises no event, so bound views are not refreshed for
            // nothing.
            if (_pitch == value)
            {
                return;
            }

            _pitch = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Pitch)));
            // PitchText derives from Pitch, so it is announced too or the display keeps the old
            // text.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PitchText)));
        }
    }

    /// <summary>
    /// Formatted text of Pitch, e.g. 2 gives "+2".
    /// </summary>
    public string PitchText => FormatPitch(Pitch);
    public event PropertyChangedEventHandler? PropertyChanged;

    /// Το pitch με πρόσημο, π.χ. `+2`, `-3`· το μηδέν ως `0`.
    public static string FormatPitch(int semitones) => semitones == 0 ? "0" : semitones.ToString("+0;-0");
}
