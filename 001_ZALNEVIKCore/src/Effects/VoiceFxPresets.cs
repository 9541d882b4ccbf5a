/*
 * Holds the built-in voice effect presets as a list of id and factory pairs, finds one by id and
 * gives each id its display name. Each factory starts from a plain VoiceFxSettings, where every
 * section has its class defaults, and replaces only the sections it names; for example "pop"
 * leaves Gate as it is, so the default gate stays on at -55 dB. Ids used in BuiltIn, Fun and
 * NameOf are held in constants so the three lists stay in step. Ids written only as string
 * literals, such as "pop" or "rock", must be matched by hand between BuiltIn and NameOf, or NameOf
 * shows the raw id.
 */
using ZALNEVIK.Core.I18n;

namespace ZALNEVIK.Core.Effects;

/// <summary>
/// Find and NameOf compare ids with exact, case-sensitive string equality, so "Robot" matches
/// neither the Robot entry nor its name.
/// </summary>
public static class VoiceFxPresets
{
    /// <summary>
    /// Natural builds an untouched VoiceFxSettings, so it carries only the class defaults: gate,
    /// EQ, compressor and reverb on, every other section off.
    /// </summary>
    public const string Natural = "natural";
    /// <summary>
    /// Several of these ids have the same strings as VoiceCharacters constants, but they are preset
    /// ids: the matching presets still set Changer.Character explicitly, and Squirrel and Choir
    /// have no character of that name at all.
    /// </summary>
    public const string Robot = "robot";
    /// <summary>
    /// Squirrel turns the Changer on with Semitones = 9 and leaves Character at None, so the voice
    /// is pitched up without a character.
    /// </summary>
    public const string Squirrel = "squirrel";
    /// <summary>
    /// Monster pitches down 7 semitones and adds the Distortion character at Intensity 20, with a
    /// large, dark reverb (Size 80, Damping 70).
    /// </summary>
    public const string Monster = "monster";
    public const string Alien = "alien";
    public const string Radio = "radio";
    public const string Telephone = "telephone";
    public const string Megaphone = "megaphone";
    /// <summary>
    /// Choir leaves the Changer off and builds its sound from the Harmonizer, with voices at +4 and
    /// +7 semitones panned -50 and +50, plus the Doubler.
    /// </summary>
    public const string Choir = "choir";

