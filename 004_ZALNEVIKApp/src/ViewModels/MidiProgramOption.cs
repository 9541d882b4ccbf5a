namespace ZALNEVIK.App.ViewModels;

/// <summary>Una voce della combo strumento (Program e Bank).</summary>
public sealed record MidiProgramOption(int Program, int Bank, string Name)
{
    /// <summary>Bank variation: voce con Bank maggiore di zero.</summary>
    public bool IsVariation => Bank > 0;

    /// <summary>
    /// The instrument combo shows this text, so it returns only the name.
    /// </summary>
    public override string ToString() => Name;
}
