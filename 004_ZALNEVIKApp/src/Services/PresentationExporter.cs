/*
 * Renders a presentation offline into video files, one frame after another. ExportAsync builds a
 * Job that owns an offline player, a PresentationRunner whose clock is the count of audio frames
 * already mixed, a StageCapture sized to the first output, and a writer thread fed through a small
 * bounded queue. RunAsync optionally plays a countdown and then advances the runner until it
 * stops. Each step updates the clock, waits for loading and media, captures the picture, mixes
 * exactly that frame's audio and queues the pair. Close must run last: it ends the queue, joins
 * the writer, then disposes capture, runner and player. SlideFrame and VideoClip hold what the
 * stage draws for each slide.
 */
using ZALNEVIK.Audio;
using ZALNEVIK.Core.Data;
using ZALNEVIK.Core.Lyrics;
using ZALNEVIK.Core.Presentations;
using ZALNEVIK.Core.Recording;
using System.Buffers;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ZALNEVIK.App.Services;

public sealed record PresentationRun(
    string Name,
    PresentationData Data,
    IReadOnlyList<SongListItem> Songs,
    IReadOnlyList<PitchRow> Rows,
    MusicMap Music)
{
    /// <summary>
    /// The music's length is taken from the end of its map, and RunAsync adds it to the frame
    /// limit.
    /// </summary>
    public long MusicMs => Music.EndMs;
}

/// <summary>
/// Writes a presentation to video files a frame at a time. The PresentationRunner is driven
/// by a clock that follows the audio already rendered instead of wall time; picture and
/// sound are handed to a background writer.
/// </summary>
public sealed class PresentationExporter
{
    /// <summary>
    /// Only used to create a separate offline player for each export, so the live player is not
    /// driven by the export.
    /// </summary>
    private readonly PlayerService _livePlayer;
    private readonly ViewModels.MainViewModel _display;

    // Depth of the hand-off from the renderer to the writer. Four Full HD buffers is under
    // 35 MB.
    private const int MaxQueued = 4;

    /// <summary>
    /// The running job, kept so Abort can close it from outside the export task.
    /// </summary>
    private Job? _job;

    public PresentationExporter(PlayerService livePlayer, ViewModels.MainViewModel display)
    {
        _livePlayer = livePlayer;
        _display = display;
    }

    /// <summary>
    /// A snapshot of the display settings taken when the Job is built, so changing them in the UI
    /// during an export does not alter frames already under way.
    /// </summary>
    private sealed class StageContext
    {
        public StageContext(PresentationRunner presentation, PlayerService player, ViewModels.MainViewModel display)
        {
            Presentation = presentation;
            Player = player;
            FontScale = display.FontScale;
            HighlightColor = display.HighlightColor;
            VoiceColors = display.VoiceColors;
            LeadInThresholdSeconds = display.LeadInThresholdSeconds;
            SmoothWipe = display.SmoothWipe;
            Dissolve = display.Dissolve;
            HighlightCurrentLine = display.HighlightCurrentLine;
            LargeLyricsFont = display.LargeLyricsFont;
            LyricsFont = display.LyricsFont;
            LyricsCase = display.LyricsCase;
        }

        public PresentationRunner Presentation { get; }
        public PlayerService Player { get; }
        public int FontScale { get; }
        public string HighlightColor { get; }
        public IReadOnlyList<string> VoiceColors { get; }
        public int LeadInThresholdSeconds { get; }
        public bool SmoothWipe { get; }
        public DissolveOptions Dissolve { get; }
        public bool HighlightCurrentLine { get; }
        public bool LargeLyricsFont { get; }
        public FontFamily LyricsFont { get; }
        public string LyricsCase { get; }
    }

    private sealed class Job
    {
        private readonly AudioEngine _engine;
        private readonly IReadOnlyList<VideoRecorder.Output> _outputs;
        private readonly Thread _writer;
        private readonly int _frameBytes;
        /// <summary>
        /// Bounded to MaxQueued items: once full, WriteAsync keeps retrying instead of letting
        /// frames pile up in memory.
        /// </summary>
        private readonly BlockingCollection<(int Frame, byte[] Pixels, float[] Audio)> _queue = new(MaxQueued);
        /// <summary>
        /// Set on the writer thread and read by the render side in YieldAsync and Close, where it
        /// is rethrown as an IOException.
        /// </summary>
        private volatile Exception? _error;
        /// <summary>
        /// Set by Close before the queue is completed, so the writer stops at the next item and
        /// deletes the files.
        /// </summary>
        private volatile bool _delete;
        /// <summary>
        /// Frames handed to the queue so far, which is index + 1 after each WriteAsync; WrittenMs
        /// derives from it.
        /// </summary>
        private int _written;

