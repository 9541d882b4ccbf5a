using ZALNEVIK.Audio.Midi;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.Asio;
using NAudio.Wave.SampleProviders;

namespace ZALNEVIK.Audio;

/// <summary>
/// Motore audio: cinque mazzi (due principali, due di sottofondo e uno per il video), un mix
/// master e un'uscita a bassa latenza (WASAPI in shared mode, oppure ASIO quando c'è una scheda
/// professionale). La cadenza è quella del dispositivo. La timeline è la posizione
/// dell'orologio d'uscita.
/// </summary>
public sealed class AudioEngine : IDisposable
{
    public const int DefaultLatencyMs = 80;

    private readonly WasapiOut? _out;
    private readonly NAudio.Wave.AsioOut? _asio;
    private readonly OutputClock? _clock;        // null in modalità offline
    private float[] _asioIn = [];                // lettura del buffer ASIO in ingresso, riusata
    // Canali d'ingresso ASIO aperti al massimo.
    private const int MaxAsioInputs = 8;
    private volatile bool _disposed;

    /// <param name="deviceId">Id del dispositivo (MMDevice.ID), nullo per il predefinito.</param>
    public AudioEngine(string? deviceId = null, int latencyMs = DefaultLatencyMs)
        : this(AudioDevices.Resolve(deviceId, DataFlow.Render), latencyMs) { }

    /// <summary>Apre il motore sull'uscita WASAPI indicata.</summary>
    private AudioEngine(MMDevice device, int latencyMs)
        : this(device.ID, device.FriendlyName, device.AudioClient.MixFormat.SampleRate, false)
    {
        // Event sync mode in shared mode; the latency is a request passed to WASAPI.
        _out = new WasapiOut(device, AudioClientShareMode.Shared, true, latencyMs);
        // LastError is set even during Dispose, but the event is raised only while the engine is
        // live.
        _out.PlaybackStopped += (_, e) =>
        {
            LastError = e.Exception;
            if (!_disposed)
                DeviceStopped?.Invoke(this, e.Exception);
        };
        // The bus is float; SampleToWaveProvider gives WASAPI the byte stream it reads.
        _out.Init(new SampleToWaveProvider(Bus));
        // L'orologio d'uscita segue la posizione riportata da WASAPI.
        _clock = new OutputClock(OutputClock.WasapiPosition(_out, Format.SampleRate),
            Format.SampleRate, () => Bus.FramesRendered, DefaultLatencyMs);
        // Play comes last, once the clock exists, because the render callback can start right
        // away.
        _out.Play();
    }

    /// <summary>
    /// Apre il motore sull'uscita ASIO indicata (il nome è quello di
    /// <c>AsioOut.GetDriverNames()</c>); lancia se il driver non è utilizzabile.
    /// </summary>
    public static AudioEngine CreateAsio(string driverName)
    {
        var asio = new NAudio.Wave.AsioOut(driverName);
        int rate;
        try
        {
            // La cadenza corrente del driver, altrimenti 48 kHz se supportata, infine 44,1 kHz.
            rate = AsioDriverInfo.SampleRate(asio)
                 ?? (asio.IsSampleRateSupported(48000) ? 48000 : 44100);
        }
        catch
        {
            // The driver is open from here on: if choosing the rate fails, it is released before
            // rethrowing.
            asio.Dispose();
            throw;
        }
        return new AudioEngine(asio, driverName, rate);
    }

