/*
 * Backs the settings window: it exposes the choices for audio devices, voice input, SoundFonts,
 * MIDI, optional modules, the remote server port, library folders, the idle-screen logo and stage
 * colors, and runs the commands behind its buttons. Module toggles all write into one shared
 * AppModules instance and then re-announce every property that depends on it. Most stage colors
 * are nullable overrides, where null means a standard color derived from the background or
 * highlight, and RefreshStageColors rebuilds the rows and preview from them. The idle logo is only
 * staged by its pick and remove commands; ApplyIdleLogo later writes it into an AppSettings.
 * Failures in commands are reported through _dialogs rather than thrown.
 */
using System.Collections.ObjectModel;
using System.Text.Json.Nodes;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZALNEVIK.App.Services;
using ZALNEVIK.Audio;
using ZALNEVIK.Audio.Midi;
using ZALNEVIK.Core;
using ZALNEVIK.Core.I18n;
using ZALNEVIK.Core.Library;
using ZALNEVIK.Core.Lyrics;
using ZALNEVIK.Core.Midi;
using ZALNEVIK.Core.Settings;
using Microsoft.Win32;

namespace ZALNEVIK.App.ViewModels;

public sealed partial class SettingsViewModel : ObservableObject
{
    [RelayCommand]
    private void TestMetronome()
    {
        // When the selected entry is the one shown for a saved device that is not currently
        // listed, the saved id is used instead, so the test still targets the configured device.
        var device = SelectedMetronomeDevice == _missingMetronomeShown
            ? _savedMetronomeDeviceId
            : SelectedMetronomeDevice!.Id;
        var preview = SelectedPreviewDevice == _missingPreviewShown
            ? _savedPreviewDeviceId
            : SelectedPreviewDevice!.Id;
        var id = MetronomeService.DeviceIdOf(device, preview);
        // _testMetronome may be null, in which case nothing plays and no error is shown; otherwise
        // a non-null string it returns is shown as an error.
        var error = _testMetronome?.Invoke(id, SelectedMetronomeSound.Sound, MetronomeVolume, MetronomeAccent);
        if (error != null) _dialogs.Error(error);
    }

    public ObservableCollection<DeviceChoice> VoiceInputs { get; }

    public ObservableCollection<VoiceOutputChoice> VoiceOutputs { get; }

    public IReadOnlyList<int> VoiceBuffers { get; }

    public IReadOnlyList<ChannelChoice> VoiceChannels { get; }

    /// <summary>
    /// Requires SelectedVoiceInput to be non-null; channel choice is turned off for ASIO device
    /// ids.
    /// </summary>
    public bool CanChooseVoiceChannel => !AsioIds.IsAsio(SelectedVoiceInput!.Id);

    public string VoiceChannelHint => L.T("Con un'interfaccia audio il microfono è spesso solo sull'ingresso 1: " +
                                          "scegli il canale sinistro, altrimenti la voce esce più bassa.");

    public string VoiceOutputHint => L.T("Con l'uscita del karaoke la voce si sente dalle casse insieme alla base, " +
                                         "segue il suo dispositivo e finisce nelle registrazioni del player. Il volume " +
                                         "generale vale solo per la base: la voce ha il suo volume nella finestra degli " +
                                         "effetti.");

    public string VoiceBufferHint => L.T("Più basso, meno ritardo fra la voce e le casse. " +
                                         "Se la voce gracchia o salta, rialzalo. " +
                                         "Con l'uscita del karaoke conta anche la latenza audio in uscita (scheda MIDI).");

    public string VoiceFeedbackHint => L.T("Attenzione all'innesco: se le casse sono vicine al microfono, il fischio " +
                                           "arriva subito. Tieni basso il volume della voce all'inizio.");

    public ObservableCollection<SoundFontChoice> SoundFonts { get; }

    public IReadOnlyList<int> Polyphonies { get; }

    public IReadOnlyList<EncodingChoice> MidiEncodings { get; }

    public IReadOnlyList<string> MidiOutputs { get; }

    public IReadOnlyList<string> MidiInputs { get; }

    public string[] Instruments { get; }

    public IReadOnlyList<int> Latencies { get; }

