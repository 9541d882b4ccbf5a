namespace ZALNEVIK.Core.Midi;

/// <summary>
/// Walks a parsed file's events in time, adjustable with the user's
/// playback-rate multiplier. Emits everything into an <see cref="IMidiSink"/>.
/// When playback comes to the end of the events, a sustain-off and an
/// All-Notes-Off go to each channel so nothing hangs.
/// </summary>
/// <remarks>
/// Also keeps track of the channel state the file itself requested -
/// volume, pan, effects, drum status, program with bank - so that when
/// a mix is applied it knows what the file wanted, and when it reverts,
/// it knows what to go back to.
/// </remarks>
public sealed class MidiSequencer
{
    /// <summary>
    /// Process turns this into ms per frame; it must be above zero.
    /// </summary>
    private int _sampleRate;
    /// <summary>
    /// Silence rendered after the last event so release tails can die away before Ended turns true.
    /// </summary>
    public const int TailMs = 1500;

    private readonly IReadOnlyList<MidiEvent> _events;
    private int _next;
    private bool _endNotesOff;
    private double _posMs;
    private double _tempo;
    /// <summary>
    /// Holds the played note plus one, indexed by channel and by the file's own note number; 0
    /// means not sounding. This lets note-offs reach the transposed pitch even if Transpose or
    /// Octave changed in between.
    /// </summary>
    private readonly byte[,] _sounding;

    public MidiSequencer(MidiFile file, int sampleRate)
    {
        _sampleRate = sampleRate; _events = file.Events;
        _tempo = 1d;
        _sounding = new byte[16, 128];
        _drum = new byte[16];
        _fileVolume = new byte[16];
        _filePan = new byte[16];
        _fileReverb = new byte[16];
        _fileChorus = new byte[16];
        _fileProgram = new byte[16];
        _fileBankMsb = new byte[16];
        _fileBankLsb = new byte[16];
        _fileProgramBank = new byte[16];
        _overridden = new bool[16];
        _noteOns = new int[16];
        _mix = new MidiSongSettings();
        Array.Fill(_fileVolume, (byte)100);
        Array.Fill(_filePan, (byte)64);
        _drum[9] = 1;
        TotalMs = file.DurationMs + TailMs;
    }

    public long TotalMs { get; }
    public double PositionMs => _posMs;
    public bool Ended => _posMs >= TotalMs;

    /// <summary>Playback rate multiplier, clamped to 25%..400%.</summary>
    public double Tempo
    {
        get => _tempo;
        set => _tempo = Math.Clamp(value, 0.25, 4.0);
    }

    /// <summary>Semitone offset added to every non-drum note.</summary>
    public int Transpose { get; set; }

    private readonly byte[] _drum;
    private readonly byte[] _fileVolume, _filePan, _fileReverb, _fileChorus, _fileProgram, _fileBankMsb, _fileBankLsb, _fileProgramBank;
    private readonly bool[] _overridden;
    private readonly int[] _noteOns;
    private MidiSongSettings _mix;

    /// <summary>
    /// Number of note-on messages this channel has seen since the last full
    /// reset. Used by the preview UI to spot silent parts worth muting.
    /// </summary>
    public int NoteOnCount(int channel) => _noteOns[channel];

    /// <summary>
    /// The program-change number this channel is currently playing - the
    /// file's own request, or the mix's once the user has set one.
    /// </summary>
    public int ProgramOf(int channel)
        => _overridden[channel] ? _mix.Channels[channel].Program : _fileProgram[channel];

    /// <summary>
    /// The bank-select value this channel is currently using - taken from
    /// the file's Bank Select MSB messages, or the mix's override.
    /// </summary>
    public int BankOf(int channel)
        => _overridden[channel] ? _mix.Channels[channel].Bank : _fileProgramBank[channel];

    public bool IsDrum(int channel) => _drum[channel] != 0;

    /// <summary>
    /// Applies a per-channel mix - volume, pan, effects, program override,
    /// mute/solo - to the song as it stands. Channels the mix doesn't override
    /// are reverted to what the file asked for; a null program-override is a
    /// way to release one.
    /// </summary>
    public void SetMix(MidiSongSettings mix, IMidiSink sink)
    {
        _mix = mix;
        ApplyMix(sink);
    }

