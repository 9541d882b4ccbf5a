using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZALNEVIK.App.Services;
using ZALNEVIK.Core.Backup;
using ZALNEVIK.Core.Data;
using ZALNEVIK.Core.I18n;

namespace ZALNEVIK.App.ViewModels;

/// Lists on the left, their songs on the right.
/// One song reaches the stage in a single click; and any number of songs can be
/// chosen at once, to be taken to or copied into another playlist.
public sealed partial class PlaylistsViewModel : ObservableObject
{
    private readonly PlaylistRepository _repo;
    private readonly IDialogs _dialogs;
    private readonly PlaylistBackup _backup;
    private readonly PlayerService _player;
    private readonly Func<bool> _fuzzy;

    public PlaylistsViewModel(PlaylistRepository repo, PlaylistBackup backup, PlayerService player,
        IDialogs dialogs, Func<bool> fuzzy)
    {
        _fuzzy = fuzzy;
        _repo = repo;
        _backup = backup;
        _player = player;
        _dialogs = dialogs;
        // A row's pitch may have been changed from elsewhere.
        repo.PitchChanged += (itemId, pitch) =>
        {
            // Rows are updated in place rather than reloaded, so the selection and scroll position
            // stay as they were.
            foreach (var entry in Items)
                if (entry.ItemId == itemId) entry.Pitch = pitch;
        };
        // The filter reads _filterWords and the fuzzy flag at each evaluation, so a change to
        // either shows only after the view is refreshed.
        CollectionViewSource.GetDefaultView(Items).Filter =
            o => o is PlaylistEntry e
                && TextFilter.Matches(e.Song, _filterWords, _fuzzy());
    }

    /// The background music, when this window hosts it; null otherwise.
    public BackgroundMusic? Background { get; set; }

