/*
 * Feeds generated mono tones through VoiceChain block after block and checks its meters and stereo
 * output: a boosted voice with echo and doubler on, and faint hiss that the gate shuts out unless
 * the chain is bypassed.
 */
using Xunit;
using ZALNEVIK.Core.Effects;

namespace ZALNEVIK.Tests.Audio;

public class VoiceChainTests
{
    const int Rate = 48000;

    static float[] Run(VoiceChain chain, float[] mono, int blocks)
    {
        // Process writes interleaved stereo, two floats per mono sample; every block reuses the
        // same buffers, so only the last block's output is returned.
        var stereo = new float[mono.Length * 2];
        for (int i = 0; i < blocks; i++) chain.Process(mono, stereo);
        return stereo;
    }

    [Fact]
    public void VoiceChainProcessesAMicrophoneBlock()
    {
        var chain = new VoiceChain(Rate);
        var settings = new VoiceFxSettings();
        settings.Echo.On = true;
        settings.Doubler.On = true;
        chain.Apply(settings);
        chain.SetLevels(inputGainDb: 6, volumeDb: 0);
        var mic = AudioFiles.Tone(Rate, 1, 20, 220, 0.2f);

        var stereo = Run(chain, mic, 50);

        // A 0.2 amplitude with 6 dB of input gain reads about 0.4 at the meter.
        Assert.InRange(chain.Meters.InputPeak, 0.39f, 0.4f);
        Assert.True(chain.Meters.GateOpen);
        Assert.True(chain.Meters.ReductionDb > 0);
        Assert.True(stereo.Where((_, i) => i % 2 == 0).Max() > 0.1f);
        Assert.True(stereo.Where((_, i) => i % 2 == 1).Max() > 0.1f);
        // The doubler's copies sit to either side: left and right differ.
        Assert.Contains(stereo.Chunk(2), f => Math.Abs(f[0] - f[1]) > 0.01f);
    }

    [Fact]
    public void GateShutsOutQuietNoiseAndBypassPassesTheVoice()
    {
        var chain = new VoiceChain(Rate);
        var hiss = AudioFiles.Tone(Rate, 1, 20, 3000, 0.0005f);

        // An amplitude of 0.0005 stays below the gate.
        var stereo = Run(chain, hiss, 50);
        Assert.False(chain.Meters.GateOpen);
        Assert.All(stereo, v => Assert.True(Math.Abs(v) < 1e-5f));

        chain.Bypass = true;
        stereo = Run(chain, hiss, 1);
        // Bypass copies the mic unchanged to the left channel.
        Assert.Equal(hiss, stereo.Where((_, i) => i % 2 == 0));
    }
}
