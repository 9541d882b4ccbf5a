using System.IO.Packaging;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZALNEVIK.Core.Data;
using ZALNEVIK.Core.Lyrics;
using ZALNEVIK.Core.Midi;
using ZALNEVIK.Core.Settings;
using ZALNEVIK.Remote;

namespace ZALNEVIK.App.ViewModels;

public sealed partial class SettingsViewModel : ObservableObject
{
    /// <summary>What changes made by the save require, to be applied afterwards by
    /// the Settings view: a device change, a new or removed library root, preview
    /// routed elsewhere, language changed, media modules toggled, or effects mode changed.</summary>
    public sealed partial record Changes;

    /// <summary>Pair (key, name) for the pickers.</summary>
    public sealed record LiveOption(string Key, string Name);

    /// <summary>Beat-metronome sound with its display name.</summary>
    public sealed partial record MetronomeSoundChoice(MetronomeSound Sound, string Name);

    /// <summary>Count-in length, in bars.</summary>
    public sealed partial record CountInChoice(int Bars, string Name);

    /// <summary>Pair (seconds, name) for the QR-code time picker.</summary>
    public sealed record QrOption(int Seconds, string Name);

    /// <summary>Pair (key, name) for the QR position corners.</summary>
    public sealed record CornerOption(string Key, string Name);

    /// <summary>
    /// The kinds of colour that can be set for the stage display, one per member.
    /// </summary>
    public enum StageColorKind
    {
        /// <summary>
        /// Members take implicit values from 0 in declaration order, so inserting a member here
        /// shifts the number of every later one. Add new kinds at the end.
        /// </summary>
        Background, Text, CurrentLine, Highlight, SungLine, Title, Artist, LeadIn, Chord,
        /// <summary>
        /// Voice1 to Voice4 and Together come last, after the general display colours.
        /// </summary>
        Voice1, Voice2, Voice3, Voice4, Together
    }
}
