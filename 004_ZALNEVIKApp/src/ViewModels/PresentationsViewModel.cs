using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZALNEVIK.App.Services;
using ZALNEVIK.Core.Presentations;
using MediaBrush = System.Windows.Media.Brush;
using WinScreen = System.Windows.Forms.Screen;
using ZALNEVIK.Core;
using ZALNEVIK.Core.Backup;
using ZALNEVIK.Core.Data;
using ZALNEVIK.Core.I18n;
using ZALNEVIK.Core.Library;
using ZALNEVIK.Core.Lyrics;
using ZALNEVIK.Core.Mixing;
using ZALNEVIK.Core.Settings;
using ZALNEVIK.Audio;

namespace ZALNEVIK.App.ViewModels;

/// <summary>Schermata «Presentazioni»: scegli la playlist della musica, gestisci le slide.</summary>
public sealed partial class PresentationsViewModel : ObservableObject
{
    private readonly PresentationRepository _repo;
    private readonly PresentationBackup _backup;
    private readonly PlaylistRepository _playlists;
    private readonly SongMetaRepository _meta;
    private readonly AppSettings _settings;
    private readonly IDialogs _dialogs;
    private readonly DispatcherTimer _saveTimer;
    private readonly SemaphoreSlim _videoGate;
    private CancellationTokenSource? _analysis;
    private List<PlaylistEntry> _songs = new();
    private MusicMap _music = MusicMap.Empty;
    private readonly Dictionary<string, SongLyrics> _lyrics = new();
    private bool _loading;

    // Annulla / ripeti: la cronologia della scaletta. Le manopole scrivono mentre trascini, quindi
    // ogni passo si chiude quando la manopola si rilascia.
    private readonly EditHistory<EditState> _history = new();
    private (int Index, TimelineGrip Grip, EditState Before)? _drag;
    private bool _dragged;
    private readonly Stopwatch _motionClock;

    public PresentationsViewModel(PresentationRepository repo, PresentationBackup backup,
        PlaylistRepository playlists, SongMetaRepository meta, AppSettings settings,
        IDialogs dialogs, Dispatcher dispatcher, PresentationRunner runner)
    {
        _repo = repo;
        _backup = backup;
        _playlists = playlists;
        _meta = meta;
        _settings = settings;
        _dialogs = dialogs;
        Runner = runner;
        Presentations = new ObservableCollection<PresentationInfo>();
        Playlists = new ObservableCollection<PlaylistInfo>();
        Slides = new ObservableCollection<SlideViewModel>();
        Warnings = new ObservableCollection<TimelineWarning>();
        LineChoices = Enumerable.Range(1, 4).ToList();
        PercentChoices = Enumerable.Range(0, 11).Select(i => new Choice<int>(i * 10, $"{i * 10}%")).ToList();
        SixtyChoices = Enumerable.Range(0, 60).Select(i => new Choice<int>(i, i.ToString("00"))).ToList();

        Data = new PresentationData();

        // Le modifiche si salvano a gruppi: il timer scrive quando il lavoro si ferma un momento.
        _saveTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _saveTimer.Tick += (_, _) => Flush();

        // Il cursore segue la presentazione mentre gira; da ferma resta dove lo si è messo a mano.
        _motionClock = Stopwatch.StartNew();
        _videoGate = VideoPreviewGate.App;
        Runner.ElapsedChanged += (_, _) =>
        {
            // Motion is replayed only when a show is on screen; the clock restarts on every
            // selection change.
            if (Runner.IsActive && SelectedSlide is { HasMotion: true } shown)
                shown.ShowMotion(_motionClock.ElapsedMilliseconds);
            // The runner's time is shown only while running; otherwise the cursor returns to where
            // it was placed by hand.
            CursorMs = Runner.IsRunning ? Runner.Elapsed : EditCursorMs;
        };

        LoadMusic();
    }

    /// <summary>Ricomincia il movimento da zero: chiamato quando cambia la slide selezionata.</summary>
    public void RestartMotion() => _motionClock.Restart();

    /// <summary>Lo stato a schermo, che la barra in basso pilota.</summary>
    public PresentationRunner Runner { get; }

    /// <summary>Il comando «Avvia»: prepara la presentazione e la manda sugli schermi.</summary>
    [RelayCommand]
    private async Task Start()
    {
        var run = PrepareRun();
        if (run is null) return;
        // The run takes the live Data, so timeline edits made during the show reach the screens;
        // the copy in the snapshot is kept separate.
        try { await Runner.StartAsync(run with { Data = Data }, Data.Settings.Countdown, EditCursorMs); }
        catch (Exception ex) { _dialogs.Error(L.T("Impossibile avviare la presentazione: {0}", ex.Message)); }
    }

    /// <summary>Controlla che la presentazione possa partire e prepara uno scatto del suo stato.</summary>
    public PresentationRun? PrepareRun()
    {
        if (!HasSlides)
        {
            _dialogs.Error(L.T("Aggiungi almeno una slide (foto, video o messaggio) prima di avviare la presentazione."));
            return null;
        }
        // Files are checked again just before starting, because disks may have been removed since
        // the last check.
        CheckMissing();
        var lost = Data.MissingFiles().Count;
        if (lost > 0)
        {
            _dialogs.Error(L.T("{0} file non trovati: la presentazione non può partire finché non li riagganci.", lost));
            return null;
        }
        if (Playlist is null || _songs.Count == 0)
        {
            _dialogs.Error(L.T("Scegli una playlist con dei brani: è la musica della presentazione."));
            return null;
        }
        UpdateTotals();
        var undecodable = CodecWarning(Data.Slides);
        if (undecodable is not null
            && !_dialogs.Confirm(L.T("Presentazioni"), undecodable + "\n\n" + L.T("Avviare comunque?")))
            return null;
        // Saving before the snapshot keeps the file equal to what is about to be shown.
        Flush();

        // Lo snapshot: le manopole si possono ancora spostare mentre la presentazione scorre.
        return new PresentationRun(
            Selected?.Name,
            PresentationData.FromJson(Data.ToJson())!,
            _songs.Select(i => i.Song).ToList(),
            _songs.Select(i => new PitchRow(_playlists, i.ItemId)).ToList(),
            _music);
    }

    public event Action? PlaylistsChanged;

    public ObservableCollection<PresentationInfo> Presentations { get; }
    public ObservableCollection<PlaylistInfo> Playlists { get; }
    public ObservableCollection<SlideViewModel> Slides { get; }
    public ObservableCollection<TimelineWarning> Warnings { get; }

