using NAudio.Midi;

namespace ZALNEVIK.Audio.Midi;

/// <summary>
/// Una tastiera MIDI fisica suona dal vivo col sintetizzatore del player (GM).
/// Il canale 10 in ingresso finisce sulla batteria, il resto sul canale melodico.
/// </summary>
public sealed class MidiKeyboard : IDisposable
{
  private readonly MidiIn _in;
  private FluidSynth? _synth;
  private MasterBus? _bus;
  private int _program;
  private readonly object _sync = new();
  private float[] _buf = Array.Empty<float>();
  // Nota effettivamente suonata per canale e tasto (+1; 0 = spenta): il note-off spegne
  // la nota trasposta anche se nel frattempo la trasposizione è cambiata.
  private readonly byte[,] _sounding = new byte[16, 128];

  /// <summary>Volume dell'anteprima dal vivo.</summary>
  public float Volume { get; set; } = .8f;

  private MidiKeyboard(int index, string name)
  {
    Name = name;
    _in = new MidiIn(index);
    _in.MessageReceived += OnMessage;
    _in.Start();
  }

  public string Name { get; }

  /// <summary>Trasposizione in ingresso, in semitoni; la percussione (canale 10) no.</summary>
  public int Transpose { get; set; }

  /// <summary>Copia dei messaggi in ingresso sulla porta MIDI in uscita.</summary>
  public bool Thru { get; set; }

  /// <summary>Programma GM della tastiera; i program change in ingresso si ignorano.</summary>
  public int Program
  {
    get => _program;
    set
    {
      _program = Math.Clamp(value, 0, 127);
      lock (_sync)
      {
        var s = _synth;
        // A later Attach sends the stored program to its new synth.
        if (s == null) return;  // applicato al crearlo in Attach
        s.ProgramChange(0, _program);
      }
    }
  }

  public static IReadOnlyList<string> Names()
    => [.. Enumerable.Range(0, MidiIn.NumberOfDevices).Select(i => MidiIn.DeviceInfo(i).ProductName)];

  public static MidiKeyboard? Open(string name)
  {
    var names = Names();
    for (int i = 0; i < names.Count; i++)
      if (names[i] == name)
        try
        {
          return new MidiKeyboard(i, name);
        }
        catch (NAudio.MmException)
        {
          return null;  // scollegata o occupata
        }
    return null;
  }

  /// <summary>Crea il proprio sintetizzatore nel formato del motore e si aggancia al bus.</summary>
  public void Attach(AudioEngine engine)
  {
    // Synth, options and font are set up outside the lock so the render thread is not held up by
    // loading.
    var synth = new FluidSynth(engine.Format.SampleRate, 64);
    synth.Configure(MidiSynthOptions.Current with { Polyphony = 64 });
    synth.LoadSoundFont(MidiSynthOptions.Resolve(null));
    synth.ProgramChange(0, _program);
    FluidSynth? old;
    lock (_sync)
    {
      // The previous bus stops pulling from this keyboard before the synth is swapped.
      if (_bus != null) _bus.Keyboard = null;
      old = _synth;
      _synth = synth;
      _bus = engine.Bus;
      // Notes recorded for the old synth would point at voices that no longer exist.
      Array.Clear(_sounding);
    }
    engine.Bus.Keyboard = this;
    // The old synth is disposed only after the swap, so Render never uses a disposed instance.
    old?.Dispose();
  }

  /// <summary>Tutte le note spente e il sintetizzatore ri-programmato.</summary>
  public void Panic()
  {
    lock (_sync)
    {
      if (_synth == null) return;
      _synth.Reset();
      _synth.ProgramChange(0, _program);
      Array.Clear(_sounding);
    }
  }

  /// <summary>Somma nel mix stereo intercalato (count campioni) l'uscita del sintetizzatore,
  /// scalata per Volume.</summary>
  internal void Render(float[] mix, int count)
  {
    // Volume master, limiter e clip stanno su MasterBus.Read (l'unica uscita).
    lock (_sync)
    {
      if (_synth == null) return;
      if (_buf.Length < count) _buf = new float[count];
      // count counts interleaved samples, so half as many stereo frames are rendered.
      _synth.Render(_buf, 0, count / 2);
      float v = Volume;
      for (int i = 0; i < count; i++) mix[i] += _buf[i] * v;
    }
  }

  private void OnMessage(object? sender, MidiInMessageEventArgs e)
  {
    int m = e.RawMessage;
    // The raw message packs status in the low byte and the two data bytes above it, each masked to
    // 7 bits.
    int status = m & 0xFF, d1 = (m >> 8) & 0x7F, d2 = (m >> 16) & 0x7F;
    // Solo messaggi di canale: SysEx e real-time non arrivano al sintetizzatore.
    if (status < 0x80 || status >= 0xF0) return;
    int kind = status & 0xF0;
    int ch = (status & 0x0F) == 9 ? 9 : 0;  // percussione alla batteria, resto al canale melodico
    // Il programma è quello scelto nel player, non quello della tastiera.
    if (kind == 0xC0) return;
    if (kind is 0x80 or 0x90 or 0xA0)
    {
      if (kind == 0x90 && d2 > 0)
      {
        int note = ch == 9 ? d1 : d1 + Transpose;
        // A note pushed outside 0 to 127 by Transpose is dropped, and its note-off then finds
        // nothing recorded.
        if (note < 0 || note > 127)
        {
          return;
        }
        // The played note is stored plus one so that 0 can mean silent.
        _sounding[ch, d1] = (byte)(note + 1);
        d1 = note;
      }
      else
      {
        // Note-offs and aftertouch are sent to the note actually played, not the transposed key
        // pressed now.
        int n = _sounding[ch, d1] - 1;
        if (n < 0)
        {
          return;
        }
        // Aftertouch follows the sounding note without ending it; only note-off clears the entry.
        if (kind != 0xA0)
        {
          _sounding[ch, d1] = 0;
        }
        d1 = n;
      }
    }
    lock (_sync)
    {
      var s = _synth;
      if (s == null) return;
      switch (kind)
      {
        case 0x80: s.NoteOff(ch, d1); break;
        case 0x90:
          if (d2 == 0) s.NoteOff(ch, d1);  // note-on a velocità 0 vale come note-off
          else s.NoteOn(ch, d1, d2);
          break;
        case 0xA0: s.KeyPressure(ch, d1, d2); break;
        case 0xB0: s.ControlChange(ch, d1, d2); break;
        case 0xD0: s.ChannelPressure(ch, d1); break;
        case 0xE0: s.PitchBend(ch, d1 | (d2 << 7)); break;
      }
    }
    // Thru sends the remapped channel and transposed note, not the raw input message.
    if (Thru) MidiPort.Current?.SendNow(kind | ch | (d1 << 8) | (d2 << 16));
  }

  public void Dispose()
  {
    // A device already unplugged can throw on stop; disposal still detaches the synth.
    try { _in.Stop(); _in.Dispose(); }
    catch (NAudio.MmException) { }
    lock (_sync)
    {
      if (_bus != null) _bus.Keyboard = null;
      _synth?.Dispose();
      _synth = null;
    }
  }
}
