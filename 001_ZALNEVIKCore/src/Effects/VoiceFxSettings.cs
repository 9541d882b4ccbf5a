using System.Text.Json;

namespace ZALNEVIK.Core.Effects;

/// <summary>
/// All the parameters of a voice processing. Each step is independent: On and
/// its own parameters.
/// Normalize brings into the allowed ranges the values that come from the
/// interface or from a preset file.
/// </summary>
public sealed class VoiceFxSettings
{
    /// <summary>
    /// Every step starts non-null, but JSON with an explicit null can still set one to null.
    /// Normalize restores it.
    /// </summary>
    public GateSettings Gate { get; set; } = new();
    public EqSettings Eq { get; set; } = new();
    public CompressorSettings Compressor { get; set; } = new();
    public DeEsserSettings DeEsser { get; set; } = new();
    public AutoTuneSettings AutoTune { get; set; } = new();
    public VoiceChangerSettings Changer { get; set; } = new();
    public HarmonizerSettings Harmonizer { get; set; } = new();
    public DoublerSettings Doubler { get; set; } = new();
    public ChorusSettings Chorus { get; set; } = new();
    public EchoSettings Echo { get; set; } = new();
    public ReverbSettings Reverb { get; set; } = new();

    /// <summary>A deep copy, for A/B comparison and undo.</summary>
    public VoiceFxSettings Clone() =>
        JsonSerializer.Deserialize<VoiceFxSettings>(
            JsonSerializer.Serialize(this, Json), Json)!;

    /// <summary>
    /// Compares by serialized JSON, so two settings are equal when every serialized property
    /// matches. A NaN or infinite value cannot be serialized with these default options, so call
    /// Normalize first.
    /// </summary>
    public bool SameAs(VoiceFxSettings other) =>
        JsonSerializer.Serialize(this, Json) == JsonSerializer.Serialize(other, Json);