        // Where the time went, in stopwatch ticks. The clock and the song starts; the stage
        // and its images are waited for; then the picture is laid out and rasterised, the
        // sound is taken, and the pair waits for the writer. The writer's own total is in
        // the file's log, because it finishes after the last frame.
        public long[] Times { get; } = new long[6];

        public Job(PlayerService player, IReadOnlyList<VideoRecorder.Output> outputs,
            ViewModels.MainViewModel display)
        {
            Player = player;
            _engine = player.Engine;
            _outputs = outputs;
            // The runner's time moves only when WriteAsync mixes audio, so a slow frame never
            // makes the picture skip ahead. With a rate of 48000, 96000 rendered frames read as
            // 96000 * 1000 / 48000 = 2000 ms.
            Runner = new PresentationRunner(player, () => _engine.Bus.FramesRendered * 1000L / PresentationExport.SampleRate);
            // Four bytes per pixel at the first output's size; 1920 x 1080 gives 8,294,400 bytes
            // per frame.
            _frameBytes = outputs[0].Width * outputs[0].Height * 4;
            // If the capture cannot be built, no Job exists to close later, so the runner and
            // player are disposed here; the writer has not started yet.
            try
            {
                Capture = new StageCapture(new StageContext(Runner, player, display), outputs[0].Width, outputs[0].Height, true);
            }
            catch
            {
                Runner.Dispose();
                player.Dispose();
                throw;
            }
            // Started only after everything that can throw, so a failed constructor leaves no
            // thread waiting on the queue.
            _writer = new Thread(WriteLoop) { IsBackground = true, Name = "Esportazione video" };
            _writer.Start();
        }

        public PlayerService Player { get; }
        public PresentationRunner Runner { get; }
        public StageCapture Capture { get; }
        public bool Closed { get; private set; }
        /// <summary>
        /// Whole frames converted to milliseconds; at 25 fps, 50 frames give 2000 ms.
        /// </summary>
        public long WrittenMs => _written * 1000L / VideoFrames.Fps;

        // A render task yields every dispatcher cycle, so the encoders are fed between
        // steps. A cancelled export and one whose disk filled up both land here.
        public async Task YieldAsync(CancellationToken cancel)
        {
            await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Background);
            // Checked first so that Abort, which closes the job, surfaces in the render loop as a
            // cancellation.
            if (Closed) throw new OperationCanceledException();
            cancel.ThrowIfCancellationRequested();
            if (_error is { } failed) throw new IOException(failed.Message, failed);
        }

        /// <summary>
        /// Polls ready once per dispatcher cycle and returns false on timeout instead of throwing.
        /// A condition that is already true returns at once without yielding.
        /// </summary>
        public async Task<bool> WaitAsync(Func<bool> ready, TimeSpan timeout, CancellationToken cancel)
        {
            var from = Stopwatch.GetTimestamp();
            while (!ready())
            {
                if (Stopwatch.GetElapsedTime(from) > timeout) return false;
                await YieldAsync(cancel);
            }
            return true;
        }

        public async Task WriteAsync(int index, CancellationToken cancel)
        {
            var captured = Stopwatch.GetTimestamp();
            // The rented array may be longer than one frame; the writer loop returns it to the
            // pool.
            var pixels = ArrayPool<byte>.Shared.Rent(_frameBytes);
            Capture.CopyTo(pixels, false);
            var rendered = Stopwatch.GetTimestamp();
            // Interleaved stereo, two floats per frame. Taking the difference of AudioFramesBefore
            // for consecutive frames means the per-frame counts add up exactly over the whole file
            // instead of accumulating rounding.
            var audio = new float[2 * (PresentationExport.AudioFramesBefore(index + 1) -
                PresentationExport.AudioFramesBefore(index))];
            // Mixing advances Bus.FramesRendered, which is the runner's clock, so the next
            // Clock.Update sees the following frame's time.
            _engine.Render(audio, audio.Length / 2);
            var mixed = Stopwatch.GetTimestamp();
            // Waits in 2 ms slices with a dispatcher yield between them, so a full queue still
            // notices cancellation, Close or a writer error.
            while (!_queue.TryAdd((index, pixels, audio), TimeSpan.FromMilliseconds(2)))
                await YieldAsync(cancel);
            Times[1] += rendered - captured;
            Times[2] += mixed - rendered;
            Times[3] += Stopwatch.GetTimestamp() - mixed;
            // Updated only after the frame is queued, so WrittenMs never counts a frame the writer
            // will not receive.
            _written = index + 1;
        }

