namespace ZALNEVIK.Core.Midi;

/// <summary>SoundFont 2 generators a sink may override per channel; the values are the SF2 generator ids.</summary>
public enum SoundFontGenerator
{
    ChorusSend = 15,
    ReverbSend = 16,
    Attenuation = 48,
}
