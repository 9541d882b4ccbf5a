namespace ZALNEVIK.Core.Recording;

// Allinea un flusso audio stereo esterno all'orologio del bus: stima lo scarto fra i due dal momento
// di arrivo dei pacchi e legge il flusso con un piccolo ricampionamento che lo segue
public sealed class StreamAligner
{
    public const double MaxCorrection = 0.002; // 0.2% di velocità al massimo
    public const double JumpSeconds = 0.25; // oltre questo scarto si salta invece di correggere
    private const double Alpha = 0.01; // smorzamento della stima dello scarto

    private readonly double _nominal;
    private readonly int _rate;     // frequenza del flusso in Hz, la scala del resto
    private readonly double _latency; // latenza in frame del flusso

    private float[] _fifo = new float[96000]; // stereo interleaved
    private long _fifoStart;  // frame cui corrisponde il primo elemento della fifo
    private int _fifoFrames;
    private double _offset;   // scarto fra flusso e bus, in frame del flusso, mediato
    private bool _anchored;
    private double _pos;      // posizione nel flusso, frazionaria
    private bool _reading;

    /// <summary>
    /// Latency in milliseconds becomes stream frames: 20 ms at 48000 Hz is 960 frames.
    /// </summary>
    public StreamAligner(int streamRate, int busRate, double latencyMs = 0)
    {
        _rate = streamRate;
        _nominal = (double)streamRate / busRate;
        _latency = latencyMs * streamRate / 1000;
    }

    public long Received => _fifoStart + _fifoFrames; // primo frame non ancora ricevuto, nella scala del flusso

    // Un pacco appena decodificato; busFrameNow è il frame del bus nell'istante dell'arrivo
    public void Push(ReadOnlySpan<float> stereo, long busFrameNow)
    {
        var frames = stereo.Length / 2;
        // The fifo doubles at least, so growth by small packets stays amortised.
        if (_fifo.Length < 2 * (_fifoFrames + frames))
        {
            Array.Resize(ref _fifo, Math.Max(_fifo.Length * 2, 2 * (_fifoFrames + frames)));
        }
        stereo[..(2 * frames)].CopyTo(_fifo.AsSpan(2 * _fifoFrames));
        _fifoFrames += frames;

        // Scarto misurato sull'ultimo frame ricevuto, al netto della latenza
        var measured = Received - 1 - _latency - busFrameNow * _nominal;
        // il primo pacco dà direttamente la misura
        // Later packets move the estimate by 1% of the gap, smoothing arrival jitter.
        if (!_anchored) { _offset = measured; _anchored = true; }
        else _offset += (measured - _offset) * Alpha;
    }

    // Fino a che frame del bus è possibile leggere senza invenzioni, oppure long.MinValue se non c'è niente
    public long AvailableUntil() => _anchored ? (long)Math.Floor((Received - 2 - _offset) / _nominal) : long.MinValue;

    // Dest va riempito tutto, azzerato se non ci sono dati
    public void Read(long busStart, Span<float> dest)
    {
        var frames = dest.Length / 2;
        if (!_anchored)
        {
            dest.Clear();
            return;
        }

        var target = _offset + busStart * _nominal; // dove dovrebbe stare la lettura
        var lead = target - _pos; // positivi: la lettura rimane indietro rispetto all'orologio del bus
        // The first read or a gap over 0.25 s (12000 frames at 48 kHz) jumps straight to the
        // target.
        if (!_reading || Math.Abs(lead) > JumpSeconds * _rate)
        {
            _pos = target;
            lead = 0;
            _reading = true;
        }
        // A lead of half a second gives full correction: the speed changes by at most 0.2%.
        var speed = Math.Clamp(lead / (0.5 * _rate), -MaxCorrection, MaxCorrection);
        var step = _nominal * (1 + speed);

        for (int k = 0; k < frames; k++)
        {
            var p = (long)Math.Floor(_pos);
            var f = _pos - p;
            var i = p - _fifoStart;
            // Interpolation needs frame i+1 too, so the last received frame is not yet readable.
            if (i < 0 || i + 1 >= _fifoFrames)
            {
                dest[2 * k] = dest[2 * k + 1] = 0; // lo streaming è in ritardo: non si inventa nulla
            }
            else
            {
                // Interpolazione lineare fra due frame vicini
                var j = 2 * i;
                dest[2 * k] = (float)(_fifo[j] + (_fifo[j + 2] - _fifo[j]) * f);
                dest[2 * k + 1] = (float)(_fifo[j + 1] + (_fifo[j + 3] - _fifo[j + 1]) * f);
            }
            _pos += step;
        }

        // Si tiene dal frame prima della posizione, ancora utile a interpolare
        long keep = (long)Math.Floor(_pos) - 1;
        // Frames before the one preceding the read position are dropped; the count is clamped, so
        // a jump backwards drops none.
        var drop = (int)Math.Clamp(keep - _fifoStart, 0, _fifoFrames);
        if (drop > 0)
        {
            Array.Copy(_fifo, 2 * drop, _fifo, 0, 2 * (_fifoFrames - drop));
            _fifoFrames -= drop;
            _fifoStart += drop;
        }
    }
}
