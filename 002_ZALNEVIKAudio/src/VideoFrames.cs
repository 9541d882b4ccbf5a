using System.Buffers;
using System.Collections.Concurrent;

namespace ZALNEVIK.Audio;

// Corsia video: il fotogramma all'istante d'uscita dell'audio. Un thread decodifica
// in anticipo; un salto indietro o troppo avanti rispetto alla testa di decode chiede un seek,
// che il thread esegue scartando i fotogrammi gia' pronti.
public sealed class VideoFrameReader : IDisposable
{
    private const int Ahead = 3; // fotogrammi d'anticipo: 100 ms a 30
    private const long SeekAheadMs = 1000; // oltre la testa di decode: si chiede un seek

    private readonly string _path;
    private readonly Thread _thread;
    private VideoFrame? _current;
    private long _wantMs;
    private bool _sought;
    private bool _ended;
    private volatile bool _stop;

    private readonly object _lock = new();
    private readonly Queue<VideoFrame> _ready = new();
    private readonly Stack<byte[]> _free = new(); // buffer serviti al playhead, riusati al decode
    private readonly ManualResetEventSlim _opened = new();
    private long _seekMs = -1; // istante richiesto dallo scrub, non ancora lavorato dal thread
    private long _decodedMs = -1; // ultimo fotogramma prodotto, vero anche oltre _sought

    public VideoFrameReader(string path, long startMs)
    {
        _path = path;
        _wantMs = startMs;
        // A start of 0 or less needs no seek, since decode begins at the file head anyway.
        _seekMs = startMs > 0 ? startMs : -1;
        _thread = new Thread(Run) { IsBackground = true, Name = "Video slide" };
        _thread.Start();
    }

    public static bool DecodesAv1 => Dav1dSource.Available;

    public bool IsOpen { get; private set; }
    public int Width { get; private set; }
    public int Height { get; private set; }
    public long DurationMs { get; private set; }
    public bool Failed { get; private set; } // decodificatore assente o file illeggibile

    public bool WaitOpened(TimeSpan timeout) => _opened.Wait(timeout) && IsOpen;

    // playhead: restituisce il fotogramma piu' recente con istante <= ms. Da fermi ms e' lo stesso,
    // in play i fotogrammi stanno oltre il playhead e si consumano al tempo loro.
    public VideoFrame? FrameAt(long ms)
    {
        lock (_lock)
        {
            // Taking the lower of the shown frame and the decode head means a jump back is caught
            // even when frames queued ahead sit past the playhead.
            long cur = Math.Min(_current?.Ms ?? long.MaxValue, _decodedMs);
            // Seek if the playhead went more than 50 ms behind what is shown or more than
            // SeekAheadMs past the decode head; past the end no seek is asked, as it would only
            // hit the end again.
            if (_current != null && ms < cur - 50 || ms > _decodedMs + SeekAheadMs && !_ended)
                if (_seekMs < 0 || Math.Abs(_seekMs - ms) > SeekAheadMs) _seekMs = ms;
            _wantMs = ms;

            // nessun fotogramma o appena dopo un seek: si mostra il primo pronto
            if (_current is null || _sought)
                if (_ready.TryDequeue(out var first))
                {
                    // Replaced pixel buffers go back to _free for the decode thread to reuse; the
                    // frame handed out earlier may have its buffer overwritten later.
                    if (_current != null) _free.Push(_current.Pixels);
                    _current = first;
                    _sought = false;
                }

            while (_ready.TryPeek(out var next) && next.Ms <= ms)
            {
                _ready.Dequeue();
                if (_current != null) _free.Push(_current.Pixels);
                _current = next;
            }
            // sveglia il thread di decode: la coda ha fatto posto o c'e' un seek
            Monitor.PulseAll(_lock);
            return _current;
        }
    }

    // pronto se il decoder e' rotto, finito o gia' arrivato all'istante, senza seek in sospeso
    public bool IsReadyAt(long ms)
    {
        lock (_lock)
            return Failed || _seekMs < 0 && (!_sought || _ready.Count > 0) && (_ended || _decodedMs >= ms);
    }

    private void Run()
    {
        IVideoSource? src = null;
        try
        {
            // Dav1d is tried first; Media Foundation is the fallback for anything Dav1d cannot
            // open.
            src = Dav1dSource.TryOpen(_path) ?? (IVideoSource)new MediaFoundationSource(_path);
            Width = src.Width;
            Height = src.Height;
            DurationMs = src.DurationMs;
            IsOpen = Width > 0 && Height > 0;
            if (!IsOpen) throw new InvalidDataException("video senza dimensioni");
            // _opened is set here and again in finally, so WaitOpened also returns on failure,
            // with IsOpen false.
            _opened.Set();
            Decode(src);
        }
        catch
        {
            Failed = true;
        }
        finally
        {
            _opened.Set();
            src?.Dispose();
        }
    }