    /// <summary>Uscita ASIO: l'orologio d'uscita è la posizione del driver, al netto della latenza.</summary>
    private AudioEngine(NAudio.Wave.AsioOut asio, string driverName, int rate)
        : this(AsioIds.Output(driverName), "ASIO: " + driverName, rate, false)
    {
        _asio = asio;
        try
        {
            // All this runs after the shared constructor, so Bus already exists when InitAsio
            // wires it to the driver.
            InitAsio(asio, driverName, rate,
                out var inputNames, out double inputLatencyMs, out int outputLatency);
            AsioInputs = inputNames;
            InputLatencyMs = inputLatencyMs;
            // Driver latency in frames becomes milliseconds, e.g. 256 frames at 48000 Hz is about
            // 5.33 ms.
            OutputLatencyMs = outputLatency * 1000.0 / rate;
            // Position heard = frames rendered minus the output latency, floored at 0 until the
            // first buffers have gone through.
            _clock = new OutputClock(() => Math.Max(0, Bus.FramesRendered - outputLatency),
                rate, () => Bus.FramesRendered, DefaultLatencyMs);
            asio.Play();
        }
        catch
        {
            // Dispose also releases the driver and the decks if the start fails halfway.
            Dispose();
            throw;
        }
    }

    /// <summary>Inizializza il driver e i canali d'ingresso; serve entrambe le direzioni.</summary>
    private void InitAsio(NAudio.Wave.AsioOut asio, string driverName, int rate,
        out IReadOnlyList<AudioDeviceInfo> inputNames, out double inputLatencyMs,
        out int outputLatency)
    {
        // At most 8 input channels are opened, however many the driver offers.
        int inputChannels = Math.Min(asio.DriverInputChannelCount, MaxAsioInputs);
        asio.InitRecordAndPlayback(new SampleToWaveProvider(Bus), inputChannels, rate);
        var names = new List<AudioDeviceInfo>();
        for (int i = 0; i < inputChannels; i++)
            names.Add(new AudioDeviceInfo(AsioIds.Input(driverName, i),
                "ASIO: " + asio.AsioInputChannelName(i), false, true));
        inputNames = names;
        outputLatency = asio.PlaybackLatency;
        // With no input latency from the driver, the output latency is used; both in frames,
        // converted to milliseconds.
        inputLatencyMs = (AsioDriverInfo.InputLatency(asio) ?? outputLatency) * 1000.0 / rate;
        // The handler is attached only when there are inputs, since with none there is nothing to
        // read.
        if (inputChannels > 0)
            asio.AudioAvailable += OnAsioInput;
        asio.PlaybackStopped += (_, e) =>
        {
            LastError = e.Exception;
            if (!_disposed)
                DeviceStopped?.Invoke(this, e.Exception);
        };
        // Raised only while the engine is live: the listener must reopen the engine itself, not
        // reuse this one.
        asio.DriverResetRequest += (_, _) =>
        {
            if (!_disposed)
                DriverResetRequested?.Invoke();
        };
    }

    // Il buffer ASIO non va trattenuto oltre il callback: si copia e si passa all'ascoltatore.
    private void OnAsioInput(object? sender, AsioAudioAvailableEventArgs e)
    {
        int channels = e.InputBuffers.Length;
        int count = e.SamplesPerBuffer * channels;
        // The buffer only grows, so the audio callback does not allocate once it is big enough.
        if (_asioIn.Length < count)
            _asioIn = new float[count];
        try { e.GetAsInterleavedSamples(_asioIn); }
        catch (Exception ex)
        {
            // After a conversion error the handler detaches itself, so it does not fail on every
            // callback.
            if (sender is NAudio.Wave.AsioOut aso)
                aso.AudioAvailable -= OnAsioInput;
            LastError = ex;
            return;
        }
        // Listeners get the shared buffer: it is valid only during the call and is overwritten by
        // the next one.
        InputAvailable?.Invoke(_asioIn, e.SamplesPerBuffer, channels);
    }

