using ZALNEVIK.Core.Effects;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace ZALNEVIK.Audio;

// Microfono + chain di effetti: WASAPI o un canale ASIO del motore.
// Mono dal canale scelto, chain mono→stereo, ascolto sul motore o su un'uscita dedicata.
public sealed class VoiceProcessor : IDisposable
{
    private readonly WasapiCapture? _capture;
    private readonly WaveFormat _captureFormat = null!;
    private readonly AudioEngine? _source;
    private readonly int _channel;
    private readonly VoiceChain _chain;
    private readonly WasapiOut? _out; // uscita dedicata
    // Live buffer o blocco diretto: impostati all'aggancio, letti dal thread audio.
    private volatile LiveBuffer? _live;
    private volatile DirectBlock? _direct; // stessa clock, niente resampling
    private AudioEngine? _engine;
    private volatile bool _disposed;
    private float[] _mono = [];
    private float[] _stereo = [];

    public VoiceProcessor(string inputId, int channel, VoiceOutput output, string outputId, int bufferMs)
    {
        var input = AudioDevices.ResolveExact(inputId, DataFlow.Capture);
        InputDeviceId = input.ID;
        InputName = input.FriendlyName;
        _channel = channel;
        Output = output;
        BufferMs = bufferMs;

        _capture = new WasapiCapture(input, true, bufferMs);

        _captureFormat = _capture.WaveFormat;
        SampleRate = _captureFormat.SampleRate;
        _chain = new VoiceChain(SampleRate);
        _capture.DataAvailable += OnData;
        _capture.RecordingStopped += (_, e) => { if (!_disposed && e.Exception != null) Failed?.Invoke(e.Exception); };

        if (output == VoiceOutput.Device)
        {
            try { _out = OpenDeviceOutput(outputId); }
            catch { _capture.Dispose(); throw; }
        }
    }

    // Microfono ASIO nel mix: clock e campioni del motore, niente secondo driver.
    private VoiceProcessor(AudioEngine engine, AudioDeviceInfo input, int channel,
        VoiceOutput output, string outputId, int bufferMs)
    {
        _source = engine;
        InputDeviceId = input.Id;
        InputName = input.Name;
        _channel = channel;
        Output = output;
        BufferMs = bufferMs;
        SampleRate = engine.Format.SampleRate;
        _chain = new VoiceChain(SampleRate);
        // anche col microfono ASIO l'ascolto puo' andare su un'uscita dedicata
        if (output == VoiceOutput.Device) _out = OpenDeviceOutput(outputId);
    }

    // Microfono da un ingresso ASIO del motore: lo stesso driver dell'audio,
    // niente secondo driver ASIO sullo stesso device fisico.
    public static VoiceProcessor FromEngineInput(
        AudioEngine engine, string inputId, VoiceOutput output, string outputId, int bufferMs)
    {
        if (!CanUseEngineInput(engine, inputId) || !AsioIds.TryParse(inputId, out _, out int ch))
            throw new DeviceMissingException(true);
        var info = engine.AsioInputs.First(i => i.Id == inputId);
        return new VoiceProcessor(engine, info, ch, output, outputId, bufferMs);
    }

    public static bool CanUseEngineInput(AudioEngine engine, string inputId)
    {
        if (!AsioIds.TryParse(inputId, out _, out int ch) || ch < 0) return false;
        return engine.AsioInputs.Any(i => i.Id == inputId);
    }

    public string InputDeviceId { get; }
    public string InputName { get; }
    public VoiceOutput Output { get; }
    public int BufferMs { get; }
    public int SampleRate { get; }
    public VoiceMeters Meters => _chain.Meters;
    public bool Bypass { get => _chain.Bypass; set => _chain.Bypass = value; }

    public event Action<Exception>? Failed;
    public event Action<float[], int>? Processed; // stereo interlacciato, n elementi utili

    public void Apply(VoiceFxSettings settings) => _chain.Apply(settings);
    public void SetLevels(double inputGainDb, double volumeDb) => _chain.SetLevels(inputGainDb, volumeDb);

    // Intonazione sulla voce, semitoni
    public int SongPitch { get => _chain.SongPitch; set => _chain.SongPitch = value; }

    public double ProcessingLatencyMs => _chain.LatencyMs;
    public double? InputLatencyMs => _source?.InputLatencyMs;

    // Aggancio al motore: con l'uscita sul motore la voce entra nel bus.
    // Richiamabile per riagganciare; il microfono ASIO resta legato al suo motore.
    public void Attach(AudioEngine engine)
    {
        // An ASIO microphone gets its samples from its own engine, so attaching to another engine
        // would leave it without input.
        if (_source != null && engine != _source)
            throw new InvalidOperationException("Il microfono ASIO arriva da un altro motore: il processore va ricreato.");
        Detach();
        _engine = engine;
        if (Output == VoiceOutput.None) { engine.Voice = this; return; }
        if (Output == VoiceOutput.Karaoke)
        {
            // Same clock as the engine, so a fixed 100 ms block replaces the resampling live
            // buffer; SampleRate / 10 is 4,800 frames at 48 kHz.
            if (_source != null) _direct = new DirectBlock(SampleRate / 10); // 100 ms di parlato
            else _live = new LiveBuffer(SampleRate, engine.Format.SampleRate);
            // Only with engine output does the voice go into the bus mix; engine.Voice is set in
            // every mode.
            engine.Bus.Voice = this;
        }
        engine.Voice = this;
    }