        /// <summary>
        /// The files are opened on this thread so that a failure to create them is stored in _error
        /// like any other write error.
        /// </summary>
        private void WriteLoop()
        {
            VideoFiles? files = null;
            byte[]? held = null;
            try
            {
                files = new VideoFiles(_outputs, PresentationExport.SampleRate);
                foreach (var (index, pixels, audio) in _queue.GetConsumingEnumerable())
                {
                    if (_delete) break;
                    files.WriteFrame(pixels, index);
                    // The frame just given to the encoder cannot be taken back even when the
                    // file is deleted, so the block is only returned once the next one is out.
                    if (held != null) ArrayPool<byte>.Shared.Return(held);
                    held = pixels;
                    files.WriteAudio(audio);
                }
            }
            catch (Exception ex)
            {
                _error = ex;
            }
            finally
            {
                // The last block still queued when the job closed.
                if (held != null) ArrayPool<byte>.Shared.Return(held);
                try
                {
                    // An aborted or failed export deletes its files and a finished one disposes
                    // them. An error raised here is kept only when no earlier one was stored.
                    if (_delete || _error != null) files?.Delete();
                    else files?.Dispose();
                }
                catch (Exception ex)
                {
                    _error ??= ex;
                }
            }
        }

        /// <summary>
        /// Safe to call more than once. CompleteAdding then Join lets the writer drain or stop
        /// before anything it might still use is disposed. Only a kept export rethrows the writer's
        /// error.
        /// </summary>
        public void Close(bool delete)
        {
            if (Closed) return;
            Closed = true;
            _delete = delete;
            _queue.CompleteAdding();
            _writer.Join();
            Capture.Dispose();
            Runner.Dispose();
            Player.Dispose();
            if (!delete && _error is { } failed) throw new IOException(failed.Message, failed);
        }
    }

    private static readonly TimeSpan LoadTimeout = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan MediaTimeout = TimeSpan.FromSeconds(5);

    public async Task ExportAsync(PresentationRun run, IReadOnlyList<VideoRecorder.Output> outputs,
        bool countdown, IProgress<long> doneMs, CancellationToken cancel)
    {
        // A new offline player per export; the Job takes ownership of it and disposes it in Close.
        var job = new Job(_livePlayer.CreateOffline(), outputs, _display);
        _job = job;
        // If RunAsync throws, finished stays false and the job is closed with delete. If
        // Close(false) throws, the job is already marked closed, so the finally does nothing more
        // and Log is skipped.
        var finished = false;
        try
        {
            var watch = Stopwatch.StartNew();
            await RunAsync(job, run, countdown, doneMs, cancel);
            finished = true;
            job.Close(false);
            Log(outputs, job, watch.Elapsed);
        }
        finally
        {
            if (!finished) job.Close(true);
            // Clears the field only if a later export has not already replaced it.
            if (ReferenceEquals(_job, job)) _job = null;
        }
    }

    public void Abort()
    {
        // Closing with delete joins the writer on the calling thread; the render loop then throws
        // OperationCanceledException at its next yield.
        _job?.Close(true);
    }

    private static async Task RunAsync(Job job, PresentationRun run, bool countdown,
        IProgress<long> doneMs, CancellationToken cancel)
    {
        // The limit is the estimated length plus the music plus one minute of margin; Advance
        // stops the export once WrittenMs passes it.
        var slidesMs = ZALNEVIK.Core.Presentations.PresentationTiming.SlidesMs(run.Data);
        const int countdownSeconds = 5;
        var limitMs = PresentationExport.EstimateMs(slidesMs, run.MusicMs, 0L, countdown, countdownSeconds) +
            run.MusicMs + 60_000;

        var runner = job.Runner;
        var frame = 0;

        // The countdown is paced against wall time as well. Frame 10 at 25 fps is due at 10 * 1000
        // / 25 = 400 ms, and the step is delayed until then.
        if (countdown)
        {
            // Ticks once a second on the clock while the frames keep being written.
            var wall = Stopwatch.StartNew();
            for (var n = countdownSeconds; n > 0; n--)
            {
                runner.Countdown = n;
                for (var within = 0; within < VideoFrames.Fps; within++)
                {
                    var due = frame * 1000L / VideoFrames.Fps - wall.ElapsedMilliseconds;
                    if (due > 0) await Task.Delay((int)due, cancel);
                    await Advance(job, cancel);
                }
            }
            runner.Countdown = 0;
        }

        // Not awaited directly, so the load timeout applies and the dispatcher keeps running while
        // songs and slides load.
        var started = runner.StartAsync(run, false);
        if (!await job.WaitAsync(() => started.IsCompleted, LoadTimeout, cancel))
            throw new TimeoutException(Core.I18n.L.T("un brano o una slide non si carica"));
        // Already complete here; awaiting it rethrows any failure from the start.
        await started;

        while (runner.InProgress)
            await Advance(job, cancel);
        // A final report, since the loop reports only every 15 frames.
        doneMs.Report(job.WrittenMs);

        // Shares frame and limitMs with RunAsync, so the countdown and the run number their frames
        // in one sequence.
        async Task Advance(Job job, CancellationToken cancel)
        {
            var began = Stopwatch.GetTimestamp();
            job.Player.Clock.Update();
            if (!await job.WaitAsync(() => !job.Player.IsBusy && !runner.IsLoading, LoadTimeout, cancel))
                throw new TimeoutException(Core.I18n.L.T("un brano o una slide non si carica"));
            var ready = Stopwatch.GetTimestamp();
            // One dispatcher cycle lets the stage update its layout for the new time before it is
            // waited on and captured.
            await job.YieldAsync(cancel);
            var laidOut = Stopwatch.GetTimestamp();
            // The result is ignored, so after five seconds the frame is written whether or not the
            // photos and videos are ready.
            await job.WaitAsync(job.Capture.MediaReady, MediaTimeout, cancel);
            job.Times[0] += ready - began;
            job.Times[4] += laidOut - ready;
            job.Times[5] += Stopwatch.GetTimestamp() - laidOut;
            await job.WriteAsync(frame, cancel);

            // A contract that never goes false must not turn into a file that never ends.
            if ((++frame) % 15 == 0) doneMs.Report(job.WrittenMs);
            if (job.WrittenMs > limitMs)
                throw new InvalidOperationException(Core.I18n.L.T("la presentazione non finisce"));
        }
    }

    /// <summary>
    /// Times holds stopwatch ticks, which are turned into average milliseconds per frame; frames is
    /// at least 1 so an empty export does not divide by zero.
    /// </summary>
    private static void Log(IReadOnlyList<VideoRecorder.Output> outputs, Job job, TimeSpan took)
    {
        var written = job.WrittenMs;
        var frames = Math.Max(1, (int)(written * VideoFrames.Fps / 1000));
        var name = string.Join("+", outputs.Select(o => o.Height + "p"));
        string ms(int i) => (job.Times[i] * 1000.0 / Stopwatch.Frequency / frames).ToString("0.0");
        // A failed write to the log is swallowed, so it never fails an export that has already
        // finished.
        try
        {
            var path = Path.Combine(Core.AppPaths.DataDir, "video.log");
            File.AppendAllText(path,
                $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] esportazione {name}, {TimeSpan.FromMilliseconds(written):hh\\:mm\\:ss}: " +
                $"impiegati {took:hh\\:mm\\:ss}, {took.TotalMilliseconds / Math.Max(1, written):0.00} della durata; " +
                $"a fotogramma: orologio e caricamenti {ms(0)} ms, interfaccia {ms(4)} ms, foto e video {ms(5)} ms, " +
                $"cattura {ms(1)} ms, audio {ms(2)} ms, coda {ms(3)} ms\n");
        }
        catch { }
    }
}