    /// <summary>
    /// Costruzione comune: formato, mazzi e bus master.
    /// </summary>
    private AudioEngine(string deviceId, string deviceName, int rate, bool offline)
    {
        DeviceId = deviceId;
        DeviceName = deviceName;
        IsOffline = offline;
        Format = WaveFormat.CreateIeeeFloatWaveFormat(rate, 2);
        // The order of the indices matters: 0-1 main, 2-3 background, 4 video, the same as the
        // public properties.
        var decks = new[] { CreateDeck(0, rate, offline), CreateDeck(1, rate, offline) };
        var background = new[]
        {
            CreateDeck(2, rate, offline), CreateDeck(3, rate, offline),
        };
        Decks = decks;
        BackgroundDecks = background;
        var video = CreateDeck(4, rate, offline);
        VideoDeck = video;
        // The bus gets every deck, including the video one, in index order.
        var all = new Deck[1 + decks.Length + background.Length];
        int i = 0;
        foreach (var d in decks) all[i++] = d;
        foreach (var d in background) all[i++] = d;
        all[i] = video;
        Bus = new MasterBus(Format, all);
    }

    /// <summary>
    /// The deck gets FrameToWallMs, which reads _clock; the clock is created only after this
    /// constructor.
    /// </summary>
    private Deck CreateDeck(int index, int rate, bool offline)
        => new(index, rate, 2, FrameToWallMs, offline);

    /// <summary>
    /// Apre il motore in modalità non in tempo reale, per il rendering da riga di comando: quanto
    /// suona viene estratto con <see cref="Render"/> invece di essere scritto sulla scheda.
    /// </summary>
    public static AudioEngine CreateOffline(int sampleRate = 48000) => new(string.Empty, string.Empty, sampleRate, true);

    /// <summary>Vero in modalità offline: niente uscita né orologio.</summary>
    public bool IsOffline { get; }

    /// <summary>
    /// Estrae i prossimi <paramref name="frames"/> frame (float, intercalati): nella modalità
    /// offline guida l'avanzamento di tutto ciò che suona, nel tempo reale l'uscita lo fa da sola.
    /// </summary>
    public void Render(float[] buffer, int frames)
    {
        if (!IsOffline)
            throw new InvalidOperationException("Render vale solo per il motore senza scheda.");
        // Count in samples: frames times the two stereo channels.
        Bus.Read(buffer, 0, frames * 2);
    }

    /// <summary>Lo stream d'uscita si è fermato da solo (dispositivo rimosso, altro programma in
    /// esclusiva...): va riaperto.</summary>
    public event EventHandler<Exception?>? DeviceStopped;

    /// <summary>Il driver ASIO chiede la riapertura (cambio impostazioni nel pannello):
    /// chi è in ascolto lo riapre.</summary>
    public event Action? DriverResetRequested;

    /// <summary>Campioni in ingresso dal driver ASIO: buffer intercalato, campioni per canale, canali.</summary>
    public event Action<float[], int, int>? InputAvailable;

    /// <summary>Il motore usa il dispositivo ASIO, non WASAPI.</summary>
    public bool IsAsio => _asio is not null;

    /// <summary>Canali d'ingresso del driver ASIO, nell'ordine dei numeri di porta.</summary>
    public IReadOnlyList<AudioDeviceInfo> AsioInputs { get; } = [];

    /// <summary>Latenza d'ingresso del driver ASIO, in millisecondi.</summary>
    public double? InputLatencyMs { get; }

    /// <summary>Latenza d'uscita del driver ASIO, in millisecondi.</summary>
    public double? OutputLatencyMs { get; }

    /// <summary>Mostra il pannello di controllo del driver ASIO, se c'è.</summary>
    public void ShowAsioControlPanel() => _asio?.ShowControlPanel();

    /// <summary>
    /// Eccezione dell'ultimo arresto dello stream (<see cref="DeviceStopped"/>) o dell'ultimo
    /// errore d'ingresso ASIO, se c'è.
    /// </summary>
    public Exception? LastError { get; private set; }

    /// <summary>Identificativo del dispositivo d'uscita.</summary>
    public string DeviceId { get; }
    /// <summary>Nome del dispositivo d'uscita.</summary>
    public string DeviceName { get; }