    /// <summary>
    /// True whenever the chosen output is not the first list entry, so the first entry is treated
    /// as the default choice; the same holds for UsesKeyboard.
    /// </summary>
    public bool UsesMidiPort => MidiOutput != MidiOutputs[0];

    public bool UsesKeyboard => MidiInput != MidiInputs[0];

    [RelayCommand]
    private void AddSoundFont()
    {
        var path = _dialogs.OpenFile(L.T("Aggiungi un SoundFont"), "SoundFont (*.sf2;*.sf3;*.dls)|*.sf2;*.sf3;*.dls");
        if (path == null) return;

        // Paths are compared ignoring case, so picking a file already in the list just selects it,
        // and FluidSynth.CanLoad runs only for paths that are new.
        var choice = SoundFonts.FirstOrDefault(f => string.Equals(f.Path, path, StringComparison.OrdinalIgnoreCase));
        if (choice is null)
        {
            if (!FluidSynth.CanLoad(path))
            {
                _dialogs.Error(L.T("Questo SoundFont non si può leggere."));
                return;
            }

            choice = new SoundFontChoice(path, Path.GetFileNameWithoutExtension(path));
            SoundFonts.Add(choice);
        }

        SelectedSoundFont = choice;
    }

    /// <summary>
    /// Only entries with a path can be removed, so an entry with a null Path, such as the first one
    /// that RemoveSoundFont falls back to, stays in the list.
    /// </summary>
    private bool CanRemoveSoundFont() => SelectedSoundFont?.Path != null;

    [RelayCommand(CanExecute = nameof(CanRemoveSoundFont))]
    private void RemoveSoundFont()
    {
        var removed = SelectedSoundFont;
        // The selection moves to the first entry before the removal so that SelectedSoundFont
        // never refers to an item that is no longer in SoundFonts.
        SelectedSoundFont = SoundFonts[0];
        SoundFonts.Remove(removed!);
    }

    /// <summary>
    /// Bounds exposed to the view for the font scale and lyrics line count sliders.
    /// </summary>
    public int MinFontScale => 1;
    public int MaxFontScale => 9;
    public int MinLyricsLines => 2;
    public int MaxLyricsLines => 6;

    /// <summary>
    /// Setters such as SetSingers or SetPhones can change several flags at once, and EffectsOn,
    /// ServerOn and CanChooseBattle are derived from them, so after each change every
    /// module-related property is re-announced rather than only the one that was set.
    /// </summary>
    private void SetModule(Action<AppModules> change)
    {
        change(_modules);
        foreach (var property in new[]
                 {
                     nameof(ModulePreview), nameof(ModuleSecondPlaylist), nameof(ModuleStats), nameof(ModuleRecording),
                     nameof(ModulePresentations), nameof(ModuleQuiz), nameof(ModuleMusicProgram), nameof(ModuleSingers),
                     nameof(ModulePhones), nameof(ModuleControl), nameof(ModuleBattle), nameof(ModuleBackground),
                     nameof(EffectsOff), nameof(EffectsSimple), nameof(EffectsFull),
                     nameof(EffectsOn), nameof(PhonesOn), nameof(ControlOn), nameof(CanChooseBattle), nameof(ServerOn),
                 })
        {
            OnPropertyChanged(property);
        }
    }

    public bool ModulePreview
    {
        get => _modules.Preview;
        set => SetModule(m => m.Preview = value);
    }

    public bool ModuleSecondPlaylist
    {
        get => _modules.SecondPlaylist;
        set => SetModule(m => m.SecondPlaylist = value);
    }

    public bool ModuleRecording
    {
        get => _modules.Recording;
        set => SetModule(m => m.Recording = value);
    }

    public bool ModulePresentations
    {
        get => _modules.Presentations;
        set => SetModule(m => m.Presentations = value);
    }

    public bool ModuleQuiz
    {
        get => _modules.Quiz;
        set => SetModule(m => m.Quiz = value);
    }

    public bool ModuleMusicProgram
    {
        get => _modules.MusicProgram;
        set => SetModule(m => m.MusicProgram = value);
    }

    public bool ModuleBackground
    {
        get => _modules.Background;
        set => SetModule(m => m.Background = value);
    }

    public bool ModuleSingers
    {
        get => _modules.Singers;
        set => SetModule(m => m.SetSingers(value));
    }