    /// <summary>Pulls every value inside its allowed range. Returns this.</summary>
    public VoiceFxSettings Normalize()
    {
        // Rebuilds missing steps before clamping, so the lines below never dereference null.
        Gate ??= new GateSettings();
        Eq ??= new EqSettings();
        Compressor ??= new CompressorSettings();
        DeEsser ??= new DeEsserSettings();
        AutoTune ??= new AutoTuneSettings();
        Changer ??= new VoiceChangerSettings();
        Harmonizer ??= new HarmonizerSettings();
        Doubler ??= new DoublerSettings();
        Chorus ??= new ChorusSettings();
        Echo ??= new EchoSettings();
        Reverb ??= new ReverbSettings();

        // Each range below is the one the interface and processing accept. Values already inside
        // are left unchanged, so a second call changes nothing.
        Gate.ThresholdDb = Clamp(Gate.ThresholdDb, -80, -20);
        Gate.ReleaseMs = Clamp(Gate.ReleaseMs, 20, 1000);
        Eq.LowCutHz = Clamp(Eq.LowCutHz, 20, 300);
        Eq.LowDb = Clamp(Eq.LowDb, -12, 12);
        Eq.MidDb = Clamp(Eq.MidDb, -12, 12);
        Eq.MidHz = Clamp(Eq.MidHz, 200, 5000);
        Eq.HighDb = Clamp(Eq.HighDb, -12, 12);
        Compressor.ThresholdDb = Clamp(Compressor.ThresholdDb, -50, 0);
        Compressor.Ratio = Clamp(Compressor.Ratio, 1, 20);
        Compressor.AttackMs = Clamp(Compressor.AttackMs, 1, 100);
        Compressor.ReleaseMs = Clamp(Compressor.ReleaseMs, 20, 1000);
        Compressor.MakeupDb = Clamp(Compressor.MakeupDb, 0, 24);
        DeEsser.FrequencyHz = Clamp(DeEsser.FrequencyHz, 3000, 10000);
        DeEsser.Amount = Clamp(DeEsser.Amount, 0, 100);
        // The short aliases only save repetition. The clamps still write into the same step
        // objects.
        var t = AutoTune;
        // Wraps the key instead of clamping it, so 13 becomes 1 (C#) and -1 becomes 11 (B).
        t.Key = Scales.Mod12(t.Key);
        // An unknown or null scale name falls back to chromatic.
        if (!Scales.All.Contains(t.Scale)) t.Scale = "chromatic";
        // Keeps only the low 12 bits, one per pitch class from the tonic, so higher bits from a
        // file never reach the scale.
        t.CustomNotes &= 0xFFF;
        t.SpeedMs = Clamp(t.SpeedMs, 0, 400);
        t.Humanize = Clamp(t.Humanize, 0, 100);
        t.Amount = Clamp(t.Amount, 0, 100);
        // Integers cannot be NaN or infinite, so the plain Math.Clamp is enough here and for the
        // other int fields.
        t.Transpose = Math.Clamp(t.Transpose, -12, 12);
        // A reference pitch outside 430..450 Hz is pulled to the nearer edge.
        t.ReferenceHz = Clamp(t.ReferenceHz, 430, 450);
        if (!VoiceTypes.All.Contains(t.Voice)) t.Voice = VoiceTypes.Any;
        t.VibratoHz = Clamp(t.VibratoHz, 2, 8);
        t.VibratoCents = Clamp(t.VibratoCents, 0, 100);
        // The character is checked against the list, so an unknown name leaves only the pitch
        // shift.
        Changer.Semitones = Math.Clamp(Changer.Semitones, -12, 12);
        Changer.Cents = Clamp(Changer.Cents, -50, 50);
        if (!VoiceCharacters.All.Contains(Changer.Character))
            Changer.Character = VoiceCharacters.None;
        Changer.RobotHz = Clamp(Changer.RobotHz, 30, 300);
        Changer.Intensity = Clamp(Changer.Intensity, 0, 100);
        var h = Harmonizer;
        h.Interval1 = Math.Clamp(h.Interval1, -12, 12);
        h.Interval2 = Math.Clamp(h.Interval2, -12, 12);
        h.Level1 = Clamp(h.Level1, 0, 100);
        h.Level2 = Clamp(h.Level2, 0, 100);
        h.Pan1 = Clamp(h.Pan1, -100, 100);
        h.Pan2 = Clamp(h.Pan2, -100, 100);
        Doubler.DetuneCents = Clamp(Doubler.DetuneCents, 0, 30);
        Doubler.DelayMs = Clamp(Doubler.DelayMs, 5, 40);
        Doubler.Width = Clamp(Doubler.Width, 0, 100);
        Doubler.Level = Clamp(Doubler.Level, 0, 100);
        // Any mode other than the two known names, null included, becomes chorus.
        if (Chorus.Mode is not (ChorusSettings.Chorus or ChorusSettings.Flanger))
            Chorus.Mode = ChorusSettings.Chorus;
        Chorus.RateHz = Clamp(Chorus.RateHz, 0.1, 5);
        Chorus.Depth = Clamp(Chorus.Depth, 0, 100);
        Chorus.Feedback = Clamp(Chorus.Feedback, 0, 90);
        Chorus.Level = Clamp(Chorus.Level, 0, 100);
        Echo.TimeMs = Clamp(Echo.TimeMs, 40, EchoSettings.MaxTimeMs);
        Echo.Feedback = Clamp(Echo.Feedback, 0, 90);
        Echo.HighCutHz = Clamp(Echo.HighCutHz, 1000, 12000);
        Echo.Level = Clamp(Echo.Level, 0, 100);
        Reverb.Size = Clamp(Reverb.Size, 0, 100);
        Reverb.Damping = Clamp(Reverb.Damping, 0, 100);
        Reverb.PreDelayMs = Clamp(Reverb.PreDelayMs, 0, ReverbSettings.MaxPreDelayMs);
        Reverb.Width = Clamp(Reverb.Width, 0, 100);
        Reverb.LowCutHz = Clamp(Reverb.LowCutHz, 20, 1000);
        Reverb.Level = Clamp(Reverb.Level, 0, 100);
        return this;
    }

    /// <summary>
    /// NaN and infinities go to the minimum rather than the nearer edge. For example, +Infinity for
    /// Echo.TimeMs gives 40, not 1500.
    /// </summary>
    private static double Clamp(double v, double min, double max) =>
        double.IsFinite(v) ? Math.Clamp(v, min, max) : min;