    // un fotogramma per giro: il seek richiesto si esegue fuori dal lock
    private void Decode(IVideoSource source)
    {
        long lastSeek = -1;
        while (!_stop)
        {
            long seek;
            lock (_lock)
            {
                // The thread sleeps only with no seek pending and either at end of file or Ahead
                // frames queued beyond the playhead; the 100 ms timeout rechecks _stop.
                while (!_stop && _seekMs < 0 && (_ended || _ready.Count >= Ahead && _decodedMs > _wantMs))
                    Monitor.Wait(_lock, 100);
                if (_stop) return;
                seek = _seekMs;
                _seekMs = -1;
                if (seek >= 0)
                {
                    while (_ready.TryDequeue(out var stale)) _free.Push(stale.Pixels);
                    _ended = false;
                    _sought = true;
                    // The decode head is set to the target at once so FrameAt does not ask for the
                    // same seek again before the first new frame arrives.
                    _decodedMs = seek;
                }
            }
            if (seek >= 0)
            {
                // Seeking runs outside the lock so FrameAt is not blocked during a slow seek.
                source.Seek(seek);
                lastSeek = seek;
            }

            if (!source.Next(out long t, out long endMs))
            {
                lock (_lock) _ended = true;
                continue;
            }
            // Frames that end at or before the seek target are skipped; the first accepted frame
            // clears lastSeek and later ones pass.
            if (lastSeek >= 0 && endMs <= lastSeek) continue; // precedente al salto: scarto i frame in ritardo
            lastSeek = -1;

            int len = source.Width * source.Height * 4;
            byte[] pixels;
            // A recycled buffer is used only if its size matches width × height × 4 (e.g.
            // 1920×1080 → 8,294,400 bytes); an empty array forces a new allocation.
            lock (_lock) pixels = _free.Count > 0 ? _free.Pop() : [];
            if (pixels.Length != len) pixels = new byte[len];
            source.CopyTo(pixels);
            lock (_lock)
            {
                _ready.Enqueue(new VideoFrame(t, pixels, source.Width, source.Height));
                _decodedMs = t;
            }
        }
    }

    public void Dispose()
    {
        _stop = true;
        lock (_lock) Monitor.PulseAll(_lock);
        // Join is bounded to 2 s so a stuck decoder cannot hang disposal.
        _thread.Join(2000);
    }

    public sealed record VideoFrame(long Ms, byte[] Pixels, int Width, int Height);
}

// Il video di una sessione: i fotogrammi catturati e l'audio del bus, scritti insieme
// dall'istante zero della sessione, pause escluse.
public sealed class VideoRecorder : IDisposable
{
    private const int MaxQueuedFrames = 4; // 133 ms di percorso: la cattura non aspetta mai
    private readonly AudioEngine _engine;
    private readonly IReadOnlyList<Output> _outputs; // tutti dagli stessi fotogrammi
    private Thread? _writer;
    private long _start;
    private int _nextFrame;
    private int _framesWritten;
    private int _skipped;

    private readonly ConcurrentQueue<(long Frame, float[] Stereo)> _bus = new();
    private readonly ConcurrentQueue<(int Index, byte[] Pixels)> _frames = new();
    private readonly Core.Recording.RecordingPauses _pauses = new();
    private readonly CancellationTokenSource _stop = new();

    public VideoRecorder(AudioEngine engine, IReadOnlyList<Output> outputs)
    {
        _engine = engine;
        _outputs = outputs;
    }

    public int Width => _outputs[0].Width;
    public int Height => _outputs[0].Height;
    public int FrameBytes => Width * Height * 4;
    public IReadOnlyList<Output> Outputs => _outputs;
    public TimeSpan Elapsed => TimeSpan.FromSeconds(Volatile.Read(ref _framesWritten) / (double)Core.Recording.VideoFrames.Fps);
    public int Skipped => Volatile.Read(ref _skipped);
    public event Action<Exception>? Failed; // l'audio registrato prosegue

    public void Start()
    {
        // Bus frames rendered before Start belong to no video and are cut off in WriteLoop.
        _start = _engine.Bus.FramesRendered;
        _engine.Bus.BlockMixed += OnBusBlock;
        _writer = new Thread(WriteLoop) { IsBackground = true, Name = "Video" };
        _writer.Start();
    }

    public void Pause() => _pauses.Pause(_engine.Bus.FramesRendered);
    public void Resume() => _pauses.Resume(_engine.Bus.FramesRendered);