    public bool ModulePhones
    {
        get => _modules.SingersPhones;
        set => SetModule(m => m.SetPhones(value));
    }

    public bool ModuleControl
    {
        get => _modules.SingersControl;
        set => SetModule(m => m.SetControl(value));
    }

    public bool ModuleBattle
    {
        get => _modules.Battle;
        set => SetModule(m => m.SetBattle(value));
    }

    public bool ModuleStats
    {
        get => _modules.Stats;
        set => SetModule(m => m.SetStats(value));
    }

    public bool EffectsOff
    {
        get => _modules.Effects == "Off";
        // Only a true value acts, so when one of the three radio-style options is checked, the
        // false set on the previously checked one leaves Effects unchanged.
        set { if (value) SetModule(m => m.Effects = "Off"); }
    }

    public bool EffectsSimple
    {
        get => _modules.Effects == "Simple";
        set { if (value) SetModule(m => m.Effects = "Simple"); }
    }

    public bool EffectsFull
    {
        get => _modules.Effects == "Full";
        set { if (value) SetModule(m => m.Effects = "Full"); }
    }

    public bool EffectsOn => _modules.EffectsOn;

    public bool PhonesOn => _modules.PhonesOn;

    public bool ControlOn => _modules.ControlOn;

    /// <summary>
    /// Battle can be picked only when phone singers are enabled and no battle is already running.
    /// </summary>
    public bool CanChooseBattle => _modules.SingersPhones && !BattleRunning;

    public bool ServerOn => _modules.PhonesOn || _modules.ControlOn;

    public bool BattleRunning { get; }

    public bool CanChangeSingers => !BattleRunning;

    public bool CanEditPort { get; }

    public bool CanEditPin { get; }

    /// <summary>
    /// Remote settings count as locked as soon as either the port or the PIN cannot be edited.
    /// </summary>
    public bool IsRemoteLocked => !CanEditPort || !CanEditPin;

    public IReadOnlyList<QrOption> StageQrOptions
    {
        get
        {
            // -1 stands for never and 0 for always; if the current value is not in the list it is
            // put before the trailing 0, so 45 gives -1, 10, 20, 30, 60, 45, 0 and the saved
            // choice stays selectable.
            int[] seconds = [-1, 10, 20, 30, 60, 0];
            if (!seconds.Contains(StageQrSeconds)) seconds = [.. seconds[..^1], StageQrSeconds, 0];
            return [.. seconds.Select(s => new QrOption(s, s switch
            {
                -1 => L.T("Mai"),
                0 => L.T("Sempre"),
                _ => L.T("Primi {0} secondi di ogni brano", s),
            }))];
        }
    }

    public IReadOnlyList<CornerOption> StageQrCorners { get; }

    public bool IsStageQrOn => StageQrSeconds != -1;

    public int MaxLockHoldSeconds => AppSettings.MaxLockHoldSeconds;

    public int MaxAutoLockSeconds => AppSettings.MaxAutoLockSeconds;

    private bool TryParsePort(out int port)
    {
        // Ports below 1024 or above 65535 are rejected: "80" parses but fails, and "abc" fails to
        // parse.
        if (int.TryParse(Port, out port))
            return port is >= 1024 and <= 65535;
        return false;
    }

    public bool ValidatePort()
    {
        // The check passes when the port cannot be edited or no server module is on, so an invalid
        // value in an unused field does not block saving; otherwise an error is shown and false
        // returned.
        if (!CanEditPort || !ServerOn || TryParsePort(out _)) return true;

        _dialogs.Error(L.T("La porta deve essere un numero fra 1024 e 65535."));
        return false;
    }

