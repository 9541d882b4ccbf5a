using ZALNEVIK.Audio.Midi;
using NAudio.Lame;
using NAudio.MediaFoundation;
using NAudio.Wave;

namespace ZALNEVIK.Audio;

/// <summary>Fonte di registrazione: tipo, id e nome del dispositivo.</summary>
public sealed record RecordingSource(RecordingKind Kind, string DeviceId, string Name);

/// <summary>Percorso di registrazione: tipo, uso della voce e bus senza voce.</summary>
public readonly record struct RecordingRoute(RecordingKind Kind, bool UseVoice, bool BusWithoutVoice);

/// <summary>Nessun dato ricevuto dalla cattura entro la guardia.</summary>
public sealed class NoAudioInputException(bool loopback) : IOException("Nessun dato dal dispositivo della registrazione") { public bool Loopback { get; } = loopback; }