    /// <summary>I dati della presentazione aperta.</summary>
    public PresentationData Data { get; private set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(NoneOpen)),
        NotifyCanExecuteChangedFor(nameof(RenameCommand), nameof(DeleteCommand), nameof(ExportCommand))]
    private PresentationInfo? _selected;
    public bool NoneOpen => Selected is null;

    private bool _savedWithSlides;
    private PresentationInfo? _previous;

    [ObservableProperty] private PlaylistInfo? _playlist;

    /// <summary>Il testo che si vede quando non c'è una presentazione aperta.</summary>
    public string Placeholder => Presentations.Count == 0
        ? L.T("Crea una nuova presentazione")
        : L.T("Seleziona una presentazione o creane una nuova");

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(MoveUpCommand), nameof(MoveDownCommand))]
    private SlideViewModel? _selectedSlide;

    /// <summary>Le righe selezionate nella griglia: i comandi che lavorano su più slide agiscono su tutte.</summary>
    public IReadOnlyList<SlideViewModel> SelectedSlides { get; set; } = Array.Empty<SlideViewModel>();
    public bool HasSlides => Slides.Count > 0;

    [ObservableProperty] private string? _musicText;
    [ObservableProperty] private string? _slidesText;
    [ObservableProperty] private string? _balanceText;
    [ObservableProperty] private bool _unbalanced;
    [ObservableProperty] private string? _analysisText;
    [ObservableProperty] private string? _missingText;
    [ObservableProperty] private string? _statusText;
    [ObservableProperty] private TimelineData? _timeline;
    [ObservableProperty] private long _cursorMs;
    [ObservableProperty] private long _editCursorMs = -1;
    public long MusicMs { get; private set; }

    /// <summary>
    /// Runs before the backing field changes; this is the only place that still sees the
    /// presentation being left.
    /// </summary>
    partial void OnSelectedChanging(PresentationInfo? value) => _previous = Selected;

    partial void OnSelectedChanged(PresentationInfo? value)
    {
        if (_loading) return;
        // Le modifiche in sospeso vanno alla presentazione che si lascia, non a quella nuova.
        if (_previous is not null && _saveTimer.IsEnabled) SaveNow(_previous.Id);
        // Pending edits were already written to the presentation being left, so a load failure
        // here cannot lose them; on null an empty sheet opens and nothing is saved until one is
        // selected.
        Open(value is null ? new PresentationData() : _repo.Load(value.Id), value?.PlaylistId);
    }

    partial void OnPlaylistChanged(PlaylistInfo? value)
    {
        if (_loading) return;
        // The playlist is saved with the presentation but is not an undo step itself; CommitStep
        // below records the resulting state.
        ScheduleSave(undoable: false);
        LoadMusic();
        CommitStep();
    }

    partial void OnSelectedSlideChanged(SlideViewModel? value)
    {
        RestartMotion();
        value?.LoadPreviewAsync();
    }

    // ---- apertura e salvataggio ----------------------------------------------------------------

    public void Refresh()
    {
        Flush();
        _lyrics.Clear();
        var keep = Selected?.Id;
        var playlist = Playlist?.Id;
        // _loading keeps the property handlers from saving or reopening while the lists are
        // refilled.
        _loading = true;
        try
        {
            Presentations.Clear();
            foreach (var p in _repo.List()) Presentations.Add(p);
            Playlists.Clear();
            foreach (var p in _playlists.List()) Playlists.Add(p);
            Playlist = Playlists.FirstOrDefault(p => p.Id == playlist);
        }
        finally { _loading = false; }
        // Re-selecting silently keeps the open data and its undo history instead of reloading from
        // disk.
        if (Presentations.FirstOrDefault(p => p.Id == keep) is { } selected) SetSelectedSilently(selected);
        OnPropertyChanged(nameof(Placeholder));
        CheckMissing();
        LoadMusic();
    }

    /// <summary>Cambia <see cref="Selected"/> senza riaprire la presentazione.</summary>
    private void SetSelectedSilently(PresentationInfo p)
    {
        _loading = true;
        try { Selected = p; }
        finally { _loading = false; }
    }

    private void Open(PresentationData data, long? playlistId)
    {
        _saveTimer.Stop();
        Data = data;
        EditCursorMs = -1;
        // Records whether the stored file has slides, for the guard in SaveNow.
        _savedWithSlides = data.Slides.Count > 0;
        _loading = true;
        try
        {
            Slides.Clear();
            foreach (var slide in data.Slides) Slides.Add(new SlideViewModel(slide, this));
            Playlist = Playlists.FirstOrDefault(p => p.Id == playlistId);
            SelectedSlide = Slides.FirstOrDefault();
        }
        finally { _loading = false; }
        StatusText = null;
        OnPropertyChanged(string.Empty);
        // Each opened presentation starts a fresh history; undo never crosses into another
        // presentation.
        _history.Reset(Snapshot());
        HistoryChanged();
        LoadThumbs(Slides.ToList());
        LoadMusic();
    }

    private async void LoadThumbs(List<SlideViewModel> slides)
    {
        CheckMissing();
        foreach (var slide in slides)
        {
            // Thumbnails load one after another through the shared video gate, which limits how
            // many videos are decoded at once.
            await slide.LoadThumbAsync(_videoGate);
            // A ogni anteprima arrivata si ridisegna la scaletta.
            RedrawTimeline();
        }
        UpdateMissing();
    }

    /// <summary>
    /// Analisi in secondo piano, in fila: prima i testi dei brani, poi i silenzi di inizio e fine.
    /// Un brano che non si riesce a leggere si salta; una nuova analisi annulla quella in corso.
    /// </summary>
    private async void LoadMusic()
    {
        _analysis?.Cancel();
        // Each call replaces the token source, so an older LoadMusic still awaiting sees its own
        // token cancelled and stops before writing results.
        var cancel = (_analysis = new CancellationTokenSource()).Token;

        // Le playlist possono contenere voci morte; l'analisi e la musica le ignorano.
        _songs = Playlist is null ? new() : _playlists.Items(Playlist.Id).Where(i => !i.Song.Missing).ToList();
        UpdateTotals();
        // Only songs with no measured end are scanned, each content key once even if it appears
        // several times in the playlist.
        var toScan = _songs.Where(i => _meta.Get(i.Song.ContentKey).SoundEndMs is null)
                           .Select(i => i.Song).DistinctBy(s => s.ContentKey)
                           .ToList();

        try
        {
            // Un testo alla volta, con la sua codifica.
            foreach (var song in _songs.Select(i => i.Song).DistinctBy(s => s.ContentKey)
                                        .Where(s => !_lyrics.ContainsKey(s.ContentKey)).ToList())
            {
                var meta = _meta.Get(song.ContentKey);
                var page = meta.MidiSettings.CodePage ?? _settings.MidiCodePage;
                IReadOnlyList<LyricLineData> lines = Array.Empty<LyricLineData>();
                try
                {
                    lines = await Task.Run(
                        () => StageLayout.GroupIntoLines(LyricsLoader.Load(song, song.DurationMs, page).Items), cancel);
                }
                catch (OperationCanceledException) { throw; }
                catch { }
                // A cancellation between the Task.Run and this check would otherwise store lyrics
                // into the dictionary for a playlist that is no longer current.
                if (cancel.IsCancellationRequested) return;
                _lyrics[song.ContentKey] = new SongLyrics(lines, meta.SyncOffsetMs);
            }
            UpdateTimeline();
            for (int n = 0; n < toScan.Count; n++)
            {
                AnalysisText = L.T("Analisi dei silenzi: {0} di {1}", n + 1, toScan.Count);
                var song = toScan[n];
                try
                {
                    var (startMs, endMs) = await Task.Run(() => SilenceScanner.Scan(song.Path, cancel), cancel);
                    _meta.SetSoundBounds(song.ContentKey, startMs, endMs);
                }
                catch (OperationCanceledException) { throw; }
                catch { }
                if (cancel.IsCancellationRequested) return;
                UpdateTotals();
            }
        }
        catch (OperationCanceledException) { return; }
        AnalysisText = null;
        // Runs only after every song has been scanned, so the conversion uses final sound bounds;
        // a cancelled run never reaches it.
        UpgradeManual();
    }

    /// <summary>
    /// Le presentazioni con durate fissate a mano si convertono alla scaletta sulla musica.
    /// </summary>
    private void UpgradeManual()
    {
        if (!Data.Slides.Any(s => s.ManualDuration)) return;
        SlideTimeline.Upgrade(Data, _music);
        UpdateTotals();
        // undoable false keeps the conversion out of the history as a change; the Reset below
        // makes the converted state the oldest one undo can reach.
        ScheduleSave(undoable: false);      // una conversione di file, non un passo di lavoro
        _history.Reset(Snapshot());         // e il suo annulla fissa il nuovo punto d'arrivo
        HistoryChanged();
    }

    private void UpdateTotals()
    {
        // Crossfade seconds become milliseconds here, e.g. 3 s gives 3000 ms of overlap between
        // songs.
        _music = new MusicMap(_songs.Select(i =>
        {
            var meta = _meta.Get(i.Song.ContentKey);
            return new MusicSong(i.Song.ContentKey,
                new SongSpan(i.Song.DurationMs, meta.SoundStartMs, meta.SoundEndMs,
                    SongAdjust.TempoRatio(meta.Tempo)));
        }).ToList(), _settings.CrossfadeSeconds * 1000L, Data.Settings.MusicDelayMs);

        MusicMs = _music.EndMs;
        var slidesMs = PresentationTiming.SlidesMs(Data);
        MusicText = Playlist is null
            ? L.T("nessuna playlist scelta")
            : L.T("{0} brani, {1}", _songs.Count, TimeText.Format(MusicMs - _music.StartMs));
        SlidesText = L.T("{0} slide, {1}", Slides.Count, TimeText.Format(slidesMs));

        // Musica e slide raramente durano uguale: conviene dire prima cosa succede alla fine.
        var stop = Data.Settings.StopAfterMs;
        // Empty when either side is missing or lengths match exactly; the non-empty text drives
        // Unbalanced below.
        BalanceText = _songs.Count == 0 || Slides.Count == 0 || slidesMs == MusicMs ? ""
            : slidesMs > MusicMs
                ? L.T("Le slide durano {0} più della musica: finita la musica, le slide andranno avanti in silenzio.",
                    TimeText.Format(slidesMs - MusicMs))
            : stop > 0 && MusicMs - slidesMs > stop
                ? L.T("La musica dura {0} più delle slide: finite le slide, gli schermi resteranno neri per {1}, poi la musica sfuma.",
                    TimeText.Format(MusicMs - slidesMs), TimeText.Format(stop))
                : L.T("La musica dura {0} più delle slide: finite le slide, gli schermi resteranno neri fino alla fine della musica.",
                    TimeText.Format(MusicMs - slidesMs));
        Unbalanced = BalanceText.Length > 0;
        UpdateTimeline();
    }

    /// <summary>Scaletta, diagramma, righello e anteprima si leggono insieme, e si muovono insieme.</summary>
    private void UpdateTimeline()
    {
        // -1 asks Settle for the whole layout with no slide being dragged.
        var layout = SlideTimeline.Settle(Data, _music, -1);

        // Gli schermi seguono la scaletta appena ricalcolata.
        Runner.Follow(Data, layout, _music);
        foreach (var slide in Slides) slide.TimingChanged();
        UpdateWarnings(layout);

        var lyrics = _songs.Select(i => _lyrics.GetValueOrDefault(i.Song.ContentKey)
            ?? new SongLyrics(Array.Empty<LyricLineData>(), 0)).ToList();
        Timeline = new TimelineData(
            _music,
            _songs.Select(i => i.Song.DisplayName).ToList(),
            TimelineLyrics.Lines(_music, lyrics), Slides.ToArray(), layout, 0);
    }

    private void UpdateWarnings(TimelineLayout layout)
    {
        Warnings.Clear();
        foreach (var slide in Slides) slide.Warning = null;
        // Issues can refer to indexes past the current grid while rows are being rebuilt; those
        // are dropped so Slides[...] cannot throw.
        var issues = layout.Issues.Where(i => i.SlideIndex < Slides.Count).ToList();
        foreach (var issue in issues)
        {
            var slide = Slides[issue.SlideIndex];
            if (issue.Kind == TimelineIssueKind.MissingSong)
            {
                slide.Warning = L.T("Il brano a cui è agganciata non è più nella playlist.");
                continue;
            }
            var text = issue.Kind switch
            {
                TimelineIssueKind.VideoShortened => L.T("Il video «{0}» è stato accorciato: le slide bloccate non gli lasciano spazio.", slide.Name),
                TimelineIssueKind.Overfull => L.T("Il tratto prima di «{0}» è troppo pieno di {1}: la slide bloccata arriverà in ritardo. Togli una slide, oppure togli o sposta un lucchetto.", slide.Name, TimeText.Format(issue.ToMs - issue.FromMs)),
                _ => L.T("Il tratto da {0} a {1} non si può riempire: ci sono solo video. Aggiungi una foto, oppure togli o sposta un lucchetto.", TimeText.Format(issue.FromMs), TimeText.Format(issue.ToMs))
            };
            slide.Warning = text;
            Warnings.Add(issue.Kind == TimelineIssueKind.VideoShortened
                ? new TimelineWarning(text, L.T("Tieni così"), new RelayCommand(() =>
                    TrimVideo(slide, slide.Model.VideoStartMs, slide.Model.VideoStartMs + slide.DurationMs)))
                : new TimelineWarning(text));
        }
        var gone = issues.Count(i => i.Kind == TimelineIssueKind.MissingSong);
        if (gone > 0) Warnings.Add(new TimelineWarning(
            L.T("{0} slide sono agganciate a un brano che non è più nella playlist.", gone),
            L.T("Togli tutti i lucchetti"), UnlockAllCommand));
    }

    /// <summary>Ridisegna righello e diagramma senza ricalcolare la scaletta: la reazione ai gesti.</summary>
    private void RedrawTimeline()
    {
        if (Timeline is not { } t) return;
        // Bumping Revision produces a new record so the binding redraws even though the layout
        // itself has not changed.
        Timeline = t with { Revision = t.Revision + 1 };
        Runner.Follow(Data, t.Layout, _music);
    }

    // ---- slide: controllo dei file e salvataggio -----------------------------------------------

    /// <summary>Le slide di foto e video si controllano una a una, e il banner conta i dispersi.</summary>
    private void CheckMissing()
    {
        foreach (var slide in Slides) slide.Missing = slide.IsFile && !File.Exists(slide.Path);
        UpdateMissing();
    }

    private void UpdateMissing()
    {
        var lost = Slides.Count(s => s.Missing);
        MissingText = lost == 0 ? null : L.T("{0} file non trovati: la presentazione non può partire finché non li riagganci.", lost);
    }

    /// <summary>Una slide è cambiata: i totali si rifanno solo se conta anche il tempo, e il resto si
    /// salva. Gli annullabili chiudono anche il passo.</summary>
    public void SlideChanged(bool timing, bool undoable = true)
    {
        // Changes that do not touch time only redraw, without recomputing the layout.
        if (timing) UpdateTotals(); else RedrawTimeline();
        ScheduleSave(undoable);
    }

    private void ScheduleSave(bool undoable = true)
    {
        // During programmatic loads, or with no presentation open, nothing is marked as changed or
        // saved.
        if (_loading || Selected is null) return;
        if (undoable) { _history.Changed(); HistoryChanged(); }
        // Stopping before starting restarts the one-second interval, so saving happens only after
        // a second without edits.
        _saveTimer.Stop();
        _saveTimer.Start();
    }

    private bool Create(PresentationData data)
    {
        var name = AskName();
        if (name is null) return false;
        try
        {
            // Flushing before Create saves the current presentation under its own id before
            // selection moves to the new one.
            Flush();    // la presentazione corrente non va persa cambiando spettacolo
            var id = _repo.Create(name, Playlist?.Id, data);
            ReloadList(id);
            return true;
        }
        catch (Exception ex)
        {
            _dialogs.Error(L.T("Salvataggio non riuscito: {0}", ex.Message));
            return false;
        }
    }

    private string? AskName()
    {
        var name = _dialogs.Prompt(L.T("Nuova presentazione"), L.T("Nome della presentazione"), L.T("Presentazione"))?.Trim();
        return string.IsNullOrEmpty(name) ? null : name;
    }

    /// <summary>Se c'è una modifica in sospeso, scrive subito. Va chiamato prima che tutto sparisca.</summary>
    public void Flush()
    {
        CommitStep();       // il lavoro in sospeso diventa un passo da annullare
        // CommitStep comes first so a pending edit is recorded even when there is nothing to
        // write.
        if (!_saveTimer.IsEnabled) return;
        _saveTimer.Stop();
        if (Selected is { } p) SaveNow(p.Id);
    }

    private void SaveNow(long id)
    {
        _saveTimer.Stop();
        // Una presentazione rimasta senza slide non sovrascrive quella salvata con le slide.
        if (Data.Slides.Count == 0 && _savedWithSlides) return;
        // _savedWithSlides follows only successful writes, so a failed save leaves the guard as it
        // was.
        try { _repo.Save(id, Playlist?.Id, Data); _savedWithSlides = Data.Slides.Count > 0; }
        catch (Exception ex) { _dialogs.Error(L.T("Salvataggio non riuscito: {0}", ex.Message)); }
    }

    // ---- comandi del menu ----------------------------------------------------------------------

    [RelayCommand]
    private void New()
    {
        // Chiede il nome prima di creare: niente fogli anonimi in lista. Nome vuoto = niente.
        if (Create(new PresentationData()) && Selected is { } p)
            Open(_repo.Load(p.Id), Playlist?.Id);
    }

    private bool HasSelected() => Selected is not null;

    [RelayCommand(CanExecute = nameof(HasSelected))]
    private void Rename()
    {
        if (Selected is not { } p) return;
        var name = _dialogs.Prompt(L.T("Rinomina presentazione"), L.T("Nome della presentazione"), p.Name);
        // A blank name is ignored and the old name kept.
        if (string.IsNullOrWhiteSpace(name)) return;
        Flush();
        _repo.Rename(p.Id, name);
        ReloadList(p.Id);
    }

    [RelayCommand(CanExecute = nameof(HasSelected))]
    private void Delete()
    {
        if (Selected is not { } p) return;
        if (!_dialogs.Confirm(L.T("Elimina presentazione"),
            L.T("Eliminare la presentazione \"{0}\"? Foto, video e playlist restano dove sono.", p.Name))) return;
        // The pending save is dropped rather than flushed because the presentation is about to be
        // deleted.
        _saveTimer.Stop();
        _repo.Delete(p.Id);
        ReloadList(null);
        Open(new PresentationData(), null);
    }

    private void ReloadList(long? id)
    {
        _loading = true;
        try
        {
            Presentations.Clear();
            foreach (var p in _repo.List()) Presentations.Add(p);
            // Setting Selected inside _loading skips OnSelectedChanged, so callers open the data
            // themselves when they need to.
            Selected = Presentations.FirstOrDefault(p => p.Id == id);
        }
        finally { _loading = false; }
        OnPropertyChanged(nameof(Placeholder));
    }

    private static string FileFilter => $"{L.T("Presentazione")} (*.ekpshow)|*.ekpshow";

    [RelayCommand(CanExecute = nameof(HasSelected))]
    private void Export()
    {
        if (Selected is not { } p) return;
        Flush();
        var path = _dialogs.SaveFile(L.T("Esporta presentazione"), FileFilter, p.Name + ".ekpshow");
        if (path is null) return;
        try
        {
            File.WriteAllText(path, _backup.Export(p.Id));
            StatusText = L.T("Presentazione esportata. Foto e video non sono nel file: su un altro PC si riagganciano indicando la cartella.");
        }
        catch (Exception ex) { _dialogs.Error(L.T("Esportazione non riuscita: {0}", ex.Message)); }
    }

    [RelayCommand]
    private void Import()
    {
        var path = _dialogs.OpenFile(L.T("Importa presentazione"), FileFilter);
        if (path is null) return;
        try
        {
            Flush();    // quella aperta non va persa cambiando spettacolo
            var (id, result) = _backup.Import(File.ReadAllText(path));
            Playlists.Clear();
            foreach (var p in _playlists.List()) Playlists.Add(p);
            ReloadList(id);
            // Selected was just set by ReloadList to the imported id, so its playlist id is the
            // imported one.
            Open(_repo.Load(id), Selected?.PlaylistId);
            StatusText = result?.Describe();
            PlaylistsChanged?.Invoke();
        }
        catch (JsonException) { _dialogs.Error(L.T("Importazione non riuscita: {0}", L.T("il file non è una presentazione"))); }
        catch (Exception ex) { _dialogs.Error(L.T("Importazione non riuscita: {0}", ex.Message)); }
    }

    // ---- slide ---------------------------------------------------------------------------------

    [RelayCommand]
    private void AddFiles()
    {
        AddPaths(_dialogs.OpenFiles(L.T("Aggiungi foto e video"), SlideMedia.FileFilter(L.T("Foto"), L.T("Video"))));
    }

    [RelayCommand]
    private void AddFolder()
    {
        if (_dialogs.PickFolder(L.T("Aggiungi le foto e i video di una cartella"), null) is { } folder)
            AddPaths(new[] { folder });
    }

    /// <summary>Aggiunge file singoli e cartelle (con le sottocartelle), nell'ordine in cui sono stati dati.</summary>
    public void AddPaths(IEnumerable<string> paths)
    {
        var files = new List<string>();
        foreach (var path in paths)
        {
            if (Directory.Exists(path))
                files.AddRange(Directory.EnumerateFiles(path, "*", new EnumerationOptions
                    { RecurseSubdirectories = true, IgnoreInaccessible = true }).Order(StringComparer.CurrentCultureIgnoreCase));
            else
                files.Add(path);
        }
        // Solo foto e video: il resto si salta, senza creare slide vuote.
        var media = files
            .Where(f => SlideMedia.IsPhoto(f) || SlideMedia.IsVideo(f))
            .Select(f => new Slide { Kind = SlideMedia.IsVideo(f) ? SlideKind.Video : SlideKind.Photo, Path = f })
            .ToList();
        var skipped = files.Count - media.Count;
        Insert(media);
        var messages = new[]
        {
            skipped > 0 ? L.T("Aggiunte {0} slide; {1} file non sono foto o video e sono stati saltati.", media.Count, skipped) : null,
            CodecWarning(media)
        };
        StatusText = messages.Any(m => m is not null) ? string.Join(" ", messages.OfType<string>()) : null;
    }

    /// <summary>Se ci sono video che il codec di Windows non legge, dice quali — prima che la
    /// presentazione parta con uno schermo nero in mezzo.</summary>
    private static string? CodecWarning(IEnumerable<Slide> slides)
    {
        var extensions = slides.Where(s => s.Kind == SlideKind.Video && File.Exists(s.Path))
            .Select(s => CodecCheck.Missing(s.Path)).OfType<CodecExtension>().ToList();
        if (extensions.Count == 0) return null;
        return L.T("{0} video non si vedranno su questo PC.", extensions.Count) + " "
            + string.Join(" ", extensions.Distinct().Select(CodecCheck.Hint));
    }

    [RelayCommand]
    private void AddMessage()
    {
        var text = _dialogs.Prompt(L.T("Aggiungi messaggio"), L.T("Testo del messaggio a tutto schermo"), "", multiline: true);
        if (string.IsNullOrWhiteSpace(text)) return;
        // Il messaggio va dove c'è la slide selezionata: foto e testi si alternano, non si accodano.
        Insert([new Slide { Kind = SlideKind.Message, Text = text.Trim() }], atSelected: true);
    }

    /// <summary>
    /// Le slide vanno sempre in una presentazione: se non ce n'è una aperta, se ne crea una con le
    /// slide che entrano.
    /// </summary>
    /// <param name="atSelected">Le slide vanno al posto della slide selezionata, non dopo.</param>
    private void Insert(List<Slide> slides, bool atSelected = false)
    {
        if (slides.Count == 0) return;
        // With nothing open a presentation is created first; the Data passed in is the still-empty
        // sheet, and a cancelled name prompt adds nothing.
        if (Selected is null && !Create(Data)) return;
        // By default slides go after the selection; atSelected puts them before it; with no
        // selection they go at the end.
        int at = SelectedSlide is { } s ? Slides.IndexOf(s) + (atSelected ? 0 : 1) : Slides.Count;
        var added = slides.Select(x => new SlideViewModel(x, this)).ToList();
        for (int i = 0; i < added.Count; i++)
        {
            // Data.Slides and Slides must stay at the same indexes; every list edit changes both
            // in the same order.
            Data.Slides.Insert(at + i, added[i].Model);
            Slides.Insert(at + i, added[i]);
        }
        SelectedSlide = added[^1];
        LoadThumbs(added);
        ListChanged();
    }

    private bool CanMoveUp() => SelectedSlide is { } s && Slides.IndexOf(s) > 0;
    private bool CanMoveDown() => SelectedSlide is { } s && Slides.IndexOf(s) < Slides.Count - 1;

    [RelayCommand(CanExecute = nameof(CanMoveUp))] private void MoveUp() => Move(-1);
    [RelayCommand(CanExecute = nameof(CanMoveDown))] private void MoveDown() => Move(1);

    private void Move(int delta)
    {
        if (SelectedSlide is not { } s) return;
        var i = Slides.IndexOf(s);
        // The row moves first and the model list follows, keeping both lists aligned by index.
        Slides.Move(i, i + delta);
        Data.Slides.RemoveAt(i);
        Data.Slides.Insert(i + delta, s.Model);
        SelectedSlide = s;
        ListChanged();
    }

    [RelayCommand]
    private void Remove()
    {
        // Più righe selezionate: si eliminano tutte. Senza selezione multipla vale la slide corrente.
        List<SlideViewModel> doomed = SelectedSlides.Count > 0 ? [.. SelectedSlides]
            : SelectedSlide is { } one ? [one] : [];
        if (doomed.Count == 0) return;
        // The lowest removed index is taken before removal so the selection lands on the slide
        // that followed the first removed one, or on the new last slide.
        var index = doomed.Min(Slides.IndexOf);
        foreach (var s in doomed) { Slides.Remove(s); Data.Slides.Remove(s.Model); }
        SelectedSlide = Slides.Count == 0 ? null : Slides[Math.Min(index, Slides.Count - 1)];
        ListChanged();
    }

    public void Sort(SlideSort by)
    {
        Data.Slides = SlideOrder.Sort(Data.Slides, by);
        var selected = SelectedSlide;
        // Rows are keyed by their model object, so the sort reuses the existing rows and their
        // loaded previews.
        var rows = Slides.ToDictionary(s => s.Model);
        Slides.Clear();
        foreach (var slide in Data.Slides) Slides.Add(rows[slide]);
        SelectedSlide = selected;
        ListChanged();
    }

    /// <summary>Sceglie il movimento delle slide selezionate (o della slide corrente): con un valore
    /// lo mette a tutte; senza, ne pesca uno a caso per ogni slide, mai uguale a quello della precedente.</summary>
    public void SetMotion(SlideMotion? motion)
    {
        var targets = SelectedSlides.Count > 0
            ? SelectedSlides
            : SelectedSlide is { } current ? new[] { current } : Array.Empty<SlideViewModel>();
        var last = SlideMotion.None;
        // Slides are visited in grid order so the rule "never the same as the previous" applies to
        // neighbouring slides, whatever order they were selected in.
        foreach (var slide in targets.Where(s => s.CanMove).OrderBy(Slides.IndexOf))
        {
            SlideMotion chosen;
            if (motion is { } fixedMotion) chosen = fixedMotion;
            else
            {
                var options = Enum.GetValues<SlideMotion>()
                    .Where(m => m != SlideMotion.None && m != last).ToArray();
                chosen = options[Random.Shared.Next(options.Length)];
            }
            last = chosen;
            slide.Motion = chosen;
        }
    }

    public IReadOnlyList<Choice<SlideMotion>> Motions =>
    [
        new(SlideMotion.None, L.T("Nessun movimento")),
        new(SlideMotion.PanRight, L.T("Scorri verso destra")),
        new(SlideMotion.PanLeft, L.T("Scorri verso sinistra")),
        new(SlideMotion.PanUp, L.T("Scorri verso il basso")),
        new(SlideMotion.PanDown, L.T("Scorri verso l'alto")),
        new(SlideMotion.ZoomIn, L.T("Avvicina")),
        new(SlideMotion.ZoomOut, L.T("Allontana")),
        new(SlideMotion.ZoomInRight, L.T("Avvicina verso destra")),
        new(SlideMotion.ZoomInLeft, L.T("Avvicina verso sinistra")),
        new(SlideMotion.ZoomInDown, L.T("Avvicina verso il basso")),
        new(SlideMotion.ZoomInUp, L.T("Avvicina verso l'alto")),
        new(SlideMotion.ZoomOutRight, L.T("Allontana da destra")),
        new(SlideMotion.ZoomOutLeft, L.T("Allontana da sinistra")),
    ];

    private void ListChanged()
    {
        OnPropertyChanged(nameof(HasSlides));
        MoveUpCommand.NotifyCanExecuteChanged();
        MoveDownCommand.NotifyCanExecuteChanged();
        UpdateTotals();
        UpdateMissing();
        ScheduleSave();
        CommitStep();
    }

    // ---- le foto si adattano alla musica ------------------------------------------------------

    [RelayCommand]
    private void FitPhotos()
    {
        if (Playlist is null || _songs.Count == 0)
        {
            StatusText = L.T("Scegli prima una playlist con dei brani.");
            return;
        }
        var fitted = SlideTimeline.FitPhotos(Data, _music);
        StatusText = fitted > 0 ? L.T("Adattate {0} foto alla musica.", fitted) : L.T("Non ci sono foto libere da adattare.");
        Edited();
    }

    /// <summary>Una modifica fatta a mano: i tempi sono già corretti, qui non si sposta nulla.</summary>
    private void Edited()
    {
        UpdateTotals();
        ScheduleSave();
        CommitStep();
    }

    private int IndexOf(SlideViewModel slide) => Data.Slides.IndexOf(slide.Model);

    // ---- il diagramma: lucchetti e confini ------------------------------------------------------
    //
    // La scaletta è il punto d'incontro tra la musica e le slide. Col diagramma i confini si
    // toccano, e un lucchetto tiene il suo posto quando le cose attorno si spostano.

    /// <summary>Il cursore di modifica: un clic sul righello lo sposta. Se la presentazione in corso
    /// è questa, la porta nello stesso punto.</summary>
    public void PlaceCursor(long ms)
    {
        EditCursorMs = Math.Max(0, ms);
        // Only a presentation running this same data follows the cursor; another running show is
        // left alone.
        if (Runner.Follows(Data)) Runner.Seek(ms);
    }

    /// <summary>Torna all'inizio: se sta girando un'altra presentazione si sposta quella, altrimenti
    /// il cursore.</summary>
    public void CursorToStart()
    {
        if (Runner.IsRunning && !Runner.Follows(Data)) { Runner.Seek(0); return; }
        PlaceCursor(0);
    }

    public void CursorToEnd()
    {
        // long.MaxValue asks the runner to jump to the end of whatever show it is playing.
        if (Runner.IsRunning && !Runner.Follows(Data)) { Runner.Seek(long.MaxValue); return; }
        PlaceCursor(Timeline?.EndMs ?? 0);
    }

    // ---- cambio qui: la slide dopo quella sugli schermi comincia adesso ------------------------

    [RelayCommand]
    private void ChangeHere()
    {
        if (!Runner.Follows(Data)) { StatusText = L.T("«Cambio qui» si usa mentre la presentazione suona: la slide dopo quella sugli schermi comincia in quel momento."); return; }
        if (SlideTimeline.ChangeHere(Data, _music, Runner.ShownIndex, Runner.Elapsed) is null)
        { StatusText = L.T("Sugli schermi c'è l'ultima slide: non ce n'è una dopo da far cominciare."); return; }
        Edited();
    }

    public void BeginDrag(SlideViewModel slide, TimelineGrip grip)
    {
        var index = IndexOf(slide);
        if (index < 0) return;
        CommitStep();
        _drag = (index, grip, Snapshot());
        _dragged = false;
    }

    public void DragTo(long ms)
    {
        if (_drag is not { } drag) return;
        // Ogni mossa riparte dallo stato di inizio trascinamento: tornare indietro non accumula.
        Restore(drag.Before, rows: false);
        TimelineEdit.Drag(Data, _music, drag.Index, drag.Grip, ms);
        _dragged = true;
        UpdateTimeline();
    }

    public void EndDrag()
    {
        if (_drag is null) return;
        _drag = null;
        // Un clic senza spostamento non è una modifica: non scrive il file né lascia un passo.
        if (_dragged) Edited();
    }

    public void MoveSlide(SlideViewModel slide, int dropIndex)
    {
        var index = IndexOf(slide);
        if (index < 0) return;
        var to = TimelineEdit.Move(Data, _music, index, dropIndex);
        // TimelineEdit.Move may refuse or clamp the drop; an unchanged index means nothing moved
        // and nothing is saved.
        if (to == index) return;
        // TimelineEdit.Move already reordered Data.Slides, so only the rows follow here.
        Slides.Move(index, to);
        SelectedSlide = slide;
        ListChanged();
    }

    public void ToggleLock(SlideViewModel slide)
    {
        var index = IndexOf(slide);
        if (index < 0) return;
        if (slide.Locked) SlideTimeline.Unlock(Data, _music, index);
        else SlideTimeline.Lock(Data, _music, index);
        Edited();
    }

    [RelayCommand]
    private void LockAll()
    {
        SlideTimeline.LockAll(Data, _music);
        Edited();
    }

    [RelayCommand]
    private void UnlockAll()
    {
        SlideTimeline.UnlockAll(Data, _music);
        Edited();
    }

    public void SetStart(SlideViewModel slide, long ms)
    {
        var index = IndexOf(slide);
        if (index >= 0 && SlideTimeline.SetStart(Data, _music, index, ms) is not null) Edited();
        else slide.TimingChanged();     // non si era mossa nulla: si rimette il numero com'era
    }

    public void SetDuration(SlideViewModel slide, long ms)
    {
        var index = IndexOf(slide);
        if (index < 0) return;
        // La durata di un video è il tratto tra il suo punto di partenza e quello di arrivo.
        if (slide.IsVideo) SlideTimeline.TrimVideo(Data, _music, index,
            slide.Model.VideoStartMs, slide.Model.VideoStartMs + ms);
        else SlideTimeline.SetDuration(Data, _music, index, ms);
        Edited();
    }

    public void TrimVideo(SlideViewModel slide, long startMs, long? endMs)
    {
        var index = IndexOf(slide);
        if (index < 0) return;
        var model = slide.Model;
        // An explicit end wins; otherwise the measured length is used if known, and with neither
        // the end stays open.
        if ((endMs ?? (model.VideoLengthMs > 0 ? model.VideoLengthMs : (long?)null)) is { } end)
            SlideTimeline.TrimVideo(Data, _music, index, startMs, end);
        else
        {
            // Il video non è ancora stato misurato: si fissa solo l'inizio.
            model.VideoStartMs = Math.Max(0, startMs);
            model.VideoEndMs = 0;
            model.ShortenedFromMs = 0;
        }
        Edited();
    }

    [RelayCommand]
    private void SplitHere()
    {
        // CursorMs is -1 before the cursor is first placed, so a split needs a real cursor and a
        // selected video.
        if (SelectedSlide is { IsVideo: true } slide && IndexOf(slide) is var index and >= 0
            && CursorMs >= 0 && SlideTimeline.Split(Data, _music, index, CursorMs) is not null)
        {
            // Split inserted the second half at index+1 in Data; the new row copies the thumbnail
            // and missing flag because it is the same file.
            Slides.Insert(index + 1, new SlideViewModel(Data.Slides[index + 1], this)
            {
                Thumb = slide.Thumb, Missing = slide.Missing
            });
            ListChanged();
        }
        else StatusText = L.T("Per dividere un video sceglilo e metti il cursore dentro, con un clic sul righello.");
    }

    // ---- annulla / ripeti ----------------------------------------------------------------------
    //
    // Ogni modifica che tocca scaletta o slide chiude un passo; uno stato tiene le impostazioni e
    // una copia di ogni slide.

    private EditState Snapshot()
    {
        var settings = Data.Settings.Clone();
        var slides = new List<(SlideViewModel Row, Slide Copy)>();
        slides.AddRange(Slides.Select(s => (s, s.Model.Clone())));
        return new EditState(settings, slides);
    }

    /// <summary>
    /// Scrive uno stato indietro. Senza «rows» (a metà di una manopola) tocca solo i dati delle
    /// slide; a manopola chiusa — annulla, ripeti — tocca anche impostazioni, ordine e selezione.
    /// </summary>
    private void Restore(EditState state, bool rows)
    {
        foreach (var (row, copy) in state.Slides)
        {
            // Un video misurato da poco tiene la cifra, anche se lo stato salvato non l'aveva.
            var length = row.Model.VideoLengthMs;
            row.Model.CopyFrom(copy);
            // VideoLengthMs is measured asynchronously after the snapshot may have been taken;
            // keeping a positive current value stops undo from resetting a known length to zero.
            if (length > 0) row.Model.VideoLengthMs = length;
        }
        if (!rows) return;
        Data.Settings = state.Settings.Clone();
        Data.Slides = state.Slides.Select(s => s.Row.Model).ToList();
        var selected = SelectedSlide;
        // The rows are rebuilt only when the order differs, so an undo that changes only timings
        // keeps the grid rows and their thumbnails in place.
        if (!Slides.SequenceEqual(state.Slides.Select(s => s.Row))) { Slides.Clear(); foreach (var (row, _) in state.Slides) Slides.Add(row); }
        // The previous selection survives if its row is still present; otherwise the first slide,
        // or null on an empty list.
        SelectedSlide = selected is not null && Slides.Contains(selected) ? selected : Slides.FirstOrDefault();
        OnPropertyChanged(string.Empty);    // le impostazioni della pagina sono tante: si rinfrescano tutte
        foreach (var slide in Slides) slide.Refresh();
        MoveUpCommand.NotifyCanExecuteChanged();
        MoveDownCommand.NotifyCanExecuteChanged();
        UpdateTotals();
        UpdateMissing();
    }

    /// <summary>Chiude un passo della cronologia; a metà di una manopola no, il passo è la manopola intera.</summary>
    private void CommitStep()
    {
        // While a drag is open every intermediate position would otherwise become an undo step;
        // the drag commits once, through Edited in EndDrag.
        if (_drag is not null) return;
        _history.Commit(Snapshot());
        HistoryChanged();
    }

    private void HistoryChanged()
    {
        UndoCommand.NotifyCanExecuteChanged();
        RedoCommand.NotifyCanExecuteChanged();
    }

    private bool CanUndo() => _history.CanUndo;
    private bool CanRedo() => _history.CanRedo;

    [RelayCommand(CanExecute = nameof(CanUndo))]
    private void Undo()
    {
        // A metà di una manopola Ctrl+Z non entra: lo stato «prima» è quello di inizio manopola.
        if (_drag is not null || _history.Undo(Snapshot()) is not { } state) return;
        Restored(state);
    }

    [RelayCommand(CanExecute = nameof(CanRedo))]
    private void Redo()
    {
        if (_drag is not null || _history.Redo(Snapshot()) is not { } state) return;
        Restored(state);
    }

    private void Restored(EditState state)
    {
        Restore(state, rows: true);
        // Saving the restored state must not count as a new edit, or redo would be lost.
        ScheduleSave(undoable: false);      // un annulla non è un nuovo passo
        HistoryChanged();
    }

    /// <summary>Riaggancia le slide che hanno perso il file (hanno tolto il disco o hanno spostato
    /// la cartella) a una nuova cartella, controllando il nome del file.</summary>
    [RelayCommand]
    private void Relink()
    {
        if (_dialogs.PickFolder(L.T("Cartella in cui stanno ora foto e video"), null) is not { } folder) return;
        var lost = Slides.Count(s => s.Missing);
        var fixedCount = ZALNEVIK.Core.Presentations.Relink.Apply(Data.Slides, folder);
        StatusText = L.T("Riagganciati {0} file su {1}.", fixedCount, lost);
        if (fixedCount == 0) return;
        // Le slide riagganciate vanno rese di nuovo vedibili.
        var selected = SelectedSlide is { } s ? Slides.IndexOf(s) : 0;
        // «Open» azzera StatusText: il messaggio va rimesso dopo.
        var status = StatusText;
        // Reopening the same data rebuilds rows so the relinked paths get new thumbnails and
        // missing checks; it also resets undo history.
        Open(Data, Playlist?.Id);
        StatusText = status;
        SelectedSlide = Slides.ElementAtOrDefault(selected);
        ScheduleSave();
    }

    // ---- schermo e aspetto ---------------------------------------------------------------------

    public static string PlaceName(TextPlace p) => p switch
    {
        TextPlace.Center => L.T("Al centro"),
        TextPlace.Bottom => L.T("In basso"),
        _ => L.T("In alto")
    };

    public IReadOnlyList<Choice<LyricsArea>> Areas =>
    [
        new(LyricsArea.Bottom, L.T("In basso")),
        new(LyricsArea.Top, L.T("In alto")),
        new(LyricsArea.Full, L.T("A tutto schermo")),
    ];

    public IReadOnlyList<int> LineChoices { get; }

    public IReadOnlyList<Choice<int>> PercentChoices { get; }

    public IReadOnlyList<ColorChoice> Colors =>
    [
        new("#FFFFFF", L.T("Bianco")),
        new("#000000", L.T("Nero")),
        new("#F97316", L.T("Arancione")),
        new("#FACC15", L.T("Giallo")),
        new("#EF4444", L.T("Rosso")),
        new("#EC4899", L.T("Rosa")),
        new("#A855F7", L.T("Viola")),
        new("#3B82F6", L.T("Blu")),
        new("#22D3EE", L.T("Azzurro")),
        new("#22C55E", L.T("Verde")),
        new("#1E293B", L.T("Blu notte")),
    ];

    // Gli schermi collegati, più la risoluzione salvata se nessuno di loro ce l'ha.
    public IReadOnlyList<Choice<string>> Screens
    {
        get
        {
            var list = WinScreen.AllScreens
                .Select(s => new Choice<string>($"{s.Bounds.Width}x{s.Bounds.Height}",
                    L.T("Schermo {0}: {1} × {2}", s.DeviceName.Replace(@"\\.\DISPLAY", ""), s.Bounds.Width, s.Bounds.Height)))
                .ToList();
            var settings = Data.Settings;
            // The saved resolution stays selectable even when no connected screen has it, so the
            // value is never shown blank.
            if (list.All(c => c.Value != Screen))
                list.Add(new Choice<string>(Screen, $"{settings.ScreenWidth} × {settings.ScreenHeight}"));
            return list;
        }
    }

    public string Screen
    {
        get => $"{Data.Settings.ScreenWidth}x{Data.Settings.ScreenHeight}";
        set
        {
            var parts = (value ?? "").Split('x');
            // Anything but "WxH" with at least 320 by 240 is ignored and the old size stays.
            if (parts.Length != 2 || !int.TryParse(parts[0], out var w) || !int.TryParse(parts[1], out var h)
                || w < 320 || h < 240) return;
            Data.Settings.ScreenWidth = w;
            Data.Settings.ScreenHeight = h;
            OnPropertyChanged(nameof(Screen));
            SettingChanged();
        }
    }

    private void SettingChanged(bool timing = false)
    {
        // Le miniature riflettono dimensione e posizione: vanno rifatte.
        foreach (var slide in Slides) slide.Refresh();
        if (timing) UpdateTotals(); else RedrawTimeline();
        ScheduleSave();
    }

    /// <summary>
    /// Una impostazione messa qui vale per tutte; le slide che ne hanno una personale cambiano solo
    /// se l'utente lo conferma.
    /// </summary>
    private void ChangeSetting<T>(T current, T value, Action<T> set, Func<Slide, bool> customized,
        Action<Slide> reset, [CallerMemberName] string? name = null)
    {
        // Equal values return early, so rebinding the same value never asks about customized
        // slides.
        if (EqualityComparer<T>.Default.Equals(current, value)) return;
        set(value);
        OnPropertyChanged(name);
        // Customized slides are those whose own value is set; reset clears it so they follow the
        // global setting again.
        var changed = Data.Slides.Where(customized).ToList();
        if (changed.Count > 0 && _dialogs.Confirm(L.T("Presentazioni"),
                L.T("{0} slide hanno questa impostazione personalizzata. La modifica vale anche per loro?", changed.Count)))
            foreach (var slide in changed) reset(slide);
        SettingChanged();
    }

    public LyricsArea LyricsArea
    {
        get => Data.Settings.LyricsArea;
        set => ChangeSetting(LyricsArea, value, v => Data.Settings.LyricsArea = v, s => s.LyricsArea is not null, s => s.LyricsArea = null);
    }

    public int LyricsLines
    {
        get => Data.Settings.LyricsLines;
        set => ChangeSetting(LyricsLines, Math.Clamp(value, 1, 4), v => Data.Settings.LyricsLines = v, s => s.LyricsLines is not null, s => s.LyricsLines = null);
    }

    public bool Scrolling
    {
        get => Data.Settings.Scrolling;
        set => ChangeSetting(Scrolling, value, v => Data.Settings.Scrolling = v, s => s.Scrolling is not null, s => s.Scrolling = null);
    }

    public int BoxOpacity
    {
        get => Data.Settings.BoxOpacity;
        set => ChangeSetting(BoxOpacity, Math.Clamp(value, 0, 100), v => Data.Settings.BoxOpacity = v, s => s.BoxOpacity is not null, s => s.BoxOpacity = null);
    }

    public string FadeSeconds
    {
        get => TimeText.Format(Data.Settings.FadeMs);
        set
        {
            // Unparsable text changes nothing, and the notification puts the stored value back in
            // the field.
            if (TimeText.Parse(value) is not { } ms) { OnPropertyChanged(nameof(FadeSeconds)); return; }
            // Fade is kept between 0 and 5 seconds, e.g. typing 8 stores 5000 ms.
            ChangeSetting(Data.Settings.FadeMs, (int)Math.Clamp(ms, 0, 5000), v => Data.Settings.FadeMs = v, s => s.FadeMs is not null, s => s.FadeMs = null);
        }
    }

    public int DuckPercent
    {
        get => Data.Settings.DuckPercent;
        set => ChangeSetting(DuckPercent, Math.Clamp(value, 0, 100), v => Data.Settings.DuckPercent = v, s => s.DuckPercent is not null, s => s.DuckPercent = null);
    }

    public string PhotoSeconds
    {
        get => TimeText.Format(Data.Settings.PhotoMs);
        set
        {
            if (TimeText.Parse(value) is not { } ms) { OnPropertyChanged(nameof(PhotoSeconds)); return; }
            // Photo time is clamped to 1 second to 1 hour; changing it changes timings, so totals
            // are recomputed.
            Data.Settings.PhotoMs = Math.Clamp(ms, 1000, 3_600_000);
            OnPropertyChanged(nameof(PhotoSeconds));
            SettingChanged(timing: true);
        }
    }

    public IReadOnlyList<Choice<int>> SixtyChoices { get; }

    public int StopAfterMinutes
    {
        get => (int)(Data.Settings.StopAfterMs / 60_000);
        set => SetStopAfter(value, StopAfterSeconds);
    }

    public int StopAfterSeconds
    {
        // Minutes and seconds share one millisecond value, e.g. 150000 ms shows 2 minutes and 30
        // seconds.
        get => (int)(Data.Settings.StopAfterMs / 1000 % 60);
        set => SetStopAfter(StopAfterMinutes, value);
    }

    private void SetStopAfter(int minutes, int seconds)
    {
        // Each part is clamped to 0..59, so the longest wait is 59:59, 3599000 ms.
        var ms = (Math.Clamp(minutes, 0, 59) * 60L + Math.Clamp(seconds, 0, 59)) * 1000;
        if (ms == Data.Settings.StopAfterMs) return;
        Data.Settings.StopAfterMs = ms;
        OnPropertyChanged(nameof(StopAfterMinutes));
        OnPropertyChanged(nameof(StopAfterSeconds));
        UpdateTotals();     // cambia se e quanto si aspetta dopo le slide
        ScheduleSave();
    }

    public long MusicDelayMs
    {
        get => Data.Settings.MusicDelayMs;
        set
        {
            value = Math.Clamp(value, 0, 60_000);
            // A clamped value equal to the stored one still notifies, so a field showing an
            // out-of-range number snaps back.
            if (value == Data.Settings.MusicDelayMs) { OnPropertyChanged(nameof(MusicDelayMs)); return; }
            Data.Settings.MusicDelayMs = value;
            OnPropertyChanged(nameof(MusicDelayMs));
            UpdateTotals();
            ScheduleSave();
        }
    }

    public bool Countdown
    {
        get => Data.Settings.Countdown;
        set
        {
            if (value == Data.Settings.Countdown) return;
            Data.Settings.Countdown = value;
            OnPropertyChanged(nameof(Countdown));
            ScheduleSave();
        }
    }

    public string MessageSeconds
    {
        get => TimeText.Format(Data.Settings.MessageMs);
        set
        {
            if (TimeText.Parse(value) is not { } ms) { OnPropertyChanged(nameof(MessageSeconds)); return; }
            Data.Settings.MessageMs = Math.Clamp(ms, 1000, 3_600_000);
            OnPropertyChanged(nameof(MessageSeconds));
            SettingChanged(timing: true);
        }
    }

    /// <summary>Uno stato della cronologia: le impostazioni e una copia di ogni slide, con la sua riga.</summary>
    private sealed record EditState(PresentationSettings Settings, IReadOnlyList<(SlideViewModel Row, Slide Copy)> Slides);

    /// <summary>Una scelta del menu, con il nome che si vede.</summary>
    public sealed record Choice<T>(T Value, string Name);

    /// <summary>Un colore della tavolozza, col suo pennello.</summary>
    public sealed record ColorChoice(string Hex, string Name)
    {
        public MediaBrush Brush => SlideViewModel.Brush(Hex, System.Windows.Media.Colors.Black);
    }
}