    public WaveFormat Format { get; }
    /// <summary>I mazzi principali (indici 0 e 1).</summary>
    public IReadOnlyList<Deck> Decks { get; }
    /// <summary>Mazzo A (indice 0).</summary>
    public Deck DeckA => Decks[0];
    /// <summary>Mazzo B (indice 1).</summary>
    public Deck DeckB => Decks[1];
    /// <summary>I due sottofondi (indici 2 e 3).</summary>
    public IReadOnlyList<Deck> BackgroundDecks { get; }
    /// <summary>Il mazzo del video (indice 4).</summary>
    public Deck VideoDeck { get; }
    public MasterBus Bus { get; }

    private VoiceProcessor? _voice;

    /// <summary>Il processore della voce su microfono, o null. Letto dal thread audio, cambiato da quello di comando.</summary>
    public VoiceProcessor? Voice
    {
        // Volatile so the audio thread sees a processor swap made by the control thread.
        get => Volatile.Read(ref _voice);
        internal set => Volatile.Write(ref _voice, value);
    }

    /// <summary>Frame usciti dal motore, dall'avvio.</summary>
    public long PlayedFrames => _clock?.PlayedFrames ?? Bus.FramesRendered;

    /// <summary>
    /// Istante in cui il frame dato si sente, in millisecondi sull'orologio d'uscita, ritardo
    /// d'uscita compreso; in offline, la posizione del frame.
    /// </summary>
    public double FrameToWallMs(long frame)
        => _clock is not null
            ? _clock.FrameToWallMs(frame) + OutputDelayMs
            : frame * 1000.0 / Format.SampleRate;

    /// <summary>
    /// I frame che si sentono ora: quelli usciti al netto del ritardo d'uscita; in offline,
    /// quelli resi.
    /// </summary>
    public long HeardFrames => !IsOffline
        ? Math.Max(0, PlayedFrames - (long)OutputDelayMs * Format.SampleRate / 1000)
        : PlayedFrames;

    /// <summary>Il tempo del mazzo che si sente ora.</summary>
    public long AudibleMs(Deck deck) => deck.ContentMsAt(HeardFrames);

    /// <summary>
    /// Ritardo aggiuntivo dell'uscita (per esempio un altoparlante Bluetooth), in millisecondi;
    /// mai negativo.
    /// </summary>
    public int OutputDelayMs
    {
        get => _outputDelayMs;
        // Negative values are clamped to 0, so HeardFrames never runs ahead of PlayedFrames.
        set => _outputDelayMs = Math.Max(0, value);
    }
    private volatile int _outputDelayMs;

    /// <summary>Ripopola le liste MIDI in tutti i mazzi.</summary>
    public void RefreshMidiOptions()
    {
        foreach (var d in Decks) d.RefreshMidiOptions();
        foreach (var d in BackgroundDecks) d.RefreshMidiOptions();
    }

    /// <summary>Ferma tutte le note attive su ogni canale MIDI e sulla tastiera.</summary>
    public void MidiPanic()
    {
        // The video deck is not included, unlike in Dispose.
        MidiPort.Current?.Panic();
        Bus.Keyboard?.Panic();
        foreach (var d in Decks) d.MidiPanic();
        foreach (var d in BackgroundDecks) d.MidiPanic();
    }

    public void Dispose()
    {
        // Set first so stop events caused by closing are not reported as DeviceStopped.
        _disposed = true;
        try { _out?.Stop(); } catch { /* non stava riproducendo: niente da fermare */ }
        _out?.Dispose();
        if (_asio is not null)
        {
            // Detached before Stop so no more input callbacks come in while closing.
            _asio.AudioAvailable -= OnAsioInput;
            try { _asio.Stop(); } catch { /* idem */ }
            _asio.Dispose();
        }
        // Decks are disposed after the output has stopped, so the callback no longer reads them.
        foreach (var d in Decks) d.Dispose();
        foreach (var d in BackgroundDecks) d.Dispose();
        VideoDeck.Dispose();
    }
}
