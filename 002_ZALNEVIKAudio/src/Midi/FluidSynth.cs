/*
 * Drives a native FluidSynth synthesizer through P/Invoke. The constructor builds a settings
 * object and a synth from it. LoadSoundFont swaps in a SoundFont, the MIDI methods forward channel
 * events, and Render pulls stereo frames into an interleaved float buffer. Each channel's
 * attenuation and chorus send are kept in two managed arrays, and ApplyAttenuation writes their
 * combination into the native attenuation generator; SetGenerator, Configure and Reset keep those
 * arrays and the chorus level in step. CanLoad and ReadPresets each build a short-lived synth of
 * their own and free it before returning.
 */
using System.Runtime.InteropServices;
using System.Text;
using ZALNEVIK.Core.Midi;

namespace ZALNEVIK.Audio.Midi;

/// <summary>
/// FluidSynth (libfluidsynth-3.dll nativa): un SoundFont SF2 riceve eventi MIDI e scrive
/// campioni stereo in float intercalato.
/// </summary>
public sealed class FluidSynth : IDisposable
{
    private nint _settings;
    private nint _synth;
    /// <summary>
    /// -1 means no SoundFont is loaded yet, so LoadSoundFont has nothing to unload.
    /// </summary>
    private int _sfont = -1;  // id del SoundFont caricato, per scaricarlo al ricarico
    /// <summary>Guadagno fisso (synth.gain); il volume si regola col fader, non per preset.</summary>
    private const double BaseGain = 0.4;

    // Livelli di gruppo di riverbero e coro; le percentuali delle opzioni li scalano.
    private const double DefaultReverbLevel = 0.9;
    private const double DefaultChorusLevel = 2;

    // Peso del coro sul volume percepito: ApplyAttenuation lo compensa alzando
    // l'attenuazione del canale in proporzione all'invio al coro e al livello del coro.
    private const double ChorusLoudness = 46;
    /// <summary>
    /// Effective chorus level read by ApplyAttenuation; Configure sets it to 0 when chorus is off,
    /// which makes the compensation zero.
    /// </summary>
    private double _chorusLevel = DefaultChorusLevel;

    /// <summary>
    /// Indexed by MIDI channel 0–15; SetGenerator with the attenuation or chorus-send generator
    /// throws for a channel outside that range.
    /// </summary>
    private readonly float[] _attenuation = new float[16];   // attenuazione voluta per canale
    private readonly float[] _chorusSend = new float[16];    // invio al coro per canale

    public FluidSynth(int sampleRate, int polyphony = 256)
    {
        // The three settings are written before new_fluid_synth, so the synth is built with them.
        _settings = Native.new_fluid_settings();
        if (_settings == nint.Zero)
            throw new InvalidOperationException("FluidSynth: impostazioni non create.");
        Native.fluid_settings_setnum(_settings, "synth.sample-rate", sampleRate);
        Native.fluid_settings_setint(_settings, "synth.polyphony", polyphony);
        Native.fluid_settings_setnum(_settings, "synth.gain", BaseGain);
        _synth = Native.new_fluid_synth(_settings);
        if (_synth == nint.Zero)
        {
            // Dispose never runs when the constructor throws, so the settings are freed here.
            Native.delete_fluid_settings(_settings);
            throw new InvalidOperationException("FluidSynth: sintetizzatore non creato.");
        }
    }

    /// <summary>Percorso del SoundFont caricato; null se mai caricato.</summary>
    public string? SoundFontPath { get; private set; }

    public void LoadSoundFont(string path)
    {
        // The new font is loaded first and the old one unloaded only after success, so a failed
        // load keeps the previous font playing.
        int id = Native.fluid_synth_sfload(_synth, path, 1);
        if (id < 0) throw new InvalidDataException("SoundFont non leggibile: " + path);
        if (_sfont >= 0) Native.fluid_synth_sfunload(_synth, _sfont, 1);
        _sfont = id;
        SoundFontPath = path;
    }

