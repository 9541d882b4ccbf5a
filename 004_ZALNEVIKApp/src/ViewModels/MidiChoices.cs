using System.IO;
using ZALNEVIK.Core.I18n;

namespace ZALNEVIK.App.ViewModels;

/// <summary>Scelta di un SoundFont (null = quello incluso).</summary>
public sealed partial record SoundFontChoice(string? Path, string Name)
{
    public override string ToString() => Name;
}

/// <summary>Codifica dei testi MIDI (null = quella delle opzioni o automatica).</summary>
public sealed record EncodingChoice(int? CodePage, string Name)
{
    public static EncodingChoice Utf8 { get; } = new(65001, "UTF-8");

    public override string ToString() => Name;
}

/// <summary>
/// Il sintetizzatore interno: la prima voce delle uscite e degli ingressi MIDI (nessuna porta) e lo
/// strumento predefinito della tastiera (il programma General MIDI 1).
/// </summary>
public static class InternalMidi
{
    public const string DeviceName = "Interno";
    public const string DefaultProgram = "Acoustic Grand Piano";
}

public static class MidiChoices
{
    /// <summary>
    /// The first entry has no code page and takes its label from the caller; the others carry a
    /// Windows code page number.
    /// </summary>
    public static IReadOnlyList<EncodingChoice> Encodings(string firstName) =>
    [
        new EncodingChoice(null, firstName),
        new EncodingChoice(1252, L.T("Europa occidentale") + " (1252)"),
        new EncodingChoice(1250, L.T("Europa centrale") + " (1250)"),
        new EncodingChoice(1251, L.T("Cirillico") + " (1251)"),
        new EncodingChoice(1253, L.T("Greco") + " (1253)"),
        new EncodingChoice(1254, L.T("Turco") + " (1254)"),
        new EncodingChoice(1257, L.T("Baltico") + " (1257)"),
        new EncodingChoice(874,  L.T("Thailandese") + " (874)"),
        new EncodingChoice(932,  L.T("Giapponese") + " (Shift-JIS)"),
        new EncodingChoice(936,  L.T("Cinese semplificato") + " (GBK)"),
        new EncodingChoice(950,  L.T("Cinese tradizionale") + " (Big5)"),
        new EncodingChoice(949,  L.T("Coreano") + " (949)"),
        new EncodingChoice(65001, "UTF-8"),
    ];

    public static IEnumerable<SoundFontChoice> SoundFonts(IEnumerable<string> userFonts)
    {
        // A null path stands for the bundled SoundFont, which always comes first.
        var list = new List<SoundFontChoice> { new(null, L.T("GeneralUser GS (incluso)")) };
        // The display name is the file name without its extension, so two paths with the same file
        // name show the same label.
        list.AddRange(userFonts.Select(p => new SoundFontChoice(p, Path.GetFileNameWithoutExtension(p))));
        // Callers get a read-only view, so they cannot add to or reorder the list.
        return list.AsReadOnly();
    }
}