    /// <summary>
    /// Each factory call builds a new object, so a caller that edits the settings it gets does not
    /// change what the next call returns. Every number set in these initializers already lies
    /// inside the range VoiceFxSettings.Normalize clamps it to; for example Monster's Eq LowCutHz
    /// of 40 is within 20..300. When adding a preset, add its id to NameOf as well, and to Fun if
    /// it belongs there.
    /// </summary>
    public static readonly IReadOnlyList<BuiltInPreset> BuiltIn =
    [
        new(Natural, () => new VoiceFxSettings()),
        new("clean", () => new VoiceFxSettings
        {
            Reverb = new ReverbSettings { On = false },
        }),
        new("pop", () => new VoiceFxSettings
        {
            Eq = new EqSettings { LowCutHz = 100, LowDb = -1, MidDb = -1, MidHz = 500, HighDb = 4 },
            Compressor = new CompressorSettings { ThresholdDb = -24, Ratio = 4, AttackMs = 5, ReleaseMs = 120, MakeupDb = 6 },
            DeEsser = new DeEsserSettings { On = true, FrequencyHz = 6500, Amount = 50 },
            Echo = new EchoSettings { On = true, TimeMs = 180, Feedback = 15, HighCutHz = 4000, Level = 10 },
            Reverb = new ReverbSettings { Size = 40, Damping = 35, PreDelayMs = 25, LowCutHz = 250, Level = 18 },
        }),
        new("ballad", () => new VoiceFxSettings
        {
            Eq = new EqSettings { LowCutHz = 80, LowDb = 1, HighDb = 2 },
            Compressor = new CompressorSettings { ThresholdDb = -22, Ratio = 3, AttackMs = 10, ReleaseMs = 200, MakeupDb = 5 },
            Echo = new EchoSettings { On = true, TimeMs = 420, Feedback = 25, HighCutHz = 3500, Level = 14 },
            Reverb = new ReverbSettings { Size = 75, Damping = 50, PreDelayMs = 40, LowCutHz = 200, Level = 28 },
        }),
        new("rock", () => new VoiceFxSettings
        {
            Eq = new EqSettings { LowCutHz = 120, LowDb = -2, MidDb = 3, MidHz = 1800, HighDb = 2 },
            Compressor = new CompressorSettings { ThresholdDb = -28, Ratio = 6, AttackMs = 3, ReleaseMs = 100, MakeupDb = 8 },
            Echo = new EchoSettings { On = true, TimeMs = 110, Feedback = 5, HighCutHz = 3000, Level = 18 },
            Reverb = new ReverbSettings { Size = 30, Damping = 60, PreDelayMs = 10, LowCutHz = 300, Level = 12 },
        }),
        new("stadium", () => new VoiceFxSettings
        {
            Compressor = new CompressorSettings { ThresholdDb = -24, Ratio = 4, AttackMs = 5, ReleaseMs = 150, MakeupDb = 6 },
            Echo = new EchoSettings { On = true, TimeMs = 500, Feedback = 30, HighCutHz = 3000, PingPong = true, Level = 18 },
            Reverb = new ReverbSettings { Size = 95, Damping = 30, PreDelayMs = 80, LowCutHz = 300, Level = 35 },
        }),
        new("fifties", () => new VoiceFxSettings
        {
            Eq = new EqSettings { LowCutHz = 150, MidDb = 3, MidHz = 1200, HighDb = -3 },
            Echo = new EchoSettings { On = true, TimeMs = 130, Feedback = 10, HighCutHz = 3000, Level = 35 },
            Reverb = new ReverbSettings { Size = 25, Damping = 70, PreDelayMs = 0, LowCutHz = 300, Level = 10 },
        }),
        new("autotune-soft", () => new VoiceFxSettings
        {
            Compressor = new CompressorSettings { ThresholdDb = -22, Ratio = 3, AttackMs = 8, ReleaseMs = 150, MakeupDb = 5 },
            AutoTune = new AutoTuneSettings { On = true, SpeedMs = 80, Humanize = 50, Amount = 80 },
            Reverb = new ReverbSettings { Size = 45, Damping = 45, PreDelayMs = 20, LowCutHz = 200, Level = 16 },
        }),
        new("autotune-robot", () => new VoiceFxSettings
        {
            Eq = new EqSettings { LowCutHz = 120, HighDb = 4 },
            Compressor = new CompressorSettings { ThresholdDb = -26, Ratio = 5, AttackMs = 3, ReleaseMs = 100, MakeupDb = 7 },
            AutoTune = new AutoTuneSettings { On = true, SpeedMs = 0, Amount = 100 },
            Echo = new EchoSettings { On = true, TimeMs = 250, Feedback = 20, HighCutHz = 4000, Level = 10 },
            Reverb = new ReverbSettings { Size = 50, Damping = 30, PreDelayMs = 20, LowCutHz = 250, Level = 18 },
        }),
        new(Robot, () => new VoiceFxSettings
        {
            Changer = new VoiceChangerSettings { On = true, Character = VoiceCharacters.Robot, RobotHz = 70, Intensity = 100 },
            Echo = new EchoSettings { On = true, TimeMs = 150, Feedback = 20, HighCutHz = 6000, Level = 12 },
            Reverb = new ReverbSettings { Size = 30, Damping = 40, PreDelayMs = 5, LowCutHz = 300, Level = 10 },
        }),
        new(Squirrel, () => new VoiceFxSettings
        {
            Changer = new VoiceChangerSettings { On = true, Semitones = 9 },
            Reverb = new ReverbSettings { Size = 25, Damping = 50, PreDelayMs = 5, LowCutHz = 300, Level = 10 },
        }),
        new(Monster, () => new VoiceFxSettings
        {
            Eq = new EqSettings { LowCutHz = 40, LowDb = 4, HighDb = -2 },
            Changer = new VoiceChangerSettings { On = true, Semitones = -7, Character = VoiceCharacters.Distortion, Intensity = 20 },
            Reverb = new ReverbSettings { Size = 80, Damping = 70, PreDelayMs = 30, LowCutHz = 100, Level = 25 },
        }),
        new(Alien, () => new VoiceFxSettings
        {
            Changer = new VoiceChangerSettings { On = true, Semitones = 3, Character = VoiceCharacters.Alien, RobotHz = 140, Intensity = 70 },
            Chorus = new ChorusSettings { On = true, Mode = ChorusSettings.Flanger, RateHz = 0.4, Depth = 80, Feedback = 60, Level = 60 },
            Echo = new EchoSettings { On = true, TimeMs = 380, Feedback = 35, HighCutHz = 5000, PingPong = true, Level = 15 },
            Reverb = new ReverbSettings { Size = 70, Damping = 30, PreDelayMs = 20, LowCutHz = 300, Level = 20 },
        }),
        new(Radio, () => new VoiceFxSettings
        {
            Changer = new VoiceChangerSettings { On = true, Character = VoiceCharacters.Radio, Intensity = 100 },
            Reverb = new ReverbSettings { On = false },
        }),
        new(Telephone, () => new VoiceFxSettings
        {
            Changer = new VoiceChangerSettings { On = true, Character = VoiceCharacters.Telephone, Intensity = 100 },
            Reverb = new ReverbSettings { On = false },
        }),
        new(Megaphone, () => new VoiceFxSettings
        {
            Changer = new VoiceChangerSettings { On = true, Character = VoiceCharacters.Megaphone, Intensity = 100 },
            Echo = new EchoSettings { On = true, TimeMs = 220, Feedback = 25, HighCutHz = 3000, Level = 15 },
            Reverb = new ReverbSettings { Size = 60, Damping = 40, PreDelayMs = 40, LowCutHz = 500, Level = 15 },
        }),
        new(Choir, () => new VoiceFxSettings
        {
            Harmonizer = new HarmonizerSettings { On = true, Interval1 = 4, Level1 = 55, Pan1 = -50, Interval2 = 7, Level2 = 45, Pan2 = 50 },
            Doubler = new DoublerSettings { On = true, DetuneCents = 8, DelayMs = 20, Width = 90, Level = 45 },
            Reverb = new ReverbSettings { Size = 70, Damping = 45, PreDelayMs = 30, LowCutHz = 200, Level = 25 },
        }),
    ];

