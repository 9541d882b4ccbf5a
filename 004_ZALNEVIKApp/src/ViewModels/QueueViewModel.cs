/*
 * Keeps an observable copy of the singer queue for the manager window and the stage screens, and
 * switches the phone pages served by the remote server on and off. Events from the queue
 * repository and the singers playlist are re-posted to the UI dispatcher. There, Refresh rebuilds
 * Entries and re-raises every derived stage property. Commands call the repository rather than
 * editing Entries, which only Refresh fills. Setting IsSingersOn or IsControlOn starts or stops a
 * server page, and the result is stored in the shared settings through the save callback. Player
 * idle and clock changes recompute whether the stage QR is visible.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZALNEVIK.App.Services;
using ZALNEVIK.Core;
using ZALNEVIK.Core.Data;
using ZALNEVIK.Core.I18n;
using ZALNEVIK.Core.Lyrics;
using ZALNEVIK.Core.Settings;
using ZALNEVIK.Remote;

namespace ZALNEVIK.App.ViewModels;

public sealed partial class QueueViewModel : ObservableObject
{
    private readonly QueueRepository _queue;
    private readonly SingersPlaylist _singers;
    private readonly SongRepository _songs;
    private readonly RemoteServer _server;
    private readonly PlayerService _player;
    private readonly AppSettings _settings;
    /// <summary>
    /// Callback that persists _settings; the methods here call it right after writing a setting.
    /// </summary>
    private readonly Action _save;
    private readonly IDialogs _dialogs;
    /// <summary>
    /// Dispatcher that every repository and playlist handler posts to with BeginInvoke, so Entries
    /// and the bound properties are only touched on its thread.
    /// </summary>
    private readonly Dispatcher _ui;
    /// <summary>
    /// One-shot timer that ends the call flash after QueueRepository.CallShown; its Tick handler
    /// stops it so it fires once per start.
    /// </summary>
    private readonly DispatcherTimer _callTimer;

    public QueueViewModel(QueueRepository queue, SingersPlaylist singers, SongRepository songs,
        RemoteServer server, PlayerService player, AppSettings settings, Action save,
        IDialogs dialogs, Dispatcher ui)
    {
        _queue = queue;
        _singers = singers;
        _songs = songs;
        _server = server;
        _player = player;
        _settings = settings;
        _save = save;
        _dialogs = dialogs;
        _ui = ui;
        UpdateWifiQr();
        UpdateIdleScreen();
        // Backing fields are assigned directly so OnShowSettingsChanged and OnIsActiveChanged do
        // not run during construction: no save, and no switching the pages off because IsActive
        // starts false.
        _showSettings = !settings.SingersSettingsHidden;
        _isActive = settings.SingersActive;

        // BeginInvoke queues the refresh, so it runs after the current dispatcher work even when
        // Changed is raised on the UI thread.
        queue.Changed += () => _ui.BeginInvoke(Refresh);
        // A pitch change updates the matching entries in place instead of rebuilding the list, so
        // Selected and the rows stay as they are.
        queue.PitchChanged += (id, pitch) => _ui.BeginInvoke(() =>
        {
            foreach (var e in Entries)
                if (e.Id == id) e.Pitch = pitch;
        });
        queue.Called += id => _ui.BeginInvoke(() => ShowCall(id));
        _callTimer = new DispatcherTimer(DispatcherPriority.Normal, ui)
        {
            Interval = QueueRepository.CallShown,
        };
        _callTimer.Tick += (_, _) =>
        {
            _callTimer.Stop();
            CallFlash = false;
        };
        queue.CallCleared += () => _ui.BeginInvoke(HideCall);
        singers.Changed += () => _ui.BeginInvoke(() => PlaylistsChanged?.Invoke());
        // Wired straight to the repository without the dispatcher; the repository's Changed event
        // then comes back through BeginInvoke.
        player.SongEnded += queue.FinishPlaying;
        player.PropertyChanged += (_, e) =>
        {
            // Only IsIdle matters here: ShowIdle, CallHidden and the stage QR all depend on it.
            if (e.PropertyName != nameof(PlayerService.IsIdle)) return;
            OnPropertyChanged(nameof(ShowIdle));
            OnPropertyChanged(nameof(CallHidden));
            UpdateStageQr();
        };
        // The stage QR also depends on the playback position, so it is rechecked on every clock
        // tick.
        player.Clock.Tick += _ => UpdateStageQr();

        // An empty property name makes WPF bindings re-read every property, so each text built
        // with L.T shows up in the new language.
        L.Changed += () => OnPropertyChanged(string.Empty);
    }

    public ObservableCollection<QueueEntry> Entries { get; } = [];

    public BattleViewModel? Battle { get; init; }

    public event Action? PlaylistsChanged;

    /// <summary>
    /// Changing the selection re-queries CanExecute of every command that works on the selected
    /// entry.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEntrySelected))]
    [NotifyCanExecuteChangedFor(nameof(ApproveCommand), nameof(RejectCommand),
        nameof(RejectOtherCommand), nameof(MoveUpCommand), nameof(MoveDownCommand),
        nameof(CallCommand))]
    private QueueEntry? _selected;

    /// <summary>
    /// Bound to the phones-page toggle; OnIsSingersOnChanged turns that change into a server call.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowIdle))]
    private bool _isSingersOn;

    [ObservableProperty] private bool _isControlOn;
    [ObservableProperty] private ImageSource? _controlQr;
    [ObservableProperty] private string _controlAddress = "";

    [ObservableProperty] private string _url = "";
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowStageQr))]
    [NotifyPropertyChangedFor(nameof(IdleCentered))]
    private ImageSource? _qr;

    /// <summary>Il QR del WiFi.</summary>
    [ObservableProperty] private ImageSource? _wifiQr;

    [ObservableProperty] private bool _showStageQr;
    [ObservableProperty] private bool _showSettings;
    [ObservableProperty] private bool _isActive;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowIdle), nameof(HasIdleBranding))]
    private ImageSource? _idleLogo;
    [ObservableProperty] private string _screenName = "SolsaVex";

    /// <summary>
    /// Entry currently announced as called: ShowCall sets it and HideCall clears it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CallIsNext))]
    [NotifyCanExecuteChangedFor(nameof(CallCommand))]
    private QueueEntry? _calledSinger;

    /// <summary>
    /// True from a call until the timer ticks or the call is cleared.
    /// </summary>
    [ObservableProperty] private bool _callFlash;

    public bool IsEntrySelected => Selected is not null;
    public bool CanEditPort => !_server.IsRunning;
    public bool CanEditPin => !_server.IsSingersOpen;
    public string WifiText => WifiInfo.Text(_settings.WifiName, _settings.WifiPassword);

    /// <summary>
    /// A null QR text leaves WifiQr null, so nothing is shown when no Wi-Fi data produces one.
    /// </summary>
    private void UpdateWifiQr()
    {
        var text = WifiInfo.QrText(_settings.WifiName, _settings.WifiPassword);
        WifiQr = text is null ? null : Png(LanInfo.QrPng(text));
    }

    /// <summary>La riga del telescopio su cui sta il QR: in alto (0) o in basso (2)</summary>
    public int StageQrRow => QrCorners.IsTop(_settings.RemoteQrCorner) ? 0 : 2;

    /// <summary>Da che lato del telescopio sta il QR</summary>
    public HorizontalAlignment StageQrAlignment =>
        QrCorners.IsLeft(_settings.RemoteQrCorner) ? HorizontalAlignment.Left : HorizontalAlignment.Right;

    /// <summary>Chiamato dopo il salvataggio, quando un'impostazione tocca il locale, il logo o
    /// la posizione del QR</summary>
    public void SettingsApplied()
    {
        // Re-raises and rebuilds everything derived from the locale, logo and QR corner settings,
        // and lets the server pick up the control-page settings.
        OnPropertyChanged(nameof(WifiText));
        UpdateWifiQr();
        UpdateIdleScreen();
        OnPropertyChanged(nameof(StageQrRow));
        OnPropertyChanged(nameof(StageQrAlignment));
        UpdateStageQr();
        _server.ControlSettingsChanged();
    }

    [RelayCommand]
    private void ToggleSettings() => ShowSettings = !ShowSettings;

    /// <summary>
    /// The queue counts as on only when the user's active switch and the Singers module are both
    /// set.
    /// </summary>
    public bool IsOn => IsActive && _settings.Modules.Singers;

    /// <summary>
    /// All four conditions must hold. With a QR present, a song playing and RemoteQrOnStage set,
    /// visibility then depends on StageLayout.SongInfoVisible for the current position and
    /// RemoteQrSeconds.
    /// </summary>
    private void UpdateStageQr() =>
        ShowStageQr = Qr is not null && !_player.IsIdle && _settings.RemoteQrOnStage
                      && StageLayout.SongInfoVisible(infoOnScreen: true, _settings.RemoteQrSeconds,
                          _player.PositionMs);

    public bool ShowIdle => _player.IsIdle;

    public bool HasIdleBranding => IdleLogo is not null;

    public bool ShowAppName => ShowStageBrand;

    /// <summary>Senza QR la schermata a riposo sta tutta al centro</summary>
    public bool IdleCentered => ShowStageBrand && Qr is null;

    /// <summary>
    /// LoadImage returns null on read or format errors, so a bad logo path just shows no logo.
    /// StageFollowing is re-raised because IdleNextSingers may have changed with the settings.
    /// </summary>
    private void UpdateIdleScreen()
    {
        var logoPath = IdleScreen.LogoPath(AppPaths.DataDir, _settings.IdleLogo);
        IdleLogo = logoPath is null ? null : LoadImage(logoPath);
        ScreenName = IdleScreen.CleanScreenName(_settings.ScreenName);
        OnPropertyChanged(nameof(StageFollowing));
        OnPropertyChanged(nameof(HasStageFollowing));
    }

    /// <summary>
    /// None of these properties is cached, so re-raising them is enough after IsOn or the module
    /// flags change.
    /// </summary>
    public void ModulesApplied()
    {
        OnPropertyChanged(nameof(IsOn));
        OnPropertyChanged(nameof(StageOnBreak));
        OnPropertyChanged(nameof(HasPending));
        OnPropertyChanged(nameof(StageNext));
        OnPropertyChanged(nameof(StageFollowing));
        OnPropertyChanged(nameof(HasStageFollowing));
        OnPropertyChanged(nameof(ShowStageBrand));
        OnPropertyChanged(nameof(ShowAppName));
        OnPropertyChanged(nameof(IdleCentered));
        OnPropertyChanged(nameof(ShowIdle));
    }

    public bool IsBattle => _queue.InBattle;
    /// <summary>
    /// First approved entry in Entries order, which is the order returned by _queue.Active().
    /// </summary>
    public QueueEntry? Next => Entries.FirstOrDefault(e => e.Status == "approved");

    public bool IsStarted => _queue.Started;

    /// <summary>Il prossimo cantante sugli schermi: nulla prima dell'avvio o a coda spenta.</summary>
    public QueueEntry? StageNext => IsStarted && IsOn ? Next : null;

    /// <summary>Dopo il prossimo in evidenza: i cantanti approvati che seguono.</summary>
    public IReadOnlyList<QueueEntry> StageFollowing =>
        StageNext is not null
            ? Entries.Where(e => e.Status == "approved").Skip(1)
                .Take(_settings.IdleNextSingers).ToList()
            : [];

    /// <summary>
    /// For example, with approved entries A, B, C, D and IdleNextSingers 2, StageNext is A and
    /// StageFollowing holds B and C; with IdleNextSingers 0 it is empty.
    /// </summary>
    public bool HasStageFollowing => StageFollowing.Count > 0;

    public bool IsOnBreak => _queue.OnBreak;
    public bool StageOnBreak => IsOnBreak && IsOn;

    /// <summary>Il bottone della pausa: prima dell'avvio accende la coda, dopo fa da interruttore
    /// della pausa.</summary>
    public string BreakButtonText => !IsStarted ? L.T("Inizia a cantare")
        : IsOnBreak ? L.T("Fine pausa") : L.T("Pausa staff");

    /// <summary>Il suggerimento del bottone: prima dell'avvio accende la coda, dopo gestisce la pausa.</summary>
    public string BreakButtonTip => !IsStarted
        ? L.T(
            "Inizia a cantare: gli schermi mostrano il primo cantante della coda e il suo telefono lo avvisa. Finché non si comincia, gli schermi mostrano solo i QR per prenotarsi.")
        : L.T(
            "Pausa della serata: a fine brano gli schermi mostrano il QR e chi canta per primo dopo la pausa. Quando finisce, il suo telefono lo avvisa di nuovo.");

    /// <summary>
    /// One glyph while the evening is running and not on break, the other before the start or
    /// during a break.
    /// </summary>
    public string BreakGlyph => IsStarted && !IsOnBreak ? "\uE769" : "\uE768";

    /// <summary>La formula sul telescopio: con la gara cambia (non si prenota, si vota).</summary>
    public string QrCaption => IsBattle ? L.T("Inquadra il codice e vota") : L.T("Inquadra il codice e prenota la tua canzone");

    /// <summary>Il primo passo della guida al QR in sala: con la gara cambia</summary>
    public string PageStepCaption => IsBattle ? L.T("Apri la pagina e vota") : L.T("Apri la pagina e prenota la tua canzone");

    /// <summary>Con la gara «PROSSIMO CANTANTE» è sbagliato: viene un concorrente, non un cantante</summary>
    public string NextHeading => IsBattle ? L.T("GARA · PROSSIMO CONCORRENTE")
        : IsOnBreak ? L.T("DOPO LA PAUSA") : L.T("PROSSIMO CANTANTE");

    /// <summary>
    /// The brand takes the stage only when there is neither a next singer nor a break to show, for
    /// example before the start or with the queue off.
    /// </summary>
    public bool ShowStageBrand => StageNext is null && !StageOnBreak;

    [RelayCommand]
    private void ToggleBreak()
    {
        // The first press runs StopForStage before the queue is marked started, and it does not
        // touch the break state.
        if (!IsStarted) { StopForStage?.Invoke(); _queue.SetStarted(true); return; }
        _queue.SetBreak(!IsOnBreak);
    }

    public Action? StopForStage { get; set; }

    public int PendingCount => Entries.Count(e => e.IsPending);
    public bool HasPending => IsOn && PendingCount > 0;

    /// <summary>
    /// The selection is kept by Id because Entries is cleared and refilled; if that entry is no
    /// longer active, Selected becomes null.
    /// </summary>
    public void Refresh()
    {
        long? keep = Selected?.Id;
        Entries.Clear();
        foreach (var e in _queue.Active()) Entries.Add(e);
        Selected = Entries.FirstOrDefault(e => e.Id == keep);
        OnPropertyChanged(nameof(Next));
        OnPropertyChanged(nameof(IsStarted));
        OnPropertyChanged(nameof(StageNext));
        OnPropertyChanged(nameof(StageFollowing));
        OnPropertyChanged(nameof(HasStageFollowing));
        OnPropertyChanged(nameof(CallIsNext));
        OnPropertyChanged(nameof(IsOnBreak));
        OnPropertyChanged(nameof(StageOnBreak));
        OnPropertyChanged(nameof(IsBattle));
        OnPropertyChanged(nameof(QrCaption));
        OnPropertyChanged(nameof(PageStepCaption));
        OnPropertyChanged(nameof(BreakButtonText));
        OnPropertyChanged(nameof(BreakButtonTip));
        OnPropertyChanged(nameof(BreakGlyph));
        OnPropertyChanged(nameof(NextHeading));
        OnPropertyChanged(nameof(ShowStageBrand));
        OnPropertyChanged(nameof(ShowAppName));
        OnPropertyChanged(nameof(IdleCentered));
        OnPropertyChanged(nameof(ShowIdle));
        OnPropertyChanged(nameof(PendingCount));
        OnPropertyChanged(nameof(HasPending));
        // CanCall depends on IsStarted and Next, which can change without Selected changing, so
        // the command must be re-queried here.
        CallCommand.NotifyCanExecuteChanged();
        // Il chiamato resta solo finché è il prossimo in coda
        if (CalledSinger is not null && Next?.Id != CalledSinger.Id) HideCall();
    }

    /// <summary>
    /// Refresh runs first so Entries is filled even when the queue is off. Each page is reopened
    /// only if it was left on in settings and its module is enabled.
    /// </summary>
    public async Task StartIfEnabledAsync()
    {
        Refresh();
        if (!IsOn) return;

        if (_settings.RemoteEnabled && _settings.Modules.PhonesOn) await SetSingersAsync(true);
        if (_settings.RemoteControlEnabled && _settings.Modules.ControlOn) await SetControlAsync(true);
    }

    /// <summary>La porta su cui accendere la pagina: quella già viva se c'è, l'impostata se no</summary>
    private int ServerPort => _server.IsRunning ? _server.Port : _settings.RemotePort;

    /// <summary>
    /// On a start failure the error is shown and the method returns before saving, so RemoteEnabled
    /// keeps its stored value.
    /// </summary>
    private async Task SetSingersAsync(bool on)
    {
        if (on)
        {
            var port = ServerPort;
            try { await _server.SetSingersAsync(on, _settings.RemotePin, port); }
            catch (Exception ex)
            {
                _dialogs.Error(L.T("Impossibile attivare la pagina sulla porta {0}: {1}", port, ex.Message));
                IsSingersOn = false;
                return;
            }
            var address = LanInfo.Address();
            // Uses _server.Port, the port actually running after the call. When no address is
            // found, Url holds a message, so Qr stays null instead of encoding it.
            Url = address is null ? L.T("Nessuna rete trovata") : LanInfo.Url(address, _server.Port);
            Qr = address is null ? null : Png(LanInfo.QrPng(Url));
            // Attivata la pagina, si attiva anche la coda dei cantanti
            _singers.Activate();
        }
        else
        {
            await _server.SetSingersAsync(on);
            Url = "";
            Qr = null;
        }
        // Setting IsSingersOn last re-enters OnIsSingersOnChanged only when the value changes, and
        // that handler skips the call if the server already matches.
        _settings.RemoteEnabled = on;
        _save();
        IsSingersOn = on;
    }

    private async Task SetControlAsync(bool on)
    {
        if (on)
        {
            var port = ServerPort;
            // The control key is created the first time and stored in settings, but it is saved
            // only once the page has started.
            var key = _settings.RemoteControlKey ??= ControlKey.New();
            try { await _server.SetControlAsync(key, port); }
            catch (Exception ex)
            {
                _dialogs.Error(L.T("Impossibile attivare la pagina sulla porta {0}: {1}", port, ex.Message));
                IsControlOn = false;
                return;
            }
        }
        else
        {
            await _server.SetControlAsync(null);
        }
        _settings.RemoteControlEnabled = on;
        _save();
        IsControlOn = on;
        RefreshControlAddress();
    }

    /// <summary>
    /// The text address is the base URL plus "/regia" without the key, while the QR encodes
    /// LanInfo.ControlUrl with the key.
    /// </summary>
    public void RefreshControlAddress()
    {
        if (!_server.IsControlOn || _settings.RemoteControlKey is null)
        {
            ControlQr = null; ControlAddress = ""; return;
        }
        var address = LanInfo.Address();
        ControlAddress = address is null
            ? L.T("Nessuna rete trovata")
            : LanInfo.Url(address, _server.Port) + "/regia";
        ControlQr = address is null
            ? null
            : Png(LanInfo.QrPng(LanInfo.ControlUrl(address, _server.Port, _settings.RemoteControlKey)));
    }

    [RelayCommand]
    private async Task NewControlKeyAsync()
    {
        // A replacement key drops every phone joined with the old one, so the user confirms first.
        if (!_dialogs.Confirm(L.T("Nuova chiave"),
                L.T("I telefoni collegati alla regia verranno esclusi: per rientrare dovranno inquadrare il nuovo QR. Continuare?")))
            return;
        var key = ControlKey.New();
        _settings.RemoteControlKey = key;
        _save();
        // The new key is pushed to the server only while the control page runs; otherwise it is
        // used the next time the page starts.
        if (_server.IsControlOn) await _server.SetControlAsync(key, _server.Port);
        RefreshControlAddress();
    }

    /// <summary>
    /// Only the listed I/O and format exceptions become null; any other exception reaches the
    /// caller.
    /// </summary>
    internal static BitmapImage? LoadImage(string path)
    {
        try { return Png(File.ReadAllBytes(path)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
                                  or NotSupportedException or FileFormatException)
        { return null; }
    }

    internal static BitmapImage Png(byte[] bytes)
    {
        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad decodes the whole image during EndInit, so the MemoryStream is not needed
        // afterwards. Freeze makes the bitmap read-only and usable from other threads.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = new MemoryStream(bytes);
        image.EndInit();
        image.Freeze();
        return image;
    }

    [RelayCommand]
    private void SaveQr()
    {
        // ServerPort falls back to the configured port, so a sheet can be printed before the page
        // is switched on.
        var port = ServerPort;
        var address = LanInfo.Address();
        if (address is null)
        {
            _dialogs.Error(L.T("Nessuna rete trovata"));
            return;
        }
        var url = LanInfo.Url(address, port);
        var filter = L.T("Foglio A4 da stampare") + " (*.pdf)|*.pdf|" + L.T("Solo il codice") + " (*.png)|*.png";
        var path = _dialogs.SaveFile(L.T("Salva QR code"), filter, "SolsaVex_QR");
        if (path is null) return;

        var wifiText = WifiInfo.QrText(_settings.WifiName, _settings.WifiPassword);
        var wifi = wifiText is null ? null : new QrSheet.Wifi(wifiText, WifiText);
        try
        {
            // Any extension other than .png, including .pdf, produces the printable sheet. A .png
            // gets the page and Wi-Fi codes together when Wi-Fi data exists, and otherwise only
            // the page code.
            if (!Path.GetExtension(path).Equals(".png", StringComparison.OrdinalIgnoreCase))
                QrSheet.SavePdf(path, url, wifi, ScreenName);
            else if (wifi is not null)
                QrSheet.SavePng(path, url, wifi);
            else
                File.WriteAllBytes(path, LanInfo.QrPng(url, 20));
        }
        catch (Exception ex)
        {
            _dialogs.Error(L.T("Salvataggio non riuscito: {0}", ex.Message));
        }
    }

    private bool HasSelection() => Selected is not null;

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private void Approve()
    {
        if (Selected is not null) ApproveEntry(Selected);
    }

    /// <summary>
    /// Public so other views can approve an entry without going through the selection.
    /// </summary>
    public void ApproveEntry(QueueEntry entry) => _queue.Approve(entry.Id);

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private void Reject(string? reason)
    {
        if (Selected is not null) RejectEntry(Selected, reason);
    }

    /// <summary>
    /// The reason comes from the command parameter and is passed to the repository unchanged.
    /// </summary>
    public void RejectEntry(QueueEntry entry, string? reason) =>
        _queue.SetStatus(entry.Id, "rejected", reason);

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private void RejectOther()
    {
        if (Selected is not null) RejectEntryOther(Selected);
    }

    public void RejectEntryOther(QueueEntry entry)
    {
        var note = _dialogs.Prompt(L.T("Rifiuta"), L.T("Motivo per il cantante (facoltativo)"), "");
        // Cancelling the prompt (null) aborts; an empty note still rejects. The trimmed note is
        // capped at 120 characters, so a 150-character note keeps its first 120.
        if (note is null) return;
        note = note.Trim();
        _queue.SetStatus(entry.Id, "rejected", "other", note.Length > 120 ? note[..120] : note);
    }

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private void MoveUp() => Move(-1);

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private void MoveDown() => Move(1);

    /// <summary>
    /// The delta is -1 for one place up and +1 for one place down.
    /// </summary>
    private void Move(int delta)
    {
        if (Selected is not null) _queue.Move(Selected.Id, delta);
    }

    /// <summary>
    /// Null when the entry has no song Id or the catalogue has no song with that Id.
    /// </summary>
    public SongListItem? SongOf(QueueEntry entry) =>
        entry.SongId is { } id ? _songs.Get(id) : null;

    /// <summary>Il chiamato è anche il prossimo in coda</summary>
    public bool CallIsNext => CalledSinger is { } c && Next?.Id == c.Id;
    /// <summary>
    /// The call overlay is hidden whenever the player is not idle.
    /// </summary>
    public bool CallHidden => !_player.IsIdle;

    /// <summary>
    /// Only the next singer can be called. Once the queue has started and approved A precedes
    /// approved B, selecting A enables the command and selecting B does not.
    /// </summary>
    private bool CanCall() =>
        IsStarted && Selected is { Status: "approved" } sel && sel.Id == Next?.Id;

    [RelayCommand(CanExecute = nameof(CanCall))]
    private void Call()
    {
        // The overlay is not changed here; it follows the repository's Called and CallCleared
        // events.
        if (Selected is not null) _queue.ToggleCall(Selected.Id);
    }

    private void ShowCall(long id)
    {
        var entry = _queue.Get(id);
        // Chi non è più approvato se n'è andato da sé (annullato, o cantato mentre l'avviso arrivava)
        if (entry is not { Status: "approved" }) return;
        CalledSinger = entry;
        CallFlash = true;
        // Restarting the timer gives a repeated call the full interval again.
        _callTimer.Stop();
        _callTimer.Start();
    }

    private void HideCall()
    {
        _callTimer.Stop();
        CallFlash = false;
        CalledSinger = null;
    }

    /// <summary>
    /// False when no entry is approved or its song is missing.
    /// </summary>
    public bool PlayNext() => PlayEntry(Next);

    public bool PlayEntryById(long id)
    {
        var entry = _queue.Get(id);
        // Rejected entries and entries in other states are refused; pending ones can be played
        // directly.
        return entry is { Status: "pending" or "approved" or "playing" } && PlayEntry(entry);
    }

    private bool PlayEntry(QueueEntry? entry)
    {
        // Returns false without changing anything when the entry, its song Id or the song itself
        // is missing.
        if (entry?.SongId is not { } songId || _songs.Get(songId) is not { } song) return false;

        // The entry is marked playing and the evening is marked started and taken off break before
        // playback. PlayAsync is not awaited, so true means only that playback was requested.
        _queue.SetStatus(entry.Id, "playing");
        _queue.SetStarted(true);
        _queue.SetBreak(false);
        _ = _player.PlayAsync([song], 0, [new PitchRow(_queue, entry.Id)],
            autoAdvance: true);
        return true;
    }

    [RelayCommand]
    private void ToggleRecord(QueueEntry? entry)
    {
        // A null command parameter falls back to the selected entry; the pitch commands below do
        // the same.
        entry ??= Selected;
        if (entry is not null) _queue.SetRecord(entry.Id, !entry.Record);
    }

    [RelayCommand]
    private void PitchUp(QueueEntry? entry) => ChangePitch(entry, +1);

    [RelayCommand]
    private void PitchDown(QueueEntry? entry) => ChangePitch(entry, -1);

    [RelayCommand]
    private void PitchReset(QueueEntry? entry)
    {
        entry ??= Selected;
        if (entry is not null) SetEntryPitch(entry.Id, 0);
    }

    private void ChangePitch(QueueEntry? entry, int delta)
    {
        entry ??= Selected;
        // Relative to the entry's current value: pitch 2 with delta +1 becomes 3; nothing here
        // clamps it.
        if (entry is not null) SetEntryPitch(entry.Id, entry.Pitch + delta);
    }

    /// <summary>
    /// The pitch goes through the player with a PitchRow for the entry, so a song that is playing
    /// can be changed as well.
    /// </summary>
    public void SetEntryPitch(long id, int semitones) =>
        _player.SetRowPitch(new PitchRow(_queue, id), semitones);

    [RelayCommand]
    private void Clear()
    {
        // An empty list asks nothing.
        if (Entries.Count == 0) return;
        if (_dialogs.Confirm(L.T("Svuota coda"), L.T("Togliere tutti i cantanti dalla coda?")))
            _queue.Clear();
    }

    public void AddFromLibrary(SongListItem song) => AddSongs([song]);

    /// <summary>
    /// I brani selezionati in catalogo, aggiunti uno a uno dopo un nome solo: ci si aspetta
    /// un'intera scaletta per la stessa persona, non richiamare la finestra sette volte.
    /// L'ordine è quello della multiselezione; nessun controllo per i brani già in coda.
    /// </summary>
    public bool AddSongs(IReadOnlyList<SongListItem> songs)
    {
        // Returns false for an empty selection, a cancelled or blank name, and adds nothing in
        // those cases.
        if (songs.Count == 0) return false;
        var name = _dialogs.Prompt(L.T("Aggiungi alla coda cantanti"), L.T("Nome del cantante"), "");
        if (string.IsNullOrWhiteSpace(name)) return false;
        // Names are cut to 40 characters; a 50-character name keeps its first 40.
        if (name.Length > 40) name = name[..40];

        foreach (var song in songs)
            _queue.Add(name, song.Id, source: "manager");

        // Aggiungere un brano dal catalogo attiva anche la coda dei cantanti
        _singers.Activate();
        return true;
    }

    partial void OnIsSingersOnChanged(bool value)
    {
        // Compared with the server state, so a value that already matches the server does not
        // start or stop the page again. The task is not awaited.
        if (value != _server.IsSingersOpen) _ = SetSingersAsync(value);
    }

    partial void OnIsControlOnChanged(bool value)
    {
        if (value != _server.IsControlOn) _ = SetControlAsync(value);
    }

    partial void OnQrChanged(ImageSource? value) => UpdateStageQr();

    partial void OnShowSettingsChanged(bool value)
    {
        // Stored inverted, as the hidden flag in settings.
        _settings.SingersSettingsHidden = !value;
        _save();
    }

    partial void OnIsActiveChanged(bool value)
    {
        _settings.SingersActive = value;
        _save();
        // Switching the queue off also closes both phone pages through their change handlers and
        // clears any call on screen.
        if (!value)
        {
            IsSingersOn = false;
            IsControlOn = false;
            HideCall();
        }
        // Re-raises every property that depends on IsOn, whichever way the switch went.
        ModulesApplied();
    }
}
