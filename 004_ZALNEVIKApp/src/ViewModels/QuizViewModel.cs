using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZALNEVIK.App.Services;
using ZALNEVIK.Core.Data;
using ZALNEVIK.Core.Library;
using ZALNEVIK.Core.Midi;
using ZALNEVIK.Core.I18n;
using ZALNEVIK.Core.Quiz;

namespace ZALNEVIK.App.ViewModels;

/// <summary>
/// Il quiz: scegliere un quiz, una playlist e le regole, e giocare.
/// </summary>
public sealed partial class QuizViewModel : ObservableObject
{
    private readonly QuizRepository _repo;
    private readonly PlaylistRepository _playlists;
    private readonly SongRepository _songs;
    private readonly IDialogs _dialogs;

    /// <summary>Mentre si ricaricano elenco e scelte, i cambi non riaprono e non salvano.</summary>
    private bool _loading;

    /// <summary>Il tabellone del gioco, qui nella vista.</summary>
    public QuizPlayViewModel Game { get; }

    public QuizViewModel(QuizRepository repo, PlaylistRepository playlists, SongRepository songs, IDialogs dialogs, QuizPlayViewModel game)
    {
        _repo = repo;
        _playlists = playlists;
        _songs = songs;
        _dialogs = dialogs;
        Game = game;
        Game.PropertyChanged += OnGamePropertyChanged;
        Game.Ended += OnGameEnded;
        // Loads the quizzes and playlists; with none open the rules are the defaults.
        Refresh();
    }

    /// <summary>Si modifica solo quando non c'è una partita in corso.</summary>
    public bool CanEdit => !Game.IsOn;

    /// <summary>È finita una partita: tutte le proprietà si rileggono.</summary>
    private void OnGameEnded()
    {
        // An empty name tells WPF that every property of this view model must be read again.
        OnPropertyChanged(string.Empty);
    }

