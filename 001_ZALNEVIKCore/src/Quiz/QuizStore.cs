using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using ZALNEVIK.Core.Data;
using ZALNEVIK.Core.I18n;

namespace ZALNEVIK.Core.Quiz;

/// <summary>Un quiz salvato.</summary>
public sealed class QuizInfo
{
    public long Id { get; init; }
    public string Name { get; set; } = "";
    public long? PlaylistId { get; init; }
    public long UpdatedAt { get; init; }
}

/// <summary>Una domanda di un quiz, con le opzioni e l'indice della risposta corretta.</summary>
public sealed record QuizQuestion(long SongId, string SongText,
    QuizKind Kind, bool Lyrics, long StartMs, string Text, IReadOnlyList<string> Options, int Correct)
{
    /// <summary>Il testo che il quiz mostra per il <see cref="Kind"/>; per gli altri tipi è
    /// <see cref="Text"/>.</summary>
    [JsonIgnore]
    public string Prompt => Kind switch
    {
        QuizKind.Artist => L.T("Chi canta questa canzone?"),
        QuizKind.Title => L.T("Qual è il titolo di questa canzone?"),
        QuizKind.Year => L.T("In che anno è uscita questa canzone?"),
        QuizKind.Decade => L.T("In che decennio è uscita questa canzone?"),
        QuizKind.Complete => L.T("Completa la frase"),
        _ => Text,
    };
}

/// <summary>Un quesito modificabile di un quiz.</summary>
public sealed class QuizRow
{
    public long Id { get; set; }
    public long ItemId { get; set; }
    public QuizKind Kind { get; set; }
    public bool Lyrics { get; set; }
    public string Question { get; set; } = "";
    public string Sentence { get; set; } = "";
    public long StartMs { get; set; }
    public List<string> Options { get; set; } = [];
    /// <summary>
    /// Problem never checks that this index is within Options.
    /// </summary>
    public int Correct { get; set; }

    /// <summary><c>null</c> se il quesito è utilizzabile, altrimenti il motivo: la domanda, la
    /// frase da completare, le opzioni mancanti, i duplicati.</summary>
    public string? Problem()
    {
        // Checks run in order and only the first failure is reported, so an empty question hides
        // problems with the options.
        if (Kind == QuizKind.Other && string.IsNullOrWhiteSpace(Question)) return L.T("Manca la domanda");
        if (Kind == QuizKind.Complete && string.IsNullOrWhiteSpace(Sentence)) return L.T("Manca la frase da completare");
        // At least two options are needed, and a blank one counts as missing.
        if (Options.Count < 2 || Options.Any(string.IsNullOrWhiteSpace)) return L.T("Mancano delle opzioni");
        // Due opzioni con la stessa chiave di nome contano come uguali.
        if (Options.Select(option => BattleRepository.NameKey(option)).Distinct().Count() < Options.Count)
            return L.T("Due opzioni sono uguali");
        return null;
    }
}