/// <summary>
/// One slide of an exported presentation, with the geometry and the motion it is drawn with.
/// </summary>
public sealed partial class SlideFrame : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    /// <summary>
    /// Set once when the frame is built; every kind test and text below reads from it.
    /// </summary>
    public required Core.Presentations.Slide Slide { get; init; }
    public bool IsPhoto => Slide.Kind == Core.Presentations.SlideKind.Photo;
    public bool IsVideo => Slide.Kind == Core.Presentations.SlideKind.Video;
    public bool IsMessage => Slide.Kind == Core.Presentations.SlideKind.Message;
    public double ScreenWidth { get; init; }
    public double ScreenHeight { get; init; }
    public System.Windows.Media.ImageSource? Image { get; init; }
    public System.Windows.Media.Brush? Video { get; init; }
    internal VideoClip? Clip { get; init; }
    public string? VideoPath => IsVideo ? Slide.Path : null;
    public string Look { get; init; } = "";

    public double PhotoX { get; init; }
    public double PhotoY { get; init; }
    public double PhotoWidth { get; init; }
    public double PhotoHeight { get; init; }
    public string Text => Slide.Text;
    public System.Windows.Media.Brush MessageForeground =>
        ViewModels.SlideViewModel.Brush(Slide.MessageColor, System.Windows.Media.Colors.White)!;
    public System.Windows.Media.Brush MessageFill =>
        ViewModels.SlideViewModel.Brush(Slide.MessageBackground, System.Windows.Media.Colors.Black)!;
    public double MessageFontSize { get; init; }
    public double TextTop { get; init; }
    public double TextHeight { get; init; }
    public double LyricsTop { get; init; }
    public double LyricsHeight { get; init; }
    public double BoxOpacity { get; init; }
    public int LyricsLines { get; init; }
    public bool Scrolling { get; init; }
    /// <summary>
    /// Observable, unlike the init-only geometry, so the stage can show or hide the text while the
    /// slide is on screen.
    /// </summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private bool _showText;
    public long FadeMs { get; init; }

    // Where this slide sits in the run's own timeline.
    public long StartMs { get; set; }
    public long SpanMs { get; set; }
    public long PieceMs { get; set; }

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private double _motionScale = 1;
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private double _motionX;
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private double _motionY;
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private long _videoMs;

    /// <summary>Sets the video position and the slide's motion for the given time.</summary>
    public void Animate(long elapsed)
    {
        // The position is clamped to the slide's span and to its piece of the clip. With StartMs
        // 10000, SpanMs 8000, PieceMs 5000, VideoStartMs 2000 and elapsed 17000, the offset is
        // 7000, clamped to 5000, so VideoMs is 7000.
        if (IsVideo)
            VideoMs = Slide.VideoStartMs + Math.Clamp(elapsed - StartMs, 0L, Math.Min(SpanMs, PieceMs));
        // Videos get no motion, and a zero span returns before the fraction below would divide by
        // it.
        if (Slide.Motion == Core.Presentations.SlideMotion.None || IsVideo || SpanMs <= 0)
            return;
        // The fraction of the span already passed; 2000 ms into an 8000 ms span gives 0.25.
        var (scale, dxf, dyf) = Core.Presentations.PresentationLayout.Motion(
            Slide.Motion, (double)(elapsed - StartMs) / SpanMs);
        MotionScale = scale;
        // A message sits over the whole stage; a photo is the box it was fitted into.
        MotionX = dxf * (IsMessage ? ScreenWidth : PhotoWidth);
        MotionY = dyf * (IsMessage ? ScreenHeight : PhotoHeight);
    }
}

