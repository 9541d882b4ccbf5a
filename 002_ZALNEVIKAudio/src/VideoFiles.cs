using System.Runtime.InteropServices;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using ZALNEVIK.Core.Recording;

namespace ZALNEVIK.Audio;

/// <summary>Scrive lo stesso video e lo stesso audio su uno o più MP4. La prima uscita riceve i fotogrammi
/// così come sono, le altre una copia scalata alla loro misura.</summary>
public sealed class VideoFiles : IDisposable
{
    readonly IReadOnlyList<VideoRecorder.Output> _outputs;
    readonly List<Mp4Writer> _files = [];
    readonly byte[][] _scaled;
    readonly AudioOut _audio;
    byte[]? _lastPixels;
    bool _closed;

    /// <summary>L'audio arriva stereo a <paramref name="sampleRate"/>; i file lo ricevono a 44,1 o 48 kHz,
    /// ricampionato se serve.</summary>
    public VideoFiles(IReadOnlyList<VideoRecorder.Output> outputs, int sampleRate)
    {
        _outputs = outputs;
        // Buffers for the outputs after the first, in 4 bytes per pixel.
        _scaled = outputs.Skip(1).Select(o => new byte[o.Width * o.Height * 4]).ToArray();
        // Any other rate is resampled to 48 kHz, e.g. 96000 becomes 48000.
        int audioRate = sampleRate is 44100 or 48000 ? sampleRate : 48000;
        try
        {
            foreach (var o in outputs)
                _files.Add(new Mp4Writer(o.Path, o.Width, o.Height, VideoFrames.Fps,
                    VideoFrames.BitRate(o.Height), audioRate));
        }
        catch { Dispose(); throw; }
        _audio = new AudioOut(_files, sampleRate, audioRate);
    }

    /// <summary>Scala una volta per fotogramma nuovo; lo stesso array ripetuto riusa le copie già scalate.</summary>
    public void WriteFrame(byte[] pixels, int index)
    {
        // Compared by reference: if the caller reuses an array after changing its contents, the
        // scaled copies are not refreshed.
        if (!ReferenceEquals(pixels, _lastPixels))
        {
            for (int i = 1; i < _outputs.Count; i++)
                VideoFrames.Scale(pixels, _outputs[0].Width, _outputs[0].Height,
                    _scaled[i - 1], _outputs[i].Width, _outputs[i].Height);
            _lastPixels = pixels;
        }
        _files[0].WriteVideo(pixels, index);
        for (int i = 1; i < _files.Count; i++)
            _files[i].WriteVideo(_scaled[i - 1], index);
    }
    public void WriteAudio(ReadOnlySpan<float> stereo) => _audio.Write(stereo);

    /// <summary>Chiude i file e cancella quelli rimasti a zero byte.</summary>
    public void Dispose()
    {
        Close();
        foreach (var o in _outputs)
            try
            {
                var file = new FileInfo(o.Path);
                // Only empty files are removed; files with content are kept.
                if (file is { Exists: true, Length: 0 }) file.Delete();
            }
            catch { }
    }

    /// <summary>Chiude e cancella tutti i file.</summary>
    public void Delete()
    {
        Close();
        foreach (var o in _outputs)
            try { File.Delete(o.Path); } catch { }
    }

    void Close()
    {
        if (_closed) return;
        _closed = true;
        _lastPixels = null;
        foreach (var file in _files)
            try { file.Dispose(); } catch { }
    }

    /// <summary>Porta l'audio alla frequenza dei file e lo scrive in PCM 16 bit su tutti.</summary>
    sealed class AudioOut(List<Mp4Writer> files, int rate, int fileRate)
    {
        readonly BufferedWaveProvider? _buffered = rate != fileRate
            ? new BufferedWaveProvider(WaveFormat.CreateIeeeFloatWaveFormat(rate, 2))
            {
                BufferDuration = TimeSpan.FromSeconds(10),
                ReadFully = false
            }
            : null;

        ISampleProvider? _resampled;
        float[] _resampleBuffer = [];
        byte[] _pcm = [];
        long _frames;

        public void Write(ReadOnlySpan<float> stereo)
        {
            if (_buffered is null) { Encode(stereo); return; }
            // Created on first use, once the buffer already exists, so the resampler reads from
            // it.
            _resampled ??= new WdlResamplingSampleProvider(_buffered.ToSampleProvider(), fileRate);
            var raw = MemoryMarshal.AsBytes(stereo).ToArray();
            _buffered.AddSamples(raw, 0, raw.Length);
            // Room for twice the input, so a larger output ratio fits in a few reads.
            if (_resampleBuffer.Length < stereo.Length * 2) _resampleBuffer = new float[stereo.Length * 2];
            int n;
            while ((n = _resampled.Read(_resampleBuffer, 0, _resampleBuffer.Length)) > 0)
                Encode(_resampleBuffer.AsSpan(0, n));
        }

        void Encode(ReadOnlySpan<float> stereo)
        {
            int needed = stereo.Length * 2;
            if (_pcm.Length < needed) _pcm = new byte[needed];
            for (int i = 0; i < stereo.Length; i++)
            {
                var s = (short)(Math.Clamp(stereo[i], -1f, 1f) * 32767f);
                _pcm[2 * i] = (byte)s;
                _pcm[2 * i + 1] = (byte)(s >> 8);
            }
            foreach (var file in files)
                file.WriteAudio(_pcm, needed, _frames);
            _frames += stereo.Length / 2;
        }
    }
}
