using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Data;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZALNEVIK.App.Services;
using ZALNEVIK.Core.Data;
using ZALNEVIK.Core.I18n;
using ZALNEVIK.Core.Library;
using ZALNEVIK.Core.Settings;

namespace ZALNEVIK.App.ViewModels;

public sealed partial class LibraryViewModel : ObservableObject
{
    /// <summary>
    /// Cap on songs loaded into the list per query.
    /// </summary>
    private const int ListLimit = 5000;
    private const int FolderResultsLimit = 50;

    private readonly SongRepository _songs;
    private readonly SongMetaRepository _meta;
    private readonly LibraryScanner _scanner;
    private readonly IDialogs _dialogs;
    private readonly Func<AppSettings> _settings;
    private readonly Action _saveSettings;
    private readonly DispatcherTimer _debounce;
    private readonly DispatcherTimer _liveRefresh;
    /// <summary>
    /// This captures the dispatcher of the thread that builds the view model, so the instance has
    /// to be created on the UI thread.
    /// </summary>
    private readonly Dispatcher _dispatcher = Dispatcher.CurrentDispatcher;
    private readonly SemaphoreSlim _scanGate = new(1, 1);
    private readonly Dictionary<string, FolderNodeViewModel> _nodes = new();
    private readonly ScanPriority _scanPriority = new();
    private CancellationTokenSource? _scanCts;
    private Task _scanTask = Task.CompletedTask;
    // La lista ordinata che sta suonando, tenuta ferma mentre la libreria si aggiorna:
    // serve a seguirla, non a sceglierla.
    private List<SongListItem>? _playedList;
    private LibraryWatcher? _watcher;
    private bool _fullScanQueued;
    private bool _selectingFolder;
    private int _listGeneration;
    private int _foldersGeneration;
    // Da riportare in vista a fine ricerca della lista: il brano chiesto con Mostra in libreria.
    private long? _revealSongId;

    public BulkObservableCollection<SongListItem> Songs { get; } = new();
    public ObservableCollection<FolderNodeViewModel> Folders { get; } = new();

