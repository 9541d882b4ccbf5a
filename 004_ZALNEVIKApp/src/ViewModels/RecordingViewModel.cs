/*
 * Records what the player is playing and follows its lifecycle. Each SongStarted stops any running
 * recording and may start a new one, SongEnded stops it, and the player's pause and resume are
 * mirrored on the Recorder. At most one Recorder is held in _recorder: Start does nothing while it
 * is set, and Stop clears it before disposing. Whether a song is recorded depends on manual
 * arming, the Recording module, the queue entry's Record flag and the auto setting. Stop deletes
 * empty files and, for automatic recordings, the ones that AutoRecording.Keep rejects against the
 * song's duration.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZALNEVIK.App.Services;
using ZALNEVIK.Audio;
using ZALNEVIK.Core;
using ZALNEVIK.Core.Data;
using ZALNEVIK.Core.I18n;
using ZALNEVIK.Core.Recording;
using ZALNEVIK.Core.Settings;

namespace ZALNEVIK.App.ViewModels;

/// <summary>Registrazione della base karaoke mentre il player la suona.</summary>
public sealed partial class RecordingViewModel : ObservableObject
{
    private readonly PlayerService _player;
    private readonly AppSettings _settings;
    private readonly IDialogs _dialogs;
    private readonly System.Windows.Threading.DispatcherTimer _timer;
    private readonly Action _save;
    private Recorder? _recorder;
    private bool _discardShort;
    private long _songMs;

    /// <summary>Registrazione in corso.</summary>
    [ObservableProperty] private bool _isRecording;
    /// <summary>Pronta a partire col prossimo brano.</summary>
    [ObservableProperty] private bool _isArmed;

    public RecordingViewModel(PlayerService player, AppSettings settings, IDialogs dialogs, Action save)
    {
        _player = player;
        _settings = settings;
        _dialogs = dialogs;
        _save = save;
        _timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        // The timer only refreshes ElapsedText; it runs while a recording is active.
        _timer.Tick += (_, _) => OnPropertyChanged(nameof(ElapsedText));
        player.SongStarted += OnSongStarted;
        player.SongEnded += Stop;
        // La registrazione segue il player: una pausa ferma anche la registrazione.
        player.PropertyChanged += (_, e) =>
        {
            // Other property changes are ignored, as are play-state changes when nothing is
            // recording.
            if (e.PropertyName != nameof(PlayerService.IsPlaying) || _recorder is not {} r) return;
            if (_player.IsPlaying) r.Resume();
            else r.Pause();
        };
    }

    /// <summary>Registra sempre, senza scegliere brano per brano.</summary>
    public bool IsAuto
    {
        get => _settings.RecordingAuto;
        set
        {
            if (_settings.RecordingAuto == value) return;
            _settings.RecordingAuto = value;
            // The setting is persisted immediately through the callback supplied by the owner.
            _save();
            OnPropertyChanged(nameof(IsAuto));
        }
    }

    /// <summary>Sorgente salvata nelle opzioni.</summary>
    public static RecordingSource ConfiguredSource(AppSettings s)
        => new(Enum.TryParse<RecordingKind>(s.RecordingSourceKind, out var k) ? k : RecordingKind.Player,
               k == RecordingKind.Player ? null : s.RecordingSourceDevice, "");

    public static void SetConfiguredSource(AppSettings s, RecordingSource source)
    {
        // Player is stored as null, which ConfiguredSource reads back as Player through its
        // failed-parse fallback.
        s.RecordingSourceKind = source.Kind == RecordingKind.Player ? null : source.Kind.ToString();
        s.RecordingSourceDevice = source.DeviceId;
    }

    /// <summary>Sorgente corrente nel menu e nelle opzioni.</summary>
    public static bool IsConfigured(AppSettings s, RecordingSource source)
    {
        var c = ConfiguredSource(s);
        // For Player the device is not compared, because ConfiguredSource always yields a null
        // device for it.
        return source.Kind == c.Kind && (c.Kind == RecordingKind.Player || source.DeviceId == c.DeviceId);
    }

    public bool HasSong => !_player.IsIdle && !_player.IsLoading;

    public string ElapsedText => _recorder is null ? "" : _recorder.Elapsed.ToString("mm\\:ss");

    /// <summary>Dove finiscono i file, con il valore di default.</summary>
    public string Folder => string.IsNullOrWhiteSpace(_settings.RecordingFolder)
        ? AppPaths.DefaultRecordingsDir : _settings.RecordingFolder;

    /// <summary>Sorgenti tra cui scegliere.</summary>
    public static IReadOnlyList<RecordingSource> Sources(
        IReadOnlyList<AudioDeviceInfo> inputs, IReadOnlyList<AudioDeviceInfo> outputs)
    {
        // The player output comes first, then each input twice (mixed, then alone), then each
        // output as loopback: 2 inputs and 1 output give 6 entries.
        var list = new List<RecordingSource>
        {
            new(RecordingKind.Player, null, L.T("Uscita del player")),
        };
        list.AddRange(inputs.Select(d =>
            new RecordingSource(RecordingKind.Mix, d.Id, L.T("Player + microfono: {0}", d.Name))));
        list.AddRange(inputs.Select(d =>
            new RecordingSource(RecordingKind.Input, d.Id, L.T("Ingresso: {0}", d.Name))));
        list.AddRange(outputs.Select(d =>
            new RecordingSource(RecordingKind.Loopback, d.Id, L.T("Uscita di Windows: {0}", d.Name))));
        return list;
    }

    /// <summary>Avvia a mano; senza brano resta pronta per il prossimo.</summary>
    public void Start()
    {
        // Without a loaded song, the recording is only armed, and OnSongStarted starts it later.
        if (!HasSong) { IsArmed = true; return; }
        Start(ConfiguredSource(_settings), null, discardShort: false);
        // The PropertyChanged handler reacts only to changes, so a player that is already paused
        // must pause the new recorder here.
        if (!_player.IsPlaying) _recorder?.Pause();
    }

    /// <summary>Annulla: ferma e non resta pronta per il brano dopo.</summary>
    public void Cancel()
    {
        IsArmed = false;
        Stop();
    }

    private void OnSongStarted(SongListItem song, PitchRow? row)
    {
        // Closes the previous song's file first; otherwise Start would return early because
        // _recorder is still set.
        Stop();
        // A queue entry, with its singer and Record flag, exists only when the row comes from a
        // QueueRepository.
        var entry = row is { Rows: QueueRepository queue, Id: var id } ? queue.Get(id) : null;
        // Pronta: la prima registrazione è di questo brano, scelta a mano.
        if (IsArmed)
        {
            // Arming takes precedence and is consumed here, even when the Recording module is off.
            IsArmed = false;
            Start(ConfiguredSource(_settings), entry?.Singer, discardShort: false);
            return;
        }
        if (!_settings.Modules.Recording) return;
        // Dalla Coda, scelta brano per brano: se il brano non è segnato, niente.
        if (row?.Rows is QueueRepository && entry?.Record != true) return;
        // Queue rows depend only on their Record flag, while other rows are recorded only when the
        // automatic setting is on.
        if (!_settings.RecordingAuto && row?.Rows is not QueueRepository) return;
        Start(ConfiguredSource(_settings), entry?.Singer, discardShort: true);
    }

    private void Start(RecordingSource source, string? singer, bool discardShort)
    {
        if (_recorder is not null) return;
        try
        {
            var now = DateTime.Now;
            // Una cartella per giorno.
            var folder = Path.Combine(Folder, RecordingName.DayFolder(now));
            Directory.CreateDirectory(folder);
            // The file name uses the current song and singer, and RecordingWav chooses between
            // .wav and .mp3.
            var name = RecordingName.For(now, _player.Current?.DisplayName, singer);
            var recorder = new Recorder(
                _player.Engine,
                source,
                RecordingName.UniquePath(folder, name, _settings.RecordingWav ? ".wav" : ".mp3"),
                _settings.RecordingMicGainDb,
                _settings.RecordingMicLatencyMs);
            // Se la sorgente si ferma mentre si registra, la registrazione non
            // aspetta: ferma tutto e lo dice, senza aspettare lo stop a fine brano.
            recorder.Failed += ex => App.Current.Dispatcher.BeginInvoke(() =>
            {
                // Stops only if this recorder is still the current one, so a late failure from a
                // finished recording cannot stop a newer one; the error is still shown.
                if (ReferenceEquals(_recorder, recorder)) Stop();
                _dialogs.Error(ex is NoAudioInputException { Loopback: true }
                    ? L.T("Registrazione interrotta: sull'uscita di Windows scelta non suona niente. "
                        + "Nelle opzioni scegli \"Uscita del player\" oppure l'uscita dove suona il player.")
                    : ex is NoAudioInputException
                    ? L.T("Registrazione interrotta: dal microfono o dall'ingresso scelto non arriva audio. "
                        + "Controlla che sia collegato e non usato da un altro programma, "
                        + "oppure scegli un'altra sorgente nelle opzioni.")
                    : L.T("Registrazione interrotta: {0}", ex.Message));
            });
            // _recorder is assigned only after Start succeeds, so a throw leaves no recorder and
            // the catch reports it.
            recorder.Start();
            _recorder = recorder;
            _discardShort = discardShort;
            // The song duration matters only for the short-file check in Stop.
            _songMs = discardShort ? _player.DurationMs : 0;
            IsRecording = true;
            _timer.Start();
            OnPropertyChanged(nameof(ElapsedText));
        }
        catch (Exception ex)
        {
            _dialogs.Error(L.T("Impossibile avviare la registrazione: {0}", ex.Message));
        }
    }

    /// <summary>Ferma e chiude il file; scarta quello vuoto e, se automatica, quello troppo corto.</summary>
    public void Stop()
    {
        if (_recorder is not {} r) return;
        // The flag is captured before being reset for the next recording.
        var discard = _discardShort;
        // Cleared before Dispose, so any re-entrant Stop, such as one from the Failed handler,
        // returns early.
        _recorder = null;
        _discardShort = false;
        _timer.Stop();
        r.Dispose();
        // Elapsed is read after Dispose to decide whether the file is kept.
        if (r.Elapsed == TimeSpan.Zero || (discard && !AutoRecording.Keep(r.Elapsed, _songMs)))
        {
            // A failed delete is ignored and leaves the file in place.
            try { File.Delete(r.Path); } catch { }
        }
        IsRecording = false;
        OnPropertyChanged(nameof(ElapsedText));
    }

    /// <summary>Apre la cartella in Esplora risorse.</summary>
    public static void OpenFolder(string folder)
    {
        Directory.CreateDirectory(folder);
        // The path is quoted so that folders containing spaces open correctly.
        System.Diagnostics.Process.Start("explorer.exe", $"\"{folder}\"");
    }
}