    public void NoteOn(int ch, int key, int vel) => Native.fluid_synth_noteon(_synth, ch, key, vel);
    public void NoteOff(int ch, int key) => Native.fluid_synth_noteoff(_synth, ch, key);
    public void ControlChange(int ch, int num, int val) => Native.fluid_synth_cc(_synth, ch, num, val);
    public void ProgramChange(int ch, int prog) => Native.fluid_synth_program_change(_synth, ch, prog);
    public void PitchBend(int ch, int val) => Native.fluid_synth_pitch_bend(_synth, ch, val);
    public void ChannelPressure(int ch, int val) => Native.fluid_synth_channel_pressure(_synth, ch, val);
    public void KeyPressure(int ch, int key, int val) => Native.fluid_synth_key_pressure(_synth, ch, key, val);

    /// <summary>
    /// Channel -1 addresses every channel.
    /// </summary>
    public void AllNotesOff() => Native.fluid_synth_all_notes_off(_synth, -1);
    public void AllSoundsOff() => Native.fluid_synth_all_sounds_off(_synth, -1);
    public void Reset()
    {
        // The managed arrays are cleared too; otherwise a later ApplyAttenuation would bring back
        // stale per-channel values.
        Native.fluid_synth_system_reset(_synth);
        Array.Clear(_attenuation);
        Array.Clear(_chorusSend);
    }

    /// <summary>Generatore SoundFont per canale. L'attenuazione si tiene qui e si applica
    /// insieme alla compensazione del coro.</summary>
    public void SetGenerator(int ch, SoundFontGenerator gen, float value)
    {
        // Attenuation never goes straight to the synth: it is stored and written by
        // ApplyAttenuation with the chorus compensation added.
        if (gen == SoundFontGenerator.Attenuation)
            _attenuation[ch] = value;
        else
            Native.fluid_synth_set_gen(_synth, ch, (int)gen, value);
        // Chorus send reaches the synth in the branch above and is also recorded, because the
        // compensation depends on it; e.g. send 500 on channel 3 stores 500 and then rewrites
        // channel 3's attenuation.
        if (gen == SoundFontGenerator.ChorusSend) _chorusSend[ch] = value;
        if (gen is SoundFontGenerator.ChorusSend or SoundFontGenerator.Attenuation)
            ApplyAttenuation(ch);
    }

    public void Configure(MidiSynthOptions.Values o)
    {
        // Decibels become a linear factor on BaseGain: GainDb 6 gives 0.4 × 10^0.3 ≈ 0.80, and
        // GainDb 0 keeps 0.4.
        Native.fluid_synth_set_gain(_synth, (float)(BaseGain * Math.Pow(10, o.GainDb / 20)));
        Native.fluid_synth_set_polyphony(_synth, o.Polyphony);
        Native.fluid_synth_reverb_on(_synth, -1, o.Reverb ? 1 : 0);
        // ReverbPercent scales the default level: 50 gives 0.9 × 50 / 100 = 0.45.
        Native.fluid_synth_set_reverb_group_level(_synth, -1, DefaultReverbLevel * o.ReverbPercent / 100);
        Native.fluid_synth_chorus_on(_synth, -1, o.Chorus ? 1 : 0);
        Native.fluid_synth_set_chorus_group_level(_synth, -1, DefaultChorusLevel * o.ChorusPercent / 100);
        // The group level is set even when chorus is off, but the compensation uses 0 then, so no
        // extra attenuation is added.
        _chorusLevel = o.Chorus ? DefaultChorusLevel * o.ChorusPercent / 100 : 0;
        // A channel with zero send gets a drop of log10(1) = 0, so only channels with a send need
        // rewriting.
        for (int ch = 0; ch < 16; ch++) if (_chorusSend[ch] != 0) ApplyAttenuation(ch);
    }

    /// <summary>Vero se il file si carica come SoundFont (prova a 44,1 kHz).</summary>
    public static bool CanLoad(string path)
    {
        // Only the three caught exception types turn into false; any other failure propagates to
        // the caller.
        try
        {
            // The temporary synth is disposed on both the success and the failure path.
            using var synth = new FluidSynth(44100, 256);
            synth.LoadSoundFont(path);
            return true;
        }
        catch (Exception ex) when (ex is InvalidDataException or InvalidOperationException or DllNotFoundException)
        {
            return false;
        }
    }

