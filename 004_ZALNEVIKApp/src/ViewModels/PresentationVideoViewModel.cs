using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZALNEVIK.App.Services;
using ZALNEVIK.Audio;
using ZALNEVIK.Core.I18n;
using ZALNEVIK.Core.Presentations;
using ZALNEVIK.Core.Recording;
using ZALNEVIK.Core.Settings;

namespace ZALNEVIK.App.ViewModels;

/// <summary>
/// Creates video files from presentations: continuously while it is played with recording armed,
/// or afterwards, on demand, from "Esporta video". It only observes the playback (runner clock,
/// player clock), never drives it: every frame is captured by StageCapture at the output size.
/// </summary>
public sealed partial class PresentationVideoViewModel : ObservableObject
{
    private readonly PlayerService _player;
    private readonly PresentationRunner _runner;
    private readonly AppSettings _settings;
    private readonly IDialogs _dialogs;
    private readonly Action _save;

    private readonly object _stageContext;
    private readonly Func<string> _folder;
    private readonly PresentationExporter _exporter;
    private readonly Func<PresentationRun> _prepareRun;
    private CancellationTokenSource _exportCancel;
    private long _exportDoneMs, _exportEstimateMs;
    private string _result;
    private VideoRecorder _recorder;
    private long _shownSeconds;
    private StageCapture _capture;
    private bool _capturing;
    private long _captureTicks, _captureMaxTicks;
    private int _captures;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(StatusText))]
    private bool _isRecording;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(StatusText)), NotifyCanExecuteChangedFor(nameof(ExportCommand))]
    private bool _isExporting;

    [ObservableProperty]
    private int _exportPercent;

    public PresentationVideoViewModel(PlayerService player, PresentationRunner runner, AppSettings settings,
        IDialogs dialogs, Action save, object stageContext, Func<string> folder,
        PresentationExporter exporter, Func<PresentationRun> prepareRun)
    {
        _exporter = exporter;
        _prepareRun = prepareRun;
        _player = player;
        _runner = runner;
        _settings = settings;
        _dialogs = dialogs;
        _save = save;
        _stageContext = stageContext;
        _folder = folder;

        runner.PropertyChanged += OnRunnerChanged;
        // Pauses appear on the recording timeline as pauses of the clock driving it.
        player.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(PlayerService.IsPlaying))
                UpdatePause();
        };
        // Frames are driven by the player clock, so capture pacing follows playback time, not wall
        // time.
        player.Clock.Tick += _ => OnFrame();
        L.Changed += () => OnPropertyChanged(nameof(StatusText));
    }

    /// <summary>Standard definition (480p).</summary>
    public bool Is480
    {
        get => _settings.PresentationVideo480;
        set => Set(value, v => _settings.PresentationVideo480 = v);
    }

    /// <summary>High definition (720p).</summary>
    public bool Is720
    {
        get => _settings.PresentationVideo720;
        set => Set(value, v => _settings.PresentationVideo720 = v);
    }

    /// <summary>Full high definition (1080p).</summary>
    public bool Is1080
    {
        get => _settings.PresentationVideo1080;
        set => Set(value, v => _settings.PresentationVideo1080 = v);
    }

    /// <summary>Include 5-second countdown.</summary>
    public bool IncludeCountdown
    {
        get => _settings.PresentationVideoCountdown;
        set => Set(value, v => _settings.PresentationVideoCountdown = v);
    }

    /// <summary>Export mode: the video of a presentation is created on demand with "Export video" instead of with recording.</summary>
    public bool IsExportMode
    {
        get => _settings.PresentationVideoExport;
        set
        {
            Set(value, v => _settings.PresentationVideoExport = v);
            OnPropertyChanged(nameof(IsLiveMode));
        }
    }

    /// <summary>Recording mode, the inverse of IsExportMode.</summary>
    public bool IsLiveMode { get => !IsExportMode; set => IsExportMode = !value; }

    private void Set(bool value, Action<bool> apply, [CallerMemberName] string? name = null)
    {
        apply(value);
        _save();
        // Any option change clears the last result so the status reflects the new settings.
        _result = null;
        OnPropertyChanged(name);
        OnPropertyChanged(nameof(IsArmed));
        OnPropertyChanged(nameof(StatusText));
        ExportCommand.NotifyCanExecuteChanged();
    }

    private bool HasResolutions => Is480 || Is720 || Is1080;

    /// <summary>Recording while playing armed.</summary>
    public bool IsArmed => HasResolutions && !IsExportMode;

    /// <summary>Live status text under the options.</summary>
    public string StatusText
    {
        get
        {
            if (_recorder != null)
                return L.T("Video in registrazione: {0}", TimeText.Format((long)_recorder.Elapsed.TotalMilliseconds));
            if (IsExporting)
                return L.T("Esportazione del video: {0} di circa {1}",
                    TimeText.Format(_exportDoneMs / 1000 * 1000), TimeText.Format(_exportEstimateMs / 1000 * 1000));
            if (_result != null) return _result;
            // In export mode the video is created by "Export video"; no warning, that is the normal way to work.
            if (IsExportMode && HasResolutions) return L.T("Il video si crea con «Esporta video»");
            return IsArmed ? L.T("Registrazione del video attivata") : L.T("Registrazione del video non attivata");
        }
    }

    private bool CanExport => HasResolutions && !IsExporting;

    [RelayCommand(CanExecute = nameof(CanExport))]
    private async Task Export()
    {
        // A run of its own: the export prepares the presentation once more under the configured output size.
        var run = _prepareRun();
        if (run == null) return;
        List<VideoRecorder.Output> outputs;
        string name;
        try
        {
            (outputs, name) = Outputs(run.Name, run.Data.Settings.ScreenWidth, run.Data.Settings.ScreenHeight);
        }
        catch (Exception ex)
        {
            _dialogs.Error(L.T("Impossibile esportare il video: {0}", ex.Message));
            return;
        }
        // The countdown is exported only when both the option and the presentation itself include
        // it.
        var countdown = IncludeCountdown && run.Data.Settings.Countdown;
        _exportEstimateMs = PresentationExport.EstimateMs(PresentationTiming.SlidesMs(run.Data),
            run.MusicMs, run.Data.Settings.StopAfterMs, countdown);
        _exportDoneMs = 0;
        ExportPercent = 0;
        _result = null;
        // A new source per export; CancelExport between exports finds null and does nothing.
        _exportCancel = new CancellationTokenSource();
        IsExporting = true;
        Exception error = null;
        try
        {
            await _exporter.ExportAsync(run, outputs, countdown,
                new Progress<long>(ms =>
                {
                    _exportDoneMs = ms;
                    ExportPercent = PresentationExport.Percent(ms, _exportEstimateMs);
                    OnPropertyChanged(nameof(StatusText));
                }), _exportCancel.Token);
            // Set only when ExportAsync completes, so a cancelled or failed export never reports a
            // file name.
            _result = L.T("Video esportato: {0}", name);
        }
        catch (OperationCanceledException)
        {
            _result = L.T("Esportazione del video annullata");
        }
        catch (Exception ex)
        {
            // The error dialog is deferred until after finally, so IsExporting is already false
            // and the command re-enabled when the modal dialog opens.
            error = ex;
        }
        finally
        {
            _exportCancel.Dispose();
            _exportCancel = null;
            IsExporting = false;
        }
        if (error != null)
            _dialogs.Error(L.T("Impossibile esportare il video: {0}", error.Message));
    }

    [RelayCommand]
    private void CancelExport() => _exportCancel?.Cancel();

    [RelayCommand]
    private void OpenFolder() => RecordingViewModel.OpenFolder(_folder());

    /// <summary>Record while the timer runs, and also during the countdown, but only when the
    /// presentation includes it: otherwise the capture would sit black until the first slide.</summary>
    private void OnRunnerChanged(object sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(PresentationRunner.InProgress):
                if (!_runner.InProgress)
                {
                    StopRecording();
                    return;
                }
                // Without the countdown, recording waits for IsRunning, so the file starts at the
                // first slide instead of on black.
                if (!IncludeCountdown)
                    return;
                break;
            case nameof(PresentationRunner.IsRunning):
                // Only a resumed timer inside a presentation starts recording; IsRunning turning
                // false is handled as a pause by the IsPlaying case.
                if (!_runner.IsRunning || !_runner.InProgress)
                    return;
                break;
            case nameof(PresentationRunner.IsPlaying):
                UpdatePause();
                return;
            default:
                return;
        }
        // Start is also reached when a recording already runs; the null check keeps it from
        // opening a second set of files.
        if (_recorder == null && _settings.Modules.Recording)
            Start();
        UpdatePause();
    }

    /// <summary>Pauses while the presentation is paused and resumes when it resumes.</summary>
    private void UpdatePause()
    {
        var recorder = _recorder;
        if (recorder == null) return;
        // Only a running-but-not-playing timer pauses; before the timer runs (countdown), the
        // recorder keeps going.
        if (_runner.IsRunning && !_runner.IsPlaying)
            recorder.Pause();
        else
            recorder.Resume();
    }

    /// <summary>The output files: one per enabled resolution, sharing one name, in the day's
    /// recordings folder.</summary>
    private (List<VideoRecorder.Output> Outputs, string Name) Outputs(string presentation, double screenWidth, double screenHeight)
    {
        var heights = new List<int>();
        // Ordered from highest to lowest, so outputs are created in that order; all share one name
        // with the height appended, e.g. "name 720p".
        if (Is1080) heights.Add(1080);
        if (Is720) heights.Add(720);
        if (Is480) heights.Add(480);
        var now = DateTime.Now;
        var folder = Path.Combine(_folder(), RecordingName.DayFolder(now));
        Directory.CreateDirectory(folder);
        var name = RecordingName.For(now, presentation, null);
        var outputs = new List<VideoRecorder.Output>();
        foreach (var height in heights)
        {
            // The frame height can differ from the nominal height, since VideoFrames sizes it
            // against the screen aspect; the file name uses the returned value.
            var (width, frameHeight) = VideoFrames.Size(height, screenWidth, screenHeight);
            // UniquePath keeps an existing file from being overwritten when the same name recurs
            // within one day.
            outputs.Add(new VideoRecorder.Output(RecordingName.UniquePath(folder, $"{name} {frameHeight}p", ".mp4"), width, frameHeight));
        }
        return (outputs, name);
    }

    /// <summary>The presentation went to play with the armed option on: the video starts with it.</summary>
    private void Start()
    {
        if (!IsArmed) return;
        try
        {
            var (outputs, _) = Outputs(_runner.Name, _runner.ScreenWidth, _runner.ScreenHeight);
            var recorder = new VideoRecorder(_player.Engine, outputs);
            // Failed may be raised off the UI thread; the handler is marshalled so StopRecording
            // and the dialog run on the dispatcher.
            recorder.Failed += ex => System.Windows.Application.Current.Dispatcher.BeginInvoke(() =>
            {
                // Only while this recording is still the current one: the file may have been
                // finished by hand, and a later error must not report it as interrupted.
                if (ReferenceEquals(_recorder, recorder))
                    StopRecording();
                _dialogs.Error(L.T("Registrazione del video interrotta: {0}", ex.Message));
            });
            // The capture is created at the recorder's frame size so each grab fills exactly
            // FrameBytes.
            _capture = new StageCapture(_stageContext, recorder.Width, recorder.Height, false);
            _captureTicks = _captureMaxTicks = _captures = 0;
            _shownSeconds = 0;
            // _recorder is assigned only after Start succeeds, so a throwing Start leaves no
            // half-started recording visible to OnFrame.
            recorder.Start();
            _recorder = recorder;
            IsRecording = true;
        }
        catch (Exception ex)
        {
            // The recorder built before the failure is not kept; only the capture is released
            // here.
            _capture?.Dispose();
            _capture = null;
            _dialogs.Error(L.T("Impossibile registrare il video: {0}", ex.Message));
        }
    }

    /// <summary>A slide frame is captured only when due, at the Loaded priority. BeginInvoke,
    /// never Invoke: the recording clock ticks on the UI thread, so waiting there would deadlock.</summary>
    private void OnFrame()
    {
        var r = _recorder;
        if (r == null) return;
        // StatusText is raised once per elapsed second rather than on every clock tick.
        var seconds = (long)r.Elapsed.TotalSeconds;
        if (seconds != _shownSeconds)
        {
            _shownSeconds = seconds;
            OnPropertyChanged(nameof(StatusText));
        }
        if (_capturing || r.FrameDue() < 0) return;
        _capturing = true;
        // The flag admits at most one queued capture: ticks arriving while one waits return early,
        // so a slow grab drops ticks instead of piling up dispatcher work.
        System.Windows.Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () =>
        {
            // Cleared first, before any early return below, so a stale or dropped capture never
            // blocks every later frame.
            _capturing = false;
            // A recording may have stopped or restarted since scheduling; writing into a different
            // recorder or a disposed capture would mix frames across files.
            if (!ReferenceEquals(_recorder, r) || _capture == null) return;
            // Where the clock is now, not where it was when the capture was scheduled.
            var index = r.FrameDue();
            if (index < 0) return;
            // The rented buffer may be larger than FrameBytes; ownership passes to the recorder
            // with AddFrame, which is expected to return it to the pool.
            var buffer = System.Buffers.ArrayPool<byte>.Shared.Rent(r.FrameBytes);
            var start = System.Diagnostics.Stopwatch.GetTimestamp();
            _capture.CopyTo(buffer, true);
            var duration = System.Diagnostics.Stopwatch.GetTimestamp() - start;
            _captureTicks += duration;
            _captureMaxTicks = Math.Max(_captureMaxTicks, duration);
            _captures++;
            r.AddFrame(index, buffer);
        });
    }

    /// <summary>A presentation from another playback started, or the app closes.</summary>
    public void Stop()
    {
        // Abort ends a running export too, not only live recording.
        _exporter.Abort();
        StopRecording();
    }

    private void StopRecording()
    {
        // Clearing _recorder before Dispose makes OnFrame, UpdatePause and a queued Failed handler
        // see no recording, so none act on a recorder being torn down.
        var recorder = _recorder;
        if (recorder == null) return;
        _recorder = null;
        recorder.Dispose();
        _capture?.Dispose();
        _capture = null;
        // Logged after disposal so Elapsed and Skipped reflect the finished file.
        LogCapture(recorder);
        IsRecording = false;
    }

    /// <summary>Average and worst grab and copy time per frame. Grabbing runs on the UI thread,
    /// so a slow grab shows up directly as player stutter; the log gives the numbers to judge it.</summary>
    private void LogCapture(VideoRecorder r)
    {
        // No captures means there are no averages to compute; also avoids dividing by zero.
        if (_captures == 0) return;
        double ms(long ticks) => ticks * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
        try
        {
            File.AppendAllText(Path.Combine(ZALNEVIK.Core.AppPaths.DataDir, "video.log"),
                $"[{System.DateTime.Now:yyyy-MM-dd HH:mm:ss}] {r.Width}x{r.Height}, {r.Elapsed:hh\\:mm\\:ss}: " +
                $"{_captures} catture, media {ms(_captureTicks / _captures):0.0} ms, massima {ms(_captureMaxTicks):0.0} ms, " +
                $"fotogrammi ripetuti {r.Skipped}\n");
        }
        catch { }
    }
}
