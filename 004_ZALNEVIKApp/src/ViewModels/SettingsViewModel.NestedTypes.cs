using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ZALNEVIK.App.ViewModels;

/// <summary>
/// View model for the Settings modal.
/// </summary>
public sealed partial class SettingsViewModel : ObservableObject
{
    /// <summary>A UI-language choice: <c>Code</c> is the stored language value, <c>Name</c> its display name.</summary>
    public sealed partial record LanguageChoice;

    /// <summary>A voice output choice for the Audio settings: its kind, device id and display name.</summary>
    public sealed partial record VoiceOutputChoice(string Kind, string Id, string Name);

    /// <summary>A combo-box choice pairing a channel count / output mode with its display name.</summary>
    public sealed partial record ChannelChoice(int Value, string Name);

    /// <summary>A colour-theme choice for the Settings "Window" picker: a theme code with its display name.</summary>
    public sealed partial record ThemeChoice(string Code, string Name);

    /// <summary>A UI-scale choice for the Settings "Window" picker: a whole percentage with its display name.</summary>
    public sealed partial record UiScaleChoice(int Percent, string Name);

    /// <summary>One editable colour row in the Settings stage page, holding its colour as a hex string.</summary>
    public sealed partial class StageColorRow : ObservableObject
    {
        /// <summary>
        /// Hex starts empty rather than null, so bindings and string handling never see null before
        /// a colour is loaded; callers set the real value afterwards.
        /// </summary>
        public StageColorRow(StageColorKind kind, string name) { Kind = kind; Name = name; _hex = ""; }
        /// <summary>
        /// Kind is fixed at construction so a row keeps its link to the stage colour it edits while
        /// only its hex text changes.
        /// </summary>
        public StageColorKind Kind { get; }
        public string Name { get; }
        /// <summary>
        /// The generated Hex property raises change notification, so edits in the colour box reach
        /// the view model and any preview bound to it without an explicit refresh.
        /// </summary>
        [ObservableProperty] private string _hex;
    }

    /// <summary>The stage colours, as hex strings, used to paint the stage preview.</summary>
    public sealed record StagePreviewColors(
        string Background, string Title, string Artist, string Sung, string Current,
        string Highlight, string Text, string LeadIn, string Track, string Chord);

    /// <summary>Settings-edit outputs the view needs to apply: removed and added media-folder roots, a device
    /// switch, a preview device switch, a UI-language change, a module change and an effects-mode change.</summary>
    public sealed partial record Changes(IReadOnlyList<string> RemovedRoots, IReadOnlyList<string> AddedRoots,
                                 bool DeviceChanged, bool PreviewDeviceChanged, bool LanguageChanged,
                                 bool ModulesChanged = false, bool EffectsModeChanged = false)
    {
        /// <summary>True when any media-folder root was added or removed.</summary>
        public bool RootsChanged => RemovedRoots.Count > 0 || AddedRoots.Count > 0;
    }
}
