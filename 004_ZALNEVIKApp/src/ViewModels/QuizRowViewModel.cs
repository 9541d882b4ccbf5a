/*
 * Wraps one quiz question row for editing. Each property setter writes straight into the QuizRow
 * model and then calls Changed, which raises notifications and reports the row to the owning
 * QuizViewModel. Options holds one QuizOptionViewModel per model option, and each reads and writes
 * its slot by index, so the collection is rebuilt whenever the option count changes. Automatic
 * kinds hand option generation to the owner's Propose, while manual kinds pad or trim the list
 * themselves. ToQuestion and ProblemOf are static, so a bare model row can be serialized or
 * checked without a view model.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZALNEVIK.Core.Data;
using ZALNEVIK.Core.Presentations;
using ZALNEVIK.Core.Quiz;

namespace ZALNEVIK.App.ViewModels;

/// <summary>Riga della scaletta quiz: una domanda con le sue opzioni.</summary>
public sealed partial class QuizRowViewModel : ObservableObject
{
    private readonly QuizViewModel _owner;
    private readonly SongListItem _song;

    public QuizRowViewModel(QuizRow model, SongListItem song, int number, QuizViewModel owner)
    {
        Model = model;
        _song = song;
        Number = number;
        _owner = owner;
        // Runs last because the option view models read Model through this row.
        BuildOptions();
    }

    public QuizRow Model { get; }
    public SongListItem Song => _song;
    /// <summary>Posizione nella scaletta.</summary>
    public int Number { get; }
    public string SongText => _song.DisplayName;

    /// <summary>Domanda serializzabile in <c>.quiz</c>.</summary>
    internal static QuizQuestion ToQuestion(QuizRow row, SongListItem song) => new(
        song.Id,
        song.DisplayName,
        row.Kind,
        row.Lyrics,
        row.StartMs,
        row.Kind == QuizKind.Complete ? row.Sentence.Trim()
            : row.Kind == QuizKind.Other ? row.Question.Trim() : "",
        [.. row.Options.Select(o => o.Trim())],
        row.Correct);

    /// <summary>Contenitore delle risposte nel foglio risposte.</summary>
    public string Group => "quiz" + Model.Id;
    public string KindText => QuizViewModel.KindName(Model.Kind);
    /// <summary>Problema della riga; include anche il file mancante.</summary>
    public string Problem => ProblemOf(Model, _song);

    /// <summary>Problema di una riga; include anche il file mancante.</summary>
    internal static string ProblemOf(QuizRow row, SongListItem song)
        => song.Missing ? ZALNEVIK.Core.I18n.L.T("File non trovato") : row.Problem();
    public bool IsMissing => _song.Missing;
    public bool IsAutomatic => QuizOptions.IsAutomatic(Model.Kind);
    public bool IsOther => Model.Kind == QuizKind.Other;
    public bool IsComplete => Model.Kind == QuizKind.Complete;

    public QuizKind Kind
    {
        get => Model.Kind;
        // Reselecting the same kind returns early, so the current options are not replaced; any
        // real change asks the owner for a fresh proposal.
        set { if (value == Model.Kind) return; Model.Kind = value; Propose(); }
    }

    public bool Lyrics
    {
        get => Model.Lyrics;
        set { Model.Lyrics = value; Changed(); }
    }

    public string Start
    {
        get => TimeText.Format(Model.StartMs);
        set
        {
            var ms = TimeText.Parse(value);
            // A parsed time is kept only when the duration is unknown (<= 0) or the time is at
            // least one second before the end: with 180000 ms, up to 179000 is accepted.
            // Unparsable non-blank text leaves StartMs unchanged, and blank text resets it to 0.
            if (ms is {} t && (_song.DurationMs <= 0 || t <= _song.DurationMs - 1000)) Model.StartMs = t;
            else if (string.IsNullOrWhiteSpace(value)) Model.StartMs = 0;
            // A full refresh rewrites the box with the value actually kept, discarding rejected
            // input.
            Changed(refresh: true);
        }
    }

    /// <summary>Punto fisso dal player, arrotondato per difetto a 100 ms per leggerlo.</summary>
    internal void SetStartMs(long ms) => Start = TimeText.Format(ms / 100 * 100);

    public string Question
    {
        get => Model.Question;
        // Only Problem is raised, so the text box being typed in is not rewritten.
        set { Model.Question = value; Changed(false); }
    }

    public string Sentence
    {
        get => Model.Sentence;
        set { Model.Sentence = value; Changed(false); }
    }

    /// <summary>Opzioni a risposta multipla; vietato ridurle sotto due.</summary>
    public int OptionCount
    {
        get => Model.Options.Count;
        set
        {
            // Out-of-range counts are clamped rather than rejected.
            value = Math.Clamp(value, QuizOptions.Min, QuizOptions.Max);
            if (value == Model.Options.Count) return;
            if (IsAutomatic)
            {
                // Con le opzioni automatiche il nuovo numero rifà la proposta.
                _owner.Propose(Model, _song, value);
            }
            else
            {
                while (Model.Options.Count < value) Model.Options.Add("");
                // This removes nothing when growing; shrinking from 4 to 2 drops indices 2 and 3.
                Model.Options.RemoveRange(value, Model.Options.Count - value);
                // Keeps the correct answer inside the list: if D (3) was correct and the count
                // drops to 2, B (1) becomes correct.
                Model.Correct = Math.Min(Model.Correct, value - 1);
            }
            BuildOptions();
            Changed();
        }
    }

    [RelayCommand]
    private void Propose()
    {
        // Keeps the current count, but never less than QuizOptions.Min.
        _owner.Propose(Model, _song, Math.Max(QuizOptions.Min, Model.Options.Count));
        BuildOptions();
        Changed();
    }

    private void BuildOptions()
    {
        // The option view models are bound by index, so they must match the model's count exactly.
        Options.Clear();
        for (int i = 0; i < Model.Options.Count; i++) Options.Add(new QuizOptionViewModel(this, i));
    }

    /// <summary>Riga modificata: aggiorna la vista e avvisa la scaletta.</summary>
    internal void Changed(bool refresh = true)
    {
        // La radio si regge da sola; le altre segnalano l'errore appena si svuotano.
        if (refresh) OnPropertyChanged(string.Empty);
        else OnPropertyChanged(nameof(Problem));
        _owner.RowChanged(this);
    }

    public ObservableCollection<QuizOptionViewModel> Options { get; } = [];
}

/// <summary>Una riga di opzione della domanda.</summary>
public sealed class QuizOptionViewModel(QuizRowViewModel row, int index) : ObservableObject
{
    /// <summary>
    /// Index 0 gives "A", and index 2 gives "C".
    /// </summary>
    public string Letter => ((char)('A' + index)).ToString();
    public string Group => row.Group;

    public string Text
    {
        // Falls back to "" when the index is past the end of the model list, before Options is
        // rebuilt.
        get => row.Model.Options.ElementAtOrDefault(index) ?? "";
        set { if (index >= row.Model.Options.Count) return; row.Model.Options[index] = value; row.Changed(false); }
    }

    public bool IsCorrect
    {
        get => row.Model.Correct == index;
        set
        {
            // Unchecking is ignored, so exactly one option stays correct; only selecting a
            // different option changes Correct.
            if (!value || row.Model.Correct == index) return;
            row.Model.Correct = index;
            row.Changed(false);
            // Every sibling is notified, so the previously correct option clears its check.
            foreach (var o in row.Options) o.OnPropertyChanged(nameof(IsCorrect));
        }
    }
}
