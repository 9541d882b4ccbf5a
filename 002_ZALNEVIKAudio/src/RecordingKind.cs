namespace ZALNEVIK.Audio;

/// <summary>Le fonti della registrazione.</summary>
public enum RecordingKind
{
    /// <summary>Il mix in uscita del programma.</summary>
    Player,
    /// <summary>Il mix in uscita insieme al microfono.</summary>
    Mix,
    /// <summary>Il microfono o l'ingresso audio.</summary>
    Input,
    /// <summary>L'audio di sistema intero, catturato in loopback.</summary>
    Loopback
}

/// <summary>Dove finisce la voce di un karaoke in riproduzione.</summary>
public enum VoiceOutput { Karaoke, Device, None }
