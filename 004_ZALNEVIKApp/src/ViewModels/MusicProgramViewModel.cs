/*
 * Edits the music program linked to one playlist. The constructor loads the stored program, or
 * builds defaults from the playlist date and the manager remembered in settings, and Show copies
 * it into bindable properties. Collect copies those properties back into the shared data object
 * before each save, change check or export. IsEditing switches the view between editing and
 * read-only, and the PDF, CSV and delete commands run only when read-only. Unsaved changes are
 * detected by comparing a Snapshot string with the one taken at the last load or store.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZALNEVIK.App.Services;
using ZALNEVIK.Core.Data;
using ZALNEVIK.Core.I18n;
using ZALNEVIK.Core.MusicPrograms;
using ZALNEVIK.Core.Settings;

namespace ZALNEVIK.App.ViewModels;

public sealed partial class MusicProgramViewModel : ObservableObject
{
    private readonly PlaylistInfo _playlist;
    private readonly MusicProgramRepository _repo;
    private readonly PlaylistRepository _playlists;
    private readonly AppSettings _settings;
    /// <summary>
    /// Called after this class changes _settings, so that the new values are persisted.
    /// </summary>
    private readonly Action _saveSettings;
    private readonly IDialogs _dialogs;
    /// <summary>
    /// Opens an editor on the given venue and returns true when the user confirms; the caller then
    /// saves the venue through the repository.
    /// </summary>
    private readonly Func<Venue, bool> _editVenue;

    /// <summary>
    /// Shared by Show, Collect, Store and the exports. It matches the screen only right after Show
    /// or Collect.
    /// </summary>
    private MusicProgramData _data;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(CreatePdfCommand), nameof(ExportCsvCommand), nameof(DeleteCommand)),
     NotifyPropertyChangedFor(nameof(IsReadOnly))]
    private bool _isEditing;
    /// <summary>
    /// Snapshot taken at the last Show or Store. A fresh Snapshot that differs from it means
    /// unsaved changes.
    /// </summary>
    private string _saved = "";

    public MusicProgramViewModel(PlaylistInfo playlist, MusicProgramRepository repo, PlaylistRepository playlists,
        AppSettings settings, Action saveSettings, IDialogs dialogs, Func<Venue, bool> editVenue)
    {
        _playlist = playlist;
        _repo = repo;
        _playlists = playlists;
        _settings = settings;
        _saveSettings = saveSettings;
        _dialogs = dialogs;
        _editVenue = editVenue;

        // A null result means nothing is stored for this playlist yet, so the view opens as new
        // and already in edit mode.
        var saved = repo.Load(playlist.Id);
        IsNew = saved is null;
        IsEditing = IsNew;
        // A stored entry with null Data still gets the defaults, but IsNew stays false.
        var data = saved?.Data;
        if (data is null)
        {
            data = new MusicProgramData
            {
                Date = playlist.SingersDay ?? "",
                ManagerName = settings.MusicManagerName,
                ManagerTaxId = settings.MusicManagerTaxId,
                EventType = L.T("Karaoke")
            };
        }
        Show(saved?.VenueId, data);
    }

    /// <summary>
    /// Order matters: _data is set and venues are reloaded before the fields are filled. _saved is
    /// taken last, so a freshly shown form counts as unchanged.
    /// </summary>
    private void Show(long? venueId, MusicProgramData data)
    {
        _data = data;
        LoadVenues(venueId);
        // Any text not in yyyy-MM-dd form, such as the empty default when the playlist has no
        // SingersDay, leaves Date null.
        Date = DateTime.TryParseExact(_data.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day)
            ? day : null;
        Start = _data.Start;
        End = _data.End;
        ManagerName = _data.ManagerName;
        ManagerTaxId = _data.ManagerTaxId;
        EventType = _data.EventType;
        Notes = _data.Notes;
        ApplicantIsVenue = _data.Applicant == LicenseApplicant.Venue;
        // First throws if no choice matches. Statuses has one entry per defined ProgramStatus, so
        // any defined value is found.
        Status = Statuses.First(s => s.Value == _data.Status);
        IncludeSongs = _data.IncludeSongs;
        // Rebuilds the rows from the playlist's current items combined with the per-song values
        // saved in _data.
        Songs = [.. ProgramSong.Build(_playlists.Items(_playlist.Id), _data)];
        _saved = Snapshot();
    }

    // ------------------------------------------------------------ stato

    public string Title => L.T("Programma musicale") + " – " + _playlist.Name;

    public bool IsNew { get; private set; }
    public bool IsReadOnly => !IsEditing;

    [RelayCommand]
    private void Edit()
    {
        // A program marked as sent needs explicit confirmation before it can be edited again.
        if (Status.Value == ProgramStatus.Sent &&
            !_dialogs.Confirm(Title, L.T("Questo programma musicale risulta già inviato. Modificarlo lo stesso?")))
            return;
        IsEditing = true;
    }

    public event Action? Deleted;

    [RelayCommand(CanExecute = nameof(IsReadOnly))]
    private void Delete()
    {
        if (!_dialogs.Confirm(L.T("Elimina programma musicale"),
            L.T("Eliminare il programma musicale della playlist \"{0}\"? La playlist e i file PDF e CSV già creati restano.",
                _playlist.Name)))
            return;
        // Removes only the program. Deleted tells the owner that this view no longer has anything
        // to show.
        _repo.Delete(_playlist.Id);
        Deleted?.Invoke();
    }

    /// <summary>Esce dalla modifica; chiede conferma se ci sono modifiche.</summary>
    public void CancelEdit()
    {
        // Snapshot runs Collect and so writes the edits into _data. Reloading from the repository
        // restores the stored values. For a program never stored, the typed values stay on screen
        // and only edit mode ends.
        if (Snapshot() != _saved && !_dialogs.Confirm(Title, L.T("Annullare le modifiche?"))) return;
        var saved = _repo.Load(_playlist.Id);
        if (saved is not null) Show(saved.Value.VenueId, saved.Value.Data);
        IsEditing = false;
    }

    /// <summary>Si può uscire perdendo i dati non salvati? (Sì se non si sta modificando.)</summary>
    public bool ConfirmDiscard()
    {
        if (!IsEditing) return true;
        // A new program always asks, even with no changes, because nothing is stored to fall back
        // to.
        if (IsNew) return _dialogs.Confirm(Title, L.T("Annullare la creazione del programma musicale?"));
        return Snapshot() == _saved || _dialogs.Confirm(Title, L.T("Annullare le modifiche?"));
    }

    /// <summary>
    /// Side effect: Collect overwrites _data with the current screen values.
    /// </summary>
    private string Snapshot()
    {
        Collect();
        return $"{SelectedVenue?.Id}|{_data.ToJson()}";
    }

    // ------------------------------------------------------------ luoghi

    public ObservableCollection<Venue> Venues { get; } = new();

    private void LoadVenues(long? select)
    {
        Venues.Clear();
        foreach (var venue in _repo.Venues()) Venues.Add(venue);
        // With a null id, or one not in the list, nothing is selected.
        SelectedVenue = Venues.FirstOrDefault(v => v.Id == select);
    }

    [RelayCommand] private void NewVenue()
    {
        var venue = new Venue();
        if (!_editVenue(venue)) return;
        // Reselects the venue whose Id equals the value returned by SaveVenue.
        LoadVenues(_repo.SaveVenue(venue));
    }

    private bool HasVenue() => SelectedVenue is not null;

    [RelayCommand(CanExecute = nameof(HasVenue))]
    private void EditVenue()
    {
        // The editor receives the result of Clone, not the selected instance itself.
        if (SelectedVenue?.Clone() is not { } venue || !_editVenue(venue)) return;
        LoadVenues(_repo.SaveVenue(venue));
    }

    [RelayCommand(CanExecute = nameof(HasVenue))]
    private void DeleteVenue()
    {
        if (SelectedVenue is not { } venue) return;
        if (!_dialogs.Confirm(L.T("Elimina luogo"), L.T("Eliminare il luogo \"{0}\"?", venue.Name))) return;
        // A false result is reported as the venue being in use by a program, and the list is left
        // as it is.
        if (!_repo.DeleteVenue(venue.Id))
        {
            _dialogs.Error(L.T("Il luogo \"{0}\" è usato in un programma musicale e non si può eliminare.", venue.Name));
            return;
        }
        LoadVenues(null);
    }

    // ------------------------------------------------------------ campi

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(EditVenueCommand), nameof(DeleteVenueCommand))]
    private Venue? _selectedVenue;
    [ObservableProperty] private DateTime? _date;
    [ObservableProperty] private string _start = "";
    [ObservableProperty] private string _end = "";
    [ObservableProperty] private string _managerName = "";
    [ObservableProperty] private string _managerTaxId = "";
    [ObservableProperty] private string _eventType = "";
    [ObservableProperty] private string _notes = "";

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ApplicantIsManager))]
    private bool _applicantIsVenue;
    /// <summary>Secondo RadioButton: legge/scrive il flag del primo.</summary>
    public bool ApplicantIsManager { get => !ApplicantIsVenue; set => ApplicantIsVenue = !value; }

    /// <summary>
    /// One choice per enum value, in enum order, each labelled by MusicProgramData.Text.
    /// </summary>
    public IReadOnlyList<StatusChoice> Statuses { get; } =
        [.. Enum.GetValues<ProgramStatus>().Select(s => new StatusChoice(s, MusicProgramData.Text(s)))];

    [ObservableProperty] private StatusChoice _status;

    /// <summary>Coppia valore-testo delle opzioni a tendina.</summary>
    public sealed record StatusChoice(ProgramStatus Value, string Name);

    /// <summary>
    /// The totals are refreshed when Songs is replaced as a whole, not when a single row changes.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(TotalSongs), nameof(TotalPlays))]
    private IReadOnlyList<ProgramSong> _songs = Array.Empty<ProgramSong>();
    public int TotalSongs => Songs.Count;
    /// <summary>
    /// Two songs with 3 and 1 plays give TotalSongs 2 and TotalPlays 4.
    /// </summary>
    public int TotalPlays => Songs.Sum(s => s.Plays);
    [ObservableProperty] private bool _includeSongs = true;

    /// <summary>Prende i dati dai campi a video prima di salvare o creare un file.</summary>
    private void Collect()
    {
        // No date is stored as an empty string.
        _data.Date = Date?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "";
        _data.Start = Start.Trim();
        _data.End = End.Trim();
        _data.ManagerName = ManagerName.Trim();
        _data.ManagerTaxId = ManagerTaxId.Trim();
        _data.EventType = EventType.Trim();
        _data.Notes = Notes.Trim();
        _data.Applicant = ApplicantIsVenue ? LicenseApplicant.Venue : LicenseApplicant.Manager;
        _data.Status = Status.Value;
        // Rebuilt from scratch each time, keyed by SongId. ToDictionary throws if two rows share
        // an id.
        _data.Songs = Songs.ToDictionary(s => s.SongId, s => s.ToEdit());
        _data.IncludeSongs = IncludeSongs;
    }

    // ------------------------------------------------------------ comandi

    [RelayCommand]
    private void Save()
    {
        Collect();
        // Missing receives whether a venue is selected and returns the names of the required
        // fields that are still empty.
        var missing = _data.Missing(SelectedVenue is not null);
        if (missing.Count > 0)
        {
            _dialogs.Error(L.T("Per salvare mancano:") + "\n\n" + string.Join("\n", missing.Select(m => "• " + m)));
            return;
        }
        Store();
    }

    /// <summary>Salva i dati a video e ricorda il responsabile.</summary>
    private void Store()
    {
        // Taken before saving, so _data is collected and the stored state becomes the new baseline
        // for change checks.
        _saved = Snapshot();
        _repo.Save(_playlist.Id, SelectedVenue?.Id, _data);
        IsNew = false;
        IsEditing = false;
        // Remembers the manager as the default for future programs, but only when a name is set
        // and it differs from the saved settings.
        if (_data.ManagerName.Length > 0 &&
            (_settings.MusicManagerName != _data.ManagerName || _settings.MusicManagerTaxId != _data.ManagerTaxId))
        {
            _settings.MusicManagerName = _data.ManagerName;
            _settings.MusicManagerTaxId = _data.ManagerTaxId;
            _saveSettings();
        }
    }

    /// <summary>Se mancano titolo o interprete di qualche brano, avvisa e chiede se procedere.</summary>
    private bool AcceptMissingSongData(string title)
    {
        // Counts the rows whose Missing flag is set; zero lets the caller go on without asking.
        var missing = Songs.Count(s => s.Missing);
        return missing == 0 || _dialogs.Confirm(title,
            L.T("{0} brani hanno titolo, interprete o durata mancanti (segnati nella tabella). Continuare lo stesso?",
                missing));
    }

    /// <summary>
    /// Falls back to the current day when the program has no date.
    /// </summary>
    private string FileDate => (Date ?? DateTime.Now).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>Percorso completo per il file (PDF o CSV): la cartella configurata, o la si chiede al primo giro.</summary>
    private string? TargetPath(string title, string fileName)
    {
        var folder = _settings.MusicProgramFolder;
        // On first use the user picks the folder. It is stored in settings, and OpenFolder is
        // refreshed because its CanExecute reads that setting.
        if (string.IsNullOrWhiteSpace(folder))
        {
            folder = _dialogs.PickFolder(L.T("Cartella dei programmi musicali"), null);
            // Cancelling the picker aborts the export and leaves the setting empty.
            if (folder is null) return null;
            _settings.MusicProgramFolder = folder;
            _saveSettings();
            OpenFolderCommand.NotifyCanExecuteChanged();
            _dialogs.Info(title, L.T("I prossimi file dei programmi musicali verranno salvati nella stessa cartella:")
                + "\n" + folder + "\n\n" + L.T("Si può cambiare nelle opzioni, scheda Cantanti."));
        }
        var path = Path.Combine(folder, fileName);
        // If the file already exists, declining to overwrite it aborts the export.
        if (File.Exists(path) &&
            !_dialogs.Confirm(title, L.T("Il file \"{0}\" esiste già. Sovrascriverlo?", fileName)))
            return null;
        return path;
    }

    private string FileName(string prefix, string extension)
    {
        // The venue name is used, or the playlist name when no venue is set; invalid characters
        // are removed first. The playlist Id keeps names apart for playlists sharing venue and
        // date, e.g. "setlist {FileDate} BarRoma (12).csv" for a venue named "Bar/Roma" and
        // playlist 12.
        var venue = Safe(SelectedVenue?.Name ?? "").Trim();
        var name = venue.Length > 0 ? venue : Safe(_playlist.Name).Trim();
        return $"{prefix} {FileDate} {name} ({_playlist.Id}){extension}";
    }

    [RelayCommand(CanExecute = nameof(IsReadOnly))]
    private void CreatePdf()
    {
        var title = L.T("Crea PDF");
        // Salva i dati a video prima (senza chiedere se vanno salvati).
        Store();
        var missing = _data.Missing(SelectedVenue is not null);
        // Unlike a plain save, a PDF also needs at least one song.
        if (Songs.Count == 0) missing.Add(L.T("Brani"));
        if (missing.Count > 0)
        {
            _dialogs.Error(L.T("Per creare il PDF mancano:") + "\n\n" + string.Join("\n", missing.Select(m => "• " + m)));
            return;
        }
        if (!AcceptMissingSongData(title)) return;
        var path = TargetPath(title, FileName(L.T("Programma musicale"), ".pdf"));
        if (path is null) return;
        try
        {
            // The song list is passed only when IncludeSongs is set; the totals are always passed.
            MusicProgramPdf.Save(path, new MusicProgramPdf.Content(SelectedVenue, _data, _playlist.Name,
                IncludeSongs ? Songs : null, TotalSongs, TotalPlays));
            _dialogs.Info(title, L.T("Riepilogo salvato in {0}", path));
        }
        catch (Exception ex)
        {
            _dialogs.Error(L.T("Salvataggio non riuscito: {0}", ex.Message));
        }
    }

    [RelayCommand(CanExecute = nameof(IsReadOnly))]
    private void ExportCsv()
    {
        var title = L.T("Esporta CSV");
        // The CSV needs songs but none of the program's required fields.
        if (Songs.Count == 0)
        {
            _dialogs.Error(L.T("La playlist non ha brani."));
            return;
        }
        if (!AcceptMissingSongData(title)) return;
        var path = TargetPath(title, FileName("setlist", ".csv"));
        if (path is null) return;
        try
        {
            File.WriteAllText(path, SetlistCsv.Write(Songs));
            // The file name and time are recorded only after the write succeeds, then Store
            // persists them with the rest of the program.
            _data.CsvFile = Path.GetFileName(path);
            _data.CsvExportedAt = DateTime.Now;
            Store();
            _dialogs.Info(title, L.T("Setlist salvato in {0}", path));
        }
        catch (Exception ex)
        {
            _dialogs.Error(L.T("Salvataggio non riuscito: {0}", ex.Message));
        }
    }

    private bool HasFolder() => !string.IsNullOrWhiteSpace(_settings.MusicProgramFolder);

    [RelayCommand(CanExecute = nameof(HasFolder))]
    private void OpenFolder()
    {
        // Any exception from opening the folder is shown as an error message.
        try { RecordingViewModel.OpenFolder(_settings.MusicProgramFolder); }
        catch (Exception ex) { _dialogs.Error(ex.Message); }
    }

    /// <summary>Toglie dal nome i caratteri non ammessi in un nome di file.</summary>
    private static string Safe(string name) => new(name.Where(c => !Path.GetInvalidFileNameChars().Contains(c)).ToArray());
}