    /// <summary>Preset del SoundFont in path (banco, numero, nome), letti senza caricare
    /// i campioni.</summary>
    public static List<SoundFontPreset> ReadPresets(string path)
    {
        nint settings = Native.new_fluid_settings();
        if (settings == nint.Zero) throw new InvalidOperationException("FluidSynth: impostazioni non create.");
        nint synth = nint.Zero;
        try
        {
            // Setting it before creating the synth lets the font be read for its preset list
            // without loading sample data.
            Native.fluid_settings_setint(settings, "synth.dynamic-sample-loading", 1);
            synth = Native.new_fluid_synth(settings);
            if (synth == nint.Zero) throw new InvalidOperationException("FluidSynth: sintetizzatore non creato.");
            // resetPresets is 0 here, unlike LoadSoundFont, since nothing will play on this synth.
            int sfont = Native.fluid_synth_sfload(synth, path, 0);
            if (sfont < 0) throw new InvalidDataException("SoundFont non leggibile: " + path);

            nint sf = Native.fluid_synth_get_sfont_by_id(synth, sfont);
            var presets = new List<SoundFontPreset>();
            // An id that resolves to no font yields an empty list rather than an error.
            if (sf == nint.Zero) return presets;
            Native.fluid_sfont_iteration_start(sf);
            // Iteration ends when the native call returns a zero pointer.
            for (nint p; (p = Native.fluid_sfont_iteration_next(sf)) != nint.Zero; )
            {
                presets.Add(new SoundFontPreset(Native.fluid_preset_get_banknum(p), Native.fluid_preset_get_num(p),
                    Latin1(Native.fluid_preset_get_name(p))));
            }
            return presets;
        }
        finally
        {
            // The finally block runs on the throw paths too; the synth is freed before the
            // settings it was built from.
            if (synth != nint.Zero) Native.delete_fluid_synth(synth);
            Native.delete_fluid_settings(settings);
        }
    }

    /// <summary>
    /// Reads a NUL-terminated byte string, capped at 256 bytes, decodes it as Latin-1 and trims it;
    /// a zero pointer gives "".
    /// </summary>
    private static string Latin1(nint s)
    {
        if (s == nint.Zero) return "";
        int n = 0;
        while (n < 256 && Marshal.ReadByte(s, n) != 0) n++;
        var b = new byte[n];
        Marshal.Copy(s, b, 0, n);
        return Encoding.Latin1.GetString(b).Trim();
    }

    /// <summary>Scrive nel canale l'attenuazione voluta più la compensazione del coro
    /// (in centibel).</summary>
    private void ApplyAttenuation(int ch)
    {
        // c scales a send of 0–1000 to 0–1 and l halves the chorus level; with send 1000 and level
        // 2, c = l = 1 and drop = 100·log10(47) ≈ 167 cB, while send 500 gives 100·log10(12.5) ≈
        // 110 cB.
        double c = _chorusSend[ch] / 1000, l = _chorusLevel / 2;
        double drop = 100 * Math.Log10(1 + ChorusLoudness * l * l * c * c);
        // The drop is added only to the written value, never stored, so repeated calls do not
        // accumulate it.
        Native.fluid_synth_set_gen(_synth, ch, (int)SoundFontGenerator.Attenuation,
            (float)(_attenuation[ch] + drop));
    }

    /// <summary>
    /// Type 1 makes the channel a drum channel and 0 melodic.
    /// </summary>
    public void SetDrum(int ch, bool drum) => Native.fluid_synth_set_channel_type(_synth, ch, drum ? 1 : 0);

    public unsafe void SysEx(ReadOnlySpan<byte> data)
    {
        // An empty span would pin to a null pointer, so it returns before calling the library.
        if (data.Length == 0) return;
        // The response pointers are null and dryrun is 0, so the message is applied and no reply
        // is collected.
        fixed (byte* p = data)
            Native.fluid_synth_sysex(_synth, p, data.Length, null, null, null, 0);
    }

    /// <summary>
    /// frames counts stereo frames: buffer needs offset + 2 × frames floats, e.g. 256 frames fill
    /// 512 floats.
    /// </summary>
    public unsafe void Render(float[] buffer, int offset, int frames)
    {
        // Returning early also avoids taking &buffer[offset] when nothing is to be written.
        if (frames <= 0) return;
        // Both channels use the same pointer with stride 2, left at 0 and right at 1, which
        // interleaves the samples as L R L R.
        fixed (float* p = &buffer[offset])
            Native.fluid_synth_write_float(_synth, frames, p, 0, 2, p, 1, 2);
    }