    // Avvia l'uscita dedicata, poi la cattura o l'aggancio all'ingresso del motore.
    public void Start()
    {
        _out?.Play();
        if (_source != null) _source.InputAvailable += OnEngineInput;
        else _capture?.StartRecording();
    }

    internal void Render(float[] mix, int count)
    {
        var direct = _direct;
        if (direct != null) direct.ReadAdd(mix.AsSpan(0, count), count / 2);
        else _live?.ReadAdd(mix.AsSpan(0, count), count / 2);
    }

    // Stima attacco→ascolto: ingresso, chain, buffer e ritardo d'uscita.
    public double LatencyMs
    {
        get
        {
            if (Output == VoiceOutput.None) return 0;
            var src = _source;
            // ASIO input: driver input latency, chain, then either engine output latency or the
            // dedicated buffer plus live buffer.
            if (src != null) return (src.InputLatencyMs ?? 0)
                + _chain.LatencyMs + (Output == VoiceOutput.Karaoke ? src.OutputLatencyMs ?? 0 : BufferMs + (_live?.LatencyMs ?? 0));
            double bus = BufferMs;
            if (Output == VoiceOutput.Karaoke && _engine != null)
                bus = Math.Max(0, _engine.Bus.FramesRendered - _engine.HeardFrames) * 1000.0 / _engine.Format.SampleRate;
            return BufferMs + _chain.LatencyMs + (_live?.LatencyMs ?? 0) + bus;
        }
    }

    private WasapiOut OpenDeviceOutput(string outputId)
    {
        var dev = AudioDevices.ResolveExact(outputId, DataFlow.Render);
        int rate = dev.AudioClient.MixFormat.SampleRate;
        var live = new LiveBuffer(SampleRate, rate);
        // The dedicated output reads this live buffer, resampled from the mic rate to the device
        // mix rate.
        _live = live;
        var wo = new WasapiOut(dev, AudioClientShareMode.Shared, true, BufferMs);
        try
        {
            wo.PlaybackStopped += (_, e) => { if (!_disposed && e.Exception != null) Failed?.Invoke(e.Exception); };
            wo.Init(new SampleToWaveProvider(new LiveProvider(live, WaveFormat.CreateIeeeFloatWaveFormat(rate, 2))));
            return wo;
        }
        catch { wo.Dispose(); throw; } // nessun WasapiOut orfano se l'init non riesce
    }

    private void OnData(object? sender, WaveInEventArgs e)
    {
        if (_disposed) return;
        // Only the selected channel is taken; _mono may be grown by ToMono and is reused between
        // calls.
        int frames = CaptureFormat.ToMono(e.Buffer, e.BytesRecorded, _captureFormat, _channel, ref _mono);
        if (frames > 0) Process(frames);
    }

    // Ingresso ASIO del motore: il thread audio chiama qui, il processore prende il suo canale.
    private void OnEngineInput(float[] samples, int frames, int channels)
    {
        // A channel index beyond what the driver delivers produces nothing rather than reading out
        // of range.
        if (_disposed || _channel >= channels || frames == 0) return;
        if (_mono.Length < frames) _mono = new float[frames];
        for (int i = 0; i < frames; i++) _mono[i] = samples[i * channels + _channel];
        Process(frames);
    }

    private void Process(int frames)
    {
        // Buffers grow only, so the audio thread does not allocate once sizes settle.
        if (_stereo.Length < 2 * frames) _stereo = new float[2 * frames];
        _chain.Process(_mono.AsSpan(0, frames), _stereo.AsSpan(0, 2 * frames));
        if (Output != VoiceOutput.None)
        {
            var direct = _direct;
            if (direct != null) direct.Write(_stereo.AsSpan(0, 2 * frames));
            else _live?.Write(_stereo.AsSpan(0, 2 * frames));
        }
        // Subscribers get the shared _stereo buffer; only the first n elements are valid, and they
        // are overwritten on the next block.
        Processed?.Invoke(_stereo, 2 * frames);
    }

    private void Detach()
    {
        var engine = _engine;
        if (engine == null) return;
        if (engine.Bus.Voice == this) engine.Bus.Voice = null;
        if (engine.Voice == this) engine.Voice = null;
        _engine = null;
    }

    // Il live buffer e il provider stanno nel processore, non nel view model: chiuso il canale
    // non resta nessuna pipeline audio da smontare altrove.
    private sealed class LiveProvider(LiveBuffer live, WaveFormat format) : ISampleProvider
    {
        private float[] _block = [];
        public WaveFormat WaveFormat => format;
        public int Read(float[] buffer, int offset, int count) // count = float richiesti
        {
            // Odd counts are trimmed so left and right stay paired; the trimmed float is never
            // written.
            count -= count % 2; // stereo completo
            if (_block.Length < count) _block = new float[count];
            live.Read(_block.AsSpan(0, count), count / 2);
            for (int i = 0; i < count; i++) buffer[offset + i] = _block[i];
            return count;
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        // Set first so capture or playback stop events raised during teardown are not reported as
        // failures.
        _disposed = true;
        Detach();
        if (_source != null) _source.InputAvailable -= OnEngineInput;
        if (_capture != null) { try { _capture.StopRecording(); } catch { } _capture.Dispose(); }
        if (_out != null) { try { _out.Stop(); } catch { } _out.Dispose(); }
    }
}
