using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZALNEVIK.App.Services;
using ZALNEVIK.Core.Data;
using ZALNEVIK.Core.I18n;
using ZALNEVIK.Core.Settings;

namespace ZALNEVIK.App.ViewModels;

/// <summary>
/// ViewModel della finestra di anteprima: avanzamento, trasporto con passi di
/// 10 secondi e volume dedicato, senza toccare quelli del cantante.
/// </summary>
public sealed partial class PreviewViewModel : ObservableObject
{
    /// <summary>
    /// One transport step: Back and Forward move by ten seconds, e.g. from 35000 ms to 45000 ms.
    /// </summary>
    const long StepMs = 10_000;

    readonly AppSettings _settings;
    readonly System.Action _save;
    readonly IDialogs _dialogs;

    public PreviewViewModel(
        PreviewService preview,
        MainViewModel main,
        AppSettings settings,
        System.Action save,
        IDialogs dialogs)
    {
        Preview = preview;
        Main = main;
        _settings = settings;
        _save = save;
        _dialogs = dialogs;
        // Read straight from the stored setting so the field starts at the saved level; assigning
        // the field bypasses OnVolumeChanged, so opening the window neither pushes a volume nor
        // saves settings.
        _volume = settings.PreviewVolumePercent;
        preview.Error += dialogs.Error;
        preview.PropertyChanged += OnPreviewChanged;
        // La richiesta di origine va tenuta al passo con la coda: se la coda
        // cambia mentre la si visiona, rileggerla.
        main.Queue.Entries.CollectionChanged += (_, _) => UpdateEntry();
        // Una nota modificata in anteprima deve comparire nel pannello appena
        // salvata, senza doverlo riaprire.
        main.Library.SongChanged += song =>
        {
            if (song.Id == preview.Current?.Id)
                preview.RefreshCurrent();
        };
        // An empty property name tells WPF bindings that every property changed, so all translated
        // texts are re-read after a language switch.
        L.Changed += () => OnPropertyChanged(string.Empty);
    }

    public PreviewService Preview { get; }

    /// <summary>Il ViewModel principale, per le azioni qui duplicate.</summary>
    public MainViewModel Main { get; }

    /// <summary>Un brano aperto dalla libreria.</summary>
    public Task OpenFromLibrary(SongListItem song) =>
        Preview.OpenAsync(song, origin: new PreviewOrigin(L.T("Libreria")));

    /// <summary>Un brano di una playlist, nell'impostazione in cui vi sta (pitch proprio).</summary>
    public Task OpenFromPlaylist(PlaylistEntry entry, string playlistName) =>
        Preview.OpenAsync(entry.Song, pitch: entry.Pitch, origin: new PreviewOrigin(L.T("Playlist: {0}", playlistName)));

    /// <summary>Il brano proposto dal quiz, dal punto di partenza indicato.</summary>
    public Task OpenFromQuiz(SongListItem song, long startMs) =>
        Preview.OpenAsync(song,
            origin: new PreviewOrigin(L.T("Quiz")),
            startMs: startMs);

    /// <summary>Una richiesta della coda, con l'origine nella sua riga.</summary>
    public Task OpenFromQueue(QueueEntry entry)
    {
        SongListItem? song = Main.Queue.SongOf(entry);
        // A queue entry whose song is not found opens nothing and returns a completed task, so
        // callers can still await it.
        return song is null
            ? Task.CompletedTask
            : Preview.OpenAsync(song,
                pitch: entry.Pitch,
                origin: new PreviewOrigin(L.T("Cantante: {0}", entry.Singer), entry.Id));
    }

    /// <summary>Il brano in anteprima, così com'è in libreria.</summary>
    public string SongText => Preview.Current?.DisplayName ?? "";
    /// <summary>
    /// Da dove viene l'anteprima: il cantante, la playlist o la libreria.
    /// </summary>
    public string OriginText => Preview.Origin?.Text ?? "";
    /// <summary>Quanti semitoni si vanno a sentire — lo stesso pitch del brano.</summary>
    public string PitchText => PitchedEntry.FormatPitch(Preview.Pitch);
    /// <summary>Stesso contrassegno della libreria.</summary>
    public bool NotWorking => Preview.Current?.NotWorking == true;
    /// <summary>Il transport e l'avanzamento valgono solo su un brano aperto.</summary>
    public bool HasSong => Preview.Current is not null;

