/*
 * Boots the WPF application and keeps it to one running instance: a second launch hands its
 * arguments to the first one and exits. It then loads settings, language and theme, checks for an
 * audio output, and opens the database and audio engine. It builds the repositories, services and
 * view models, wires their callbacks, and shows the main window. Paths received at startup or from
 * later launches are batched by a 500 ms timer before the window opens them, and settings writes
 * are debounced by a 600 ms timer. OnExit saves, stops the remote server within three seconds and
 * disposes the services.
 */
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using ZALNEVIK.App.Services;
using ZALNEVIK.App.ViewModels;
using ZALNEVIK.App.Views;
using ZALNEVIK.Audio;
using ZALNEVIK.Core;
using ZALNEVIK.Core.Data;
using ZALNEVIK.Core.Settings;
using ZALNEVIK.Core.Library;
using ZALNEVIK.Remote;

namespace ZALNEVIK.App;

public partial class App : Application
{
    /// <summary>
    /// Hides Application.Current so callers get the typed App; the cast throws if the running
    /// application object is some other class.
    /// </summary>
    public static new App Current => (App)Application.Current;

    /// <summary>
    /// Starts as a default object and is replaced in OnStartup by the loaded one. Services receive
    /// lambdas such as () =&gt; Settings, so each read sees whichever object is current.
    /// </summary>
    public AppSettings Settings { get; private set; } = new();
    public PreviewService? Preview { get; private set; }
    public MidiDevices? Midi { get; private set; }
    public MetronomeService? Metronome { get; private set; }
    public VoiceFxService? VoiceFx { get; private set; }
    public MasterFxService? MasterFx { get; private set; }
    /// <summary>
    /// A no-op until OnStartup assigns the real opener, so calls made before then do nothing.
    /// </summary>
    public Action ShowMusicPrograms { get; private set; } = () => { };

