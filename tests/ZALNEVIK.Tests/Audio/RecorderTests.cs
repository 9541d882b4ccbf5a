/*
 * Checks Recorder against an offline engine: it records one rendered second of a deck to WAV or
 * MP3 and reads the file back. It also checks PlanRoute, which decides what actually gets recorded
 * from the requested source, where the voice goes and whether the recording microphone is the
 * voice microphone.
 */
using NAudio.Wave;
using Xunit;
using ZALNEVIK.Audio;

namespace ZALNEVIK.Tests.Audio;

public class RecorderTests
{
    const int Rate = 48000;

    [Theory]
    [InlineData(".wav")]
    [InlineData(".mp3")]
    public void RecordsTheBusToAFile(string extension)
    {
        var dir = AudioFiles.Dir();
        using var engine = AudioEngine.CreateOffline(Rate);
        engine.DeckA.Load(AudioFiles.Wav(dir, "tone.wav", AudioFiles.Tone(Rate, 2, 1000, 440, 0.5f)));
        var path = Path.Combine(dir, "take" + extension);
        // Recording starts before play, so the file covers the whole rendered second.
        using var recorder = new Recorder(engine, new RecordingSource(RecordingKind.Player, "", "Player"), path);
        recorder.Start();
        engine.DeckA.Play();
        var block = new float[Rate / 100 * 2];
        // 100 blocks of 10 ms make one second.
        for (int i = 0; i < 100; i++) engine.Render(block, Rate / 100);
        recorder.Stop();

        Assert.Equal(path, recorder.Path);
        Assert.Equal(1.0, recorder.Elapsed.TotalSeconds, 3);
        if (extension == ".wav")
        {
            using var wav = new WaveFileReader(path);
            var samples = new float[Rate * 2];
            // The WAV holds exactly one second: Read returns the full Rate * 2 floats.
            Assert.Equal(samples.Length, wav.ToSampleProvider().Read(samples, 0, samples.Length));
            // The 0.5 tone comes through at its own level.
            Assert.InRange(samples.Max(), 0.49f, 0.51f);
        }
        else
        {
            using var mp3 = File.OpenRead(path);
            int frames = 0, bitRate = 0;
            // Walks the MP3 frames until LoadFromStream returns null at the end of the stream,
            // keeping the last frame's bit rate.
            while (Mp3Frame.LoadFromStream(mp3) is { } frame)
            {
                frames++;
                bitRate = frame.BitRate;
            }
            // Recorder.BitRate is in kbit/s and the frame's in bit/s.
            Assert.Equal(Recorder.BitRate * 1000, bitRate);
            // 1152 samples a frame; LAME adds its encoder delay and padding.
            Assert.InRange(frames * 1152.0 / Rate, 1.0, 1.1);
        }
    }

    [Theory]
    [InlineData(RecordingKind.Player, VoiceOutput.Karaoke, false, RecordingKind.Mix, true, true)]
    [InlineData(RecordingKind.Player, VoiceOutput.Device, true, RecordingKind.Player, false, false)]
    [InlineData(RecordingKind.Mix, VoiceOutput.Karaoke, true, RecordingKind.Mix, true, true)]
    [InlineData(RecordingKind.Mix, VoiceOutput.Device, true, RecordingKind.Mix, true, false)]
    [InlineData(RecordingKind.Mix, VoiceOutput.Device, false, RecordingKind.Mix, false, false)]
    [InlineData(RecordingKind.Input, VoiceOutput.None, true, RecordingKind.Input, true, false)]
    [InlineData(RecordingKind.Loopback, VoiceOutput.Karaoke, true, RecordingKind.Loopback, false, false)]
    public void RouteFollowsTheVoiceProcessor(RecordingKind requested, VoiceOutput output, bool sameMic,
        RecordingKind kind, bool useVoice, bool busWithoutVoice)
    {
        // For example, asking for the Player while the voice goes to Karaoke records a Mix that
        // takes the voice and the bus without it.
        Assert.Equal(new RecordingRoute(kind, useVoice, busWithoutVoice), Recorder.PlanRoute(requested, output, sameMic));
    }
}