    /// <summary>
    /// Le cartelle il cui nome corrisponde alla ricerca, ordinate per somiglianza. La ricerca
    /// nei nomi delle cartelle ammette errori come quella dei brani, se attiva.
    /// </summary>
    public ObservableCollection<FolderNodeViewModel> FolderResults { get; } = new();

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsSearching), nameof(FolderHint))]
    private string _searchText = "";
    [ObservableProperty] private bool _onlyWithLyrics;
    [ObservableProperty] private int _listFilter;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(SelectedVideoSizeText))] private SongListItem? _selected;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(SelectedVideoSizeText))] private bool _sizeColumnShown;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(CollapseToParentCommand)), NotifyPropertyChangedFor(nameof(FolderHint))]
    private FolderNodeViewModel? _selectedFolder;
    [ObservableProperty] private bool _showFolders;
    [ObservableProperty] private string _status = "";
    [ObservableProperty] private bool _isScanning;
    [ObservableProperty] private bool _scanIndeterminate;
    [ObservableProperty] private double _scanPercent;
    [ObservableProperty] private int _totalCount;
    [ObservableProperty] private bool _hasFolderResults;
    [ObservableProperty] private bool _listInSelectedFolder;

    public LibraryViewModel(SongRepository songs, SongMetaRepository meta, IDialogs dialogs,
                            Func<AppSettings> settings, Action saveSettings)
    {
        _songs = songs;
        _meta = meta;
        _scanner = new LibraryScanner(songs);
        _dialogs = dialogs;
        _settings = settings;
        _saveSettings = saveSettings;
        _onlyWithLyrics = settings().OnlySongsWithLyrics;
        _showFolders = settings().LibraryFoldersVisible;

        _debounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        _debounce.Tick += (_, _) =>
        {
            _debounce.Stop();
            RefreshList();
        };
        // Durante la scansione l’albero, i conteggi e la lista si aggiornano a intervalli,
        // così i brani trovati compaiono senza aspettare la fine.
        _liveRefresh = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        _liveRefresh.Tick += (_, _) =>
        {
            _ = RefreshFoldersAsync();
            // Con un brano selezionato non si riscrive la lista: ne sparirebbe il segno,
            // proprio per chi cerca quel brano mentre la scansione è in corso.
            if (Selected is null) RefreshList();
        };
    }

    /// <summary>Brano, ordine e posizione di ciò che deve suonare.</summary>
    public event Action<IReadOnlyList<SongListItem>, int>? PlayRequested;
    /// <summary>
    /// Prepara il brano nel player senza farlo partire. Restituisce <c>true</c> se il player
    /// lo ha preso.
    /// </summary>
    public Func<IReadOnlyList<SongListItem>, int, bool>? CueRequested { get; set; }
    /// <summary>Un brano della libreria è cambiato.</summary>
    public event Action<SongListItem>? SongChanged;
    /// <summary>La vista della libreria è stata ricostruita (ricerca, filtro, scansione).</summary>
    public event Action? ListRefreshed;
    /// <summary>Cartella riportata in vista e selezionata nell'albero.</summary>
    public event Action<FolderNodeViewModel>? FolderRevealed;
    /// <summary>Il brano cercato è nella lista appena ricostruita ed è selezionato.</summary>
    public event Action<SongListItem>? SongRevealed;

    /// <summary>Come a un albero di Esplora file: si sa dove si è, non cosa c'è più giù.</summary>
    public string? FolderHint => IsSearching ? null : SelectedFolder?.HiddenSongsText;

    public bool IsSearching => !string.IsNullOrWhiteSpace(SearchText);

    public string? SelectedVideoSizeText =>
        !SizeColumnShown && Selected is { IsVideo: true, SizeText: { Length: > 0 } } song
            ? L.T("Dim. {0}", song.SizeText)
            : null;

    partial void OnSearchTextChanged(string value)
    {
        // While searching, the chosen folder stays chosen but is shown unselected, because the
        // search ignores it. Clearing the search marks it again.
        if (SelectedFolder is { } folder) SetSelectedQuietly(folder, !IsSearching);
        _debounce.Stop();
        if (IsSearching) _debounce.Start();
        else RefreshList();
    }

    partial void OnOnlyWithLyricsChanged(bool value)
    {
        _settings().OnlySongsWithLyrics = value;
        Refresh();
    }

    partial void OnListFilterChanged(int value) => RefreshList();

    partial void OnSelectedFolderChanged(FolderNodeViewModel? oldValue, FolderNodeViewModel? newValue)
    {
        if (oldValue is not null) SetSelectedQuietly(oldValue, false);
        if (newValue is not null)
        {
            SetSelectedQuietly(newValue, true);
            PrioritizeFolder(newValue);
        }
        if (!IsSearching) RefreshList();
    }

    partial void OnShowFoldersChanged(bool value)
    {
        _settings().LibraryFoldersVisible = value;
        // Showing the tree selects the first root; hiding it clears the folder filter, so the list
        // covers the whole library.
        SelectedFolder = value ? Folders.FirstOrDefault() : null;
    }

    private void PrioritizeFolder(FolderNodeViewModel node)
    {
        if (IsScanning) _scanPriority.Add(node.Path);
    }

    private void SetSelectedQuietly(FolderNodeViewModel node, bool selected)
    {
        // Setting IsSelected from code can come back through SelectFolder; the flag makes that
        // call return, so selection changes made here do not recurse or clear the search.
        _selectingFolder = true;
        try
        {
            node.IsSelected = selected;
        }
        finally
        {
            _selectingFolder = false;
        }
    }

    /// <summary>Clic su una cartella: la lista scende dentro quella cartella.</summary>
    public void SelectFolder(FolderNodeViewModel? node)
    {
        if (node is null || _selectingFolder) return;
        SelectedFolder = node;
        // Scegliere una cartella cerca dentro di lei: una parola rimasta dal giro prima
        // la nasconderebbe, perché la ricerca ignora la cartella scelta.
        if (IsSearching) SearchText = "";
    }

    public void Refresh()
    {
        _ = RefreshFoldersAsync();
        RefreshList();
    }

    public void RefreshList() => _ = RefreshListAsync();

    private async Task RefreshListAsync()
    {
        // Each refresh takes a new generation number; only the refresh holding the latest number
        // may touch Songs, the status or the reveal request.
        var generation = ++_listGeneration;
        var query = BuildQuery();
        List<SongListItem> songs;
        int count;
        try
        {
            (songs, count) = await Task.Run(() => (_songs.Search(query), _songs.Count(false)));
            // A newer call has bumped the generation while this one waited on the search; its
            // results are stale and are dropped so an older query never overwrites a newer list.
            if (generation != _listGeneration) return; // una ricerca più recente l'ha rimpiazzata
            UpdateFolderResults();
            var reveal = _revealSongId;
            _revealSongId = null;
            // A pending reveal request wins over the current selection as the song to select after
            // the rebuild.
            var keep = reveal ?? Selected?.Id;
            Songs.ReplaceAll(songs);

            // Vero solo se tutti i brani mostrati stanno proprio nella cartella scelta,
            // non nelle sue sottocartelle.
            var folder = query.Folder;
            // All() is true on an empty list, so an empty result inside a chosen folder also
            // counts as being in that folder.
            ListInSelectedFolder = folder is not null && songs.All(s => string.Equals(
                Path.TrimEndingDirectorySeparator(s.Folder), Path.TrimEndingDirectorySeparator(folder),
                StringComparison.OrdinalIgnoreCase));

            // Gli stessi brani restano selezionati: il player, la riga evidenziata e il
            // menu contestuale non perdono il bersaglio durante un aggiornamento della
            // libreria.
            Selected = keep is null ? null : Songs.FirstOrDefault(s => s.Id == keep);
            TotalCount = count;
            UpdateStatus();
            ListRefreshed?.Invoke();

            // Mostra in libreria: il brano cercato si segnala se è in lista, altrimenti
            // si avverte che non si vede.
            if (reveal is not null && Selected is { } revealed) SongRevealed?.Invoke(revealed);
            else if (reveal is not null) _dialogs.Info(L.T("Mostra in libreria"), L.T(
                "Il brano non si vede nella libreria: il file è fuori dalle cartelle della libreria o i filtri lo nascondono."));
        }
        catch (Exception ex)
        {
            if (generation == _listGeneration) Status = ex.Message;
        }
    }

    private void UpdateFolderResults()
    {
        var words = TextFilter.Words(SearchText);
        var fuzzy = _settings().FuzzySearch;
        // With no search words there are no folder results. Only folders that hold songs
        // themselves (Count > 0) are candidates, and at most FolderResultsLimit are kept.
        var results = words.Length == 0
            ? new List<FolderNodeViewModel>()
            : _nodes.Values
                .Where(n => n.Count > 0)
                .Select(n => (Folder: n, Rank: TextFilter.NameRank(n.FolderName, words, fuzzy)))
                .Where(r => r.Rank is not null)
                .OrderBy(r => r.Rank)
                .ThenBy(r => r.Folder.FolderName, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(r => r.Folder.Path, StringComparer.CurrentCultureIgnoreCase)
                .Take(FolderResultsLimit)
                .Select(r => r.Folder)
                .ToList();

        // The collection is rebuilt only when the ranked results differ, so a bound list does not
        // flicker on each keystroke.
        if (!FolderResults.SequenceEqual(results))
        {
            FolderResults.Clear();
            foreach (var node in results) FolderResults.Add(node);
        }
        HasFolderResults = FolderResults.Count > 0;
    }

    private SongQuery BuildQuery() => new(
        SearchText,
        OnlyWithLyrics,
        ListFilter switch { 1 or 5 or 9 => NotWorkingFilter.OnlyNotWorking, 2 or 6 or 10 => NotWorkingFilter.OnlyWorking, _ => NotWorkingFilter.All },
        ListFilter switch { 4 or 5 or 6 => FormatFilter.Audio, 8 or 9 or 10 => FormatFilter.Video, _ => FormatFilter.All },
        false,
        ListLimit,
        0,
        IsSearching ? null : SelectedFolder?.Path,
        _settings().FuzzySearch,
        _settings().LibraryShowSubfolderSongs);

    private async Task RefreshFoldersAsync()
    {
        var generation = ++_foldersGeneration;
        var onlyWithLyrics = OnlyWithLyrics;
        var roots = _settings().LibraryRoots.ToList();
        try
        {
            var tree = await Task.Run(() => FolderTree.Build(_songs.FolderCounts(onlyWithLyrics), roots));
            if (generation != _foldersGeneration) return;
            _nodes.Clear();
            Merge(Folders, tree, null);
            OnPropertyChanged(nameof(FolderHint));
            if (IsSearching) UpdateFolderResults();
            // La cartella scelta può essere sparita dall'albero: la selezione passa alla
            // prima radice.
            var selected = SelectedFolder;
            // If the selected node is no longer the instance in the rebuilt map, its folder has
            // left the tree or been replaced. Selection then falls back to the first root, or to
            // nothing when the tree is hidden. It also picks a first root when the tree is shown
            // but nothing is selected yet.
            if ((selected is not null && !ReferenceEquals(_nodes.GetValueOrDefault(selected.Key), selected))
                || (SelectedFolder is null && ShowFolders))
                SelectedFolder = ShowFolders ? Folders.FirstOrDefault() : null;
        }
        catch (Exception ex)
        {
            if (generation == _foldersGeneration) Status = ex.Message;
        }
    }

    private void Merge(ObservableCollection<FolderNodeViewModel> target, IReadOnlyList<FolderNode> source, FolderNodeViewModel? parent)
    {
        // Existing view models are kept and only reordered, so expansion and selection in the tree
        // survive a refresh. Nodes whose key no longer appears are removed first, back to front,
        // so indexes stay valid.
        var keys = source.Select(n => FolderNodeViewModel.KeyOf(n.Path)).ToHashSet();
        for (var i = target.Count - 1; i >= 0; i--)
            if (!keys.Contains(target[i].Key)) target.RemoveAt(i);

        for (var i = 0; i < source.Count; i++)
        {
            var node = source[i];
            var key = FolderNodeViewModel.KeyOf(node.Path);
            var current = -1;
            // Positions before i already match the source, so the search for an existing node
            // starts at i.
            for (var j = i; j < target.Count; j++)
                if (target[j].Key == key) { current = j; break; }

            FolderNodeViewModel vm;
            if (current < 0)
            {
                // Roots open expanded and deeper nodes start closed. Expanding a node pushes its
                // folder ahead in a running scan.
                vm = new FolderNodeViewModel(node.Path, parent) { IsExpanded = parent is null };
                vm.Expanded += PrioritizeFolder;
                target.Insert(i, vm);
            }
            else
            {
                vm = target[current];
                if (current != i) target.Move(current, i);
            }
            vm.Name = node.Name;
            vm.Count = node.Count;
            vm.Total = node.Total;
            // _nodes is cleared before Merge and refilled here, so it holds exactly the nodes of
            // the current tree, keyed by KeyOf.
            _nodes[key] = vm;
            Merge(vm.Children, node.Children, vm);
        }
    }

    private void UpdateStatus()
    {
        // While scanning, the status shows progress and is not overwritten by the counts.
        if (IsScanning) return;
        Status = _settings().LibraryRoots.Count == 0
            ? L.T("Nessuna cartella dei brani: impostala nelle opzioni")
            : L.T("{0} brani mostrati su {1} in libreria", Songs.Count.ToString("N0"), TotalCount.ToString("N0"));
    }

    [RelayCommand(AllowConcurrentExecutions = true)]
    public async Task ScanAsync()
    {
        if (IsScanning)
        {
            // Running the command again during a scan cancels that scan, which is why concurrent
            // execution is allowed.
            _scanCts?.Cancel();
            return;
        }
        // Roots missing on disk are skipped; if none exists, nothing is scanned.
        var folders = _settings().LibraryRoots.Where(Directory.Exists).ToList();
        if (folders.Count == 0)
        {
            _dialogs.Info(L.T("Libreria"),
                L.T("Nessuna cartella dei brani: impostala nelle opzioni"));
            return;
        }
        await ScanVisibleAsync(folders);
    }

    [RelayCommand]
    private async Task RescanFolder(FolderNodeViewModel? node)
    {
        node ??= SelectedFolder;
        // Rescanning a single folder waits until no scan is running.
        if (node is null || IsScanning) return;
        await ScanVisibleAsync([node.Path]);
    }

    private Task ScanVisibleAsync(IReadOnlyList<string> folders, bool recursive = true)
        => _scanTask = RunScanAsync(folders, recursive);

    private async Task RunScanAsync(IReadOnlyList<string> folders, bool recursive)
    {
        IsScanning = true;
        ScanIndeterminate = true;
        ScanPercent = 0;
        Status = L.T("Ricerca dei file: {0} trovati", 0);
        using var cts = new CancellationTokenSource();
        _scanCts = cts;
        _liveRefresh.Start();
        var added = 0; var missing = 0; var errors = 0;
        string? message = null;
        string? error = null;
        try
        {
            // Full scans, watcher batches and root removals all take this gate, so only one of
            // them writes to the song table at a time. Cancelling while waiting here ends the scan
            // as interrupted.
            await _scanGate.WaitAsync(cts.Token);
            try
            {
                var remaining = new List<string>(folders);
                for (var i = 0; i < folders.Count; i++)
                {
                    // Le cartelle aperte sullo schermo stanno avanti alle altre: per prima
                    // si scansiona quella su cui si guarda.
                    var folder = _scanPriority.FirstRoot(remaining) ?? remaining[0];
                    remaining.Remove(folder);
                    // With several roots, the status reads as "2/3 · …"; a single root gets no
                    // prefix.
                    var prefix = folders.Count > 1 ? $"{i + 1}/{folders.Count} · " : "";
                    var progress = new Progress<ScanProgress>(p => ShowProgress(p, prefix));
                    var result = await _scanner.ScanAsync(folder, progress, cts.Token, recursive, _scanPriority);
                    added += result.Added;
                    missing += result.Missing;
                    errors += result.Errors;
                }
            }
            finally
            {
                _scanGate.Release();
            }
            message = L.T("Scansione completata: {0} nuovi, {1} non più trovati, {2} errori",
                added.ToString("N0"), missing.ToString("N0"), errors.ToString("N0"));
        }
        catch (OperationCanceledException)
        {
            message = L.T("Scansione interrotta");
        }
        catch (Exception ex)
        {
            error = ex.Message;
        }
        finally
        {
            _liveRefresh.Stop();
            _scanCts = null;
            IsScanning = false;
            _scanPriority.Clear();
        }
        if (error is not null) _dialogs.Error(error);
        // Both views are rebuilt before the final message is set, so this message replaces the
        // status written by UpdateStatus.
        await Task.WhenAll(RefreshListAsync(), RefreshFoldersAsync());
        if (message is not null) Status = message;
        // A full scan asked for during this scan, by a removed root, a new root or a watcher
        // batch, starts only after this scan has ended, so its changes are not lost.
        if (_fullScanQueued)
        {
            _fullScanQueued = false;
            _ = ScanAsync();
        }
    }

    private void ShowProgress(ScanProgress p, string prefix)
    {
        // Progress reports reach the dispatcher after a delay. Once IsScanning is false, a late
        // report must not turn the progress bar back on.
        if (!IsScanning) return; // la scansione è finita mentre l'avviso andava al dispatcher: non si rimette la barra
        if (p.Phase == ScanPhase.Enumerating)
        {
            ScanIndeterminate = true;
            Status = prefix + L.T("Ricerca dei file: {0} trovati", p.Processed.ToString("N0"));
        }
        else
        {
            // 100L keeps the multiplication in 64 bits; for example, 37 processed of 200 gives
            // 3700 / 200 = 18%. An empty total counts as finished (100%) instead of dividing by
            // zero.
            var percent = p.Total == 0 ? 100 : (int)(p.Processed * 100L / p.Total);
            ScanIndeterminate = false;
            ScanPercent = percent;
            Status = prefix + L.T("Scansione: {0} di {1} ({2}%)",
                p.Processed.ToString("N0"), p.Total.ToString("N0"), percent);
        }
    }

    [RelayCommand]
    private async Task AddRoot()
    {
        var folder = _dialogs.PickFolder(L.T("Cartella dei brani"), _settings().LibraryRoots.LastOrDefault());
        if (folder is not null) await AddFoldersAsync([folder]);
    }

    /// <summary>
    /// Aggiunge cartelle alle radici della libreria, le scansiona e le rivela; niente finestra
    /// di scelta. <paramref name="fromFiles"/>: file trascinati da cui vengono le cartelle, di
    /// cui si avvisa se non sono già in libreria. <paramref name="quiet"/>: nessun avviso.
    /// </summary>
    public async Task AddFoldersAsync(IReadOnlyList<string> folders,
        IReadOnlyList<string>? fromFiles = null, bool quiet = false)
    {
        if (folders.Count == 0) return;
        var added = AddRoots(folders, fromFiles, quiet);
        if (added.Count > 0)
        {
            _saveSettings();
            await ApplyRootsAsync([], added);
        }
        // The last folder is revealed even when nothing new was added, for example when it was
        // already in the library.
        RevealFolder(folders[^1]);
    }

    /// <summary>
    /// Cartelle aperte da fuori: entrano nella libreria, si scansionano subito solo loro,
    /// senza sottocartelle, e vengono mostrate. Poi riprende la scansione interrotta, oppure
    /// si scansionano per intero le radici nuove.
    /// </summary>
    public async Task OpenFoldersAsync(IReadOnlyList<string> folders)
    {
        if (folders.Count == 0) return;
        // Remember whether a full scan was running or queued; the scan is cancelled now and
        // started again after the opened folders.
        var resume = IsScanning || _fullScanQueued;
        _fullScanQueued = false;
        _scanCts?.Cancel();
        // Waiting for the cancelled scan to finish releases the scan gate first, so the
        // folder-only scan below gets the gate before any queued watcher batch.
        await _scanTask; // lascia il gate: un ciclo in coda entrerebbe dopo la scansione nostra
        var added = AddRoots(folders, null, true);
        if (added.Count > 0)
        {
            _saveSettings();
            StartWatching();
        }
        // Only the opened folders themselves are scanned, without subfolders, so their songs
        // appear quickly.
        await ScanVisibleAsync(folders, false);
        RevealFolder(folders[^1]);
        if (resume) _ = ScanAsync();
        else if (added.Count > 0) _ = ScanVisibleAsync(added);
    }

    private List<string> AddRoots(IReadOnlyList<string> folders, IReadOnlyList<string>? fromFiles, bool quiet)
    {
        var s = _settings();
        // File trascinati fuori dalla libreria: entra tutta la cartella da cui vengono.
        var byFile = (fromFiles ?? []).Where(f => LibraryPaths.CoveringRoot(f, s.LibraryRoots) is null).ToList();
        if (byFile.Count > 0 && !quiet)
            _dialogs.Info(L.T("Cartella dei brani"), L.T("Dei file trascinati si aggiunge alla libreria tutta la cartella:") + "\r\n\r\n" + string.Join("\r\n", byFile));
        var added = new List<string>();
        foreach (var folder in folders)
        {
            var covered = LibraryPaths.CoveringRoot(folder, s.LibraryRoots);
            if (covered is not null)
            {
                if (!quiet) _dialogs.Info(L.T("Cartella dei brani"), L.T("Percorso già presente nella libreria: {0}", covered));
                continue;
            }
            // Radici già in elenco dentro la nuova cartella: la nuova le comprende, si
            // chiede se toglierle.
            var inside = AskRemoveCovered(_dialogs, folder, s.LibraryRoots);
            s.LibraryRoots = [.. s.LibraryRoots.Except(inside), folder];
            added.Add(folder);
        }
        // A folder added earlier in this loop can be dropped again when a later folder covers it
        // and the user agrees to remove covered roots. Only folders still among the roots are
        // reported as added.
        return added.Where(s.LibraryRoots.Contains).ToList();
    }

    private void RevealFolder(string folder)
    {
        // The tree must be visible for the folder to be revealed. The node is looked up by
        // normalized key and may not exist until a scan has run.
        if (!ShowFolders) ShowFolders = true;
        var node = _nodes.GetValueOrDefault(FolderNodeViewModel.KeyOf(LibraryPaths.Normalize(folder)));
        if (node is null) return;
        for (var p = node.Parent; p is not null; p = p.Parent) p.IsExpanded = true;
        SelectFolder(node);
        FolderRevealed?.Invoke(node);
    }

    /// <summary>
    /// Cartelle con brani in libreria ma fuori da ogni radice: diventano radici esplicite e
    /// si scansionano.
    /// </summary>
    public async Task AddOutsideFoldersAsync()
    {
        var s = _settings();
        var roots = s.LibraryRoots.ToList();
        var added = await Task.Run(() => FolderTree.OutsideRoots(_songs.FolderCounts(false), roots));
        if (added.Count == 0) return;
        s.LibraryRoots = [.. s.LibraryRoots, .. added];
        _saveSettings();
        await ApplyRootsAsync([], added);
    }

    /// <summary>
    /// Brani a partire dai file indicati (trascinamento sulla finestra): ogni file riusa la voce
    /// della libreria se c'è già, altrimenti viene analizzato al volo e inserito. I brani sono
    /// ordinati per nome del file; i file che non sono un brano si saltano.
    /// </summary>
    public List<SongListItem> SongsOf(IEnumerable<string> paths) =>
        paths.Where(p => File.Exists(p) && LibraryScanner.IsLibraryFile(p))
            .Select(LibraryScanner.SongFile)
            .OfType<string>()
            .Select(Path.GetFullPath)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(Path.GetFileName, StringComparer.CurrentCultureIgnoreCase)
            .Select(p => LibraryScanner.GetOrAdd(_songs, p))
            .OfType<SongListItem>()
            .ToList();

    /// <summary>
    /// Only nodes with CanRemove are removed; the user confirms after seeing how many songs would
    /// leave.
    /// </summary>
    [RelayCommand]
    private async Task RemoveRoot(FolderNodeViewModel? node)
    {
        node ??= SelectedFolder;
        if (node is null || !node.CanRemove) return;
        var s = _settings();
        // Roots are compared after normalization and case-insensitively, so other spellings of the
        // same path are removed as well.
        var keep = s.LibraryRoots.Where(r => !SameFolder(r, node.Path)).ToList();
        // The count uses the roots that remain, so songs still covered by another root are not
        // counted.
        var count = await Task.Run(() => _songs.CountRemovable(node.Path, keep));
        if (!_dialogs.Confirm(L.T("Togli dalla libreria"), RemoveRootMessage(node.Path, count))) return;

        s.LibraryRoots = keep;
        _saveSettings();
        await ApplyRootsAsync([node.Path], []);
    }

    public static string RemoveRootMessage(string folder, int count) =>
        L.T("Togliere \"{0}\" dalla libreria?", folder) + "\r\n\r\n" +
        (count == 0
            ? L.T("Nessun brano esce dalla libreria.")
            : L.T("{0} brani escono dalla libreria.", count.ToString("N0"))) + "\r\n" +
        L.T("I file sul disco non vengono cancellati e i brani restano nelle playlist.");

    /// <summary>
    /// Radici già in elenco dentro la nuova cartella: la nuova le comprende, e si chiede se
    /// toglierle. Restituisce quelle da togliere.
    /// </summary>
    public static List<string> AskRemoveCovered(IDialogs dialogs, string folder, IEnumerable<string> roots)
    {
        var covered = LibraryPaths.CoveredRoots(folder, roots);
        if (covered.Count == 0) return covered;
        var ask = L.T("Queste cartelle della libreria sono dentro \"{0}\", che le comprende già:", folder) + "\r\n\r\n" +
                  string.Join("\r\n", covered) + "\r\n\r\n" +
                  L.T("Toglierle dall'elenco della libreria? I loro brani restano.");
        return dialogs.Confirm(L.T("Cartella dei brani"), ask) ? covered : [];
    }

    /// <summary>Solo il conteggio: la rimozione vera resta in <see cref="RemoveRootCommand"/>.</summary>
    public int CountRemovable(string folder, IReadOnlyList<string> keep) => _songs.CountRemovable(folder, keep);

    private static bool SameFolder(string a, string b) =>
        string.Equals(LibraryPaths.Normalize(a), LibraryPaths.Normalize(b), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Fa seguire le radici appena cambiate: i file sul disco restano, i brani fuori dalla
    /// libreria no. Le cartelle aggiunte sono già nelle impostazioni; chi modifica l'elenco
    /// le salva.
    /// </summary>
    public async Task ApplyRootsAsync(IReadOnlyList<string> removed, IReadOnlyList<string> added)
    {
        // Il watcher segue subito le radici nuove.
        StartWatching();
        var gone = 0;
        if (removed.Count > 0)
        {
            // Una scansione in corso si interrompe e si rifà dopo, così non riporta in
            // libreria i brani appena tolti.
            if (IsScanning) { _fullScanQueued = true; _scanCts?.Cancel(); }
            var keep = _settings().LibraryRoots.ToList();
            await _scanGate.WaitAsync();
            try
            {
                gone = await Task.Run(() => removed.Sum(r => _songs.RemoveFolder(r, keep)));
            }
            finally
            {
                _scanGate.Release();
            }
        }
        // Con una scansione in corso o in coda, le cartelle nuove le prende quella completa.
        var existingAdded = added.Where(Directory.Exists).ToList();
        if (existingAdded.Count > 0)
        {
            // A scan already running or queued will cover the new roots, so only a flag is set;
            // otherwise only the new folders are scanned.
            if (IsScanning || _fullScanQueued) _fullScanQueued = true;
            else _ = ScanVisibleAsync(existingAdded);
        }

        // During a scan the live timer keeps the list up to date, so only the folder tree is
        // rebuilt here.
        await Task.WhenAll(IsScanning ? Task.CompletedTask : RefreshListAsync(), RefreshFoldersAsync());
        if (removed.Count > 0 && !IsScanning)
            Status = L.T("{0} brani tolti dalla libreria", gone.ToString("N0"));
    }

    public void StartWatching()
    {
        StopWatching();
        var folders = _settings().LibraryRoots.Where(Directory.Exists).ToList();
        if (folders.Count == 0) return;
        _watcher = new LibraryWatcher(folders);
        // Watcher batches are handed to the dispatcher captured at construction, so they are
        // handled on the same thread as the rest of this view model.
        _watcher.Changed += batch => _dispatcher.BeginInvoke(() => OnFilesChangedAsync(batch));
    }

    public void StopWatching()
    {
        _watcher?.Dispose();
        _watcher = null;
    }

    private async Task OnFilesChangedAsync(WatcherBatch batch)
    {
        // The watcher may have been stopped after this batch was queued; a stopped watcher's
        // batches are ignored.
        if (_watcher is null) return;
        if (batch.FullScan)
        {
            // Serve una scansione completa: se una è già in corso se ne accoda un’altra,
            // così il cambiamento non si perde.
            if (IsScanning) _fullScanQueued = true; else await ScanAsync();
            return;
        }

        var added = 0; var missing = 0; var changed = 0;
        var visible = false;
        await _scanGate.WaitAsync();
        try
        {
            foreach (var change in batch.Folders)
            {
                // No progress and no cancellation token here: watcher rescans are short and run
                // under the same gate as full scans.
                var result = await _scanner.ScanAsync(change.Folder, null, default, change.Recursive);
                added += result.Added;
                missing += result.Missing;
                // Contano solo le cartelle dove qualcosa è davvero cambiato.
                if ((result.Added + result.Updated + result.Missing) > 0)
                {
                    changed++;
                    visible |= AffectsList(change);
                }
            }
        }
        catch (Exception ex)
        {
            // While scanning, the status belongs to the progress display.
            if (!IsScanning) Status = ex.Message;
        }
        finally
        {
            _scanGate.Release();
        }
        // When no folder actually changed, nothing is refreshed and the status stays as it is.
        if (changed == 0) return;

        // La lista si rilegge solo se il cambiamento la tocca; l'albero sempre.
        await Task.WhenAll(visible ? RefreshListAsync() : Task.CompletedTask, RefreshFoldersAsync());
        // A full scan reports its own totals, so this message is skipped while one runs.
        if (!IsScanning) Status = L.T("Libreria aggiornata: {0} nuovi, {1} non più trovati", added.ToString("N0"), missing.ToString("N0"));
    }

    /// <summary>
    /// Cambiamenti fuori dalla cartella in lista non cambiano le righe visibili; senza
    /// filtro per cartella (ricerca o nessuna cartella scelta) ogni cambiamento conta.
    /// </summary>
    private bool AffectsList(FolderChange change)
    {
        var selected = SelectedFolder;
        if (IsSearching || selected is null) return true;
        return LibraryPaths.IsSameOrUnder(change.Folder, selected.Path) ||
               (change.Recursive && LibraryPaths.IsUnder(selected.Path, change.Folder));
    }

    [RelayCommand]
    private void Play(SongListItem? song)
    {
        song ??= Selected;
        if (song is null) return;
        var ordered = ShownOrder();
        var start = ordered.IndexOf(song);
        // A song missing from the shown order cannot be played from here.
        if (start < 0) return; // brano senza riga nella lista
        // The ordered list is a snapshot, so later refreshes of Songs do not change what is
        // playing.
        _playedList = ordered;
        PlayRequested?.Invoke(_playedList, start);
    }

    /// <summary>Prepara il brano nel player senza farlo partire.</summary>
    public void Cue(SongListItem song)
    {
        var ordered = ShownOrder();
        var start = ordered.IndexOf(song);
        if (start < 0) return;
        // The list is remembered only when the player accepted the cue.
        if (CueRequested?.Invoke(ordered, start) == true) _playedList = ordered;
    }

    /// <summary>
    /// The order on screen, including any sorting applied by the view, not the order of Songs.
    /// </summary>
    private List<SongListItem> ShownOrder() => CollectionViewSource.GetDefaultView(Songs).Cast<SongListItem>().ToList();

    /// <summary>
    /// Il brano in riproduzione prende la riga selezionata, se la playlist che suona è quella
    /// partita da questa lista.
    /// </summary>
    public void FollowPlaying(IReadOnlyList<SongListItem> context, int index)
    {
        // Only the exact list instance started from here is followed. A playlist with the same
        // songs is a different instance and is ignored.
        if (!ReferenceEquals(context, _playedList)) return;
        var id = context[index].Id;
        var shown = Songs.FirstOrDefault(s => s.Id == id);
        if (shown is not null) Selected = shown;
    }

    [RelayCommand]
    private void ToggleNotWorking(SongListItem? song)
    {
        song ??= Selected;
        if (song is null) return;
        _meta.SetNotWorking(song.ContentKey, !song.NotWorking);
        Replace(song);
    }

    /// <summary>Segnala un brano come non funzionante.</summary>
    public void MarkNotWorking(long songId)
    {
        var song = _songs.Get(songId);
        if (song is null || song.NotWorking) return;
        _meta.SetNotWorking(song.ContentKey, true);
        Replace(Songs.FirstOrDefault(s => s.Id == songId) ?? song);
    }

    [RelayCommand]
    private void EditNotes(SongListItem? song)
    {
        song ??= Selected;
        if (song is null) return;
        var notes = _dialogs.Prompt(L.T("Note"), song.DisplayName, song.Notes ?? "", true);
        if (notes is null) return;
        _meta.SetNotes(song.ContentKey, notes);
        Replace(song);
    }

    [RelayCommand]
    private async Task EditTags(SongListItem? song)
    {
        song ??= Selected;
        if (song is null || !Id3TagFile.CanEdit(song.Path) || !File.Exists(song.Path)) return;
        var path = song.Path;

        Id3Tags tags;
        try { tags = await Task.Run(() => Id3TagFile.Read(path)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or Id3TagException)
        {
            _dialogs.Error(L.T("Tag non leggibili: {0}", ex.Message));
            return;
        }

        if (!_dialogs.EditTags(new SongTagsViewModel(Path.GetFileName(path), tags, _dialogs))) return;

        // Analyze reads the file again. A duration already known from an earlier scan is kept when
        // the new record's value is replaced; a duration of zero or less is not carried over.
        var durationMs = song.DurationMs; // la durata già nota resta
        try
        {
            await Task.Run(() =>
            {
                Id3TagFile.Write(path, tags);
                // La voce in libreria si rilegge dal file aggiornato.
                var info = new FileInfo(path);
                var record = LibraryScanner.Analyze(LibraryScanner.Candidate.ForFile(path), info.Length, info.LastWriteTimeUtc.Ticks);
                _songs.UpsertBatch([durationMs > 0 ? record with { DurationMs = durationMs } : record]);
                // Runs after the upsert so the stored file names take the new tags into account.
                _songs.ResolveFileNames();
            });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or Id3TagException)
        {
            _dialogs.Error(L.T("Tag non salvati: {0}", ex.Message));
            return;
        }
        Replace(song);
    }

    [RelayCommand]
    private void OpenFolder(SongListItem? song)
    {
        song ??= Selected;
        if (song is null || !File.Exists(song.Path)) return;
        Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{song.Path}\"") { UseShellExecute = true });
    }

    [RelayCommand]
    private void GoToFolder(SongListItem? song)
    {
        song ??= Selected;
        if (song is null) return;
        // La cartella del brano può non essere nell'albero: si risale fino alla prima
        // cartella che c'è.
        FolderNodeViewModel? node = null;
        // If the song's folder is not in the tree, the search climbs parent by parent until it
        // finds a node or runs out of path.
        for (var folder = song.Folder; node is null && !string.IsNullOrEmpty(folder); folder = Path.GetDirectoryName(folder))
            node = _nodes.GetValueOrDefault(FolderNodeViewModel.KeyOf(folder));
        if (node is not null) RevealFolder(node);
    }

    /// <summary>
    /// Rivela un brano qualunque nella lista: si apre la sua cartella, si toglie la ricerca e
    /// la lista si ricostruisce; se il brano non compare, lo si dice.
    /// </summary>
    public void ShowSong(SongListItem song)
    {
        // The id is read by the next list refresh, which selects the song or says it cannot be
        // seen.
        _revealSongId = song.Id;
        GoToFolder(song);
        // Clearing the search already starts a refresh; the explicit call covers the case where no
        // search was active.
        if (IsSearching) SearchText = "";
        RefreshList();
    }

    [RelayCommand]
    private void OpenFolderResult(FolderNodeViewModel? node)
    {
        if (node is not null) RevealFolder(node);
    }

    [RelayCommand(CanExecute = nameof(CanCollapseToParent))]
    private void CollapseToParent()
    {
        var parent = SelectedFolder?.Parent;
        if (parent is null) return;
        parent.IsExpanded = false;
        RevealFolder(parent);
    }

    private bool CanCollapseToParent() => SelectedFolder?.Parent is not null;

    private void RevealFolder(FolderNodeViewModel node)
    {
        // Apre le cartelle fino a lei, mostra l'albero e la seleziona.
        for (var p = node.Parent; p is not null; p = p.Parent) p.IsExpanded = true;
        ShowFolders = true;
        SelectFolder(node);
        FolderRevealed?.Invoke(node);
    }

    [RelayCommand]
    private void OpenFolderInExplorer(FolderNodeViewModel? node)
    {
        node ??= SelectedFolder;
        if (node is null || !Directory.Exists(node.Path)) return;
        Process.Start(new ProcessStartInfo("explorer.exe", $"\"{node.Path}\"") { UseShellExecute = true });
    }

    private void Replace(SongListItem song)
    {
        var fresh = _songs.Get(song.Id);
        // The song may have been removed from the library in the meantime; if so, nothing is
        // replaced.
        if (fresh is null) return;
        var index = Songs.IndexOf(song);
        // The item is replaced in place so the row keeps its position; Selected is matched by Id
        // because the old instance is gone.
        if (index >= 0) Songs[index] = fresh;
        if (Selected?.Id == fresh.Id) Selected = fresh;
        SongChanged?.Invoke(fresh);
    }
}