    /// <summary>
    /// Fun holds eight of the BuiltIn ids, Robot through Choir, in the same order as in BuiltIn.
    /// The studio presets from "clean" to "autotune-robot" and Natural are not in it, so code that
    /// walks Fun only ever sees these eight.
    /// </summary>
    public static readonly IReadOnlyList<string> Fun =
        [Robot, Squirrel, Monster, Alien, Radio, Telephone, Megaphone, Choir];

    /// <summary>Preset by id, null for unknown ids.</summary>
    public static BuiltInPreset Find(string id) => BuiltIn.FirstOrDefault(p => p.Id == id);

    /// <summary>Translated preset name.</summary>
    public static string NameOf(string id) => id switch
    {
        Natural => L.T("Naturale"),
        "clean" => L.T("Voce pulita (senza riverbero)"),
        "pop" => L.T("Pop"),
        "ballad" => L.T("Ballata"),
        "rock" => L.T("Rock"),
        "stadium" => L.T("Stadio"),
        "fifties" => L.T("Eco anni '50"),
        "autotune-soft" => L.T("Auto-Tune leggero"),
        "autotune-robot" => L.T("Auto-Tune robotico"),
        Robot => L.T("Robot"),
        Squirrel => L.T("Scoiattolo"),
        Monster => L.T("Mostro"),
        Alien => L.T("Alieno"),
        Radio => L.T("Radio"),
        Telephone => L.T("Telefono"),
        Megaphone => L.T("Megafono"),
        Choir => L.T("Coro"),
        _ => id, // unknown id shows as is
    };
}