    /// <summary>
    /// Jumps to an arbitrary point and silences everything that was sustaining
    /// from before the jump; then resumes processing from there.
    /// </summary>
    public void Seek(double ms, IMidiSink sink)
    {
        // Notes are not replayed, so a note held across the seek point stays silent until its next
        // note-on.
        _posMs = Math.Clamp(ms, 0, TotalMs);
        Array.Clear(_sounding);
        sink.Reset();
        // File state is rebuilt from scratch by replaying every non-note event before the target,
        // so controllers, programs and drum status come out as they would in straight playback.
        ResetChannels(sink);
        _next = 0;
        _endNotesOff = false;
        while (_next < _events.Count && _events[_next].Ms < _posMs)
        {
            var e = _events[_next++];
            // Note-on, note-off and aftertouch events are skipped while replaying.
            if (e.IsChannel && e.Command is 0x80 or 0x90 or 0xA0) continue;
            Dispatch(e, sink);
        }
        // The replay may have changed file values, so the mix is applied again on top of them.
        ApplyMix(sink);
    }

    /// <summary>Renders up to frames frames, stopping early at the end of file.</summary>
    public int Process(int frames, IMidiSink sink)
    {
        // For example, at 48000 Hz and tempo 2, one frame covers about 0.0417 ms of song time.
        var msPerFrame = 1000.0 / _sampleRate * _tempo; // tempo-scaled stretch
        // The count is capped by the time left, so a call returns fewer than the requested frames
        // near the end and 0 once Ended.
        var todo = (int)Math.Min(frames, Math.Max(0, Math.Ceiling((TotalMs - _posMs) / msPerFrame)));
        var rendered = 0;
        while (rendered < todo)
        {
            if (_next >= _events.Count && !_endNotesOff)
            {
                _endNotesOff = true;
                Array.Clear(_sounding);
                for (var ch = 0; ch < 16; ch++)
                {
                    sink.Send((byte)(0xB0 | ch), 64, 0);  // sustain off
                    sink.Send((byte)(0xB0 | ch), 123, 0); // all notes off
                }
            }
            if (_next < _events.Count)
            {
                var e = _events[_next];
                // The epsilon stops rounding noise from adding one extra frame when an event falls
                // exactly on a frame boundary.
                var gap = (int)Math.Ceiling((e.Ms - _posMs) / msPerFrame - 1e-9);
                if (gap <= 0) { Dispatch(e, sink); _next++; continue; }
                // Rendering happens only up to the next event; an event beyond this call's budget
                // falls through to the final render of the remaining frames.
                if (gap < todo - rendered) { sink.Render(gap); _posMs += gap * msPerFrame; rendered += gap; continue; }
            }
            var rest = todo - rendered;
            sink.Render(rest);
            _posMs += rest * msPerFrame;
            rendered = todo;
        }
        return rendered;
    }

