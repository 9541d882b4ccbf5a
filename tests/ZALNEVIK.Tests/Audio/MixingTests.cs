/*
 * Checks the mixing core on plain values and buffers, with no engine: fade gain curves, when the
 * stage switches ahead of the first lyric line, loudness normalisation gain, the content clock
 * that maps heard frames to song time across tempo changes and seeks, and the peak limiter letting
 * go once its release has passed.
 */
using Xunit;
using ZALNEVIK.Core.Mixing;

namespace ZALNEVIK.Tests.Audio;

public class MixingTests
{
    [Theory]
    [InlineData(1f, 0f, 0.5, false, 0.5f)]
    [InlineData(1f, 0f, 0.5, true, 0.7071f)]
    [InlineData(0f, 1f, 0.5, true, 0.7071f)]
    [InlineData(1f, 0f, 1.0, true, 0f)]
    [InlineData(0.2f, 1f, 0.0, true, 0.2f)]
    public void FadeEnvelope(float start, float target, double t, bool equalPower, float gain)
    {
        // Linear at t 0.5 gives 0.5; equal power gives 0.7071 whether rising or falling; at t 0
        // the start gain is kept and at t 1 the target is reached.
        Assert.Equal(gain, MixMath.Gain(start, target, t, equalPower), 0.0001f);
    }

    [Theory]
    [InlineData(null, null)]
    [InlineData(8000L, 3000L)]
    [InlineData(2000L, 0L)]
    public void StageSwitchesBeforeTheFirstLine(long? firstLineMs, long? switchMs)
    {
        // With a 5000 ms lead, a first line at 8000 switches at 3000, one at 2000 clamps to 0, and
        // no first line means no switch.
        Assert.Equal(switchMs, MixMath.StageSwitchMs(firstLineMs, 5000));
    }

    [Theory]
    [InlineData(null, 1f)]
    [InlineData(-70.0, 1f)]
    [InlineData(-16.0, 1f)]
    [InlineData(-26.0, 3.1623f)]
    [InlineData(-40.0, 3.9811f)]
    [InlineData(-6.0, 0.3162f)]
    public void NormalisationGain(double? lufs, float gain)
    {
        // -16 LUFS needs no change; -26 is 10 dB up, 3.1623; -40 stops at 3.9811, 12 dB; -6 is 10
        // dB down; -70 and null both leave 1.
        Assert.Equal(gain, Loudness.GainLinear(lufs), 0.001f);
    }

    [Fact]
    public void ClockMapsHeardFramesToSongTimeAcrossTempoAndSeeks()
    {
        var clock = new ContentClock(1000);
        // At 1000 frames a second one frame is one millisecond; at 2x the second 1000 frames cover
        // 2000 ms of song, so frame 1500 maps to 2000 and the read position ends at 3000.
        clock.Advance(0, 1000, 1.0);
        clock.Advance(1000, 1000, 2.0);
        Assert.Equal(3000, clock.ReadPositionMs);
        // Times before the first frame clamp to 0, and times past the last to 3000.
        Assert.Equal((0L, 500L, 2000L, 3000L), (clock.ContentMsAt(-10), clock.ContentMsAt(500), clock.ContentMsAt(1500), clock.ContentMsAt(5000)));

        // A seek while playing: frames still on their way out keep the old positions.
        clock.Reset(10000, clearAnchors: false);
        clock.Advance(3000, 100, 1.0);
        Assert.Equal((2000L, 3000L, 10050L), (clock.ContentMsAt(1500), clock.ContentMsAt(2999), clock.ContentMsAt(3050)));

        clock.Reset(500, clearAnchors: true);
        Assert.Equal(500, clock.ContentMsAt(3050));
    }

    [Fact]
    public void LimiterLetsGoAfterItsRelease()
    {
        var limiter = new PeakLimiter(48000, 0.9661f, 150);
        var loud = AudioFiles.Tone(48000, 2, 100, 100, 2f);
        var quiet = AudioFiles.Tone(48000, 2, 1500, 100, 0.5f);
        limiter.Process(loud, 2);
        limiter.Process(quiet, 2);

        Assert.InRange(loud.Max(Math.Abs), 0.96f, 0.96611f);
        // Past the first second of the quiet tone the limiter has let go, and its 0.5 peak comes
        // through almost untouched.
        Assert.InRange(quiet.AsSpan(48000 * 2).ToArray().Max(), 0.495f, 0.5f);
    }
}