    private SettingsStore? _store;
    private DispatcherTimer? _saveTimer;
    private PlayerService? _player;
    private RemoteServer? _server;
    private RemoteControlBridge? _bridge;
    private LibraryViewModel? _library;
    public UpdateService Updates { get; } = new(new Services.Dialogs());
    private PlaylistRepository? _playlists;
    private SingleInstance? _instance;
    /// <summary>
    /// Paths waiting to be opened, filled by OnOpened and emptied by the open timer's tick; it is
    /// touched only on the dispatcher thread.
    /// </summary>
    private readonly List<string> _opened = [];
    private DispatcherTimer? _openTimer;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // The instance lock is tied to the data folder, so two copies using the same data folder
        // cannot both run.
        _instance = new SingleInstance(AppPaths.DataDir);
        if (!_instance.IsFirst)
        {
            // Lets any process, including the running instance, take the foreground, so it can
            // raise its own window when these arguments reach it.
            AllowSetForegroundWindow(AsfwAny);
            // Environment.Exit ends this process at once, before any window, database or engine
            // exists.
            _instance.Send(e.Args, 10000);
            Environment.Exit(0);
        }
        // The listener may call back off the UI thread, so the arguments are marshalled to the
        // dispatcher before OnOpened touches MainWindow and the pending list.
        _instance.Listen(args => Dispatcher.BeginInvoke(() => OnOpened(args)));
        _openTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        // Stopping first makes the tick fire once per batch. The list is copied and cleared before
        // the async open, so paths arriving meanwhile start a new batch. If no MainWindow is
        // shown, the batch is dropped.
        _openTimer.Tick += (_, _) =>
        {
            _openTimer.Stop();
            var args = _opened.ToList();
            _opened.Clear();
            if (MainWindow is MainWindow w) _ = w.OpenFilesAsync(args);
        };
        DispatcherUnhandledException += OnUnhandled;
        AppDomain.CurrentDomain.UnhandledException += (_, args) => Log(args.ExceptionObject as Exception);
        ErrorLog.CleanFile(LogPath);
        _store = new SettingsStore(AppPaths.SettingsPath);
        // Settings must be loaded before the language, theme, UI scale and MIDI options, because
        // each of them reads it.
        Settings = _store.Load();
        ZALNEVIK.Core.I18n.L.Init(Settings.Language);
        ApplyTheme(Settings.Theme);
        UiScale.Apply(Settings.UiScalePercent);
        ZALNEVIK.Audio.Midi.MidiSynthOptions.Apply(Settings);
        _saveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(600) };
        // Every SaveSettings call restarts this timer, so a burst of changes less than 600 ms
        // apart ends in a single write 600 ms after the last one.
        _saveTimer.Tick += (_, _) => { _saveTimer.Stop(); SaveSettingsNow(); };

        var dialogs = new Services.Dialogs();
        // A null result means no usable output exists. Shutdown does not leave the method, so the
        // return is what stops the rest of startup.
        if (ZALNEVIK.Audio.AudioDevices.ResolveOutputId(Settings.OutputDeviceId) == null)
        {
            MessageDialog.Show(null,
                ZALNEVIK.Core.I18n.L.T("Windows non ha nessuna uscita audio attiva. Collega o accendi casse, cuffie o TV, controlla in Impostazioni > Sistema > Audio che l'uscita sia attivata e riapri il programma."),
                "SolsaVex", MessageKind.Error);
            Shutdown(1);
            return;
        }
        Database db;
        AudioEngine engine;
        // If the database or the engine cannot be created, the error is logged and shown and the
        // process exits with code 1, before any service is built.
        try
        {
            db = new Database(AppPaths.DatabasePath);
            engine = CreateEngine(Settings.OutputDeviceId, Settings.AudioLatencyMs);
        }
        catch (Exception ex)
        {
            Log(ex);
            MessageDialog.Show(null,
                ZALNEVIK.Core.I18n.L.T("Avvio non riuscito: {0}", ex.Message),
                "SolsaVex", MessageKind.Error);
            Shutdown(1);
            return;
        }
        var songs = new SongRepository(db);
        var meta = new SongMetaRepository(db);
        _playlists = new PlaylistRepository(db);
        var singers = new QueueRepository(db);
        _player = new PlayerService(Dispatcher, engine, songs, meta, () => Settings);
        // The engine is read through a lambda, so Preview always uses whatever engine the player
        // holds at the moment of the call.
        Preview = new PreviewService(Dispatcher, songs, meta, Settings, () => _player.Engine);
        Midi = new MidiDevices(_player, () => Settings);
        Metronome = new MetronomeService(Dispatcher, _player, () => Settings, SaveSettings);
        // Set after construction, because the metronome itself needs the player.
        _player.Metronome = Metronome;
        VoiceFx = new VoiceFxService(Dispatcher, _player, () => Settings, SaveSettings);
        MasterFx = new MasterFxService(_player, () => Settings);
        _library = new LibraryViewModel(songs, meta, dialogs, () => Settings, SaveSettings);
        var backup = new Core.Backup.PlaylistBackup(songs, _playlists, meta);
        // Two independent view models share one repository and backup. They are refreshed together
        // after every change, and the second one opens on SecondPlaylistId.
        var playlistsVm = new PlaylistsViewModel(_playlists, backup, _player, dialogs, () => Settings.FuzzySearch);
        var playlists2Vm = new PlaylistsViewModel(_playlists, backup, _player, dialogs, () => Settings.FuzzySearch);
        var singersPlaylist = new SingersPlaylist(singers, _playlists);
        var sungStats = new SungStats(db, singers);
        var battles = new BattleRepository(db, singers);
        var quizGame = new ZALNEVIK.Core.Quiz.QuizGame();
        // Each option is a lambda read on demand, so settings changes apply without rebuilding the
        // server. LockSettings returns the hold seconds plus the auto-lock seconds, or 0 when
        // auto-lock is off.
        _server = new RemoteServer(songs, _playlists, singers,
            () => Settings.MaxPitchSemitones, singersPlaylist, battles, () => Settings.FuzzySearch)
        {
            RecordingEnabled = () => Settings.Modules.Recording,
            ScreenName = () => Settings.ScreenName,
            LockSettings = () => (Settings.RemoteControlLockHoldSeconds,
                Settings.RemoteControlAutoLock ? Settings.RemoteControlAutoLockSeconds : 0),
            Wifi = () => (Settings.WifiName, Settings.WifiPassword),
            Quiz = quizGame
        };
        // Riusa la playlist di sottofondo se esiste già, così si ritrova la musica aggiunta in precedenza.
        long bgId = _playlists.EnsureBackgroundPlaylist(ZALNEVIK.Core.I18n.L.T("Musica di sottofondo"));
        // Gets the id from EnsureBackgroundPlaylist above, so background music always points at a
        // single stored playlist.
        var background = new BackgroundMusic(Dispatcher, _player, _playlists, meta, bgId, Settings, SaveSettings);
        // SaveSettingsNow is passed instead of the debounced SaveSettings, so the queue's changes
        // are written immediately.
        var queueVm = new QueueViewModel(singers, singersPlaylist, songs, _server, _player, Settings, SaveSettingsNow, dialogs, Dispatcher)
        {
            Battle = new BattleViewModel(battles, singers, singersPlaylist, Settings, SaveSettings, dialogs, Dispatcher)
            {
                Quiz = quizGame
            }
        };
        playlistsVm.Background = background;
        playlists2Vm.Background = background;
        var programs = new Core.MusicPrograms.MusicProgramRepository(db);
        playlistsVm.MusicProgramOpener = p => MusicProgramWindow.Open(p, programs, _playlists, Settings, SaveSettings, dialogs, MainWindow);
        ShowMusicPrograms = () => MusicProgramsWindow.Open(programs, _playlists, Settings, SaveSettings, dialogs, MainWindow);
        var stats = new StatsViewModel(sungStats, _player, playlistsVm, queueVm, Settings, SaveSettings, Dispatcher);
        var presentations = new ZALNEVIK.Core.Presentations.PresentationRepository(db);
        var presentationsVm = new PresentationsViewModel(presentations,
            new ZALNEVIK.Core.Presentations.PresentationBackup(presentations, _playlists, backup),
            _playlists, meta, Settings, dialogs, Dispatcher,
            new PresentationRunner(_player, null));
        var quizzes = new ZALNEVIK.Core.Quiz.QuizRepository(db);
        var quizPlay = new QuizPlayViewModel(quizGame, quizzes, _server, _player, songs, battles, Settings, SaveSettings, dialogs, Dispatcher);
        // Background music is blocked while a presentation runs or while quiz play asks for it.
        // Both conditions are re-checked on each trigger, so clearing one never unblocks while the
        // other still holds.
        void enforce()
        {
            background.SetBlocked(presentationsVm.Runner.InProgress || quizPlay.BlocksBackground);
        }
        presentationsVm.Runner.PropertyChanged += (_, e) =>
        {
            // Only InProgress matters here; any property change of quizPlay triggers the same
            // check.
            if (e.PropertyName == "InProgress")
                enforce();
        };
        quizPlay.PropertyChanged += (_, _) => enforce();
        // Shared by presentations: both lists are refreshed and outside folders are added to the
        // library. The quiz handler below refreshes the lists only.
        var playlistsChanged = new Action(() =>
        {
            playlistsVm.Refresh();
            playlists2Vm.Refresh();
            _ = _library!.AddOutsideFoldersAsync();
        });
        presentationsVm.PlaylistsChanged += playlistsChanged;
        var quizVm = new QuizViewModel(quizzes, _playlists, songs, dialogs, quizPlay);
        quizVm.PlaylistsChanged += () =>
        {
            playlistsVm.Refresh();
            playlists2Vm.Refresh();
        };
        playlistsVm.Imported += () => _ = _library!.AddOutsideFoldersAsync();
        playlists2Vm.Imported += () => _ = _library!.AddOutsideFoldersAsync();
        // I nomi standard delle playlist si adeguano alla lingua.
        _playlists.TranslateDefaultNames(ZALNEVIK.Core.I18n.L.Current);
        // Refreshes only when TranslateDefaultNames reports that it renamed something, which
        // avoids needless reloads on every language switch.
        ZALNEVIK.Core.I18n.L.Changed += () =>
        {
            if (_playlists.TranslateDefaultNames(ZALNEVIK.Core.I18n.L.Current))
            {
                playlistsVm.Refresh();
                playlists2Vm.Refresh();
            }
        };
        var vm = new MainViewModel(_player, _library, playlistsVm, playlists2Vm, queueVm, stats, Settings, dialogs, SaveSettings)
        {
            VoiceFx = VoiceFx,
            MasterFx = MasterFx,
            Metronome = Metronome,
            Presentations = presentationsVm,
            Quiz = quizVm,
            Background = background
        };
        // These delegates are assigned after the view model exists, because vm itself takes
        // queueVm as a constructor argument.
        quizPlay.StopForStage = () => vm.StopForStage();
        queueVm.StopForStage = () => vm.StopForStage();
        queueVm.Battle.StopForStage = () => vm.StopForStage();
        // The bridge needs both the view model and the server, so it is attached to the server
        // only after both are built.
        _bridge = new RemoteControlBridge(Dispatcher, vm, _server);
        _server.Control = _bridge;
        Hotkeys.RegisterMidiPanic(vm);
        Hotkeys.RegisterMidiChannels(vm);
        WheelAdjust.RegisterSliders();
        var window = new MainWindow(vm);
        // When this variable is set, the window opens without taking focus from the user's current
        // application.
        if (Environment.GetEnvironmentVariable("ZALNEVIK_NO_ACTIVATE") != null)
        {
            window.ShowActivated = false;
            window.SourceInitialized += (_, _) =>
            {
                var h = new WindowInteropHelper(window).Handle;
                // WS_EX_NOACTIVATE can only be added once the native handle exists, which is why
                // it is done in SourceInitialized.
                SetWindowLong(h, GwlExStyle, GetWindowLong(h, GwlExStyle) | WsExNoActivate);
            };
            // The foreground window is captured before Show. Every 50 ms at Send priority, if
            // focus has landed on a window of this process, it is handed back to the captured one.
            var user = GetForegroundWindow();
            new DispatcherTimer(TimeSpan.FromMilliseconds(50), DispatcherPriority.Send,
                (_, _) => { GetWindowThreadProcessId(GetForegroundWindow(), out uint pid);
                            if (pid == (uint)Environment.ProcessId) SetForegroundWindow(user); }, Dispatcher).Start();
        }
        // MainWindow is assigned before OnOpened runs further down; otherwise OnOpened would
        // return early and drop the startup paths.
        MainWindow = window;
        window.Show();
        _library.Refresh();
        _ = _library.AddOutsideFoldersAsync();
        playlistsVm.Refresh();
        playlists2Vm.Refresh(Settings.SecondPlaylistId);
        _ = queueVm.StartIfEnabledAsync();
        _ = quizPlay.ResumeAsync();
        Updates.CheckAsync(false);

        // Un messaggio di ringraziamento all'anno nuovo.
        if (Settings.ThanksYear != DateTime.Today.Year)
        {
            // With no library roots yet, the run counts as the first. The year is stored and saved
            // even then, so a fresh install skips the message until the following year.
            bool firstRun = Settings.LibraryRoots.Count == 0;
            Settings.ThanksYear = DateTime.Today.Year;
            SaveSettings();
            // Queued at ApplicationIdle so the dialog appears only after the main window has
            // finished loading.
            if (!firstRun && DateTime.Today.Year >= 2027)
                Dispatcher.BeginInvoke(() => ShowThanks(window), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }
        _library.StartWatching();
        // Computed from the raw arguments. If they contain folders with catalogs, the first-run
        // settings window is skipped even though no library roots exist yet.
        bool dragged = LibraryPaths.DroppedFolders(e.Args).Catalogs.Count > 0;
        OnOpened(e.Args);
        // A scan runs only when roots exist; otherwise the settings open in first-run mode, unless
        // dropped catalog folders were found.
        if (Settings.LibraryRoots.Count > 0) _ = _library.ScanAsync();
        else if (!dragged) window.OpenSettings(firstRun: true);
    }

    /// <summary>I file aperti con il clic destro (o lasciati su un programma di avvio).</summary>
    private void OnOpened(string[] args)
    {
        // A plain second launch with no arguments still brings the window forward before
        // returning.
        if (MainWindow is not MainWindow window) return;
        window.BringToFront();
        if (args.Length == 0) return;
        // Restarting the timer on each arrival means a multi-file launch opens as one batch, 500
        // ms after the last path arrives.
        _opened.AddRange(args);
        _openTimer!.Stop();
        _openTimer.Start();
    }

    private static void ShowThanks(Window owner)
    {
        string text = ZALNEVIK.Core.I18n.L.T("Grazie per usare SolsaVex anche quest'anno!") + "\n\n"
            + ZALNEVIK.Core.I18n.L.T("SolsaVex è un programma completamente gratuito, realizzato da una persona sola nel tempo libero.") + " "
            + ZALNEVIK.Core.I18n.L.T("La donazione serve a sostenere le spese di manutenzione del sito e del programma.") + "\n\n"
            + ZALNEVIK.Core.I18n.L.T("Non sblocca funzionalità aggiuntive: il programma è e resta completo per tutti. È assolutamente su base volontaria.") + "\n\n"
            + ZALNEVIK.Core.I18n.L.T("Buon {0}!", DateTime.Today.Year);
        // The dialog returns true only for the donate choice, and only then is the page opened.
        if (MessageDialog.Show(owner, text, ZALNEVIK.Core.I18n.L.T("Sostieni SolsaVex"), MessageKind.Donate))
            SettingsWindow.OpenDonatePage(owner);
    }

    internal void ApplyTheme(string theme)
    {
        // Any value other than "light" or "system" gives the dark theme.
        bool light = theme switch
        {
            "light" => true,
            "system" => SystemUsesLightTheme(),
            _ => false
        };
        var merged = Resources.MergedDictionaries;
        // A theme picked again in the options replaces the two dictionaries merged before.
        if (merged.Count >= 2) { merged.RemoveAt(1); merged.RemoveAt(0); }
        // The colour dictionary goes at index 0 and the shared Theme.xaml at index 1. In WPF a
        // later merged dictionary wins when the same key appears in both.
        merged.Insert(0, new ResourceDictionary { Source = new Uri(light ? "Themes/Light.xaml" : "Themes/Dark.xaml", UriKind.Relative) });
        merged.Insert(1, new ResourceDictionary { Source = new Uri("Themes/Theme.xaml", UriKind.Relative) });
    }

    private static bool SystemUsesLightTheme()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser
                .OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            // A missing key or a non-integer value counts as light; only a stored 0 means dark.
            // Any registry error falls back to dark.
            return key?.GetValue("AppsUseLightTheme") is not int v || v != 0;
        }
        catch { return false; }
    }

    public static AudioEngine CreateEngine(string? deviceId, int latencyMs = 80)
    {
        // Un dispositivo ASIO: si apre il suo driver, ma se non si apre
        // l'avvio non si blocca — si ripiega sulle uscite normali.
        if (AsioIds.TryParse(deviceId, out string driver, out int channel))
        {
            try
            {
                // The engine's output delay is applied the same way as on the normal path.
                var engine = AudioEngine.CreateAsio(driver);
                ApplyOutputDelay(engine);
                return engine;
            }
            catch (Exception ex)
            {
                Log(ex);
                // The message is kept for TakeEngineWarning. Setting deviceId to null sends the
                // code below straight to the default output.
                _engineWarning = ZALNEVIK.Core.I18n.L.T("Il driver ASIO «{0}» non si apre: {1}. Il karaoke usa l'uscita predefinita di Windows. Chiudi gli altri programmi che lo usano (per esempio Ableton) e riapri le opzioni.", driver, ex.Message);
                deviceId = null;
            }
        }
        AudioEngine eng;
        // If a named device fails, the default output is tried. If the default itself fails, the
        // exception reaches the caller; in OnStartup that ends the application.
        try { eng = new AudioEngine(deviceId, latencyMs); }
        catch when (deviceId != null) { eng = new AudioEngine(null, latencyMs); }
        ApplyOutputDelay(eng);
        return eng;
    }

    /// <summary>Il problema di audio della partenza, una volta sola.</summary>
    public static string? TakeEngineWarning()
    {
        // Read-and-clear, so a second call returns null and the warning is shown only once.
        string? warning = _engineWarning;
        _engineWarning = null;
        return warning;
    }
    private static string? _engineWarning;

    /// <summary>Il ritardo dell'uscita — la vince il dispositivo stesso, non il PC.</summary>
    public static void ApplyOutputDelay(AudioEngine? engine)
    {
        // The delay is looked up by the engine's DeviceId in the current App's settings, so this
        // needs the application running. A null engine is ignored.
        if (engine != null)
            engine.OutputDelayMs = Current.Settings.OutputDelayFor(engine.DeviceId);
    }

    public void SaveSettings()
    {
        // Stop then Start restarts the countdown; the actual write happens in the timer tick.
        _saveTimer!.Stop();
        _saveTimer.Start();
    }

    public void SaveSettingsNow()
    {
        // A failed write is only logged, so the settings on disk may stay older than those in
        // memory.
        try { _store!.Save(Settings); }
        catch (Exception ex) { Log(ex); }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Closing the bridge first stops remote commands from reaching the view model while the
        // app shuts down.
        _bridge?.Close();
        SaveSettingsNow();
        try { _playlists?.DeleteEmptySingersPlaylists(); }
        catch (Exception ex) { Log(ex); }
        _library?.StopWatching();
        var server = _server;
        // StopAsync runs on the thread pool and is waited on for at most three seconds; if it
        // takes longer, exit carries on. Running it via Task.Run keeps its continuations off the
        // blocked UI thread.
        if (server != null) Task.Run(server.StopAsync).Wait(TimeSpan.FromSeconds(3));
        Preview?.Close();
        Midi?.Dispose();
        Metronome?.Dispose();
        VoiceFx?.Dispose();
        MasterFx?.Dispose();
        // The player is disposed after the services built on it.
        _player?.Dispose();
        _instance?.Dispose();
        base.OnExit(e);
    }

    private void OnUnhandled(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        Log(e.Exception);
        // Marking the exception as handled keeps the application running after the warning is
        // shown.
        e.Handled = true;
        var msg = ZALNEVIK.Core.I18n.L.T("Si è verificato un errore imprevisto: {0}", e.Exception.Message);
        try
        {
            // The active window owns the dialog when there is one, otherwise MainWindow. If the
            // dialog itself fails, a plain MessageBox shows the same text.
            MessageDialog.Show(Windows.OfType<Window>().FirstOrDefault(w => w.IsActive) ?? MainWindow,
                msg, "SolsaVex", MessageKind.Warning);
        }
        catch (Exception ex)
        {
            Log(ex);
            MessageBox.Show(msg, "SolsaVex");
        }
    }

    public static string LogPath => ErrorLog.LogPath;
    public static void Log(Exception? ex)
    {
        // A null exception, such as a non-Exception object from the AppDomain handler, is silently
        // ignored.
        if (ex == null) return;
        // Logging never throws (Core's ErrorLog swallows its own errors).
        ErrorLog.Log(null, ex);
    }

    /// <summary>
    /// Win32 values: ASFW_ANY for AllowSetForegroundWindow, the GWL_EXSTYLE index, and the
    /// WS_EX_NOACTIVATE extended style bit.
    /// </summary>
    private const int AsfwAny = -1;
    private const int GwlExStyle = -20;
    private const int WsExNoActivate = 0x08000000;

    [DllImport("user32.dll")]
    private static extern bool AllowSetForegroundWindow(int processId);
    [DllImport("user32.dll")]
    private static extern int GetWindowLong(IntPtr hwnd, int index);
    [DllImport("user32.dll")]
    private static extern int SetWindowLong(IntPtr hwnd, int index, int value);
    [DllImport("user32.dll")]
    private static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hwnd);
    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint processId);
}