    [RelayCommand]
    private void ConfigureFirewall()
    {
        if (!TryParsePort(out var port))
        {
            _dialogs.Error(L.T("La porta deve essere un numero fra 1024 e 65535."));
            return;
        }

        // Any existing rule with this name is deleted first, with its output discarded, and an
        // inbound TCP allow rule for the port is added on the private and domain profiles; "&"
        // runs the add whether or not the delete succeeded, and the runas verb, which needs
        // UseShellExecute, asks for elevation.
        var psi = new System.Diagnostics.ProcessStartInfo("cmd.exe",
            "/c netsh advfirewall firewall delete rule name=\"SolsaVex\" >nul & " +
            $"netsh advfirewall firewall add rule name=\"SolsaVex\" dir=in action=allow protocol=TCP localport={port} profile=private,domain")
        {
            UseShellExecute = true,
            Verb = "runas",
            WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden,
        };
        try
        {
            using var process = System.Diagnostics.Process.Start(psi)!;
            process.WaitForExit();
            // cmd /c returns the exit code of its last command, so this reflects whether adding
            // the rule succeeded.
            if (process.ExitCode == 0)
                _dialogs.Info(L.T("Firewall"),
                    L.T("Porta {0} aperta per le reti private. Se Windows considera la rete \"Pubblica\", " +
                        "i cellulari restano bloccati: impostala come \"Privata\".", port));
            else
                _dialogs.Error(L.T("Configurazione del firewall non riuscita."));
        }
        catch (System.ComponentModel.Win32Exception)
        {
        }
    }

    [RelayCommand]
    private void AddRoot()
    {
        // The folder picker opens at the most recently added root.
        var folder = _dialogs.PickFolder(L.T("Cartella dei brani"), LibraryRoots.LastOrDefault());
        if (folder == null) return;
        // When CoveringRoot returns an existing root for the chosen folder, nothing is added; that
        // root is reported and selected instead.
        var covering = LibraryPaths.CoveringRoot(folder, LibraryRoots);
        if (covering != null)
        {
            _dialogs.Info(L.T("Cartella dei brani"), L.T("Percorso già presente nella libreria: {0}", covering));
            SelectedRoot = covering;
            return;
        }

        // Roots that AskRemoveCovered returns are removed before the new folder is added.
        foreach (var redundant in LibraryViewModel.AskRemoveCovered(_dialogs, folder, LibraryRoots))
            LibraryRoots.Remove(redundant);

        LibraryRoots.Add(folder);
        SelectedRoot = folder;
    }

    [RelayCommand]
    private void RemoveRoot()
    {
        if (SelectedRoot is not { } root) return;
        // The count shown in the confirmation comes from _countRemovable, given the root and the
        // roots that would remain; if it throws, the message is shown and the root stays.
        var remaining = LibraryRoots.Where(x => x != root).ToList();
        int count;
        try
        {
            count = _countRemovable(root, remaining);
        }
        catch (Exception ex)
        {
            _dialogs.Error(ex.Message);
            return;
        }

        if (_dialogs.Confirm(L.T("Togli dalla libreria"), LibraryViewModel.RemoveRootMessage(root, count)))
            LibraryRoots.Remove(root);
    }

    [RelayCommand]
    private void PickRecordingFolder()
    {
        var folder = _dialogs.PickFolder(L.T("Cartella delle registrazioni"), RecordingFolder);
        if (folder != null) RecordingFolder = folder;
    }

    [RelayCommand]
    private void OpenRecordingFolder()
    {
        try
        {
            RecordingViewModel.OpenFolder(RecordingFolder);
        }
        catch (Exception ex)
        {
            _dialogs.Error(ex.Message);
        }
    }

    [RelayCommand]
    private void PickMusicProgramFolder()
    {
        var folder = _dialogs.PickFolder(L.T("Cartella dei programmi musicali"), MusicProgramFolder);
        if (folder != null) MusicProgramFolder = folder;
    }

    /// <summary>
    /// An empty string means no folder is set, which disables the open command.
    /// </summary>
    private bool HasMusicProgramFolder() => MusicProgramFolder.Length > 0;

    [RelayCommand(CanExecute = nameof(HasMusicProgramFolder))]
    private void OpenMusicProgramFolder()
    {
        try
        {
            RecordingViewModel.OpenFolder(MusicProgramFolder);
        }
        catch (Exception ex)
        {
            _dialogs.Error(ex.Message);
        }
    }

    public int MaxIdleNextSingers => IdleScreen.MaxNextSingers;

    public int MaxScreenNameLength => IdleScreen.MaxScreenNameLength;