    /// <summary>
    /// Il gioco ha cambiato stato: cambia anche ciò che dipende da <see cref="QuizPlayViewModel.IsOn"/>.
    /// </summary>
    private void OnGamePropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // A null or empty name means every property changed, so CanEdit and its dependents are
        // also raised in that case.
        if (e.PropertyName is null or "" or "IsOn")
        {
            OnPropertyChanged(nameof(CanEdit));
            OnPropertyChanged(nameof(ShowEditor));
            OnPropertyChanged(nameof(ShowGameCard));
        }
    }

    /// <summary>Le playlist sono state cambiate da questa vista.</summary>
    public event Action? PlaylistsChanged;

    public ObservableCollection<QuizInfo> Quizzes { get; } = [];
    public ObservableCollection<PlaylistInfo> Playlists { get; } = [];
    public ObservableCollection<QuizRowViewModel> Rows { get; } = [];

    /// <summary>Le regole del quiz aperto.</summary>
    public QuizSettings Settings { get; private set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(NoneOpen), nameof(IsOpen), nameof(ShowEditor), nameof(ShowGameCard)),
     NotifyCanExecuteChangedFor(nameof(RenameCommand), nameof(DeleteCommand), nameof(CreateRandomCommand), nameof(CreateRandomChallengeCommand), nameof(StartGameCommand))]
    private QuizInfo? _selected;

    [ObservableProperty] private PlaylistInfo? _playlist;
    [ObservableProperty] private QuizRowViewModel? _selectedRow;
    [ObservableProperty] private string _summaryText = "";
    [ObservableProperty] private bool _hasProblems;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private bool _editChallenge;

    partial void OnSelectedChanged(QuizInfo? value)
    {
        if (!_loading) Open();
    }

    partial void OnPlaylistChanged(PlaylistInfo? value)
    {
        AddRowCommand.NotifyCanExecuteChanged();
        if (_loading || Selected is null) return;
        // The choice is saved first, then the questions are rebuilt against the new playlist.
        Save();
        _ = LoadRowsAsync();
    }

    partial void OnEditChallengeChanged(bool value)
    {
        AddRowCommand.NotifyCanExecuteChanged();
        // The same guard as for Playlist, but without a save: which list is being viewed is not
        // part of the settings.
        if (!_loading && Selected is not null) _ = LoadRowsAsync();
    }

    /// <summary>Nessun quiz aperto.</summary>
    public bool NoneOpen => Selected is null;

    /// <summary>C'è un quiz aperto.</summary>
    public bool IsOpen => Selected is not null;

    public string Placeholder => Quizzes.Count == 0 ? L.T("Crea un nuovo quiz") : L.T("Seleziona un quiz o creane uno nuovo");

    /// <summary>L'editor, quando c'è un quiz aperto e non si gioca.</summary>
    public bool ShowEditor => IsOpen && CanEdit;

    /// <summary>Il riquadro della partita - quando c'è un quiz aperto o si gioca.</summary>
    public bool ShowGameCard => IsOpen || Game.IsOn;

    public bool HasRows => Rows.Count > 0;

    /// <summary>
    /// Rilegge l'elenco dei quiz e delle playlist e riapre quello di prima, se c'è ancora.
    /// </summary>
    public void Refresh()
    {
        var keep = Selected?.Id;
        // i brani possono essere cambiati: le pool dei nomi vanno rilette
        ResetPools();
        // While _loading is set, setting Selected and Playlist does not reopen, save or reload.
        // Open is called once at the end, after the flag is cleared.
        _loading = true;
        try
        {
            Quizzes.Clear();
            foreach (var q in _repo.List()) Quizzes.Add(q);
            ReloadPlaylists();
            // If the quiz of before no longer exists, Selected becomes null and Open then loads
            // default settings.
            Selected = Quizzes.FirstOrDefault(q => q.Id == keep);
        }
        finally { _loading = false; }
        OnPropertyChanged(nameof(Placeholder));
        Open();
    }

    /// <summary>
    /// Le playlist da proporre per il quiz, tranne quelle di sottofondo; quella scelta resta
    /// se c'è ancora.
    /// </summary>
    private void ReloadPlaylists()
    {
        var keep = Playlist?.Id;
        Playlists.Clear();
        foreach (var p in _playlists.List().Where(p => !p.IsBackground)) Playlists.Add(p);
        // A playlist that has disappeared or turned into a background one leaves Playlist at null.
        Playlist = Playlists.FirstOrDefault(p => p.Id == keep);
        OnPropertyChanged(nameof(ChallengePlaylist));
        AddRowCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// I nomi tra cui pescare le scelte sbagliate, caricati alla prima richiesta.
    /// </summary>
    private Lazy<List<string>> _artists = null!, _titles = null!;

    private void ResetPools()
    {
        _artists = new Lazy<List<string>>(() => _repo.NamePool(true, 200));
        _titles = new Lazy<List<string>>(() => _repo.NamePool(false, 200));
    }

    private void Open()
    {
        // Settings is replaced before Playlist and EditChallenge are touched. The _loading guard
        // stops OnPlaylistChanged from saving the new quiz with the old playlist.
        Settings = Selected is { } q ? _repo.Load(q.Id) : new QuizSettings();
        _loading = true;
        try
        {
            Playlist = Playlists.FirstOrDefault(p => p.Id == Selected?.PlaylistId);
            // aprendo un quiz si guardano le domande normali, non quelle della sfida
            EditChallenge = false;
        }
        finally { _loading = false; }
        // Settings has no notification of its own: every property that reads from it is raised by
        // hand after a change.
        OnPropertyChanged(nameof(Kind));
        OnPropertyChanged(nameof(IsMixed));
        OnPropertyChanged(nameof(Mode));
        OnPropertyChanged(nameof(IsElimination));
        OnPropertyChanged(nameof(Lives));
        OnPropertyChanged(nameof(QuestionSeconds));
        OnPropertyChanged(nameof(Challenge));
        OnPropertyChanged(nameof(ChallengePlaylist));
        OnPropertyChanged(nameof(ChallengeSeconds));
        OnPropertyChanged(nameof(PenaltySeconds));
        AddRowCommand.NotifyCanExecuteChanged();
        _ = LoadRowsAsync();
    }

    /// <summary>La playlist le cui domande si stanno guardando: normale, o della sfida.</summary>
    private PlaylistInfo? EditedPlaylist => EditChallenge ? ChallengePlaylist : Playlist;

    /// <summary>Conta i caricamenti delle righe: solo l'ultimo aggiorna la lista.</summary>
    private int _openVersion;

    private async Task LoadRowsAsync(long? selectItem = null)
    {
        // Each call takes a new version. Only the call that still holds the latest version may
        // touch Rows, so a slow earlier load finishing late cannot overwrite a newer one.
        var version = ++_openVersion;
        var edited = EditedPlaylist;
        var rows = new List<(QuizRow Row, SongListItem Song)>();
        // With no quiz or no edited playlist, rows stays empty and the list is still cleared
        // below.
        if (Selected is { } quiz && edited is { } playlist)
        {
            IsBusy = true;
            try { rows = await RowsOfAsync(quiz.Id, playlist.Id); }
            catch (Exception e) { _dialogs.Error(L.T("Impossibile preparare le domande: {0}", e.Message)); }
            finally { if (version == _openVersion) IsBusy = false; }
        }
        if (version != _openVersion) return;   // la lista è cambiata, è l'ultima ad aprirsi che conta
        // si resta sulla riga di prima, o sulla vicina se non c'è più
        var index = SelectedRow is { } selected ? Rows.IndexOf(selected) : 0;
        Rows.Clear();
        for (var i = 0; i < rows.Count; i++) Rows.Add(new QuizRowViewModel(rows[i].Row, rows[i].Song, i + 1, this));
        // The row just added, found by its item id, wins over the old position. If index is -1
        // because the old row is gone, Clamp turns it into 0.
        SelectedRow = Rows.FirstOrDefault(r => r.Model.ItemId == selectItem)
            ?? Rows.ElementAtOrDefault(Math.Clamp(index, 0, Math.Max(0, Rows.Count - 1)));
        OnPropertyChanged(nameof(HasRows));
        UpdateSummary();
    }

    /// <summary>
    /// Il quiz e la playlist messi insieme: domande salvate, allineate alle voci della
    /// playlist, ognuna con il suo brano.
    /// </summary>
    private async Task<List<(QuizRow Row, SongListItem Song)>> RowsOfAsync(long quizId, long playlistId)
    {
        var items = _playlists.Items(playlistId);
        // With an empty playlist there is no alignment at all, so the database is not touched.
        if (items.Count == 0) return [];
        var byItem = items.ToDictionary(i => i.ItemId, i => i.Song);
        // l'allineamento scrive nel database e propone le scelte: si fa su un thread a parte
        var singleKind = Settings.Kind;
        // Alignment runs on a worker thread and writes to the database. Settings.Kind is copied
        // into a local first, so the lambda sees the kind as it was when loading started.
        var rows = await Task.Run(() =>
        {
            // Align gets the playlist item ids in order, and the factory builds a row for any item
            // without one. With a single kind the new row takes that kind; in mixed mode it starts
            // as Title with four proposed options.
            var kept = _repo.Align(quizId, items.Select(i => i.ItemId).ToList(), item =>
            {
                var row = new QuizRow { Kind = singleKind ?? QuizKind.Title };
                Propose(row, byItem[item], QuizOptions.Default);
                return row;
            });
            // con un tipo solo, le domande d'altro tipo lo prendono, con scelte nuove
            foreach (var row in kept.Where(r => singleKind is not null && r.Kind != singleKind))
            {
                row.Kind = singleKind.Value;
                Propose(row, byItem[row.ItemId], Math.Max(QuizOptions.Min, row.Options.Count));
                _repo.SaveRow(row);
            }
            return kept;
        });
        // Every kept row must come from an item in this playlist, since byItem is indexed
        // directly. A row whose ItemId is not in the dictionary would throw KeyNotFoundException
        // here.
        return rows.Select(r => (Row: r, Song: byItem[r.ItemId])).ToList();
    }

    /// <summary>Propone le scelte della riga e quale di esse è giusta.</summary>
    internal void Propose(QuizRow row, SongListItem song, int count)
    {
        // The year is looked up only for Year and Decade questions. The other kinds get no pool of
        // names, except Artist and Title.
        var year = row.Kind is QuizKind.Year or QuizKind.Decade ? QuizOptions.YearOf(song.Path) : null;
        var pool = row.Kind switch
        {
            QuizKind.Artist => _artists.Value,
            QuizKind.Title => _titles.Value,
            _ => [],
        };
        (row.Options, row.Correct) = QuizOptions.Propose(row.Kind, song.Artist, song.Title, year, count, pool, Random.Shared, DateTime.Today.Year);
    }

    internal void RowChanged(QuizRowViewModel row)
    {
        try { _repo.SaveRow(row.Model); }
        catch (Exception e) { _dialogs.Error(L.T("Salvataggio non riuscito: {0}", e.Message)); }
        UpdateSummary();
    }

    private void UpdateSummary()
    {
        var problems = Rows.Count(r => r.Problem is not null);
        // guardando la sfida, conta anche se le domande pronte le bastano
        var few = EditChallenge && Rows.Count - problems < ChallengeNeeded;
        HasProblems = problems > 0 || few;
        SummaryText = Selected is null ? ""
            : EditChallenge && ChallengePlaylist is null ? L.T("Scegli la playlist dei brani della sfida finale, o creane una casuale.")
            : !EditChallenge && Playlist is null ? L.T("Scegli la playlist dei brani del quiz, o creane una casuale.")
            : Rows.Count == 0 ? L.T("La playlist non ha brani.")
            : (problems == 0 ? L.T("{0} domande, tutte pronte.", Rows.Count) : L.T("{0} domande, {1} non pronte.", Rows.Count, problems)) + (few ? " " + FewText : "");
    }

    /// <summary>Le domande che servono alla sfida finale.</summary>
    private int ChallengeNeeded => 2 * Settings.ChallengeSeconds;

    private string FewText => L.T("Con {0} secondi a testa le domande della sfida finale potrebbero non bastare: ne servono {1}.", Settings.ChallengeSeconds, ChallengeNeeded);

    private bool HasSelected() => Selected is not null;

    [RelayCommand]
    private void New()
    {
        var name = _dialogs.Prompt(L.T("Nuovo quiz"), L.T("Nome del quiz"), L.T("Quiz"), false)?.Trim();
        if (string.IsNullOrEmpty(name)) return;
        try
        {
            // i predefiniti delle regole, non Settings: quelle del quiz che si sta guardando
            // non c'entrano niente con uno nuovo
            var id = _repo.Create(name, null, new QuizSettings());
            ReloadList(id);
            Open();
        }
        catch (Exception e) { _dialogs.Error(L.T("Salvataggio non riuscito: {0}", e.Message)); }
    }

    [RelayCommand(CanExecute = nameof(HasSelected))]
    private void Rename()
    {
        if (Selected is not { } q) return;
        var name = _dialogs.Prompt(L.T("Rinomina quiz"), L.T("Nome del quiz"), q.Name, false);
        // A blank name leaves the old one; the new name is saved without trimming, unlike in New.
        if (string.IsNullOrWhiteSpace(name)) return;
        _repo.Rename(q.Id, name);
        ReloadList(q.Id);
    }

    [RelayCommand(CanExecute = nameof(HasSelected))]
    private void Delete()
    {
        if (Selected is not { } q) return;
        if (!_dialogs.Confirm(L.T("Elimina quiz"), L.T("Eliminare il quiz \"{0}\" con le sue domande? La playlist resta.", q.Name))) return;
        _repo.Delete(q.Id);
        // After a delete nothing is selected, and Open shows an empty editor.
        ReloadList();
        Open();
    }

    private void ReloadList(long? id = null)
    {
        _loading = true;
        try
        {
            Quizzes.Clear();
            foreach (var q in _repo.List()) Quizzes.Add(q);
            Selected = Quizzes.FirstOrDefault(q => q.Id == id);
        }
        finally { _loading = false; }
        OnPropertyChanged(nameof(Placeholder));
    }

    private void Save()
    {
        if (Selected is not { } q) return;
        try { _repo.Save(q.Id, Playlist?.Id, Settings); }
        catch (Exception e) { _dialogs.Error(L.T("Salvataggio non riuscito: {0}", e.Message)); }
    }

    [RelayCommand(CanExecute = nameof(HasSelected))]
    private async Task StartGame()
    {
        // IsBusy also stops a second start while questions are still being prepared.
        if (Selected is not { } q || IsBusy) return;
        IsBusy = true;
        List<(QuizRow Row, SongListItem Song)> main, challenge;
        try
        {
            // il gioco lavora su copie: niente sporca le righe aperte dell'editor per caso
            main = Playlist is { } p ? await RowsOfAsync(q.Id, p.Id) : [];
            // With no challenge, or no challenge playlist, the list is empty and everything below
            // sees zero challenge questions.
            challenge = Challenge && ChallengePlaylist is { } c ? await RowsOfAsync(q.Id, c.Id) : [];
        }
        catch (Exception e) { _dialogs.Error(L.T("Impossibile preparare le domande: {0}", e.Message)); return; }
        finally { IsBusy = false; }
        var questions = ReadyQuestions(main);
        var challengeQuestions = ReadyQuestions(challenge);
        // With no ready main questions the game never starts, whatever the challenge has.
        if (questions.Count == 0) { _dialogs.Error(L.T("Nessuna domanda pronta da giocare.")); return; }
        // le domande non pronte si saltano, ma prima si chiede
        var skipped = SkippedText(main, challenge);
        if (skipped is not null && !_dialogs.Confirm(L.T("Inizia il quiz"), skipped)) return;
        // With fewer than two ready questions the game continues only after confirmation. The
        // empty list is still passed on, and the game has to handle it.
        if (Challenge && challengeQuestions.Count < 2 && !_dialogs.Confirm(L.T("Inizia il quiz"), L.T("La sfida finale ha bisogno di almeno due domande pronte. Continuare senza la sfida?"))) return;
        // From two ready questions up to one less than ChallengeNeeded, a second question is
        // asked; from that number up, nothing is asked.
        if (Challenge && challengeQuestions.Count >= 2 && challengeQuestions.Count < ChallengeNeeded
            && !_dialogs.Confirm(L.T("Inizia il quiz"), L.T("La sfida finale ha {0} domande pronte: con {1} secondi a testa potrebbero non bastare (ne servono {2}). Continuare?", challengeQuestions.Count, Settings.ChallengeSeconds, ChallengeNeeded))) return;
        // la partita si apre sul tabellone
        await Game.OpenAsync(q.Name, questions, challengeQuestions, Settings);
    }

    /// <summary>
    /// Il testo che chiede se saltare le domande non pronte, con il motivo di ognuna;
    /// null se sono tutte pronte.
    /// </summary>
    private static string? SkippedText(List<(QuizRow Row, SongListItem Song)> main, List<(QuizRow Row, SongListItem Song)> challenge)
    {
        var lines = SkippedLines(main);
        var more = SkippedLines(challenge);
        // The challenge lines go under their own heading line, which has no bullet.
        if (more.Count > 0) lines.AddRange([L.T("Sfida finale"), .. more]);
        if (lines.Count == 0) return null;
        // oltre le prime dieci righe, solo il conto delle domande restanti
        if (lines.Count > 10) lines = [.. lines.Take(10), L.T("… e altre {0}.", lines.Skip(10).Count(l => l.StartsWith('•')))];
        return L.T("Queste domande non sono pronte e verranno saltate:") + "\n\n" + string.Join("\n", lines) + "\n\n" + L.T("Continuare?");
    }

    /// <summary>Una riga per ogni domanda non pronta, con il motivo.</summary>
    internal static List<string> SkippedLines(List<(QuizRow Row, SongListItem Song)> rows)
        => rows.Where(r => QuizRowViewModel.ProblemOf(r.Row, r.Song) is not null).Select(r => "• " + r.Song.DisplayName + " — " + QuizRowViewModel.ProblemOf(r.Row, r.Song)!).ToList();

    /// <summary>Le domande pronte di un elenco.</summary>
    internal static List<QuizQuestion> ReadyQuestions(List<(QuizRow Row, SongListItem Song)> rows)
        => rows.Where(r => QuizRowViewModel.ProblemOf(r.Row, r.Song) is null).Select(r => QuizRowViewModel.ToQuestion(r.Row, r.Song)).ToList();

    /// <summary>Le quantità proposte per il pescaggio: abbastanza perché ne valga la pena, non così tante da aspettare.</summary>
    public IReadOnlyList<int> RandomCounts { get; } = [10, 20, 30, 50];


    /// <summary>I formati, per il pescaggio.</summary>
    public IReadOnlyList<Choice<QuizFormat>> Formats =>
    [
        new(QuizFormat.Mixed, L.T("Misto")),
        new(QuizFormat.Audio, "MP3"),
        new(QuizFormat.Midi, "MIDI"),
        new(QuizFormat.Video, "MP4"),
    ];

    [ObservableProperty] private int _randomCount = 20;
    [ObservableProperty] private QuizFormat _randomFormat = QuizFormat.Mixed;

    [RelayCommand(CanExecute = nameof(HasSelected))]
    private void CreateRandom()
    {
        if (Selected is not { } quiz) return;
        // la nuova playlist diventa quella del quiz
        if (CreateRandomPlaylist(quiz.Name, RandomCount) is not { } id) return;
        // Setting Playlist here goes through OnPlaylistChanged, which saves and reloads the rows.
        Playlist = Playlists.FirstOrDefault(p => p.Id == id);
    }

    /// <summary>Una playlist casuale per la sfida finale, che diventa quella della sfida.</summary>
    [RelayCommand(CanExecute = nameof(HasSelected))]
    private void CreateRandomChallenge()
    {
        if (Selected is not { } quiz) return;
        // tante domande quante ne servono alla sfida
        if (CreateRandomPlaylist(L.T("{0} - sfida", quiz.Name), ChallengeNeeded) is not { } id) return;
        // The challenge list opens on the new playlist. If EditChallenge was already true, the
        // ChallengePlaylist setter has already reloaded it.
        ChallengePlaylist = Playlists.FirstOrDefault(p => p.Id == id);
        EditChallenge = true;
    }

    /// <summary>Crea una playlist di brani a caso e ne restituisce l'id, o null se non ce ne sono.</summary>
    private long? CreateRandomPlaylist(string name, int count)
    {
        // RandomSongs can return fewer songs than asked; only an empty result stops the creation.
        var songs = _repo.RandomSongs(count, RandomFormat);
        if (songs.Count == 0) { _dialogs.Error(L.T("In libreria non ci sono brani in questo formato.")); return null; }
        var id = _playlists.Create(name);
        foreach (var song in songs) _playlists.AddSong(id, song);
        ReloadPlaylists();
        PlaylistsChanged?.Invoke();
        return id;
    }

    private bool HasEditedPlaylist() => EditedPlaylist is not null;

    [RelayCommand(CanExecute = nameof(HasEditedPlaylist))]
    private void AddRow()
    {
        if (EditedPlaylist is not { } playlist) return;
        long id;
        try
        {
            // Songs already in the playlist are excluded, so the same song is not added twice.
            var have = _playlists.Items(playlist.Id).Select(i => i.Song.Id).ToList();
            var pick = _repo.RandomSongs(1, RandomFormat, have);
            // Anything other than exactly one song counts as none found.
            if (pick is not [var song]) { _dialogs.Error(L.T("In libreria non ci sono altri brani in questo formato.")); return; }
            id = _playlists.AddSong(playlist.Id, song);
        }
        catch (Exception e) { _dialogs.Error(L.T("Salvataggio non riuscito: {0}", e.Message)); return; }
        PlaylistsChanged?.Invoke();
        _ = LoadRowsAsync(id);
    }

    [RelayCommand]
    private void RemoveRow(QuizRowViewModel? row)
    {
        if (row is null || EditedPlaylist is not { } playlist) return;
        if (!_dialogs.Confirm(L.T("Togli dalla playlist"), L.T("Togliere \"{0}\" dalla playlist \"{1}\"? La sua domanda si perde.", row.SongText, playlist.Name))) return;
        try { _playlists.RemoveItem(row.Model.ItemId); }
        catch (Exception e) { _dialogs.Error(L.T("Salvataggio non riuscito: {0}", e.Message)); return; }
        PlaylistsChanged?.Invoke();
        _ = LoadRowsAsync();
    }

    /// <summary>Cosa si cerca per mettere nella riga aperta al posto del brano.</summary>
    public ObservableCollection<SongListItem> SongResults { get; } = [];

    [ObservableProperty]
    private string _songSearch = "";

    partial void OnSelectedRowChanged(QuizRowViewModel? value) => SongSearch = "";

    partial void OnSongSearchChanged(string value)
    {
        SongResults.Clear();
        // At least two characters, ignoring spaces, are needed before the search runs.
        if (value.Trim().Length < 2) return;
        foreach (var song in _songs.Search(new SongQuery(value.Trim(), false, NotWorkingFilter.All, FormatFilter.All, false, 30, 0, null, false, true))) SongResults.Add(song);
    }

    /// <summary>
    /// The getter is always null, so the picker always shows no selection and choosing the same
    /// song twice fires again.
    /// </summary>
    public SongListItem? SongChoice { get => null; set { if (value is not null) ReplaceSong(value.Id); } }

    /// <summary>Un brano a caso, tra quelli che hanno lo stesso tipo di file.</summary>
    [RelayCommand]
    private void RandomSong()
    {
        if (SelectedRow is not { } row) return;
        var path = row.Song.Path;
        // The new song has the same type of file as the current one. Any path that is neither MIDI
        // nor video counts as MP3.
        var format = MidiFile.IsMidiPath(path) ? QuizFormat.Midi : VideoFile.IsVideoPath(path) ? QuizFormat.Video : QuizFormat.Audio;
        // Every song already in the rows is excluded, not only the current one.
        if (_repo.RandomSongs(1, format, Rows.Select(r => r.Song.Id).ToList()) is not [var song]) { _dialogs.Error(L.T("In libreria non ci sono altri brani in questo formato.")); return; }
        ReplaceSong(song);
    }

    private void ReplaceSong(long songId)
    {
        if (SelectedRow is not { } row) return;
        // Clearing the search empties the results before the list reloads.
        SongSearch = "";
        try { _playlists.ReplaceSong(row.Model.ItemId, songId); }
        catch (Exception e) { _dialogs.Error(L.T("Salvataggio non riuscito: {0}", e.Message)); return; }
        PlaylistsChanged?.Invoke();
        _ = LoadRowsAsync();
    }

    // ---- le regole ----

    /// <summary>Un valore con il nome da mostrare.</summary>
    public sealed record Choice<T>(T Value, string Name);

    /// <summary>Come si chiama un tipo di domanda.</summary>
    public static string KindName(QuizKind kind) => kind switch
    {
        QuizKind.Artist => L.T("Artista"),
        QuizKind.Title => L.T("Titolo"),
        QuizKind.Year => L.T("Anno"),
        QuizKind.Decade => L.T("Decennio"),
        QuizKind.Complete => L.T("Completa la frase"),
        _ => L.T("Altro"),
    };

    /// <summary>I tipi di una singola domanda - il misto non vi compare.</summary>
    public IReadOnlyList<Choice<QuizKind>> RowKinds => [.. Enum.GetValues<QuizKind>().Select(k => new Choice<QuizKind>(k, KindName(k)))];

    /// <summary>
    /// Mixed is a null Kind, placed last after the real kinds.
    /// </summary>
    public IReadOnlyList<Choice<QuizKind?>> Kinds => [.. RowKinds.Select(k => new Choice<QuizKind?>(k.Value, k.Name)), new Choice<QuizKind?>(null, L.T("Misto"))];

    public bool IsMixed => Settings.Kind is null;

    /// <summary>Tutte le domande dello stesso tipo, o un tipo fisso scelto a parte per ognuna.</summary>
    public Choice<QuizKind?> Kind
    {
        // First always finds a match: Kinds holds every value of the enum and null.
        get => Kinds.First(k => k.Value == Settings.Kind);
        set
        {
            // A null choice or the same kind changes nothing and asks nothing.
            if (value is null || value.Value == Settings.Kind) return;
            // se le domande cambiano tipo, prima si chiede
            if (value.Value is { } chosen && Rows.Any(r => r.Model.Kind != chosen) && !_dialogs.Confirm(L.T("Tipo di domanda"), L.T("Le domande diventano tutte di questo tipo, con le opzioni proposte di nuovo. Continuare?")))
            {
                // la casellina aveva già cambiato da sola: si rimette com'era
                Application.Current.Dispatcher.BeginInvoke(() => OnPropertyChanged(nameof(Kind)));
                return;
            }
            Settings.Kind = value.Value;
            Save();
            OnPropertyChanged(nameof(Kind));
            OnPropertyChanged(nameof(IsMixed));
            if (value.Value is { } kind)
                foreach (var row in Rows.Where(r => r.Model.Kind != kind)) row.Kind = kind;
        }
    }

    public IReadOnlyList<Choice<QuizMode>> Modes =>
    [
        new(QuizMode.Points, L.T("A punti")),
        new(QuizMode.Elimination, L.T("A eliminazione")),
    ];

    public QuizMode Mode
    {
        get => Settings.Mode;
        set { Settings.Mode = value; Save(); OnPropertyChanged(nameof(Mode)); OnPropertyChanged(nameof(IsElimination)); }
    }

    public bool IsElimination => Settings.Mode == QuizMode.Elimination;

    public IReadOnlyList<int> LivesChoices { get; } = [1, 2, 3, 4, 5];

    public int Lives
    {
        get => Settings.Lives;
        // Stored values are clamped more widely than the offered choices: lives 1 to 9 against the
        // offered 1 to 5.
        set { Settings.Lives = Math.Clamp(value, QuizSettings.MinLives, QuizSettings.MaxLives); Save(); OnPropertyChanged(nameof(Lives)); }
    }

    public IReadOnlyList<int> SecondsChoices { get; } = [15, 20, 30, 45, 60];

    public int QuestionSeconds
    {
        get => Settings.QuestionSeconds;
        // 5 to 120 seconds; a value of 200 is stored as 120.
        set { Settings.QuestionSeconds = Math.Clamp(value, QuizSettings.MinSeconds, QuizSettings.MaxSeconds); Save(); OnPropertyChanged(nameof(QuestionSeconds)); }
    }

    public bool Challenge
    {
        get => Settings.Challenge;
        set
        {
            Settings.Challenge = value;
            Save();
            OnPropertyChanged(nameof(Challenge));
            // Turning the challenge off also goes back to the normal questions.
            if (!value) EditChallenge = false;
        }
    }

    /// <summary>La playlist dei brani della sfida finale, o <c>null</c> se non ce n'è ancora agganciata una.</summary>
    public PlaylistInfo? ChallengePlaylist
    {
        // If the id points at a deleted or background playlist, this gives null, while the id
        // stays in Settings.
        get => Playlists.FirstOrDefault(p => p.Id == Settings.ChallengePlaylistId);
        set
        {
            // The same id, null included, neither saves nor reloads.
            if (value?.Id == Settings.ChallengePlaylistId) return;
            Settings.ChallengePlaylistId = value?.Id;
            Save();
            OnPropertyChanged(nameof(ChallengePlaylist));
            AddRowCommand.NotifyCanExecuteChanged();
            if (EditChallenge) _ = LoadRowsAsync();
        }
    }

    public IReadOnlyList<int> ChallengeChoices { get; } = [20, 30, 45, 60, 90];

    public int ChallengeSeconds
    {
        get => Settings.ChallengeSeconds;
        // The summary depends on ChallengeSeconds through ChallengeNeeded, so it is recomputed
        // here.
        set { Settings.ChallengeSeconds = Math.Clamp(value, QuizSettings.MinSeconds, QuizSettings.MaxChallengeSeconds); Save(); OnPropertyChanged(nameof(ChallengeSeconds)); UpdateSummary(); }
    }

    public IReadOnlyList<int> PenaltyChoices { get; } = [3, 5, 10, 15];

    public int PenaltySeconds
    {
        get => Settings.PenaltySeconds;
        // 1 to 30 seconds, whatever is asked for.
        set { Settings.PenaltySeconds = Math.Clamp(value, 1, QuizSettings.MaxPenaltySeconds); Save(); OnPropertyChanged(nameof(PenaltySeconds)); }
    }

    public IReadOnlyList<int> OptionCounts { get; } = [2, 3, 4, 6, 8];

    /// <summary>Cosa si vede sotto la domanda - karaoke o video.</summary>
    public string LyricsHint => L.T("Sugli schermi il testo del karaoke (o il video) sotto la domanda; senza, solo il quiz.");

    /// <summary>Il suggerimento per prendere la partenza dall'anteprima in cuffia.</summary>
    public string TakePointHint => L.T("La partenza diventa il punto in cui è arrivata l'anteprima in cuffia di questo brano");

    public string StartHint => L.T("Da dove suona il brano mentre si risponde, fino alla fine del tempo.");
}