    public ObservableCollection<PlaylistInfo> Playlists { get; } = new();
    public ObservableCollection<PlaylistEntry> Items { get; } = new();

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(RenameCommand), nameof(DeleteCommand), nameof(ToggleSharedCommand), nameof(OpenMusicProgramCommand))]
    private PlaylistInfo? _selectedPlaylist;

    [ObservableProperty]
    private PlaylistEntry? _selectedItem;

    [ObservableProperty]
    private bool _singersExpanded;

    // ── The chosen songs ────────────────────────────────────────────
    // Held by identity, not by index: a refresh of the list brings new entry objects
    // with the same ids, and the choice must survive it.

    private List<PlaylistEntry> _selectedEntries = new();

    /// The songs chosen for the bulk paste/remove actions; empty when none is.
    public IReadOnlyList<PlaylistEntry> SelectedEntries
    {
        get => _selectedEntries;
        set
        {
            // Only entries present in Items are kept, in Items order, so stale objects left from
            // before a reload are dropped and a duplicate in value counts once.
            var wanted = value.ToHashSet();
            _selectedEntries = Items.Where(wanted.Contains).ToList();
            // IsSingleSelection is computed, so its change is raised here: the menus
            // read it to word their entries.
            OnPropertyChanged(nameof(IsSingleSelection));
            MoveUpCommand.NotifyCanExecuteChanged();
            MoveDownCommand.NotifyCanExecuteChanged();
        }
    }

    /// True with no more than one song chosen — the menus then read "the selected
    /// song" rather than speaking of a selection of one.
    public bool IsSingleSelection => _selectedEntries.Count <= 1;

    /// Raised when a new set of songs has filled Items, with the ones from the old
    /// set that the new one kept - the view picks those rows back out. Only for a
    /// choice wider than one.
    public event Action<IReadOnlyList<PlaylistEntry>>? SelectionReloaded;

    /// The entry itself when an item's menu is open; the choice otherwise.
    private List<PlaylistEntry> Chosen(PlaylistEntry? entry)
    {
        // A copy is returned every time, so the caller can remove these entries without changing
        // the list it is looping over.
        if (entry is not null) return new() { entry };
        return _selectedEntries.Count > 0
            ? _selectedEntries.ToList()
            : SelectedItem is { } selected ? new() { selected } : new();
    }

    // ── Song filter ─────────────────────────────────────────────────
    // Cosmetic: it narrows the view, and a hidden row still plays and counts.

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsFiltering)),
     NotifyCanExecuteChangedFor(nameof(MoveUpCommand), nameof(MoveDownCommand))]
    private string _filterText = "";

    private string[] _filterWords = Array.Empty<string>();

    /// Reordering writes the playlist's positions in storage, so it is only offered
    /// with the full set visible and a single song chosen.
    public bool IsFiltering => _filterWords.Length != 0;

    /// <summary>
    /// A filtered view would make a screen neighbour differ from a stored neighbour, and a delta of
    /// one assumes they are the same.
    /// </summary>
    private bool CanMove() => !IsFiltering && _selectedEntries.Count <= 1;

    partial void OnSelectedPlaylistChanged(PlaylistInfo? value)
    {
        // Moving onto the Singers filter opens its tree: a single entry, nothing
        // beneath it, would read as the filter being down. Only on entering it - a
        // folder collapsed by hand stays collapsed while the selection rests there.
        if (value?.IsSingers == true && value.Id != _loadedPlaylistId)
            SingersExpanded = true;
        // During a Refresh, the load is left to Refresh itself.
        if (!_refreshing) LoadItems();
    }

    partial void OnFilterTextChanged(string value)
    {
        _filterWords = TextFilter.Words(value);
        // The view does not re-filter on its own when _filterWords changes, so it is refreshed
        // here.
        CollectionViewSource.GetDefaultView(Items).Refresh();
    }

    /// The header selects no real playlist; clearing the selection is enough.
    [RelayCommand]
    private void SingersHeaderClicked() => SelectedPlaylist = null;

    /// The other page's ViewModel, to reload it when this one edits the same list.
    public PlaylistsViewModel? Other { get; set; }

    /// Rebuilds the left list, preserving the selection by key.
    public void Refresh(long? select = null)
    {
        var keep = select ?? SelectedPlaylist?.Id;
        // While set, OnSelectedPlaylistChanged skips its own LoadItems, so the rebuild loads the
        // songs once, after the selection has settled, rather than once for each transient
        // selection.
        _refreshing = true;
        try
        {
            Playlists.Clear();
            foreach (var p in _repo.List()) Playlists.Add(p);
            // When the kept id has gone, for instance after a delete, this falls back to the first
            // playlist, and to null when the list is empty.
            SelectedPlaylist = Playlists.FirstOrDefault(p => p.Id == keep) ?? Playlists.FirstOrDefault();
        }
        finally
        {
            _refreshing = false;
        }
        // Outside the try, so it runs only once _refreshing is cleared.
        LoadItems();
    }

    /// Playlist whose entries Items currently holds; reloading the same one keeps the
    /// rows in place instead of clearing the list, which would throw the client's
    /// selection off for what is no more than a rename.
    private long? _loadedPlaylistId;

    private bool _refreshing;

    private void LoadItems()
    {
        var keep = SelectedItem?.ItemId;
        // Captured as ids before Items is touched: once the rows are replaced, the old entry
        // objects match nothing in Items.
        var keepChosen = _selectedEntries.Select(e => e.ItemId).ToHashSet();
        if (SelectedPlaylist?.Id != _loadedPlaylistId)
        {
            // Only a switch to another playlist clears the rows; reloading the same one goes
            // through the in-place sync below.
            Items.Clear();
            _loadedPlaylistId = SelectedPlaylist?.Id;
        }
        var entries = SelectedPlaylist is { } p ? _repo.Items(p.Id) : new List<PlaylistEntry>();
        // Brings Items to mirror the repository list without rebuilding it where the
        // two already agree, so a reload leaves the view's selection untouched.
        for (var i = 0; i < entries.Count; i++)
        {
            // Assigning over an existing slot raises a Replace rather than a Reset, so rows past a
            // changed one keep their place in the view.
            if (i < Items.Count) Items[i] = entries[i];
            else Items.Add(entries[i]);
        }
        while (Items.Count > entries.Count) Items.RemoveAt(Items.Count - 1);
        // Items now holds new entry objects, so the old selection is found again by ItemId, which
        // is why keep and keepChosen were captured before any row was replaced. An ItemId that the
        // reload dropped leaves SelectedItem null.
        SelectedItem = Items.FirstOrDefault(i => i.ItemId == keep);
        // A choice of one or none is already carried by SelectedItem, so the event is raised only
        // for two or more rows.
        if (keepChosen.Count > 1)
            SelectionReloaded?.Invoke(new List<PlaylistEntry>(Items.Where(i => keepChosen.Contains(i.ItemId))));
    }

    /// Reloads the songs of the selected playlist.
    public void ReloadItems() => LoadItems();

    private void Commit()
    {
        Refresh();
        Other?.Refresh();
    }

    [RelayCommand]
    private void New()
    {
        var name = _dialogs.Prompt(L.T("Nuova playlist"), L.T("Nome"));
        if (string.IsNullOrWhiteSpace(name)) return;
        var id = _repo.Create(name);
        // Commit rebuilds Playlists with new objects, so the new one is looked up by id
        // afterwards.
        Commit();
        SelectedPlaylist = Playlists.FirstOrDefault(p => p.Id == id);
    }

    // ── The chosen playlists ────────────────────────────────────────
    // The playlists chosen on the left for a bulk change are recorded here.

    private List<PlaylistInfo> _chosenPlaylists = new();

    /// The playlists chosen for a bulk change; empty when none is.
    public IReadOnlyList<PlaylistInfo> ChosenPlaylists
    {
        get => _chosenPlaylists;
        set
        {
            var wanted = value.ToHashSet();
            // Filtered against the current Playlists, as with the songs, so a playlist that has
            // since gone cannot be acted on.
            _chosenPlaylists = Playlists.Where(wanted.Contains).ToList();
            RenameCommand.NotifyCanExecuteChanged();
            ToggleSharedCommand.NotifyCanExecuteChanged();
            OpenMusicProgramCommand.NotifyCanExecuteChanged();
            DeleteCommand.NotifyCanExecuteChanged();
        }
    }

    /// The chosen playlists, or else the selected one; empty when there is neither.
    private List<PlaylistInfo> TargetPlaylists() => _chosenPlaylists.Count > 0
        ? _chosenPlaylists.ToList()
        : SelectedPlaylist is { } selected ? [selected] : new();

    /// <summary>
    /// A selected playlist, with at most one chosen, is needed, since Rename, share and the music
    /// program act on a single playlist.
    /// </summary>
    private bool HasSelection() => SelectedPlaylist is not null && _chosenPlaylists.Count <= 1;

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private void Rename()
    {
        var p = SelectedPlaylist;
        if (p is null) return;
        var name = _dialogs.Prompt(L.T("Rinomina playlist"), L.T("Nome"), p.Name);
        if (string.IsNullOrWhiteSpace(name)) return;
        _repo.Rename(p.Id, name);
        Commit();
    }

    private bool CanDelete() => TargetPlaylists().Any(p => !p.IsBackground);

    [RelayCommand(CanExecute = nameof(CanDelete))]
    private void Delete()
    {
        var targets = TargetPlaylists();
        // The background playlist is protected; it is skipped, not asked about.
        var removable = targets.Where(p => !p.IsBackground).ToList();
        if (removable.Count == 0) return;
        var message = removable.Count == 1
            ? L.T("Eliminare la playlist \"{0}\"? I file dei brani non vengono toccati.", removable[0].Name)
            : L.T("Eliminare queste {0} playlist? I file dei brani non vengono toccati.", removable.Count)
                + "\n\n" + string.Join("\n", removable.Select(p => "• " + p.Name));
        if (removable.Count < targets.Count)
            message += "\n\n" + L.T("La playlist del sottofondo resta: si svuota, ma non si elimina.");
        if (removable.Any(p => p.HasProgram))
            message += "\n\n" + L.T("Con la playlist si elimina anche il suo programma musicale.");
        if (!_dialogs.Confirm(L.T("Elimina playlist"), message)) return;
        foreach (var p in removable) _repo.Delete(p.Id);
        // Cleared before Commit, so Refresh keeps no deleted id and falls back to the first
        // remaining playlist.
        SelectedPlaylist = null;
        Commit();
    }

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private void ToggleShared()
    {
        var p = SelectedPlaylist;
        if (p is null) return;
        _repo.SetShared(p.Id, !p.IsShared);
        Commit();
    }

    /// The main window's opener, set once it builds its editor.
    public Action<PlaylistInfo>? MusicProgramOpener { get; set; }

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private void OpenMusicProgram()
    {
        if (SelectedPlaylist is not { } p || MusicProgramOpener is null) return;
        MusicProgramOpener(p);
        Commit();
    }

    // ── Export / import ─────────────────────────────────────────────
    //
    // Only the playlists: the songs are files on disk. The serialization rests in
    // PlaylistBackup.

    private const string JsonFilter = "JSON (*.json)|*.json";

    [RelayCommand]
    private void Export()
    {
        // Several chosen playlists are exported on their own; otherwise all are.
        var chosen = _chosenPlaylists.Count > 1
            ? _chosenPlaylists.Select(p => p.Id).ToArray()
            : null;
        var path = _dialogs.SaveFile(L.T("Esporta playlist (JSON)"), JsonFilter,
            $"SolsaVex_playlist_{DateTime.Now:yyyy-MM-dd}.json");
        if (path is null) return;
        try
        {
            var (json, count) = _backup.Export(chosen);
            System.IO.File.WriteAllText(path, json);
            _dialogs.Info(L.T("Esporta playlist (JSON)"), L.T("Esportate {0} playlist.", count));
        }
        catch (Exception ex) { _dialogs.Error(L.T("Esportazione non riuscita: {0}", ex.Message)); }
    }

    /// Raised when an import has added playlists, so the owner can rebuild the folder
    /// tree the import may have brought new tags to.
    public event Action? Imported;

    [RelayCommand]
    private void Import()
    {
        var path = _dialogs.OpenFile(L.T("Importa playlist (JSON, M3U, PLS)"),
            "Playlist (*.json;*.m3u;*.m3u8;*.pls)|*.json;*.m3u;*.m3u8;*.pls");
        if (path is null) return;
        var isJson = System.IO.Path.GetExtension(path)
            .Equals(".json", StringComparison.OrdinalIgnoreCase);
        // An M3U or PLS is named after its file. An existing playlist of that name is
        // then added to rather than newly made, which asks about it first; a JSON
        // backup names every playlist in itself.
        var name = System.IO.Path.GetFileNameWithoutExtension(path).Trim();
        // The name check ignores case, and it is skipped for JSON, whose playlists carry their own
        // names.
        if (!isJson && Playlists.Any(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))
            && !_dialogs.Confirm(L.T("Importa playlist (JSON, M3U, PLS)"),
                L.T("Esiste già la playlist \"{0}\": i brani del file si aggiungono in fondo a quella, "
                    + "saltando quelli che ci sono già. Per crearne una nuova, rinomina il file da importare.\n\nContinuare?", name)))
            return;
        try
        {
            var result = isJson ? _backup.Import(System.IO.File.ReadAllText(path)) : _backup.ImportList(path);
            // The playlists are in whether or not the window gets rebuilt.
            Commit();
            Imported?.Invoke();
            _dialogs.Info(L.T("Importa playlist (JSON, M3U, PLS)"), result.Describe());
        }
        catch (System.Text.Json.JsonException)
        { _dialogs.Error(L.T("Ripristino non riuscito: {0}", L.T("file JSON non valido"))); }
        catch (Exception ex) { _dialogs.Error(L.T("Ripristino non riuscito: {0}", ex.Message)); }
    }

    // ── Song ⇒ playlist ─────────────────────────────────────────────

    /// Adds the given songs to a playlist, which it creates (asking a name) when
    /// none is given — the action behind "Aggiungi a playlist" on the songs. The
    /// changes reach both list pages. `newName` pre-fills the name question
    /// when a new playlist is to be made.
    public string? AddSongs(
        IReadOnlyList<SongListItem> songs, PlaylistInfo? playlist, string newName = "")
    {
        var target = Target(playlist, newName);
        if (target is not var (playlistId, playlistName)) return null;
        foreach (var song in songs) _repo.AddSong(playlistId, song.Id);
        Commit();
        return playlistName;
    }

    /// The playlist to add to: the given one, or a new one made after asking a name.
    private (long Id, string Name)? Target(PlaylistInfo? playlist, string newName = "")
    {
        if (playlist is not null) return (playlist.Id, playlist.Name);
        var name = _dialogs.Prompt(L.T("Nuova playlist"), L.T("Nome"), newName);
        if (string.IsNullOrWhiteSpace(name)) return null;
        // Trimmed so that the stored name and the returned name agree. A blank or cancelled prompt
        // gives null, and the caller then does nothing.
        name = name.Trim();
        return (_repo.Create(name), name);
    }

    /// The songs a copy to another playlist would take: the ones chosen, else the
    /// selected one.
    public IReadOnlyList<PlaylistEntry> ChosenEntries => Chosen(null);

    /// Adds the songs to another playlist with their pitch, and takes them off this
    /// one when they are moved.
    public void SendToPlaylist(IReadOnlyList<PlaylistEntry> entries, PlaylistInfo? playlist, bool move)
    {
        if (entries.Count == 0) return;
        var target = Target(playlist);
        if (target is not var (id, _)) return;
        // Added to the target before anything is taken off this list, so a move loses no song if
        // an add throws.
        foreach (var e in entries) _repo.AddSong(id, e.Song.Id, e.Pitch);
        // Remove changes storage only; the single Commit below refreshes both pages.
        if (move) Remove(entries);
        Commit();
    }

    [RelayCommand]
    private void PlayItem(PlaylistEntry? entry)
    {
        entry ??= SelectedItem;
        if (entry is null) return;
        // A playlist flagged for the background music never gets a song: playing one
        // there sends it to the music instead, and the list goes on as ever.
        if (SelectedPlaylist is { IsBackground: true } p && Background is { Enabled: true } bg)
        {
            var queued = bg.Play(entry.ItemId);
            _dialogs.Info(L.T("Musica di sottofondo"), queued
                ? L.T("I brani di questa playlist non hanno mai il testo: \"{0}\" parte ora come sottofondo, a volume basso, e poi la playlist continua in ordine casuale.", entry.Song.DisplayName)
                : L.T("I brani di questa playlist non hanno mai il testo: \"{0}\" partirà come sottofondo quando il karaoke si ferma.", entry.Song.DisplayName));
            return;
        }
        // An entry that is no longer among the rows cannot give a start index, so nothing plays.
        var index = Items.IndexOf(entry);
        if (index < 0) return;
        // The whole list goes on, from the chosen song.
        _player.PlayAsync(
            Items.Select(i => i.Song).ToList(), index,
            Items.Select(Row).ToList(),
            SelectedPlaylist?.SingersDay is null);
    }

    /// <summary>
    /// A fresh PitchRow is made on each call, keyed by ItemId, so it never holds an entry object
    /// that a reload could replace.
    /// </summary>
    private PitchRow Row(PlaylistEntry entry) => new(_repo, entry.ItemId);

    [RelayCommand]
    private void PitchUp(PlaylistEntry? entry) => ChangePitch(entry, +1);

    [RelayCommand]
    private void PitchDown(PlaylistEntry? entry) => ChangePitch(entry, -1);

    [RelayCommand]
    private void PitchReset(PlaylistEntry? entry)
    {
        entry ??= SelectedItem;
        // Zero is the reset value passed to the player.
        if (entry is not null) _player.SetRowPitch(Row(entry), 0);
    }

    private void ChangePitch(PlaylistEntry? entry, int delta)
    {
        entry ??= SelectedItem;
        // The new pitch is worked out from the row's current value. For example, a row at +2
        // stepped down goes to +1.
        if (entry is not null) _player.SetRowPitch(Row(entry), entry.Pitch + delta);
    }

    // No confirmation: pulling a song off a playlist costs nothing. Any number of
    // rows at once, and the song underneath stays.
    [RelayCommand]
    private void RemoveItem(PlaylistEntry? entry)
    {
        var targets = Chosen(entry);
        if (targets.Count == 0) return;
        Remove(targets);
        Commit();
    }

    private void Remove(IReadOnlyList<PlaylistEntry> targets)
    {
        // The selection is moved before the rows are deleted, while the indexes still describe the
        // old list. For example, with A B C D and B, C removed while B is selected, index is 1 and
        // after is 2, so the selection lands on D. Removing C and D instead finds nothing below
        // and falls back to B at index 1.
        if (SelectedItem is { } selected && targets.Contains(selected))
        {
            var index = Items.IndexOf(targets[0]);
            var after = Items.IndexOf(targets[^1]);
            // The chosen block goes away; the selection lands on the song that was
            // under it, or failing that above.
            SelectedItem = Items.Skip(after + 1).FirstOrDefault(i => !targets.Contains(i))
                ?? Items.ElementAtOrDefault(index - 1);
        }
        // Only the storage is changed here; the rows on screen follow when the caller commits.
        foreach (var t in targets) _repo.RemoveItem(t.ItemId);
    }

    // ── Move within the list ────────────────────────────────────────
    // With nothing filtered out, so a row's stored position is its screen row: the
    // repository moves the song in storage, and the row moves on screen without a
    // reload, staying selected.

    [RelayCommand(CanExecute = nameof(CanMove))]
    private void MoveUp(PlaylistEntry? entry) => Move(entry, -1);

    [RelayCommand(CanExecute = nameof(CanMove))]
    private void MoveDown(PlaylistEntry? entry) => Move(entry, +1);

    private void Move(PlaylistEntry? entry, int delta)
    {
        entry ??= SelectedItem;
        if (entry is null || SelectedPlaylist is not { } p) return;
        var from = Items.IndexOf(entry);
        var to = from + delta;
        // At the top or bottom of the list, and for an entry that is no longer in Items, nothing
        // is written.
        if (from < 0 || to < 0 || to >= Items.Count) return;
        // Storage first, then the screen row.
        _repo.Move(p.Id, entry.ItemId, delta);
        Items.Move(from, to);
        // Items.Move can drop the view's selection, so it is set again to the same entry.
        SelectedItem = entry;
        // The other page may show the same list; its rows are reloaded to follow.
        if (Other?.SelectedPlaylist?.Id == p.Id) Other.ReloadItems();
    }

    // ── Copy to the other list ──────────────────────────────────────

    [RelayCommand]
    private void CopyToOther(PlaylistEntry? entry)
    {
        var targets = Chosen(entry);
        // Nothing is copied unless the other page has a playlist selected.
        if (targets.Count == 0 || Other?.SelectedPlaylist is not { } target) return;
        // The pitch goes with the song.
        foreach (var t in targets) _repo.AddSong(target.Id, t.Song.Id, t.Pitch);
        Commit();
    }
}