    [RelayCommand]
    private void PickIdleLogo()
    {
        var picked = _dialogs.OpenFile(L.T("Logo del locale"), IdleScreen.LogoFilter(L.T("Immagini")));
        if (picked == null) return;

        // The image is decoded first so that a codec hint is shown only when decoding actually
        // failed or produced an image at most 1 pixel wide; a usable image is kept even if
        // CodecCheck reports something missing.
        var image = QueueViewModel.LoadImage(picked);
        var missing = CodecCheck.MissingForLogo(picked);
        if (missing is not null)
        {
            if (image is null || image.PixelWidth <= 1)
            {
                if (_dialogs.Confirm(L.T("Logo del locale"),
                        L.T("Questa immagine non si può leggere.") + " " + CodecCheck.Hint(missing) + "\n\n"
                        + L.T("Aprire la pagina nel Microsoft Store?")))
                    CodecCheck.OpenStore(missing);
                return;
            }
        }

        // Reached when no codec is reported missing but the file still could not be loaded.
        if (image is null)
        {
            _dialogs.Error(L.T("Questa immagine non si può leggere."));
            return;
        }

        // Only the staged path and the changed flag are set here; nothing is written to disk until
        // ApplyIdleLogo runs.
        _idleLogoPath = picked;
        _idleLogoChanged = true;
        IdleLogoPreview = image;
    }

    private bool HasIdleLogo() => IdleLogoPreview is not null;

    [RelayCommand(CanExecute = nameof(HasIdleLogo))]
    private void RemoveIdleLogo()
    {
        // A null path with the changed flag set tells ApplyIdleLogo to delete the stored logo.
        _idleLogoPath = null;
        _idleLogoChanged = true;
        IdleLogoPreview = null;
    }