    // Dal motore: l'istante d'uscita dell'audio in fotogrammi da zero e il fotogramma
    // che gli tocca, date le pause cumulative. -1 se nulla e' da fare qui.
    public int FrameDue()
    {
        // While paused or with MaxQueuedFrames waiting, no frame is asked for, so capture never
        // blocks on the encoder.
        if (_pauses.IsPaused || _frames.Count >= MaxQueuedFrames) return -1;
        long heard = _engine.HeardFrames;
        if (heard < _start) return -1;
        // Heard time minus pauses, at 30 fps: 96,000 kept frames at 48 kHz give frame 60.
        int due = (int)(_pauses.KeptFrames(_start, heard) * Core.Recording.VideoFrames.Fps / _engine.Format.SampleRate);
        // An index already requested returns -1, so each frame is captured once.
        return due < _nextFrame ? -1 : due;
    }

    public void AddFrame(int index, byte[] pixels)
    {
        // il prossimo indice da richiedere, subito: niente fotogrammi duplicati
        _nextFrame = index + 1;
        _frames.Enqueue((index, pixels));
    }

    public void Stop()
    {
        if (_stop.IsCancellationRequested) return;
        _engine.Bus.BlockMixed -= OnBusBlock;
        _stop.Cancel();
        _writer?.Join();
    }

    public void Dispose()
    {
        Stop();
        _stop.Dispose();
    }

    private void OnBusBlock(float[] mix, int count) =>
        _bus.Enqueue((_engine.Bus.FramesRendered, mix.AsSpan(0, count).ToArray()));

    // Se l'encoder non regge il passo, i fotogrammi mancanti si rimpiazzano con copie del
    // precedente quando arriva il successivo
    private void WriteLoop()
    {
        VideoFiles? files = null;
        byte[]? last = null;
        int lastIndex = -1;
        try
        {
            int rate = _engine.Format.SampleRate;
            files = new VideoFiles(_outputs, rate);
            var postLimit = new Core.Mixing.PeakLimiter(rate, 0.9661f, 150.0);
            while (true)
            {
                bool stopping = _stop.IsCancellationRequested;
                while (_bus.TryDequeue(out var slice))
                {
                    // The limiter runs on every slice, including dropped parts, so its state
                    // follows the bus without gaps.
                    postLimit.Process(slice.Stereo, 2);
                    // audio mixato prima dell'avvio: si scarta
                    long start = Math.Max(slice.Frame, _start);
                    // Frames after _start in this interleaved stereo slice; skip is the offset of
                    // the first kept one.
                    int frames = (int)(slice.Frame + slice.Stereo.Length / 2 - start);
                    if (frames <= 0) continue;
                    int skip = (int)(start - slice.Frame);
                    foreach (var (offset, count) in _pauses.Kept(start, frames))
                        files.WriteAudio(slice.Stereo.AsSpan(2 * (skip + offset), 2 * count));
                }

                bool wrote = false;
                while (_frames.TryDequeue(out var frame))
                {
                    wrote = true;
                    if (last != null)
                        // buchi fino a 30, ~1 s: spreco plausibile, piu' no (evita disastro RAM)
                        for (int gap = Math.Max(lastIndex + 1, frame.Index - 30); gap < frame.Index; gap++)
                        {
                            WriteFrame(files, last, gap);
                            Interlocked.Increment(ref _skipped);
                        }
                    // Frame buffers are assumed rented from ArrayPool; each is returned once after
                    // its last reuse as filler. last takes the new buffer before the write, so a
                    // write that fails leaves finally to return that one, not the returned one.
                    if (last != null) ArrayPool<byte>.Shared.Return(last);
                    (last, lastIndex) = (frame.Pixels, frame.Index);
                    WriteFrame(files, frame.Pixels, frame.Index);
                }

                // The stop flag is read before draining, so blocks and frames queued before Stop
                // are still written.
                if (stopping && _bus.IsEmpty && _frames.IsEmpty) break;
                if (!wrote) Thread.Sleep(5);
            }
        }
        catch (Exception ex) { Failed?.Invoke(ex); }
        finally
        {
            if (last != null) ArrayPool<byte>.Shared.Return(last);
            // fotogrammi rimasti in coda e mai scritti: i buffer tornano al pool
            while (_frames.TryDequeue(out var left)) ArrayPool<byte>.Shared.Return(left.Pixels);
            // finalizza i file anche dopo un errore; un errore qui si segnala, non esce dal thread
            try { files?.Dispose(); }
            catch (Exception ex) { Failed?.Invoke(ex); }
        }
    }

    private void WriteFrame(VideoFiles files, byte[] pixels, int index)
    {
        files.WriteFrame(pixels, index);
        Volatile.Write(ref _framesWritten, index + 1);
    }

    public sealed record Output(string Path, int Width, int Height);
}