/// <summary>
/// A video slide's own clip: decoded by the app where the file needs a codec extension,
/// played through a muted MediaPlayer otherwise.
/// </summary>
sealed class VideoClip
{
    public VideoClip(string path)
    {
        Path = path;
        // On this path only Decoded is assigned and Player stays unset; Close calls it with ?.
        if (Core.Library.VideoCodec.RequiredExtension(path) != null)
        {
            Decoded = new DecodedVideo(path);
            Opened = Decoded.OpenAsync();
            return;
        }
        var player = new System.Windows.Media.MediaPlayer { IsMuted = true, ScrubbingEnabled = true };
        // False when the file has no video or cannot be opened.
        var opened = new TaskCompletionSource<bool>();
        // TrySetResult keeps only the first event; an opened file without a video track also
        // counts as a failure.
        player.MediaOpened += (_, _) => opened.TrySetResult(player.HasVideo);
        player.MediaFailed += (_, _) => opened.TrySetResult(false);
        player.Open(new Uri(path));
        Player = player;
        Opened = opened.Task;
    }

    public string Path { get; }
    public System.Windows.Media.MediaPlayer Player { get; }
    public DecodedVideo? Decoded { get; }
    public Task<bool> Opened { get; }
    /// <summary>
    /// Comes from the decoder when there is one, otherwise from the player's natural size once it
    /// has opened.
    /// </summary>
    public int Width => Decoded?.Width ?? Player.NaturalVideoWidth;
    public int Height => Decoded?.Height ?? Player.NaturalVideoHeight;

    /// <summary>
    /// A decoded clip returns its one shared brush with the stretch changed in place, and rect is
    /// not used there. A played clip gets a new DrawingBrush over the same player on each call.
    /// </summary>
    public System.Windows.Media.Brush CreateBrush(Rect rect, System.Windows.Media.Stretch stretch)
    {
        if (Decoded is { } d)
        {
            d.Brush.Stretch = stretch;
            return d.Brush;
        }
        return new System.Windows.Media.DrawingBrush(new System.Windows.Media.VideoDrawing
        { Player = Player, Rect = rect }) { Stretch = stretch };
    }

    public bool Playing { get; set; }

    public void Close()
    {
        Playing = false;
        Player?.Close();
        Decoded?.Close();
    }
}
