/*
 * Edits the voice effects settings and passes each change on to the running microphone chain. The
 * constructor builds the effect modules, twelve note toggles, the fun voice list and the preset
 * list, and hands each child this view model. It then starts a dispatcher timer that copies meter
 * readings into observable properties until Dispose stops it. Every change puts a new effects
 * object into the shared settings instead of altering the old one, then calls Service.Update and
 * the save action, and then calls Refresh on the children that show the changed values. Presets
 * are keyed either by a built-in id or by UserPrefix plus the user's name.
 */
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZALNEVIK.App.Services;
using ZALNEVIK.Core.Effects;
using ZALNEVIK.Core.I18n;
using ZALNEVIK.Core.Midi;
using ZALNEVIK.Core.Settings;

namespace ZALNEVIK.App.ViewModels;

/// <summary>
/// The voice effects window over <see cref="VoiceFxService"/>: the effects one by one, the presets
/// (built-in and the user's own), the auto-tune notes, the fun voices, the levels and the meters.
/// Every change goes straight to the settings and to the running microphone.
/// </summary>
public sealed partial class VoiceFxViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// The settings object is shared with the rest of the program and changed in place. Every
    /// change that goes through this class ends by calling _save to write it out.
    /// </summary>
    private readonly AppSettings _settings;
    private readonly Action _save;
    private readonly IDialogs _dialogs;
    /// <summary>
    /// Ticks on the dispatcher of the thread that builds this view model, so the meter properties
    /// are set on that thread.
    /// </summary>
    private readonly DispatcherTimer _timer;

    public VoiceFxViewModel(VoiceFxService service, AppSettings settings, Action save, IDialogs dialogs)
    {
        Service = service;
        _settings = settings;
        _save = save;
        _dialogs = dialogs;
        Modules = BuildModules();
        // One toggle per pitch class 0 to 11, the same numbers that IsNoteOn tests as bits of the
        // scale mask.
        Notes = [.. Enumerable.Range(0, 12).Select(pc => new NoteToggle(this, pc))];
        // Natural is put in front of the fun presets, so the list starts with the choice that
        // stands for none.
        FunVoices = [.. VoiceFxPresets.Fun.Prepend(VoiceFxPresets.Natural)
            .Select(id => new FunVoiceChoice(this, id, VoiceFxPresets.NameOf(id)))];
        // Built from the settings as they are now; SavePreset and DeletePreset rebuild it through
        // RefreshPresets.
        Presets = PresetList();
        // The meters are read a few times a second while the window is open.
        _timer = new DispatcherTimer(TimeSpan.FromMilliseconds(60), DispatcherPriority.Background,
            (_, _) => ReadMeters(), Dispatcher.CurrentDispatcher);
        // Stopped only by Dispose; until then it reads Service.Meters about sixteen times a
        // second.
        _timer.Start();
    }

    /// <summary>On/off, bypass, the problem to show, the microphone's name and the latency.</summary>
    public VoiceFxService Service { get; }

    /// <summary>The simple effects level: the fun voices and the presets only.</summary>
    public bool IsSimple => _settings.Modules.EffectsSimple;

    /// <summary>
    /// The live effects object in the settings. Edit and Load put a new object in its place, so a
    /// reference kept from an earlier read is no longer the one in use.
    /// </summary>
    public VoiceFxSettings Current => _settings.VoiceFx;

    public IReadOnlyList<FxModule> Modules { get; }
    public IReadOnlyList<NoteToggle> Notes { get; }
    public IReadOnlyList<FunVoiceChoice> FunVoices { get; }

    /// <summary>Edits a copy of the effects and puts it in place, in the settings and in the microphone.</summary>
    public void Edit(Action<VoiceFxSettings> change)
    {
        // Cloning first leaves the object in the settings untouched if change throws; only the
        // finished copy is stored.
        var copy = Current.Clone();
        change(copy);
        // Normalize runs on the copy before it is stored, so Service.Update and _save work from
        // the normalized result. The preset name is not touched, so the preset last loaded stays
        // selected after its effects are changed.
        _settings.VoiceFx = copy.Normalize();
        Service.Update();
        _save();
        // The key and the scale decide which notes are on.
        foreach (var note in Notes) note.Refresh();
    }

    /// <summary>A note's name in the notation of the language (sharps).</summary>
    public static string NoteName(int pitchClass) => ChordNames.Note(pitchClass, ChordNotations.ForLanguage(L.Current), false);

    /// <summary>
    /// Rebuilt from Current on every read. Bit n stands for pitch class n, as in the shifts of
    /// SetNote.
    /// </summary>
    private int NoteMask => Scales.Mask(Current.AutoTune.Scale, Current.AutoTune.Key, Current.AutoTune.CustomNotes);

    public bool IsNoteOn(int pitchClass) => Scales.Contains(NoteMask, pitchClass);

    /// <summary>A note switched by hand makes the scale the user's own, the same notes from the key.</summary>
    public void SetNote(int pitchClass, bool on)
    {
        // A click that would leave the note as it is returns here, so it does not turn a named
        // scale into a custom one.
        if (IsNoteOn(pitchClass) == on) return;
        // The mask here holds absolute pitch classes. Example: with notes 0, 2 and 4 on the mask
        // is 0b10101 (21). Switching 2 off gives 21 & ~4 = 17, and switching 7 on instead gives 21
        // | 128 = 149.
        var mask = on ? NoteMask | 1 << pitchClass : NoteMask & ~(1 << pitchClass);
        Edit(s =>
        {
            s.AutoTune.Scale = Scales.Custom;
            // Custom notes are kept relative to the key: the absolute mask is rotated back by the
            // key, so that Scales.Mask with the same key gives these notes again. The key read
            // here is the copy's, which equals Current's.
            s.AutoTune.CustomNotes = Scales.Rotate(mask, -s.AutoTune.Key);
        });
        // Edit refreshes only the notes. The modules are refreshed here because the auto-tune
        // scale choice has just become Custom.
        foreach (var module in Modules) module.Refresh();
    }

    /// <summary>The fun voice (a built-in preset) in use; natural for none.</summary>
    public string FunVoice
    {
        get => _settings.VoiceFxPresetName;
        // Loads the preset even when it is the current one, which puts its stored effects back
        // over any edits made since.
        set => Load(value);
    }

    public IReadOnlyList<PresetChoice> Presets { get; private set; }

    public PresetChoice? SelectedPreset
    {
        // Null when the stored name matches no key in Presets.
        get => Presets.FirstOrDefault(p => p.Key == _settings.VoiceFxPresetName);
        // A null or unchanged value is ignored, so a list that rebinds to the current item does
        // not reload it and wipe the edits made since.
        set { if (value is not null && value.Key != _settings.VoiceFxPresetName) Load(value.Key); }
    }

    /// <summary>
    /// Built-ins come first, then the user's presets. A user preset's key is UserPrefix plus its
    /// name, which is how Load tells the two kinds apart.
    /// </summary>
    private IReadOnlyList<PresetChoice> PresetList() =>
    [
        .. VoiceFxPresets.BuiltIn.Select(p => new PresetChoice(p.Id, p.Name, false)),
        .. _settings.VoiceFxUserPresets.Select(p => new PresetChoice(PresetChoice.UserPrefix + p.Name, p.Name, true)),
    ];

    /// <summary>Puts a preset's effects in place: a built-in id or "user:" and the user's name.</summary>
    private void Load(string key)
    {
        // The user's stored settings are cloned, so later edits never change the saved preset; a
        // built-in preset is made fresh by Create. Example: UserPrefix + "Live" looks up the user
        // preset named "Live", while a key without the prefix is looked up as a built-in id.
        var effects = key.StartsWith(PresetChoice.UserPrefix, StringComparison.Ordinal)
            ? _settings.VoiceFxUserPresets.FirstOrDefault(p => p.Name == key[PresetChoice.UserPrefix.Length..])?.Settings.Clone()
            : VoiceFxPresets.Find(key)?.Create();
        // An unknown id, or a user name that is no longer in the list, leaves the effects and the
        // stored preset name as they were.
        if (effects is null) return;
        _settings.VoiceFx = effects.Normalize();
        _settings.VoiceFxPresetName = key;
        Service.Update();
        _save();
        // Every child and every bound property is refreshed, since the whole effects object has
        // changed at once, not a single value.
        foreach (var module in Modules) module.Refresh();
        foreach (var note in Notes) note.Refresh();
        foreach (var voice in FunVoices) voice.Refresh();
        OnPropertyChanged(nameof(FunVoice));
        OnPropertyChanged(nameof(SelectedPreset));
        DeletePresetCommand.NotifyCanExecuteChanged();
    }

    /// <summary>Keeps the effects as they are under a name of the user's; the same name is replaced.</summary>
    [RelayCommand]
    private void SavePreset()
    {
        // The current user preset's name is offered as the default, so saving over it again takes
        // only a confirmation; for a built-in the box starts empty.
        var name = _dialogs.Prompt(L.T("Salva gli effetti"), L.T("Nome"),
            SelectedPreset is { IsUser: true } user ? user.Name : "")?.Trim();
        // A null or blank name after trimming saves nothing.
        if (string.IsNullOrEmpty(name)) return;
        // Any preset with the same name is removed first, which keeps names unique; the new one
        // goes to the end of the list.
        _settings.VoiceFxUserPresets.RemoveAll(p => p.Name == name);
        // The clone keeps the saved preset fixed while the effects go on being edited.
        _settings.VoiceFxUserPresets.Add(new VoiceFxPreset { Name = name, Settings = Current.Clone() });
        // The new preset becomes the selected one. Its effects are already the ones in use, so
        // nothing is reloaded.
        _settings.VoiceFxPresetName = PresetChoice.UserPrefix + name;
        _save();
        RefreshPresets();
    }

    /// <summary>
    /// Built-in presets cannot be deleted; the command is disabled while one of them is selected,
    /// or none is.
    /// </summary>
    private bool CanDeletePreset() => SelectedPreset is { IsUser: true };

    /// <summary>Deletes the user's preset shown; the effects stay as they are.</summary>
    [RelayCommand(CanExecute = nameof(CanDeletePreset))]
    private void DeletePreset()
    {
        // The selection is read again here, and the user must confirm before a user preset is
        // removed.
        if (SelectedPreset is not { IsUser: true } preset
            || !_dialogs.Confirm(L.T("Effetti voce"), L.T("Eliminare «{0}»?", preset.Name))) return;
        _settings.VoiceFxUserPresets.RemoveAll(p => p.Name == preset.Name);
        // The effects in use are left alone; only the selection moves to Natural, so the voice
        // sounds the same until another preset is picked.
        _settings.VoiceFxPresetName = VoiceFxPresets.Natural;
        _save();
        RefreshPresets();
    }

    private void RefreshPresets()
    {
        // A new list instance rather than a changed one. The Presets notification makes bindings
        // pick it up, and SelectedPreset is then read against it.
        Presets = PresetList();
        OnPropertyChanged(nameof(Presets));
        OnPropertyChanged(nameof(SelectedPreset));
        OnPropertyChanged(nameof(FunVoice));
        foreach (var voice in FunVoices) voice.Refresh();
        DeletePresetCommand.NotifyCanExecuteChanged();
    }

    /// <summary>The microphone's gain before the effects, dB.</summary>
    public double InputGainDb
    {
        get => _settings.VoiceFxInputGainDb;
        set => SetLevel(value, _settings.VoiceFxInputGainDb, v => _settings.VoiceFxInputGainDb = v);
    }

    /// <summary>The processed voice's volume, dB.</summary>
    public double VolumeDb
    {
        get => _settings.VoiceFxVolumeDb;
        set => SetLevel(value, _settings.VoiceFxVolumeDb, v => _settings.VoiceFxVolumeDb = v);
    }

    /// <summary>
    /// CallerMemberName supplies the calling property's name, InputGainDb or VolumeDb, for the
    /// change notification. An equal value returns early, so a binding that echoes the value back
    /// causes no update or save. Values are stored as given; nothing here clamps them.
    /// </summary>
    private void SetLevel(double value, double old, Action<double> store, [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        if (value == old) return;
        store(value);
        Service.Update();
        _save();
        OnPropertyChanged(name);
    }

    // The meters, 0..1 for the peaks.
    [ObservableProperty] private double _inputLevel;
    [ObservableProperty] private double _outputLevel;
    [ObservableProperty] private bool _gateOpen;
    [ObservableProperty] private double _reductionDb;
    /// <summary>The note auto-tune hears and the one it sings to, as "Mi4 → Fa4"; empty when unvoiced.</summary>
    [ObservableProperty] private string _tunedNote = "";

    /// <summary>
    /// Runs on each timer tick. When the service gives no meters, each level falls back to zero,
    /// the gate to closed and the note text to empty.
    /// </summary>
    private void ReadMeters()
    {
        var meters = Service.Meters;
        InputLevel = meters?.InputPeak ?? 0;
        OutputLevel = meters?.OutputPeak ?? 0;
        GateOpen = meters?.GateOpen ?? false;
        // Rounded to a tenth of a dB, so tiny changes do not move the display, and the generated
        // setter, which skips equal values, raises fewer notifications.
        ReductionDb = Math.Round(meters?.ReductionDb ?? 0, 1);
        // A non-finite pitch on either side, such as NaN, counts as unvoiced and clears the text.
        TunedNote = meters is { } m && double.IsFinite(m.SungMidi) && double.IsFinite(m.TargetMidi)
            ? $"{MidiNoteName(m.SungMidi)} → {MidiNoteName(m.TargetMidi)}" : "";
    }

    private static string MidiNoteName(double midi)
    {
        // Rounds to the nearest note and numbers the octave so that MIDI 60 is octave 4. Example:
        // 64.4 rounds to 64, and Math.Floor(64 / 12.0) − 1 = 4, so the result is the name of 64
        // followed by "4"; 59 gives octave 3.
        var note = (int)Math.Round(midi);
        return NoteName(note) + (Math.Floor(note / 12.0) - 1);
    }

    /// <summary>
    /// Only stops the meter timer; the settings and the service are left as they are.
    /// </summary>
    public void Dispose() => _timer.Stop();

    /// <summary>
    /// Values show with at most one decimal, then the unit. Example: 12.5 with "dB" gives "12.5 dB"
    /// and -6 with "ms" gives "-6 ms"; with the empty unit of the pan sliders, "0 " is trimmed to
    /// "0".
    /// </summary>
    private FxParam Param(string label, double min, double max, double step, string unit,
        Func<VoiceFxSettings, double> get, Action<VoiceFxSettings, double> set) =>
        new(this, label, min, max, step, v => $"{v:0.#} {unit}".TrimEnd(), get, set);

    /// <summary>
    /// Each id is kept as the stored value of its choice and gets its display name from the given
    /// function.
    /// </summary>
    private static IReadOnlyList<Choice> Options(IEnumerable<string> ids, Func<string, string> name) =>
        [.. ids.Select(id => new Choice(id, name(id)))];

    /// <summary>
    /// Each module gets an on/off getter and setter, and each parameter a pair of lambdas on a
    /// VoiceFxSettings, so this list decides which field each slider, choice and switch edits.
    /// Sliders give doubles, so the integer fields (transpose, semitones, harmony intervals) are
    /// rounded on the way in. The key choice goes through the strings "0" to "11" and int.Parse.
    /// </summary>
    private List<FxModule> BuildModules() =>
    [
        new(this, L.T("Gate"), L.T("Taglia il rumore quando non si canta."), s => s.Gate.On, (s, v) => s.Gate.On = v)
        {
            Params =
            {
                Param(L.T("Soglia"), -80, -20, 1, "dB", s => s.Gate.ThresholdDb, (s, v) => s.Gate.ThresholdDb = v),
                Param(L.T("Rilascio"), 20, 1000, 10, "ms", s => s.Gate.ReleaseMs, (s, v) => s.Gate.ReleaseMs = v),
            },
        },
        new(this, L.T("Tono"), L.T("Taglia i bassi e corregge bassi, medi e acuti."), s => s.Eq.On, (s, v) => s.Eq.On = v)
        {
            Params =
            {
                Param(L.T("Taglio dei bassi"), 20, 300, 5, "Hz", s => s.Eq.LowCutHz, (s, v) => s.Eq.LowCutHz = v),
                Param(L.T("Bassi"), -12, 12, 0.5, "dB", s => s.Eq.LowDb, (s, v) => s.Eq.LowDb = v),
                Param(L.T("Medi"), -12, 12, 0.5, "dB", s => s.Eq.MidDb, (s, v) => s.Eq.MidDb = v),
                Param(L.T("Frequenza dei medi"), 200, 5000, 50, "Hz", s => s.Eq.MidHz, (s, v) => s.Eq.MidHz = v),
                Param(L.T("Acuti"), -12, 12, 0.5, "dB", s => s.Eq.HighDb, (s, v) => s.Eq.HighDb = v),
            },
        },
        new(this, L.T("Compressore"), L.T("Tiene la voce allo stesso livello."), s => s.Compressor.On, (s, v) => s.Compressor.On = v)
        {
            Params =
            {
                Param(L.T("Soglia"), -50, 0, 1, "dB", s => s.Compressor.ThresholdDb, (s, v) => s.Compressor.ThresholdDb = v),
                Param(L.T("Rapporto"), 1, 20, 0.5, ":1", s => s.Compressor.Ratio, (s, v) => s.Compressor.Ratio = v),
                Param(L.T("Attacco"), 1, 100, 1, "ms", s => s.Compressor.AttackMs, (s, v) => s.Compressor.AttackMs = v),
                Param(L.T("Rilascio"), 20, 1000, 10, "ms", s => s.Compressor.ReleaseMs, (s, v) => s.Compressor.ReleaseMs = v),
                Param(L.T("Guadagno"), 0, 24, 0.5, "dB", s => s.Compressor.MakeupDb, (s, v) => s.Compressor.MakeupDb = v),
            },
        },
        new(this, L.T("De-esser"), L.T("Ammorbidisce le S e le Z."), s => s.DeEsser.On, (s, v) => s.DeEsser.On = v)
        {
            Params =
            {
                Param(L.T("Frequenza"), 3000, 10000, 100, "Hz", s => s.DeEsser.FrequencyHz, (s, v) => s.DeEsser.FrequencyHz = v),
                Param(L.T("Quantità"), 0, 100, 1, "%", s => s.DeEsser.Amount, (s, v) => s.DeEsser.Amount = v),
            },
        },
        new(this, "Auto-Tune", L.T("Porta la voce sulle note della scala."), s => s.AutoTune.On, (s, v) => s.AutoTune.On = v)
        {
            Choices =
            {
                new FxChoice(this, L.T("Tonalità"), Options(Enumerable.Range(0, 12).Select(k => k.ToString()), k => NoteName(int.Parse(k))),
                    s => s.AutoTune.Key.ToString(), (s, v) => s.AutoTune.Key = int.Parse(v)),
                new FxChoice(this, L.T("Scala"), Options(Scales.All, ScaleName), s => s.AutoTune.Scale, (s, v) => s.AutoTune.Scale = v),
                new FxChoice(this, L.T("Voce"), Options(VoiceTypes.All, VoiceTypeName), s => s.AutoTune.Voice, (s, v) => s.AutoTune.Voice = v),
            },
            Params =
            {
                Param(L.T("Velocità"), 0, 400, 5, "ms", s => s.AutoTune.SpeedMs, (s, v) => s.AutoTune.SpeedMs = v),
                Param(L.T("Naturalezza"), 0, 100, 1, "%", s => s.AutoTune.Humanize, (s, v) => s.AutoTune.Humanize = v),
                Param(L.T("Quantità"), 0, 100, 1, "%", s => s.AutoTune.Amount, (s, v) => s.AutoTune.Amount = v),
                Param(L.T("Trasporto"), -12, 12, 1, "st", s => s.AutoTune.Transpose, (s, v) => s.AutoTune.Transpose = (int)Math.Round(v)),
                Param(L.T("La di riferimento"), 430, 450, 1, "Hz", s => s.AutoTune.ReferenceHz, (s, v) => s.AutoTune.ReferenceHz = v),
                Param(L.T("Velocità del vibrato"), 2, 8, 0.1, "Hz", s => s.AutoTune.VibratoHz, (s, v) => s.AutoTune.VibratoHz = v),
                Param(L.T("Vibrato"), 0, 100, 1, "cent", s => s.AutoTune.VibratoCents, (s, v) => s.AutoTune.VibratoCents = v),
            },
            Switches =
            {
                new FxSwitch(this, L.T("Segue la tonalità del brano"), s => s.AutoTune.FollowSong, (s, v) => s.AutoTune.FollowSong = v),
            },
        },
        new(this, L.T("Cambia voce"), L.T("Alza o abbassa la voce e le dà un carattere."), s => s.Changer.On, (s, v) => s.Changer.On = v)
        {
            Choices =
            {
                new FxChoice(this, L.T("Carattere"), Options(VoiceCharacters.All, CharacterName), s => s.Changer.Character, (s, v) => s.Changer.Character = v),
            },
            Params =
            {
                Param(L.T("Semitoni"), -12, 12, 1, "st", s => s.Changer.Semitones, (s, v) => s.Changer.Semitones = (int)Math.Round(v)),
                Param(L.T("Cent"), -50, 50, 1, "cent", s => s.Changer.Cents, (s, v) => s.Changer.Cents = v),
                Param(L.T("Nota del robot"), 30, 300, 1, "Hz", s => s.Changer.RobotHz, (s, v) => s.Changer.RobotHz = v),
                Param(L.T("Intensità"), 0, 100, 1, "%", s => s.Changer.Intensity, (s, v) => s.Changer.Intensity = v),
            },
        },
        new(this, L.T("Armonizzatore"), L.T("Aggiunge fino a due voci sopra o sotto quella cantata."), s => s.Harmonizer.On, (s, v) => s.Harmonizer.On = v)
        {
            Params =
            {
                Param(L.T("Intervallo 1"), -12, 12, 1, "st", s => s.Harmonizer.Interval1, (s, v) => s.Harmonizer.Interval1 = (int)Math.Round(v)),
                Param(L.T("Livello 1"), 0, 100, 1, "%", s => s.Harmonizer.Level1, (s, v) => s.Harmonizer.Level1 = v),
                Param(L.T("Panorama 1"), -100, 100, 5, "", s => s.Harmonizer.Pan1, (s, v) => s.Harmonizer.Pan1 = v),
                Param(L.T("Intervallo 2"), -12, 12, 1, "st", s => s.Harmonizer.Interval2, (s, v) => s.Harmonizer.Interval2 = (int)Math.Round(v)),
                Param(L.T("Livello 2"), 0, 100, 1, "%", s => s.Harmonizer.Level2, (s, v) => s.Harmonizer.Level2 = v),
                Param(L.T("Panorama 2"), -100, 100, 5, "", s => s.Harmonizer.Pan2, (s, v) => s.Harmonizer.Pan2 = v),
            },
            Switches =
            {
                new FxSwitch(this, L.T("Segue la scala"), s => s.Harmonizer.FollowScale, (s, v) => s.Harmonizer.FollowScale = v),
            },
        },
        new(this, L.T("Raddoppio"), L.T("Una seconda voce un poco stonata e ritardata, per dare corpo."), s => s.Doubler.On, (s, v) => s.Doubler.On = v)
        {
            Params =
            {
                Param(L.T("Stonatura"), 0, 30, 1, "cent", s => s.Doubler.DetuneCents, (s, v) => s.Doubler.DetuneCents = v),
                Param(L.T("Ritardo"), 5, 40, 1, "ms", s => s.Doubler.DelayMs, (s, v) => s.Doubler.DelayMs = v),
                Param(L.T("Ampiezza"), 0, 100, 1, "%", s => s.Doubler.Width, (s, v) => s.Doubler.Width = v),
                Param(L.T("Livello"), 0, 100, 1, "%", s => s.Doubler.Level, (s, v) => s.Doubler.Level = v),
            },
        },
        new(this, L.T("Chorus"), L.T("Chorus o flanger: una copia della voce che ondeggia."), s => s.Chorus.On, (s, v) => s.Chorus.On = v)
        {
            Choices =
            {
                new FxChoice(this, L.T("Tipo"), [new(ChorusSettings.Chorus, "Chorus"), new(ChorusSettings.Flanger, "Flanger")],
                    s => s.Chorus.Mode, (s, v) => s.Chorus.Mode = v),
            },
            Params =
            {
                Param(L.T("Velocità"), 0.1, 5, 0.1, "Hz", s => s.Chorus.RateHz, (s, v) => s.Chorus.RateHz = v),
                Param(L.T("Profondità"), 0, 100, 1, "%", s => s.Chorus.Depth, (s, v) => s.Chorus.Depth = v),
                Param(L.T("Ritorno"), 0, 90, 1, "%", s => s.Chorus.Feedback, (s, v) => s.Chorus.Feedback = v),
                Param(L.T("Livello"), 0, 100, 1, "%", s => s.Chorus.Level, (s, v) => s.Chorus.Level = v),
            },
        },
        new(this, L.T("Eco"), L.T("Ripete la voce."), s => s.Echo.On, (s, v) => s.Echo.On = v)
        {
            Params =
            {
                Param(L.T("Tempo"), 40, EchoSettings.MaxTimeMs, 10, "ms", s => s.Echo.TimeMs, (s, v) => s.Echo.TimeMs = v),
                Param(L.T("Ripetizioni"), 0, 90, 1, "%", s => s.Echo.Feedback, (s, v) => s.Echo.Feedback = v),
                Param(L.T("Taglio degli acuti"), 1000, 12000, 100, "Hz", s => s.Echo.HighCutHz, (s, v) => s.Echo.HighCutHz = v),
                Param(L.T("Livello"), 0, 100, 1, "%", s => s.Echo.Level, (s, v) => s.Echo.Level = v),
            },
            Switches =
            {
                new FxSwitch(this, L.T("Da un lato all'altro"), s => s.Echo.PingPong, (s, v) => s.Echo.PingPong = v),
            },
        },
        new(this, L.T("Riverbero"), L.T("Lo spazio intorno alla voce."), s => s.Reverb.On, (s, v) => s.Reverb.On = v)
        {
            Params =
            {
                Param(L.T("Grandezza"), 0, 100, 1, "%", s => s.Reverb.Size, (s, v) => s.Reverb.Size = v),
                Param(L.T("Smorzamento"), 0, 100, 1, "%", s => s.Reverb.Damping, (s, v) => s.Reverb.Damping = v),
                Param(L.T("Pre-ritardo"), 0, ReverbSettings.MaxPreDelayMs, 1, "ms", s => s.Reverb.PreDelayMs, (s, v) => s.Reverb.PreDelayMs = v),
                Param(L.T("Ampiezza"), 0, 100, 1, "%", s => s.Reverb.Width, (s, v) => s.Reverb.Width = v),
                Param(L.T("Taglio dei bassi"), 20, 1000, 10, "Hz", s => s.Reverb.LowCutHz, (s, v) => s.Reverb.LowCutHz = v),
                Param(L.T("Livello"), 0, 100, 1, "%", s => s.Reverb.Level, (s, v) => s.Reverb.Level = v),
            },
        },
    ];

    /// <summary>
    /// Scale ids with no name here are shown as they are.
    /// </summary>
    private static string ScaleName(string scale) => scale switch
    {
        Scales.Chromatic => L.T("Cromatica"),
        "major" => L.T("Maggiore"),
        "minor" => L.T("Minore"),
        "harmonic-minor" => L.T("Minore armonica"),
        "pentatonic-major" => L.T("Pentatonica maggiore"),
        "pentatonic-minor" => L.T("Pentatonica minore"),
        "blues" => "Blues",
        Scales.Custom => L.T("Note scelte"),
        _ => scale,
    };

    /// <summary>
    /// Any voice id not listed falls to the last arm's label.
    /// </summary>
    private static string VoiceTypeName(string voice) => voice switch
    {
        VoiceTypes.Soprano => L.T("Soprano"),
        VoiceTypes.Alto => L.T("Contralto"),
        VoiceTypes.Tenor => L.T("Tenore"),
        VoiceTypes.Baritone => L.T("Baritono"),
        VoiceTypes.Bass => L.T("Basso"),
        _ => L.T("Qualsiasi"),
    };

    private static string CharacterName(string character) => character switch
    {
        VoiceCharacters.None => L.T("Nessuno"),
        VoiceCharacters.Distortion => L.T("Distorsione"),
        // The other characters share their id with a fun preset, and its name.
        _ => VoiceFxPresets.NameOf(character),
    };
}