    /// <summary>
    /// Default options are shared by Clone and SameAs, so both use the same property names and
    /// order.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new();
}

/// <summary>Noise gate, noise cut that closes under a level.</summary>
public sealed class GateSettings
{
    /// <summary>
    /// The gate, tone, compressor and reverb default to on. The other steps default to off, so a
    /// new settings object only adds a light processing.
    /// </summary>
    public bool On { get; set; } = true;
    /// <summary>The level in dBFS under which it closes. -80 very permissive, -20 very tight.</summary>
    public double ThresholdDb { get; set; } = -55;
    /// <summary>How long it stays open after the voice stops, ms.</summary>
    public double ReleaseMs { get; set; } = 200;
}

/// <summary>Tone, three bands: low cut and two parametric bands.</summary>
public sealed class EqSettings
{
    public bool On { get; set; } = true;
    public double LowCutHz { get; set; } = 90;
    public double LowDb { get; set; }
    public double MidHz { get; set; } = 1500;
    public double MidDb { get; set; }
    public double HighDb { get; set; } = 2;
}

/// <summary>Compressor, evens out the levels.</summary>
public sealed class CompressorSettings
{
    public bool On { get; set; } = true;
    public double ThresholdDb { get; set; } = -20;
    public double Ratio { get; set; } = 3;
    public double AttackMs { get; set; } = 8;
    public double ReleaseMs { get; set; } = 150;
    /// <summary>Output gain, because the compressor takes level away.</summary>
    public double MakeupDb { get; set; } = 4;
}

/// <summary>De-esser, softens the sibilants (S, T, CH).</summary>
public sealed class DeEsserSettings
{
    /// <summary>
    /// Off by default; the "pop" preset is the only built-in that turns it on.
    /// </summary>
    public bool On { get; set; }
    /// <summary>The cut frequency for the sibilants.</summary>
    public double FrequencyHz { get; set; } = 6500;
    public double Amount { get; set; } = 50;
}

/// <summary>
/// Auto-Tune, holds the fundamental frequency on the notes of a scale.
/// </summary>
public sealed class AutoTuneSettings
{
    public bool On { get; set; }
    /// <summary>Tonic as pitch class 0..11 (0 C, 1 C#, ..., 11 B).</summary>
    public int Key { get; set; }
    public string Scale { get; set; } = "chromatic";
    /// <summary>Notes of the Custom scale, bit 0 = tonic. The default is the major scale.</summary>
    public int CustomNotes { get; set; } = 2741;
    /// <summary>Retune speed in ms. 0 hard robotic, 400 very smooth.</summary>
    public double SpeedMs { get; set; } = 40;
    /// <summary>Humanize 0..100, how much the notes stay on their own.</summary>
    public double Humanize { get; set; }
    /// <summary>The effect amount, 0..100.</summary>
    public double Amount { get; set; } = 100;
    /// <summary>The pitch A4 reference in Hz.</summary>
    public double ReferenceHz { get; set; } = 440;
    /// <summary>The singing voice being corrected, so the mapping of each note is sounder.</summary>
    public string Voice { get; set; } = VoiceTypes.Any;
    /// <summary>Transposes the corrected note, semitones -12..12.</summary>
    public int Transpose { get; set; }
    /// <summary>Rate of the vibrato added over the corrected note, Hz.</summary>
    public double VibratoHz { get; set; } = 5.5;
    /// <summary>Depth of the vibrato added over the corrected note, cents (0 off).</summary>
    public double VibratoCents { get; set; }
    /// <summary>
    /// Not range-checked by Normalize, like the other bool switches.
    /// </summary>
    public bool FollowSong { get; set; } = true;
}

/// <summary>
/// The singing voices Auto-Tune maps the notes to. Any is the whole range;
/// Range gives the range in Hz of each.
/// </summary>
public static class VoiceTypes
{
    /// <summary>
    /// Any is also the fallback for unknown names, both in Normalize and in Range.
    /// </summary>
    public const string Any = "any";
    public const string Soprano = "soprano";
    public const string Alto = "alto";
    public const string Tenor = "tenor";
    public const string Baritone = "baritone";
    public const string Bass = "bass";
    public static readonly IReadOnlyList<string> All =
        [Any, Soprano, Alto, Tenor, Baritone, Bass];