    public void Dispose()
    {
        // The synth is freed before the settings it was created from.
        if (_synth != nint.Zero) Native.delete_fluid_synth(_synth);
        if (_settings != nint.Zero) Native.delete_fluid_settings(_settings);
        // Zeroing the handles makes a second Dispose a no-op.
        _synth = nint.Zero;
        _settings = nint.Zero;
    }

    /// <summary>
    /// Raw P/Invoke declarations for the native library; no call checks the integer results these
    /// functions return.
    /// </summary>
    private static class Native
    {
        private const string Lib = "libfluidsynth-3.dll";

        [DllImport(Lib)]
        public static extern nint new_fluid_settings();
        [DllImport(Lib)]
        public static extern void delete_fluid_settings(nint s);
        [DllImport(Lib)]
        public static extern int fluid_settings_setnum(nint s, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, double val);
        [DllImport(Lib)]
        public static extern int fluid_settings_setint(nint s, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, int val);

        [DllImport(Lib)]
        public static extern nint new_fluid_synth(nint settings);
        [DllImport(Lib)]
        public static extern void delete_fluid_synth(nint synth);
        [DllImport(Lib)]
        public static extern int fluid_synth_sfload(nint synth, [MarshalAs(UnmanagedType.LPUTF8Str)] string file, int resetPresets);
        [DllImport(Lib)]
        public static extern int fluid_synth_sfunload(nint synth, int id, int resetPresets);

        [DllImport(Lib)]
        public static extern nint fluid_synth_get_sfont_by_id(nint synth, int id);
        [DllImport(Lib)]
        public static extern void fluid_sfont_iteration_start(nint sfont);
        [DllImport(Lib)]
        public static extern nint fluid_sfont_iteration_next(nint sfont);
        [DllImport(Lib)]
        public static extern nint fluid_preset_get_name(nint preset);
        [DllImport(Lib)]
        public static extern int fluid_preset_get_banknum(nint preset);
        [DllImport(Lib)]
        public static extern int fluid_preset_get_num(nint preset);

        [DllImport(Lib)]
        public static extern int fluid_synth_noteon(nint synth, int ch, int key, int vel);
        [DllImport(Lib)]
        public static extern int fluid_synth_noteoff(nint synth, int ch, int key);
        [DllImport(Lib)]
        public static extern int fluid_synth_cc(nint synth, int ch, int num, int val);
        [DllImport(Lib)]
        public static extern int fluid_synth_program_change(nint synth, int ch, int prog);
        [DllImport(Lib)]
        public static extern int fluid_synth_pitch_bend(nint synth, int ch, int val);
        [DllImport(Lib)]
        public static extern int fluid_synth_channel_pressure(nint synth, int ch, int val);
        [DllImport(Lib)]
        public static extern int fluid_synth_key_pressure(nint synth, int ch, int key, int val);
        [DllImport(Lib)]
        public static extern int fluid_synth_all_notes_off(nint synth, int ch);
        [DllImport(Lib)]
        public static extern int fluid_synth_all_sounds_off(nint synth, int ch);
        [DllImport(Lib)]
        public static extern int fluid_synth_system_reset(nint synth);
        [DllImport(Lib)]
        public static extern int fluid_synth_set_channel_type(nint synth, int ch, int type);
        [DllImport(Lib)]
        public static extern int fluid_synth_set_gen(nint synth, int ch, int param, float value);

        [DllImport(Lib)]
        public static extern unsafe int fluid_synth_sysex(nint synth, byte* data, int len,
            byte* response, int* responseLen, int* handled, int dryrun);
        [DllImport(Lib)]
        public static extern int fluid_synth_reverb_on(nint synth, int fxGroup, int on);
        [DllImport(Lib)]
        public static extern int fluid_synth_chorus_on(nint synth, int fxGroup, int on);
        [DllImport(Lib)]
        public static extern int fluid_synth_set_reverb_group_level(nint synth, int fxGroup, double level);
        [DllImport(Lib)]
        public static extern int fluid_synth_set_chorus_group_level(nint synth, int fxGroup, double level);
        [DllImport(Lib)]
        public static extern void fluid_synth_set_gain(nint synth, float gain);
        [DllImport(Lib)]
        public static extern int fluid_synth_set_polyphony(nint synth, int polyphony);
        [DllImport(Lib)]
        public static extern unsafe int fluid_synth_write_float(nint synth, int len,
            float* lout, int loff, int lincr, float* rout, int roff, int rincr);
    }
}