    /// <summary>Un logo mancato non deve impedire di salvare il resto delle Preferenze.</summary>
    private void ApplyIdleLogo(AppSettings s)
    {
        // Without a staged change, the settings' IdleLogo is left exactly as it was.
        if (!_idleLogoChanged) return;
        try
        {
            if (_idleLogoPath is null)
            {
                IdleScreen.DeleteLogo(AppPaths.DataDir);
                s.IdleLogo = null;
            }
            else
            {
                s.IdleLogo = IdleScreen.SaveLogo(_idleLogoPath, AppPaths.DataDir);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // Only IO, access and argument errors are caught; in that case s.IdleLogo keeps its
            // previous value.
            _dialogs.Error(L.T("Il logo non si può salvare: {0}", ex.Message));
        }
    }

    /// <summary>
    /// Background and Highlight always hold explicit values; every other kind falls back to
    /// StandardColor when its override is null, and voice kinds index _voiceColors by their offset
    /// from Voice1, so Voice1 reads index 0.
    /// </summary>
    private string ColorOf(StageColorKind kind) => kind switch
    {
        StageColorKind.Background => BackgroundColor,
        StageColorKind.Title => TitleColor ?? StandardColor(kind),
        StageColorKind.Artist => ArtistColor ?? StandardColor(kind),
        StageColorKind.SungLine => SungLineColor ?? StandardColor(kind),
        StageColorKind.CurrentLine => CurrentLineColor ?? StandardColor(kind),
        StageColorKind.Highlight => HighlightColor,
        StageColorKind.Text => TextColor ?? StandardColor(kind),
        StageColorKind.LeadIn => LeadInColor ?? StandardColor(kind),
        StageColorKind.Chord => ChordColor ?? StandardColor(kind),
        _ => _voiceColors[kind - StageColorKind.Voice1] ?? StandardColor(kind),
    };

    /// <summary>
    /// Text, SungLine and Artist are derived from the current background, LeadIn and Chord follow
    /// the highlight, and voice kinds come from DuetColors.Defaults, so kinds left null change
    /// color when the background or highlight changes.
    /// </summary>
    private string StandardColor(StageColorKind kind) => kind switch
    {
        StageColorKind.Background => "#000000",
        StageColorKind.Highlight => "#F97316",
        StageColorKind.Text => StageColors.AutoText(BackgroundColor),
        StageColorKind.SungLine => StageColors.AutoSung(BackgroundColor),
        StageColorKind.Artist => StageColors.AutoArtist(BackgroundColor),
        StageColorKind.LeadIn or StageColorKind.Chord => HighlightColor,
        >= StageColorKind.Voice1 => DuetColors.Defaults[kind - StageColorKind.Voice1],
        _ => StageColors.Ink(BackgroundColor),
    };

    /// <summary>
    /// Uses the same literals as StandardColor and ResetStageColors, so these three must change
    /// together or the reset command will stay enabled after a reset.
    /// </summary>
    private bool StageColorsAreStandard() =>
        HighlightColor == "#F97316"
        && BackgroundColor == "#000000"
        && TextColor == null
        && CurrentLineColor == null
        && SungLineColor == null && TitleColor == null && ArtistColor == null
        && LeadInColor == null
        && ChordColor == null
        && _voiceColors.SequenceEqual(DuetColors.Defaults);

    private void RefreshStageColors()
    {
        // Rows are refreshed before the preview is rebuilt; the preview also gets a color mixed
        // from the background and its ink.
        foreach (var row in StageColorRows.Concat(VoiceColorRows)) row.Hex = ColorOf(row.Kind);
        StagePreview = new StagePreviewColors(BackgroundColor,
            ColorOf(StageColorKind.Title), ColorOf(StageColorKind.Artist),
            ColorOf(StageColorKind.SungLine), ColorOf(StageColorKind.CurrentLine), HighlightColor,
            ColorOf(StageColorKind.Text), ColorOf(StageColorKind.LeadIn),
            StageColors.Mix(BackgroundColor, StageColors.Ink(BackgroundColor), 34),
            ColorOf(StageColorKind.Chord));
        // CanResetStageColors depends on all these values, so the reset command's enabled state is
        // re-evaluated on every refresh.
        ResetStageColorsCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand]
    private void EditStageColor(StageColorRow row)
    {
        var title = row.Kind switch
        {
            StageColorKind.Background => L.T("Colore dello sfondo"),
            StageColorKind.Highlight => L.T("Colore delle sillabe cantate"),
            StageColorKind.Text => L.T("Colore del testo"),
            StageColorKind.CurrentLine => L.T("Colore della riga da cantare"),
            StageColorKind.SungLine => L.T("Colore delle righe già cantate"),
            StageColorKind.Artist => L.T("Colore dell'artista"),
            StageColorKind.LeadIn => L.T("Colore della barra di attesa"),
            StageColorKind.Together => L.T("Colore delle voci insieme"),
            StageColorKind.Chord => L.T("Colore degli accordi"),
            StageColorKind.Title => L.T("Colore del titolo"),
            _ => L.T("Colore della voce {0}", (int)row.Kind - (int)StageColorKind.Voice1 + 1),
        };
        var standard = StandardColor(row.Kind);
        // A null result means the dialog was cancelled, and nothing changes.
        var picked = _dialogs.PickColor(title, row.Hex, standard);
        if (picked is null) return;

        // Picking exactly the standard color stores null, so the kind keeps following the
        // background or highlight; Background, Highlight and voice colors store the picked value
        // because they have no null fallback here.
        var value = picked == standard ? null : picked;
        switch (row.Kind)
        {
            case StageColorKind.Background: BackgroundColor = picked; break;
            case StageColorKind.Highlight: HighlightColor = picked; break;
            case StageColorKind.Text: TextColor = value; break;
            case StageColorKind.CurrentLine: CurrentLineColor = value; break;
            case StageColorKind.SungLine: SungLineColor = value; break;
            case StageColorKind.Artist: ArtistColor = value; break;
            case StageColorKind.LeadIn: LeadInColor = value; break;
            case StageColorKind.Chord: ChordColor = value; break;
            case StageColorKind.Title: TitleColor = value; break;
            // Writing an array element raises no property change, so the rows and preview are
            // refreshed here explicitly.
            default: _voiceColors[row.Kind - StageColorKind.Voice1] = picked; RefreshStageColors(); break;
        }
    }

    [RelayCommand(CanExecute = nameof(CanResetStageColors))]
    private void ResetStageColors()
    {
        // These literals match StandardColor and StageColorsAreStandard.
        HighlightColor = "#F97316";
        BackgroundColor = "#000000";
        TextColor = CurrentLineColor = SungLineColor =
            TitleColor = ArtistColor =
            LeadInColor = ChordColor = null;
        // A new array is built from the defaults, so later voice edits do not write into
        // DuetColors.Defaults.
        _voiceColors = [.. DuetColors.Defaults];
        RefreshStageColors();
    }

    /// <summary>
    /// The reset command is enabled only while some color differs from the standard set.
    /// </summary>
    private bool CanResetStageColors() => !StageColorsAreStandard();

}