    // ---- trasporto --------------------------------------------------------

    [RelayCommand]
    void PlayPause() => Preview.TogglePlayPause();

    /// <summary>◀◀</summary>
    [RelayCommand]
    void Back() => Preview.SeekBy(-StepMs);

    /// <summary>▶▶</summary>
    [RelayCommand]
    void Forward() => Preview.SeekBy(StepMs);

    /// <summary>Torna al primo verso del brano.</summary>
    [RelayCommand]
    void FirstLine() => Preview.GoToFirstLine();

    /// <summary>
    /// Ascoltare sullo stesso dispositivo della sala chiede conferma;
    /// disattivarlo no.
    /// </summary>
    [RelayCommand]
    void ToggleForceAudio()
    {
        // Turning it off needs no confirmation; only turning it on plays through the room's device
        // and asks first.
        if (Preview.ForceAudio)
        {
            Preview.ForceAudio = false;
            return;
        }
        if (_dialogs.Confirm(L.T("Ascolta comunque"), L.T(
            "L'anteprima esce dallo stesso dispositivo del karaoke: la sentirà anche la sala, sopra il brano in corso. Vuoi ascoltarla comunque?")))
            Preview.ForceAudio = true;
    }

    [RelayCommand]
    void ToggleNotWorking()
    {
        SongListItem? song = Preview.Current;
        if (song is not null) Main.Library.ToggleNotWorkingCommand.Execute(song);
    }

    [RelayCommand]
    void EditNotes()
    {
        SongListItem? song = Preview.Current;
        if (song is not null) Main.Library.EditNotesCommand.Execute(song);
    }

    /// <summary>
    /// La richiesta da cui è nata l'anteprima, la stessa voce della coda: chi
    /// valuta la sente e l'approva senza chiudere questa finestra.
    /// Quando l'origine non è una richiesta della coda resta vuota.
    /// </summary>
    public QueueEntry? Entry { get; private set; }

    /// <summary>La richiesta è in attesa di approvazione.</summary>
    public bool IsPendingRequest => Entry?.IsPending == true;

    /// <summary>
    /// Does nothing when the preview did not come from a queue request.
    /// </summary>
    [RelayCommand]
    void Approve() { if (Entry is { } entry) Main.Queue.ApproveEntry(entry); }

    void UpdateEntry()
    {
        long? id = Preview.Origin?.QueueEntryId;
        // Looked up by id in the live queue: if the request was removed, Entry becomes null and
        // the approve button state follows through IsPendingRequest.
        Entry = id is null ? null : Main.Queue.Entries.FirstOrDefault(e => e.Id == id);
        // Entry has a private setter with no notification of its own, so both dependent properties
        // are raised by hand here.
        OnPropertyChanged(nameof(Entry));
        OnPropertyChanged(nameof(IsPendingRequest));
    }

    private void OnPreviewChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            // SongText, NotWorking and HasSong all read Preview.Current, so a new song must
            // refresh all three.
            case nameof(PreviewService.Current):
                OnPropertyChanged(nameof(SongText));
                OnPropertyChanged(nameof(NotWorking));
                OnPropertyChanged(nameof(HasSong));
                break;
            case nameof(PreviewService.Origin):
                OnPropertyChanged(nameof(OriginText));
                // A new origin may point to a different request, or to none, so the linked queue
                // entry is resolved again.
                UpdateEntry();
                break;
            case nameof(PreviewService.Pitch):
                OnPropertyChanged(nameof(PitchText));
                break;
        }
    }

    /// <summary>
    /// The generated Volume setter calls OnVolumeChanged only when the value differs, so setting
    /// the same level again neither saves nor touches the player.
    /// </summary>
    [ObservableProperty]
    private int _volume;

    /// <summary>
    /// Each change goes to the preview player and the stored percentage only, leaving the singer's
    /// volume alone; every step of a slider drag triggers a save.
    /// </summary>
    partial void OnVolumeChanged(int value)
    {
        Preview.SetVolume(value);
        _settings.PreviewVolumePercent = value;
        _save();
    }
}
