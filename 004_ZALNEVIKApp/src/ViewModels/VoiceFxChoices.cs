using CommunityToolkit.Mvvm.ComponentModel;

namespace ZALNEVIK.App.ViewModels;

/// <summary>one note row on the keyboard: its on/off toggle.</summary>
public sealed class NoteToggle : ObservableObject
{
    private readonly VoiceFxViewModel owner;
    private readonly int pitchClass;

    public NoteToggle(VoiceFxViewModel owner, int pitchClass) { this.owner = owner; this.pitchClass = pitchClass; }

    public string Name => VoiceFxViewModel.NoteName(pitchClass);
    /// <summary>
    /// Pitch classes 1, 3, 6, 8 and 10 are the sharps within an octave, counting 0 as C.
    /// </summary>
    public bool IsBlack => pitchClass is 1 or 3 or 6 or 8 or 10;

    public bool IsOn
    {
        // The on/off state lives in the owner, not in this row, so every row reflects the one
        // shared note set.
        get => owner.IsNoteOn(pitchClass);
        set => owner.SetNote(pitchClass, value);
    }

    /// <summary>refresh the binding after the owner's note set changes.</summary>
    public void Refresh() => OnPropertyChanged(nameof(IsOn));
}

/// <summary>one selectable voice choice.</summary>
public sealed class FunVoiceChoice : ObservableObject
{
    private readonly VoiceFxViewModel owner;
    private readonly string voiceId;

    public FunVoiceChoice(VoiceFxViewModel owner, string id, string name)
    {
        this.owner = owner;
        voiceId = id;
        Name = name;
    }

    public string Name { get; }

    public bool IsSelected
    {
        get => owner.FunVoice == voiceId;
        // Only a true value changes the owner's voice, so deselecting never clears it; selection
        // moves only when another choice is set.
        set { if (value && owner.FunVoice != voiceId) owner.FunVoice = voiceId; }
    }

    /// <summary>
    /// Call this on every choice after FunVoice changes, since the other rows cannot notice on
    /// their own.
    /// </summary>
    public void Refresh() => OnPropertyChanged(nameof(IsSelected));
}

/// <summary>one effect choice for a combo box.</summary>
public sealed record Choice(string Id, string Name);

/// <summary>one preset choice; user presets are marked by IsUser and the UserPrefix key prefix.</summary>
public sealed record PresetChoice(string Key, string Name, bool IsUser)
{
    public const string UserPrefix = "user:";
}