    /// <summary>Floor and ceiling in Hz and the detector value of the range.</summary>
    public static (double Min, double Max, double Detector) Range(string voice) =>
        voice switch
        {
            Soprano => (220, 1200, 16.0),
            Alto => (150, 900, 19.0),
            Tenor => (110, 700, 22.0),
            Baritone => (85, 500, 26.0),
            Bass => (60, 400, 30.0),
            _ => (70, 1100, 24.0),
        };
}

/// <summary>Voice Changer, transposes the voice and can give it a character.</summary>
public sealed class VoiceChangerSettings
{
    public bool On { get; set; }
    public int Semitones { get; set; }
    public double Cents { get; set; }
    public string Character { get; set; } = VoiceCharacters.None;
    /// <summary>Robotic fundamental in Hz, only for the Robot character.</summary>
    public double RobotHz { get; set; } = 80;
    /// <summary>Character intensity 0..100 (the distortion amount).</summary>
    public double Intensity { get; set; } = 100;
}

/// <summary>The voice characters.</summary>
public static class VoiceCharacters
{
    /// <summary>
    /// None is what Normalize assigns to an unknown character name.
    /// </summary>
    public const string None = "none";
    public const string Robot = "robot";
    public const string Alien = "alien";
    public const string Radio = "radio";
    public const string Telephone = "telephone";
    public const string Megaphone = "megaphone";
    public const string Distortion = "distortion";
    public static readonly IReadOnlyList<string> All =
        [None, Robot, Alien, Radio, Telephone, Megaphone, Distortion];
}

/// <summary>
/// Harmonizer, up to two voices at an interval from the sung note, with a
/// level and a pan each one.
/// </summary>
public sealed class HarmonizerSettings
{
    public bool On { get; set; }
    /// <summary>First voice: interval in semitones -12..12.</summary>
    public int Interval1 { get; set; } = 4;
    public double Level1 { get; set; } = 70;
    public double Pan1 { get; set; } = -40;
    public int Interval2 { get; set; } = 7;
    public double Level2 { get; set; }
    public double Pan2 { get; set; } = 40;
    /// <summary>The intervals follow the scale (AutoTune key and scale).</summary>
    public bool FollowScale { get; set; } = true;
}

/// <summary>
/// Doubler, detuned double with a little delay for width.
/// </summary>
public sealed class DoublerSettings
{
    public bool On { get; set; }
    public double DetuneCents { get; set; } = 10;
    public double DelayMs { get; set; } = 18;
    public double Width { get; set; } = 80;
    public double Level { get; set; } = 60;
}

/// <summary>
/// Chorus or flanger (modulated delay).
/// </summary>
public sealed class ChorusSettings
{
    /// <summary>
    /// The only two valid values for Mode.
    /// </summary>
    public const string Chorus = "chorus";
    public const string Flanger = "flanger";
    public bool On { get; set; }
    /// <summary>chorus or flanger.</summary>
    public string Mode { get; set; } = Chorus;
    public double RateHz { get; set; } = 0.8;
    public double Depth { get; set; } = 50;
    public double Feedback { get; set; } = 40;
    public double Level { get; set; } = 50;
}

/// <summary>Echo, repeats.</summary>
public sealed class EchoSettings
{
    /// <summary>
    /// The longest echo time, ms.
    /// </summary>
    public const double MaxTimeMs = 1500.0;
    public bool On { get; set; }
    public double TimeMs { get; set; } = 320;
    public double Feedback { get; set; } = 30;
    public double HighCutHz { get; set; } = 5000;
    public bool PingPong { get; set; }
    public double Level { get; set; } = 20;
}

/// <summary>Reverb.</summary>
public sealed class ReverbSettings
{
    /// <summary>
    /// The longest pre-delay, ms.
    /// </summary>
    public const double MaxPreDelayMs = 200.0;
    /// <summary>
    /// On by default, so presets without reverb must set it off explicitly.
    /// </summary>
    public bool On { get; set; } = true;
    public double Size { get; set; } = 45;
    public double Damping { get; set; } = 50;
    public double PreDelayMs { get; set; } = 20;
    public double Width { get; set; } = 100;
    public double LowCutHz { get; set; } = 200;
    public double Level { get; set; } = 15;
}
