using ZALNEVIK.Core.Kfn;
using ZALNEVIK.Core.Mkf;
using NAudio.Wave;

namespace ZALNEVIK.Audio;

/// <summary>
/// Accesso audio comune a KFN (KaraFun) e MKF (MIDI): apre l'audio della canzone contenuta
/// nel pacchetto senza estrarlo. Il contenitore si sceglie dal percorso (<c>.kfn</c> / <c>.karafun</c>,
/// <c>.mkf</c>); gli altri sono normali file su disco.
/// </summary>
public sealed class ArchiveAudioReader : WaveStream, ISampleProvider
{
    private readonly Stream _source;               // flusso dell'entry, di proprietà del lettore
    private readonly WaveStream _reader;           // decodifica del formato sorgente (Mp3/Wav/MF)
    private readonly ISampleProvider _samples;     // conversione su float a bit piena
    private readonly int _sourceBytesPerFrame;
    private readonly int _destBytesPerFrame;

    /// <summary>
    /// Apre l'audio del percorso dato: <c>.kfn</c>/<c>.karafun</c>,
    /// <c>.mkf</c>. Un file normale (o un percorso non riconosciuto) è aperto su disco.
    /// </summary>
    public static WaveStream Open(string path)
    {
        if (KfnFile.IsKfnPath(path))
        {
            KfnFile file = KfnFile.Open(path);
            KfnEntry entry = file.MusicEntry(file.ReadSongIni())
                ?? throw new InvalidDataException("Il file KaraFun non contiene la base.");
            // The entry stream passes to the reader, which disposes it; the extension picks the
            // decoder.
            return new ArchiveAudioReader(file.OpenEntry(entry), entry.Extension);
        }
        if (MkfFile.IsMkfPath(path))
        {
            return new ArchiveAudioReader(MkfFile.Open(path).OpenAudio(), ".mp3");
        }
        return new AudioFileReader(path);
    }

    private readonly object _lock = new();

    // Tiene aperto il flusso mentre il decoder lo legge: chiuderlo prima disturberebbe il
    // demultiplexing e il seek.
    private ArchiveAudioReader(Stream source, string extension)
    {
        _source = source;
        try
        {
            // Only ".mp3" and ".wav" match exactly, so any other extension, including upper case,
            // goes to Media Foundation.
            _reader = extension switch
            {
                ".mp3" => new Mp3FileReader(_source),
                ".wav" => new WaveFileReader(_source),
                _ => new StreamMediaFoundationReader(_source),
            };
            _samples = _reader.ToSampleProvider();
        }
        catch
        {
            _source.Dispose();
            throw;
        }

        // Bytes per frame of the source, e.g. 16-bit stereo gives 2 * 2 = 4, while the float
        // output gives 4 * 2 = 8.
        _sourceBytesPerFrame = _reader.WaveFormat.BitsPerSample / 8 * _reader.WaveFormat.Channels;
        _destBytesPerFrame = 4 * _samples.WaveFormat.Channels;
    }

    public override WaveFormat WaveFormat => _samples.WaveFormat;

    // In sample float: lunghezza e posizione si riportano dal formato sorgente a quello d'uscita.
    public override long Length => _reader.Length / _sourceBytesPerFrame * _destBytesPerFrame;
    public override long Position
    {
        get { lock (_lock) return _reader.Position / _sourceBytesPerFrame * _destBytesPerFrame; }
        // A seek in float bytes is mapped back to source bytes the same way, so 8000 becomes 4000.
        set { lock (_lock) _reader.Position = value / _destBytesPerFrame * _sourceBytesPerFrame; }
    }

    public int Read(float[] buffer, int offset, int count)
    {
        // The lock keeps a read and a seek from running together on the shared decoder.
        lock (_lock) return _samples.Read(buffer, offset, count);
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        // The byte buffer is viewed as floats with no copy, so offset and count must be multiples
        // of 4.
        var floats = new WaveBuffer(buffer);
        return Read(floats.FloatBuffer, offset / 4, count / 4) * 4;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The reader is disposed before the stream it reads from.
            _reader.Dispose();
            _source.Dispose();
        }
        base.Dispose(disposing);
    }
}
