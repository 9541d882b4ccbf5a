using System.Windows;
using System.Windows.Threading;
using ZALNEVIK.App.ViewModels;
using ZALNEVIK.Remote;

namespace ZALNEVIK.App.Services;

/// <summary>
/// Il “doppio” del lettore per il controllo remoto: fotografa lo stato per il server ed esegue i comandi sul thread
/// della finestra (il lettore è legato al suo Dispatcher), con <em>InvokeAsync</em>. Guarda al
/// <see cref="PlayerService"/>.
/// </summary>
public sealed class RemoteControlBridge : IRemoteControl
{
    /// <summary>Scarto oltre il quale la posizione si considera un salto e lo stato va pubblicato.</summary>
    private const long JumpMs = 1500;

    private readonly Dispatcher _ui;
    private readonly MainViewModel _main;
    private readonly RemoteServer _server;
    private readonly System.Windows.Threading.DispatcherTimer _timer;
    /// <summary>
    /// These fields are volatile because RunAsync and State are read from the server's threads,
    /// while they are written on the window thread.
    /// </summary>
    private volatile bool _closed;

    private volatile RemotePlayerState _state = RemotePlayerState.Empty;

    public RemoteControlBridge(Dispatcher ui, MainViewModel main, RemoteServer server)
    {
        _ui = ui;
        _main = main;
        _server = server;

        main.Player.PropertyChanged += (_, e) =>
        {
            // Only the properties that end up in the snapshot trigger a publication; the others
            // would only send out an identical state again.
            if (e.PropertyName is not null && PlayerProperties.Contains(e.PropertyName)) Update();
        };
        main.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(MainViewModel.FontScale) or nameof(MainViewModel.Volume)) Update();
        };
        main.Modules.PropertyChanged += (_, _) => Update();

        // Lo scorrere del brano e i salti non fanno scattare nessuna proprietà: ogni secondo, sul thread della
        // finestra, controlla la posizione e avvisa solo quando cambia altro o la posizione salta.
        _timer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background, ui)
        {
            Interval = TimeSpan.FromSeconds(1),
        };
        _timer.Tick += (_, _) => CheckPosition();
        _timer.Start();

        // The state is taken at once, so State is never Empty once construction is done.
        _state = Snapshot();
    }

    public RemotePlayerState State => _state;

    public event Action? StateChanged;

    public void Close()
    {
        _closed = true;
        _timer.Stop();
    }

    public async Task<bool> RunAsync(RemoteCommand command, CancellationToken ct)
    {
        // Once the window's Dispatcher is shutting down, an InvokeAsync would never run, so the
        // command is refused straight away.
        if (_closed || _ui.HasShutdownStarted) return false;
        // WaitAsync(ct) also ends the wait if the token is cancelled after the delegate is already
        // queued or running.
        return await _ui.InvokeAsync(() => Execute(command), DispatcherPriority.Normal, ct).Task.WaitAsync(ct);
    }


    private bool Execute(RemoteCommand command)
    {
        // This is checked again on the window thread, because Close can come between the check in
        // RunAsync and the execution.
        if (_closed) return false;
        var player = _main.Player;

        // Col sottofondo in corso si rifiutano i comandi su posizione, tonalità, tempo, canto guida, testo e volume.
        if (_main.BackgroundPlaying && (command is RemoteCommand.Seek or RemoteCommand.SetPitch or RemoteCommand.SetTempo
                                        or RemoteCommand.SetGuideVoice or RemoteCommand.SetFontScale or RemoteCommand.SetVolume))
            return false;

        try
        {
            switch (command)
            {
                case RemoteCommand.PlayPause: return Run(_main.PlayPauseCommand);
                case RemoteCommand.Stop: return Run(_main.StopCommand);
                case RemoteCommand.Next: return Run(_main.NextCommand);
                case RemoteCommand.Previous: return Run(_main.PreviousCommand);
                case RemoteCommand.FadeOut: return Run(_main.FadeOutCommand);
                case RemoteCommand.MixNow: return Run(_main.MixNowCommand);
                case RemoteCommand.MidiPanic: return Run(_main.MidiPanicCommand);

                // Niente seek senza un brano, col lettore fermo o durante una presentazione.
                case RemoteCommand.Seek s:
                    if (player.Current is null || player.IsIdle || _main.Presentation.InProgress) return false;
                    // Example: for a 180000 ms song, a seek to 200000 lands at 179500; a song
                    // shorter than half a second goes back to 0.
                    player.Seek(Math.Min(s.Ms, Math.Max(0L, player.DurationMs - 500))); // mai oltre mezzo secondo dalla fine
                    // A seek changes none of the watched properties, so the jump is published
                    // right away instead of waiting for the next tick.
                    CheckPosition();
                    return true;
                case RemoteCommand.SetPitch p:
                    if (player.Current is null) return false;
                    player.SetPitch(p.Semitones);
                    return true;
                case RemoteCommand.SetTempo t:
                    if (player.Current is null) return false;
                    player.SetTempo(t.Percent);
                    return true;
                case RemoteCommand.SetGuideVoice g:
                    return player.SetGuideVoice(g.On);
                case RemoteCommand.SetFontScale f:
                    _main.FontScale = f.Scale;
                    return true;
                case RemoteCommand.SetVolume v:
                    // The percentage is clamped into the range 0 to 100; FontScale is passed
                    // through exactly as it is received.
                    _main.Volume = Math.Clamp(v.Percent, 0, 100);
                    return true;
                case RemoteCommand.PlayEntry e:
                    return _main.Queue.PlayEntryById(e.EntryId);
                case RemoteCommand.SetEntryPitch ep:
                    _main.Queue.SetEntryPitch(ep.EntryId, ep.Semitones);
                    return true;
                case RemoteCommand.MarkNotWorking m:
                    _main.Library.MarkNotWorking(m.SongId);
                    return true;
                case RemoteCommand.CloseQuiz:
                    if (!_main.Quiz.Game.IsOn) return false;
                    // The close is started and not awaited: the command counts as done as soon as
                    // the close has begun.
                    _main.Quiz.Game.CloseAsync();
                    return true;
                case RemoteCommand.StopForStage:
                    _main.StopForStage();
                    return true;
                default:
                    return false;
            }
        }
        catch (Exception ex)
        {
            App.Log(ex);
            return false;
        }
    }

    private static bool Run(System.Windows.Input.ICommand command)
    {
        // Returns false without running anything when the command is not available in the current
        // state.
        if (!command.CanExecute(null)) return false;
        command.Execute(null);
        return true;
    }

    private RemotePlayerState Snapshot()
    {
        var player = _main.Player;
        return new RemotePlayerState
        {
            SongId = player.Current?.Id,
            Artist = player.Current?.Artist,
            Title = player.Current?.Title,
            IsPlaying = player.IsPlaying,
            IsIdle = player.IsIdle,
            IsLoading = player.IsLoading,
            IsMixing = player.IsMixing,
            HasNext = player.HasNext,
            DurationMs = player.DurationMs,
            // La posizione udibile, con l’istante in cui è stata presa.
            PositionMs = player.Current is null ? 0 : Math.Max(0, player.AudibleMs),
            TakenAt = Environment.TickCount64,
            Pitch = player.Pitch,
            Tempo = player.Tempo,
            IsMidi = player.Current?.IsMidi ?? false,
            GuideVoiceOn = player.GuideVoiceOn,
            Volume = _main.Volume,
            FontScale = _main.FontScale,
        };
    }

    private void Update()
    {
        if (_closed) return;
        _state = Snapshot();
        StateChanged?.Invoke();
    }

    private void CheckPosition()
    {
        // With remote control off, the state is not refreshed on every tick either; Update, driven
        // by the properties, still keeps it current.
        if (_closed || !_server.IsControlOn) return;
        var previous = _state;
        var current = Snapshot();
        _state = current;
        // Avvisa se è cambiato altro oltre alla posizione, o se questa si scosta dalla stima di più di JumpMs.
        if (!current.SameExceptPosition(previous) || Math.Abs(current.PositionMs - previous.PositionAt(current.TakenAt)) > JumpMs)
            StateChanged?.Invoke();
    }

    private static readonly HashSet<string> PlayerProperties =
    [
        nameof(PlayerService.Current), nameof(PlayerService.IsPlaying), nameof(PlayerService.IsIdle),
        nameof(PlayerService.IsLoading), nameof(PlayerService.IsMixing), nameof(PlayerService.DurationMs),
        nameof(PlayerService.Pitch), nameof(PlayerService.HasNext), nameof(PlayerService.Tempo), nameof(PlayerService.GuideVoiceOn),
    ];
}
