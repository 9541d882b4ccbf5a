/*
 * Reacts to settings changes for the settings view model and defines the shortcut row type used in
 * its key-binding list. Choosing a theme resets customized stage colors and tells the user, while
 * choosing an output device re-resolves the device used for the delay setting and raises
 * notifications for every device-dependent property. Changing chord notation refreshes the chord
 * previews, and every stage color change triggers a stage color refresh.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ZALNEVIK.App.Services;
using ZALNEVIK.Audio;
using ZALNEVIK.Core.I18n;

namespace ZALNEVIK.App.ViewModels;

public sealed partial class SettingsViewModel : ObservableObject
{
    // ------------------------------------------------------------------ tipi interni

    public sealed partial record LanguageChoice(string Code, string Name);
    public sealed partial record DeviceChoice(string Id, string Name);

    public sealed partial class ShortcutRow : ObservableObject
    {
        /// <summary>
        /// The gesture is written to the backing field, so building a row raises no change
        /// notifications.
        /// </summary>
        public ShortcutRow(string action, string name, string gesture)
        {
            Action = action;
            Name = name;
            _gesture = gesture;
        }

        public string Action { get; }
        public string Name { get; }

        /// <summary>
        /// A gesture change also raises Display, so the row text follows a new combination.
        /// </summary>
        [ObservableProperty, NotifyPropertyChangedFor(nameof(Display))]
        private string _gesture;

        /// <summary>
        /// Toggling capture switches Display between the key prompt and the formatted gesture.
        /// </summary>
        [ObservableProperty, NotifyPropertyChangedFor(nameof(Display))]
        private bool _isCapturing;

        /// <summary>Come si legge nella riga: la combinazione, oppure "Premi un tasto…" mentre si sceglie.</summary>
        public string Display => IsCapturing
            ? L.T("Premi un tasto… (Esc annulla, Canc toglie)")
            : Hotkeys.Display(Gesture);
    }

    // ------------------------------------------------------------------ ciò che si vede e si sente

    partial void OnSelectedThemeChanged(ThemeChoice value)
    {
        // When the colors are already standard, the theme change leaves them alone and shows no
        // dialog.
        if (StageColorsAreStandard()) return;

        ResetStageColors();
        _dialogs.Info(L.T("Tema"),
            L.T("Con il nuovo tema i colori dello schermo testi tornano quelli di serie."));
    }

    // ------------------------------------------------------------------ uscita audio

    partial void OnSelectedDeviceChanged(DeviceChoice value)
    {
        // The resolved ID is stored first, so the notifications below re-read OutputDelayMs for
        // the new device.
        _delayDeviceId = AudioDevices.ResolveOutputId(value.Id);
        OnPropertyChanged(nameof(OutputDelayMs));
        OnPropertyChanged(nameof(CanSetOutputDelay));
        OnPropertyChanged(nameof(IsAsioSelected));
        OnPropertyChanged(nameof(CanSetAudioLatency));
        // The ASIO panel command's availability can change with the selected device.
        ShowAsioPanelCommand.NotifyCanExecuteChanged();
    }

    // ------------------------------------------------------------------ i testi

    partial void OnChordNotationChanged(string value)
    {
        // Both previews are rendered in the chosen notation, so they must be re-read.
        OnPropertyChanged(nameof(PreviewSungChords));
        OnPropertyChanged(nameof(PreviewChordsToSing));
    }

    // ------------------------------------------------------------------ stile del testo

    partial void OnHighlightColorChanged(string value) => RefreshStageColors();
    /// <summary>
    /// All stage color setters share the same refresh.
    /// </summary>
    partial void OnBackgroundColorChanged(string value) => RefreshStageColors();
    partial void OnTextColorChanged(string value) => RefreshStageColors();
    partial void OnCurrentLineColorChanged(string value) => RefreshStageColors();
    partial void OnSungLineColorChanged(string value) => RefreshStageColors();
    partial void OnTitleColorChanged(string value) => RefreshStageColors();
    partial void OnArtistColorChanged(string value) => RefreshStageColors();
    partial void OnLeadInColorChanged(string value) => RefreshStageColors();
    partial void OnChordColorChanged(string value) => RefreshStageColors();
}