    private void Dispatch(MidiEvent e, IMidiSink sink)
    {
        if (e.Status == 0xF0) { sink.SysEx(e.Bytes!); ApplySysEx(e.Bytes!, sink); return; }
        if (!e.IsChannel) return;
        var ch = e.Channel;
        switch (e.Command)
        {
            case 0x90 when e.Data2 > 0:
                // Drum notes choose instruments, so they are never shifted.
                var n = _drum[ch] != 0 ? e.Data1 : e.Data1 + Transpose + _mix.Channels[ch].Octave * 12;
                // If a note is dropped, no slot is recorded, so its note-off is dropped as well.
                if (n is < 0 or > 127) return; // skip it rather than clip
                _noteOns[ch]++;
                // A repeated note-on before its note-off first releases the earlier pitch, which
                // may have been transposed differently.
                if (_sounding[ch, e.Data1] != 0) sink.Send((byte)(0x80 | ch), (byte)(_sounding[ch, e.Data1] - 1), 0);
                _sounding[ch, e.Data1] = (byte)(n + 1);
                sink.Send(e.Status, (byte)n, e.Data2);
                return;
            case 0x80:
            case 0x90 when e.Data2 == 0:
                var played = _sounding[ch, e.Data1];
                if (played == 0) return;
                _sounding[ch, e.Data1] = 0;
                sink.Send(e.Status, (byte)(played - 1), e.Data2);
                return;
            case 0xA0:
                var held = _sounding[ch, e.Data1];
                if (held != 0) sink.Send(e.Status, (byte)(held - 1), e.Data2);
                return;
            case 0xB0 when e.Data1 == 7:   // channel volume
                _fileVolume[ch] = e.Data2;
                SendVolume(ch, sink);
                return;
            case 0xB0 when e.Data1 == 10:  // channel pan
                _filePan[ch] = e.Data2;
                SendPan(ch, sink);
                return;
            case 0xB0 when e.Data1 == 91:  // reverb depth
                _fileReverb[ch] = e.Data2;
                SendEffects(ch, sink);
                return;
            case 0xB0 when e.Data1 == 93:  // chorus depth
                _fileChorus[ch] = e.Data2;
                SendEffects(ch, sink);
                return;
            case 0xB0 when e.Data1 == 121: // reset all controllers
                sink.Send(e.Status, e.Data1, e.Data2);
                SendVolume(ch, sink);
                SendEffects(ch, sink);
                return;
            case 0xB0 when e.Data1 == 0:  // bank select MSB
                _fileBankMsb[ch] = e.Data2;
                // State 2 marks drums caused by a bank select, so only those are undone by a later
                // non-drum bank; drums set by GS SysEx (state 1) stay put.
                if (e.Data2 is 120 or 127 && _drum[ch] == 0) SetDrum(ch, 2, sink);
                else if (e.Data2 is not (120 or 127) && _drum[ch] == 2) SetDrum(ch, 0, sink);
                if (!_overridden[ch]) sink.Send(e.Status, e.Data1, e.Data2);
                return;
            case 0xB0 when e.Data1 == 32: // bank select LSB
                _fileBankLsb[ch] = e.Data2;
                if (!_overridden[ch]) sink.Send(e.Status, e.Data1, e.Data2);
                return;
            case 0xC0:
                _fileProgram[ch] = e.Data1;
                // The bank is frozen at the moment of the program change, and that is the value
                // BankOf reports.
                _fileProgramBank[ch] = _fileBankMsb[ch];
                if (!_overridden[ch]) sink.Send(e.Status, e.Data1, e.Data2);
                return;
        }
        sink.Send(e.Status, e.Data1, e.Data2);
    }

    /// <summary>Clears everything the file has asked for.</summary>
    private void ResetChannels(IMidiSink sink)
    {
        // These are the default volume 100 and centre pan 64.
        Array.Fill(_fileVolume, (byte)100);
        Array.Fill(_filePan, (byte)64);
        Array.Clear(_fileReverb); Array.Clear(_fileChorus);
        Array.Clear(_fileProgram); Array.Clear(_fileBankMsb); Array.Clear(_fileBankLsb); Array.Clear(_fileProgramBank);
        Array.Clear(_overridden);
        ResetDrums(sink);
    }

    /// <summary>
    /// Pushes the user's per-channel mix into the sink - volumes, pans,
    /// effects, and any program/bank overrides. For channels the mix
    /// doesn't override, puts back what the file asked for.
    /// </summary>
    private void ApplyMix(IMidiSink sink)
    {
        for (var ch = 0; ch < 16; ch++)
        {
            SendVolume(ch, sink);
            SendPan(ch, sink);
            SendEffects(ch, sink);
            var m = _mix.Channels[ch];
            var program = m.Program;
            if (program is >= 0 and <= 127) // an override wins over what the file asked for
            {
                if (_drum[ch] == 0)
                {
                    // The bank select is skipped on drum channels so the drum kit's bank is left
                    // alone; the LSB is forced to 0.
                    sink.Send((byte)(0xB0 | ch), 0, (byte)Math.Clamp(m.Bank, 0, 127));
                    sink.Send((byte)(0xB0 | ch), 32, 0);
                }
                sink.Send((byte)(0xC0 | ch), (byte)program, 0);
                _overridden[ch] = true;
            }
            else if (_overridden[ch]) // back to what the file asked for
            {
                _overridden[ch] = false;
                // The reverting program change must come after the bank messages so the synth
                // selects the file's bank.
                sink.Send((byte)(0xB0 | ch), 0, _fileBankMsb[ch]);
                sink.Send((byte)(0xB0 | ch), 32, _fileBankLsb[ch]);
                sink.Send((byte)(0xC0 | ch), _fileProgram[ch], 0);
            }
        }
    }

