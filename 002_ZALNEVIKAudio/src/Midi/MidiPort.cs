using System.Diagnostics;
using System.Runtime.InteropServices;
using NAudio.Midi;

namespace ZALNEVIK.Audio.Midi;

/// <summary>
/// Uscita MIDI con coda a tempo: un thread a priorità massima attende e spedisce i
/// messaggi (brevi o SysEx) agli istanti indicati. Un solo proprietario alla volta può
/// accodare; l'invio immediato (Thru) passa senza coda.
/// </summary>
public sealed class MidiPort : IDisposable
{
  private readonly MidiOut _out;
  private readonly Thread _thread;
  private long _seq;  // ordine d'arrivo a parità di istante

  public string Name { get; }
  public static MidiPort? Current { get; private set; }

  // Risoluzione del timer di sistema a 1 ms per le attese del thread di uscita.
  [DllImport("winmm.dll")]
  private static extern uint timeBeginPeriod(uint ms);
  [DllImport("winmm.dll")]
  private static extern uint timeEndPeriod(uint ms);

  // Proprietario corrente e coda ordinata per istante e ordine d'arrivo.
  private object? _owner;
  /// <summary>
  /// The sequence number in the priority keeps messages due at the same instant in arrival order.
  /// </summary>
  private readonly PriorityQueue<(byte[]? sysEx, int msg), (double due, long seq)> _queue = new();
  private readonly object _sync = new();
  private readonly AutoResetEvent _wake = new(false);
  private volatile bool _closed;

  private MidiPort(int index, string name)
  {
    _out = new MidiOut(index);
    Name = name;
    // The 1 ms timer resolution is held for the port's life and released in Dispose.
    timeBeginPeriod(1);
    _thread = new Thread(Run) { IsBackground = true, Name = "Uscita MIDI", Priority = ThreadPriority.Highest };
    _thread.Start();
  }

  public static IReadOnlyList<string> Names()
    => [.. Enumerable.Range(0, MidiOut.NumberOfDevices).Select(i => MidiOut.DeviceInfo(i).ProductName)];

  /// <summary>Seleziona la porta in uscita per nome; "" la chiude. Falso se la porta non
  /// c'è o non si apre.</summary>
  public static bool Select(string name)
  {
    var cur = Current;
    // Reselecting the open port keeps it and its queue as they are.
    if (cur != null && cur.Name == name && !cur._closed) return true;
    Current?.Dispose();
    Current = null;
    if (string.IsNullOrEmpty(name)) return true;
    var names = Names();
    int index = -1;
    for (int i = 0; i < names.Count; i++)
      if (names[i] == name) { index = i; break; }
    if (index < 0) return false;
    try
    {
      Current = new MidiPort(index, name);
      return true;
    }
    catch (NAudio.MmException)
    {
      return false;  // scollegata, occupata o tolta
    }
  }

  /// <summary>Istante corrente in millisecondi da <c>Stopwatch.GetTimestamp</c>, la base
  /// dei tempi di consegna.</summary>
  public static double NowMs => Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency;

  /// <summary>Prende la porta per la propria coda: svuota quella del proprietario
  /// precedente e silenzia le sue note.</summary>
  public void Claim(object owner)
  {
    lock (_sync)
    {
      // The same owner claiming again keeps its queue and sounding notes.
      if (ReferenceEquals(_owner, owner)) return;
      _owner = owner;
      // The queue is cleared under the lock before silencing, so no stale message from the former
      // owner goes out afterwards.
      _queue.Clear();
    }
    SilenceNow();
  }

  /// <summary>Rilascia la porta se owner ne è il proprietario, svuotando la coda e
  /// silenziando le note.</summary>
  public void Release(object owner)
  {
    lock (_sync)
    {
      if (!ReferenceEquals(_owner, owner)) return;
      _owner = null;
      _queue.Clear();
    }
    SilenceNow();
  }

  public bool IsOwner(object owner)
  {
    lock (_sync) return ReferenceEquals(_owner, owner);
  }

  /// <summary>Messaggio breve: status con canale e due byte di dati.</summary>
  public void Send(object owner, double dueMs, byte status, byte d1, byte d2)
    => Enqueue(owner, dueMs, null, status | (d1 << 8) | (d2 << 16));

  public void SysEx(object owner, double dueMs, byte[] data)
    => Enqueue(owner, dueMs, [0xF0, .. data, 0xF7], 0);

  /// <summary>Messaggio senza coda (Thru della tastiera).</summary>
  public void SendNow(int shortMessage)
  {
    if (_closed) return;
    try { _out.Send(shortMessage); }
    catch (NAudio.MmException) { Fail(); }
  }

  /// <summary>Spegne tutte le note sulla porta.</summary>
  public void Panic()
  {
    SilenceNow();
  }

  private void Enqueue(object owner, double dueMs, byte[]? sysEx, int msg)
  {
    lock (_sync)
    {
      // Messages from a non-owner or after close are dropped without error.
      if (_closed || !ReferenceEquals(_owner, owner)) return;
      _queue.Enqueue((sysEx, msg), (dueMs, _seq++));
    }
    _wake.Set();
  }

  private void SilenceNow()
  {
    for (int c = 0; c < 16; c++)
    {
      // Per channel: all sound off, all notes off, reset controllers, then pitch bend centred at
      // 8192 (0x40 in the high byte).
      SendNow(0xB0 | c | (120 << 8));
      SendNow(0xB0 | c | (123 << 8));
      SendNow(0xB0 | c | (121 << 8));
      SendNow(0xE0 | c | (64 << 16));
    }
  }

  private void Run()
  {
    while (!_closed)
    {
      (byte[]? sysEx, int msg) item = default;
      double wait;
      lock (_sync)
      {
        if (_queue.TryPeek(out item, out var key))
        {
          wait = key.due - NowMs;
          // Anything due within half a millisecond is sent now rather than waiting again.
          if (wait <= .5) _queue.Dequeue();
        }
        else wait = 100;
      }
      if (wait > .5)
      {
        // Un nuovo messaggio in coda risveglia prima della scadenza.
        _wake.WaitOne(TimeSpan.FromMilliseconds(Math.Min(wait, 100)));
        continue;
      }
      try
      {
        if (item.sysEx != null) _out.SendBuffer(item.sysEx);
        else _out.Send(item.msg);
      }
      catch (NAudio.MmException)
      {
        Fail();  // porta scollegata durante l'uso
      }
    }
  }

  private void Fail()
  {
    // La porta non è più utilizzabile: si chiude e smette di essere la corrente.
    _closed = true;
    if (ReferenceEquals(Current, this)) Current = null;
  }

  public void Dispose()
  {
    _closed = true;
    _wake.Set();
    // The join is bounded so Dispose cannot hang on a stuck send.
    _thread.Join(500);
    // SendNow is already a no-op once closed, so the final note-off goes straight to the device
    // with errors ignored.
    try { SilenceNowUnchecked(); } catch { }
    _out.Dispose();
    timeEndPeriod(1);
  }

  private void SilenceNowUnchecked()
  {
    for (int c = 0; c < 16; c++)
      _out.Send(0xB0 | c | (123 << 8));
  }
}
