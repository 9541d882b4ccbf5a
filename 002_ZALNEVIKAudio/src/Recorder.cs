/*
 * Records the bus mix, a microphone or system loopback into a 16-bit stereo file, and also
 * provides SilenceScanner, which streams archive files through SilenceTrim or Loudness. Start
 * resolves the route through PlanRoute and attaches to the voice processor or a WASAPI device. It
 * then measures output latency, opens the sink and subscribes to the bus before it starts the
 * writer thread. Audio callbacks only copy blocks into two concurrent queues. WriteLoop drains
 * those queues every 20 ms, aligns the microphone to bus frames in Mix mode, drops paused ranges,
 * pads silent loopback gaps and converts samples to 16-bit. Stop detaches everything and joins the
 * thread, and Dispose relies on it.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using NAudio.CoreAudioApi;
using NAudio.Lame;
using NAudio.MediaFoundation;
using NAudio.Wave;
using ZALNEVIK.Core.Midi;
using ZALNEVIK.Core.Mixing;
using ZALNEVIK.Core.Recording;

namespace ZALNEVIK.Audio;

/// <summary>Registra in WAV stereo 16 bit se il percorso finisce in .wav, altrimenti in MP3 192 kbps.
///
/// <para>Legge il mix del bus, il microfono (dal processore voce o da un dispositivo WASAPI) o il loopback.
/// Il microfono viene portato sulla data del bus da uno <see cref="StreamAligner"/> e sommato al mix.</para>
///
/// <para>La scrittura gira su un thread suo, così il disco e l'MP3 non fermano il ciclo audio.</para>
///
/// <para>Se LAME non c'è si scrive WAV e lo si converte in MP3 alla chiusura; se anche la conversione
/// fallisce resta il WAV.</para></summary>
public sealed class Recorder : IDisposable
{
    /// <summary>
    /// Kilobits per second, passed to the LAME writer.
    /// </summary>
    public const int BitRate = 192;

    readonly AudioEngine _engine;

    readonly RecordingSource _source;
    readonly float _micGain;
    /// <summary>
    /// Start replaces this with the voice processor's own input and processing latency when the
    /// processor is used.
    /// </summary>
    double _micLatencyMs;
    WasapiCapture? _device;
    VoiceProcessor? _voice;
    RecordingKind _kind;
    bool _busWithoutVoice;
    int _captureRate;
    Thread? _writer;
    /// <summary>
    /// The writer thread adds to this with Interlocked, and Elapsed reads it from other threads.
    /// </summary>
    long _framesWritten;
    /// <summary>
    /// This counts frames already rendered but not yet heard (or played, for loopback) when Start
    /// runs; it is subtracted from the render counter to date captured audio.
    /// </summary>
    long _outputLatencyFrames;
    public static readonly TimeSpan NoInputTimeout = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Bus blocks carry their first frame on the render counter, and capture chunks carry their end
    /// frame on that same timeline.
    /// </summary>
    readonly ConcurrentQueue<(long frame, float[] stereo)> _bus = new();
    readonly ConcurrentQueue<(float[] stereo, long end)> _capture = new();
    readonly CancellationTokenSource _stop = new();
    readonly RecordingPauses _pauses = new();

    public Recorder(AudioEngine engine, RecordingSource source, string path, double micGainDb = 0, double micLatencyMs = 20)
    {
        _engine = engine;
        _source = source;
        Path = path;
        // Converts decibels to a linear factor: 0 dB gives 1, and 6 dB gives about 1.995.
        _micGain = (float)Math.Pow(10, micGainDb / 20);
        _micLatencyMs = micLatencyMs;
    }

    public string Path { get; private set; }

    public int SampleRate { get; private set; }

    /// <summary>
    /// Elapsed stays zero until Start sets SampleRate.
    /// </summary>
    public TimeSpan Elapsed => SampleRate != 0
        ? TimeSpan.FromSeconds((double)Interlocked.Read(ref _framesWritten) / SampleRate)
        : TimeSpan.Zero;

    public bool IsPaused => _pauses.IsPaused;

    /// <summary>
    /// Pauses are marked on the bus render counter, the timeline that WriteLoop checks with
    /// Contains and Kept.
    /// </summary>
    public void Pause() => _pauses.Pause(_engine.Bus.FramesRendered);

    public void Resume() => _pauses.Resume(_engine.Bus.FramesRendered);

    public event Action<Exception>? Failed;

    /// <summary>
    /// Start is meant to run once, and its order matters: the route, capture source, rate and
    /// latency must all be known before the sink opens and the callbacks begin to feed the queues.
    /// </summary>
    public void Start()
    {
        var voice = _engine.Voice;
        var route = PlanRoute(_source.Kind, voice?.Output, voice is not null && SameMicrophone(voice));
        _kind = route.Kind;
        _busWithoutVoice = route.BusWithoutVoice;
        if (route.UseVoice) _voice = voice;

        // Player and Mix take audio from the bus; Input and Loopback take it only from capture.
        bool fromBus = _kind is RecordingKind.Player or RecordingKind.Mix;
        if (_voice is { } processor)
        {
            _captureRate = processor.SampleRate;
            _micLatencyMs = (processor.InputLatencyMs ?? _micLatencyMs) + processor.ProcessingLatencyMs;
            processor.Processed += OnVoice;
        }
        else if (_kind != RecordingKind.Player)
        {
            // Player never opens a device, and loopback captures a render device rather than a
            // capture device.
            bool loopback = _source.Kind == RecordingKind.Loopback;
            var device = AudioDevices.Resolve(_source.DeviceId, loopback ? DataFlow.Render : DataFlow.Capture);
            _device = loopback ? new WasapiLoopbackCapture(device) : new WasapiCapture(device);
            var format = _device.WaveFormat;
            _device.DataAvailable += (_, e) =>
            {
                if (e.BytesRecorded == 0) return;
                // The chunk is stamped with what was being heard when it arrived: the render
                // counter minus the output latency.
                long end = _engine.Bus.FramesRendered - _outputLatencyFrames;
                _capture.Enqueue((CaptureFormat.ToStereo(e.Buffer, e.BytesRecorded, format), end));
            };
            _device.RecordingStopped += (_, e) =>
            {
                if (e.Exception is not null) Failed?.Invoke(e.Exception);
            };
            _captureRate = format.SampleRate;
        }

        // Input and Loopback files keep the device's own rate, while bus recordings use the engine
        // rate.
        SampleRate = fromBus ? _engine.Format.SampleRate : _captureRate;
        // For example, with 48,000 frames rendered and 46,080 heard, the latency is 1,920 frames
        // (40 ms at 48 kHz); negative results are clamped to zero.
        _outputLatencyFrames = Math.Max(0L, _engine.Bus.FramesRendered
            - (_kind == RecordingKind.Loopback ? _engine.PlayedFrames : _engine.HeardFrames));
        var sink = OpenSink();
        // When the bus must come without voice, the voice reaches the file only through OnVoice
        // and the aligner, so the bus is tapped before the voice is mixed in.
        if (fromBus && _busWithoutVoice) _engine.Bus.BlockBeforeVoice += OnBusBlockBeforeVoice;
        else if (fromBus) _engine.Bus.BlockRendered += OnBusBlock;
        _device?.StartRecording();
        _writer = new Thread(() => WriteLoop(sink))
        {
            IsBackground = true,
            Name = "Registrazione",
            Priority = ThreadPriority.AboveNormal
        };
        _writer.Start();
    }

    /// <summary>
    /// The cancellation flag makes repeated Stop calls do nothing. Handlers are detached first so
    /// that the queues stop growing, and Join waits for the final flush and for the sink to close.
    /// </summary>
    public void Stop()
    {
        if (_stop.IsCancellationRequested) return;
        _engine.Bus.BlockRendered -= OnBusBlock;
        _engine.Bus.BlockBeforeVoice -= OnBusBlockBeforeVoice;
        if (_voice is not null) _voice.Processed -= OnVoice;
        try { _device?.StopRecording(); } catch { }
        _stop.Cancel();
        _writer?.Join();
    }

    /// <summary>
    /// Stop joins the writer before the device and token source are disposed.
    /// </summary>
    public void Dispose()
    {
        Stop();
        _device?.Dispose();
        _stop.Dispose();
    }

    /// <summary>
    /// The count is interleaved floats, so the block holds count/2 frames, and the counter has
    /// already moved past it: with FramesRendered at 96,000 and count 1,024, the block starts at
    /// 95,488.
    /// </summary>
    void OnBusBlock(float[] mix, int count) =>
        _bus.Enqueue((_engine.Bus.FramesRendered - count / 2, mix.AsSpan(0, count).ToArray()));

    /// <summary>
    /// Unlike OnBusBlock, this handler stamps the block with the current counter as it stands.
    /// </summary>
    void OnBusBlockBeforeVoice(float[] mix, int count) =>
        _bus.Enqueue((_engine.Bus.FramesRendered, mix.AsSpan(0, count).ToArray()));

    /// <summary>Sceglie cosa registrare davvero: in Karaoke il bus porta con sé il microfono del processore
    /// voce; con lo stesso microfono del processore si usa la sua uscita invece di aprirne un altro.</summary>
    public static RecordingRoute PlanRoute(RecordingKind requested, VoiceOutput? voiceOutput, bool sameMic)
    {
        // For example, Mix in Karaoke with the same microphone gives (Mix, true, true); a Player
        // request outside Karaoke passes through unchanged as (Player, false, false).
        bool karaoke = voiceOutput == VoiceOutput.Karaoke;
        return requested switch
        {
            RecordingKind.Player when karaoke => new RecordingRoute(RecordingKind.Mix, true, true),
            RecordingKind.Mix when voiceOutput.HasValue && sameMic => new RecordingRoute(RecordingKind.Mix, true, karaoke),
            RecordingKind.Input when voiceOutput.HasValue && sameMic => new RecordingRoute(RecordingKind.Input, true, false),
            _ => new RecordingRoute(requested, false, false)
        };
    }

    void OnVoice(float[] stereo, int count) =>
        _capture.Enqueue((stereo.AsSpan(0, count).ToArray(), _engine.Bus.FramesRendered - _outputLatencyFrames));

    /// <summary>
    /// If the device cannot be resolved the result is false, so Start opens its own capture or
    /// takes the non-voice route.
    /// </summary>
    bool SameMicrophone(VoiceProcessor voice)
    {
        try
        {
            return AudioDevices.Resolve(_source.DeviceId, DataFlow.Capture).ID == voice.InputDeviceId;
        }
        catch
        {
            return false;
        }
    }

    void WriteLoop(Sink sink)
    {
        try
        {
            var aligner = _kind == RecordingKind.Mix
                ? new StreamAligner(_captureRate, SampleRate, _micLatencyMs)
                : null;
            var pending = new List<float>();
            // A value of -1 means no bus audio has arrived yet. After the first block, the
            // position only advances by the frames consumed, so later block stamps are not read.
            long pendingFrame = -1;
            var clock = Stopwatch.StartNew();
            var lastInput = TimeSpan.Zero;
            bool gotInput = false;
            long filled = 0;
            float[] mic = [];
            while (true)
            {
                bool stopping = _stop.IsCancellationRequested;
                // Each chunk resets the silence clock and the count of padded frames.
                while (_capture.TryDequeue(out var chunk))
                {
                    gotInput = true;
                    lastInput = clock.Elapsed;
                    filled = 0;
                    // Without an aligner, a chunk is written directly unless it falls in a pause;
                    // adding the latency back maps its stamp onto the render counter where the
                    // pauses were marked.
                    if (aligner is not null) aligner.Push(chunk.stereo, chunk.end);
                    else if (!_pauses.Contains(chunk.end + _outputLatencyFrames)) Write(sink, chunk.stereo);
                }
                while (_bus.TryDequeue(out var block))
                {
                    if (pendingFrame < 0) pendingFrame = block.frame;
                    pending.AddRange(block.stereo);
                }
                if (pending.Count > 0)
                {
                    int frames = pending.Count / 2;
                    // Bus audio is held until the microphone covers it, but never more than half a
                    // second. With a rate of 48,000, pendingFrame 100,000, 30,000 frames pending
                    // and the mic available up to 110,000, the result is max(110,000, 106,000) −
                    // 100,000 = 10,000 frames. When stopping, everything pending is flushed.
                    if (aligner is not null && !stopping)
                        frames = (int)Math.Clamp(
                            Math.Max(aligner.AvailableUntil(), pendingFrame + frames - SampleRate / 2) - pendingFrame,
                            0L, (long)frames);
                    if (frames > 0)
                    {
                        var mix = pending.GetRange(0, 2 * frames).ToArray();
                        if (aligner is not null)
                        {
                            if (mic.Length < mix.Length) mic = new float[mix.Length];
                            aligner.Read(pendingFrame, mic.AsSpan(0, mix.Length));
                            for (int i = 0; i < mix.Length; i++)
                                mix[i] += mic[i] * _micGain;
                        }
                        // Kept yields the offset and count of each span of this block that lies
                        // outside a pause.
                        foreach (var (offset, count) in _pauses.Kept(pendingFrame, frames))
                            Write(sink, mix.AsSpan(2 * offset, 2 * count));
                        pending.RemoveRange(0, 2 * frames);
                        pendingFrame += frames;
                    }
                }
                // Il loopback tace quando non suona niente: si riempie il buco di silenzio.
                var silence = clock.Elapsed - lastInput;
                // After 200 ms without data, the gap is padded less a 50 ms margin, minus what is
                // already padded: 300 ms of silence at 48 kHz gives 12,000 frames. While paused,
                // the padding is counted but not written.
                if (_kind == RecordingKind.Loopback && gotInput && silence > TimeSpan.FromMilliseconds(200))
                {
                    long missing = (long)((silence.TotalSeconds - 0.05) * SampleRate) - filled;
                    if (missing > 0)
                    {
                        if (!_pauses.IsPaused) Write(sink, new float[2 * missing]);
                        filled += missing;
                    }
                }
                // This guard applies only before the first chunk ever arrives, and Player is
                // exempt because it never captures.
                if (!stopping && _kind != RecordingKind.Player && !gotInput && clock.Elapsed > NoInputTimeout)
                    throw new NoAudioInputException(_kind == RecordingKind.Loopback);
                // Breaking after a full pass means the last drain and flush run with stopping set.
                if (stopping) break;
                Thread.Sleep(20);
            }
            sink.Close();
        }
        catch (Exception ex)
        {
            // On failure the sink is still closed, so the file is usable, and Failed is raised on
            // the writer thread.
            try { sink.Close(); } catch { }
            Failed?.Invoke(ex);
        }
        // Path is updated even after a failure, because the sink may have ended up as .wav instead
        // of .mp3.
        Path = sink.FinalPath;
    }

    void Write(Sink sink, ReadOnlySpan<float> stereo)
    {
        sink.Write(stereo);
        Interlocked.Add(ref _framesWritten, stereo.Length / 2);
    }

    Sink OpenSink()
    {
        var format = new WaveFormat(SampleRate, 16, 2);
        // A .wav path writes WAV directly; otherwise LAME is tried, and if it cannot be created, a
        // .wav is written beside the path with the original path kept as the conversion target.
        if (Path.EndsWith(".wav", StringComparison.OrdinalIgnoreCase))
            return new Sink(new WaveFileWriter(Path, format), Path, null);
        try
        {
            return new Sink(new LameMP3FileWriter(Path, format, BitRate, (ID3TagData?)null), Path, null);
        }
        catch (Exception)
        {
            var wav = System.IO.Path.ChangeExtension(Path, ".wav");
            return new Sink(new WaveFileWriter(wav, format), wav, Path);
        }
    }

    /// <summary>Stream e cosa restituire. Senza LAME il MP3 passa per .wav e si converte a Close.</summary>
    sealed class Sink(Stream stream, string path, string? convertTo)
    {
        byte[] _bytes = [];
        public string FinalPath { get; private set; } = path;
        public void Write(ReadOnlySpan<float> stereo)
        {
            var needed = stereo.Length * 2;
            if (_bytes.Length < needed) _bytes = new byte[needed];
            for (int i = 0; i < stereo.Length; i++)
            {
                // Samples are clamped, scaled and stored low byte first: 0.5 becomes 16383
                // (0x3FFF), written as 0xFF then 0x3F.
                var s = (short)(Math.Clamp(stereo[i], -1f, 1f) * 32767f);
                _bytes[2 * i] = (byte)s;
                _bytes[2 * i + 1] = (byte)(s >> 8);
            }
            stream.Write(_bytes, 0, needed);
        }

        public void Close()
        {
            // The stream is disposed first so that the WAV is complete before it is read for
            // conversion.
            stream.Dispose();
            if (convertTo is null) return;
            try
            {
                MediaFoundationApi.Startup();
                // Only after a successful encode is the WAV deleted and FinalPath switched; any
                // failure leaves the WAV as the result.
                using (var wav = new WaveFileReader(path)) MediaFoundationEncoder.EncodeToMp3(wav, convertTo, 192000);
                File.Delete(path);
                FinalPath = convertTo;
            }
            catch { }
        }
    }
}

/// <summary>Analisi dei file dell'archivio: dove inizia e finisce il suono, e quanto è forte.</summary>
public static class SilenceScanner
{
    /// <summary>Inizio e fine del contenuto sonoro, in ms. La soglia è quella del SilenceTrim.</summary>
    public static (long Start, long End) Scan(string path, CancellationToken cancel = default)
    {
        if (MidiFile.IsMidiPath(path))
        {
            // MIDI files are measured from their events, with no audio decoding.
            return SilenceTrim.ForMidi(MidiFile.Load(path));
        }
        using var file = ArchiveAudioReader.Open(path);
        var reader = (ISampleProvider)file;
        var trim = new SilenceTrim(reader.WaveFormat.SampleRate, reader.WaveFormat.Channels);
        // The buffer holds one second of samples, and cancellation is checked after each read.
        var buffer = new float[reader.WaveFormat.SampleRate * reader.WaveFormat.Channels];
        int read;
        while ((read = reader.Read(buffer, 0, buffer.Length)) > 0)
        {
            cancel.ThrowIfCancellationRequested();
            trim.Add(buffer.AsSpan(0, read));
        }
        return trim.Result();
    }

    /// <summary>Loudness integrato del file, in LUFS, null se è più silenzioso della gate.</summary>
    public static double? ScanLoudness(string path)
    {
        using var file = ArchiveAudioReader.Open(path);
        var reader = (ISampleProvider)file;
        var loudness = new Loudness(reader.WaveFormat.SampleRate, reader.WaveFormat.Channels);
        var buffer = new float[reader.WaveFormat.SampleRate * reader.WaveFormat.Channels];
        int read;
        while ((read = reader.Read(buffer, 0, buffer.Length)) > 0)
            loudness.Add(buffer.AsSpan(0, read));
        return loudness.Lufs();
    }

    /// <summary>Solo l'inizio, fermandosi al primo campione sonoro.</summary>
    public static long ScanStart(string path)
    {
        using var file = ArchiveAudioReader.Open(path);
        var reader = (ISampleProvider)file;
        var trim = new SilenceTrim(reader.WaveFormat.SampleRate, reader.WaveFormat.Channels);
        // Reading uses 100 ms buffers and stops as soon as SilenceTrim reports a start; a file
        // with no sound returns 0.
        var buffer = new float[reader.WaveFormat.SampleRate / 10 * reader.WaveFormat.Channels];
        int read;
        while (trim.StartMs is null && (read = reader.Read(buffer, 0, buffer.Length)) > 0)
            trim.Add(buffer.AsSpan(0, read));
        return trim.StartMs ?? 0;
    }

    /// <summary>La fine del suono, non del file. Legge solo la coda, raddoppiandola finché non trova suono
    /// o non arriva all'inizio del file.</summary>
    public static long ScanEnd(string path)
    {
        using var file = ArchiveAudioReader.Open(path);
        var reader = (ISampleProvider)file;
        int rate = reader.WaveFormat.SampleRate, channels = reader.WaveFormat.Channels;
        var buffer = new float[rate / 10 * channels];
        long total = (long)file.TotalTime.TotalMilliseconds;
        // Starting with a 10 s tail that doubles each round: for a 60 s file whose sound ends
        // 7,000 ms into a 10,000 ms tail, the result is 60,000 − 3,000 = 57,000.
        long tail = 10000;
        while (true)
        {
            long from = Math.Max(0, total - tail);
            file.CurrentTime = TimeSpan.FromMilliseconds(from);
            var trim = new SilenceTrim(rate, channels);
            long read = 0;
            int n;
            while ((n = reader.Read(buffer, 0, buffer.Length)) > 0) { trim.Add(buffer.AsSpan(0, n)); read += n; }
            // The length comes from the samples actually read rather than the tail that was
            // requested.
            long length = read / channels * 1000 / rate;
            long? sound = trim.SoundEndMs();
            if (sound is long s) return Math.Max(0, total - Math.Max(0, length - s));
            // Once the whole file has been read without sound, the full duration is returned.
            if (from == 0) return total;
            tail *= 2;
        }
    }
}