    /// <summary>Muted, or something else is soloed while this one isn't</summary>
    private bool Silenced(int ch)
    {
        var m = _mix.Channels[ch];
        return m.Mute || (!m.Solo && _mix.Channels.Any(o => o.Solo));
    }

    private void SendVolume(int ch, IMidiSink sink)
    {
        var vol = Silenced(ch) ? 0 : _mix.Channels[ch].Volume;
        // A silenced channel, or a volume of 0, sends CC7 = 0 even when a generator is available.
        var file = (vol <= 0) ? 0 : _fileVolume[ch];
        // For example, volume 50 gives -400·log10(0.5) ≈ 120 centibels, which is about -12 dB.
        var atten = vol > 0 ? (float)(-400 * Math.Log10(vol / 100.0)) : 0f; // in centibels
        int cc7;
        if (sink.SetGenerator(ch, SoundFontGenerator.Attenuation, atten)) cc7 = file; // generator does the gaining
        else cc7 = (int)Math.Round(_fileVolume[ch] * Math.Max(vol, 0) / 100.0);       // scale the MIDI value instead
        sink.Send((byte)(0xB0 | ch), 7, (byte)Math.Clamp(cc7, 0, 127));
    }

    private void SendPan(int ch, IMidiSink sink)
        => sink.Send((byte)(0xB0 | ch), 10, (byte)Math.Clamp(_filePan[ch] + _mix.Channels[ch].Pan, 0, 127));

    private void SendEffects(int ch, IMidiSink sink)
    {
        SendEffect(ch, 91, _fileReverb[ch], _mix.Channels[ch].Reverb, SoundFontGenerator.ReverbSend, sink);
        SendEffect(ch, 93, _fileChorus[ch], _mix.Channels[ch].Chorus, SoundFontGenerator.ChorusSend, sink);
    }

    private static void SendEffect(int ch, byte controller, byte file, int mix, SoundFontGenerator generator, IMidiSink sink)
    {
        // For example, a file level of 100 with a mix of -64 gives round(100·63/127) = 50.
        var cc = mix < 0
            ? (int)Math.Round(file * (127 + Math.Max(mix, -127)) / 127.0) // dial the file's level down
            : file;
        // A positive mix goes to the generator scaled to 0..1000; if the sink refuses it, the mix
        // is added to the CC value instead.
        if (!sink.SetGenerator(ch, generator, Math.Max(mix, 0) * 1000f / 127)) cc += Math.Max(mix, 0); // add on top of the file
        sink.Send((byte)(0xB0 | ch), controller, (byte)Math.Clamp(cc, 0, 127));
    }

    private void ApplySysEx(byte[] d, IMidiSink sink)
    {
        // The byte at index 1 is the device ID and is never checked, so any device ID matches.
        var masterReset = d.Length >= 4 && d[0] == 0x7E && d[2] == 9 && (d[3] is 1 or 3); // Universal Real-Time GM/GM2 reset
        var gsReset = d.Length >= 7 && d[0] == 0x41 && d[2] == 0x42 && d[3] == 0x12 && d[4] == 0x40 && d[5] == 0 && d[6] == 0x7F; // Roland GS
        var xgReset = d.Length >= 7 && d[0] == 0x43 && d[2] == 0x4C && d[3] == 0 && d[4] == 0 && d[5] == 0x7E; // Yamaha XG
        if (masterReset || gsReset || xgReset)
        {
            ResetChannels(sink);
            ApplyMix(sink);
            return;
        }
        if (d.Length >= 8 && d[0] == 0x41 && d[2] == 0x42 && d[3] == 0x12 && d[4] == 0x40 && (d[5] & 0xF0) == 0x10 && d[6] == 0x15)
        {
            var lower = d[5] & 0x0F;
            // GS part numbers put part 10 first: lower nibble 0 is channel 9, 1..9 are channels
            // 0..8, and 10..15 map to themselves.
            var channel = lower == 0 ? 9 : lower <= 9 ? lower - 1 : lower;
            SetDrum(channel, (byte)(d[7] != 0 ? 1 : 0), sink);
        }
    }

    private void ResetDrums(IMidiSink sink)
    {
        for (var c = 0; c < 16; c++) SetDrum(c, (byte)(c == 9 ? 1 : 0), sink);
    }

    private void SetDrum(int ch, byte state, IMidiSink sink)
    {
        _drum[ch] = state;
        sink.SetDrum(ch, state != 0);
    }
}
