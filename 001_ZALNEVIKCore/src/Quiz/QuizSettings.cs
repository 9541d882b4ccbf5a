using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZALNEVIK.Core.Quiz;

/// <summary>Le regole di configurazione di un quiz: modalità, tipo di domanda, vite e tempi.
/// JSON camelCase.</summary>
public sealed class QuizSettings
{
    public const int MinLives = 1;
    public const int MaxLives = 9;
    public const int MinSeconds = 5;
    public const int MaxSeconds = 120;
    public const int MaxChallengeSeconds = 300;
    public const int MaxPenaltySeconds = 30;

    public QuizMode Mode { get; set; }
    /// <summary>
    /// Nullable and left unclamped: a stored null stays null after loading, as does any Mode value.
    /// </summary>
    public QuizKind? Kind { get; set; } = QuizKind.Title;
    public int Lives { get; set; } = 3;
    public int QuestionSeconds { get; set; } = 20;
    public int ChallengeSeconds { get; set; } = 30;
    public int PenaltySeconds { get; set; } = 3;

    /// <summary>La sfida. <see cref="ChallengePlaylistId"/> è la playlist associata.</summary>
    public bool Challenge { get; set; }
    public long? ChallengePlaylistId { get; set; }

    public string ToJson() => JsonSerializer.Serialize(this, Json);

    public static QuizSettings FromJson(string? json)
    {
        QuizSettings settings;
        // Missing JSON, malformed JSON and the literal "null" all fall back to defaults, and the
        // clamping below still applies to them.
        try { settings = json == null ? new() : JsonSerializer.Deserialize<QuizSettings>(json, Json) ?? new(); }
        catch (JsonException) { settings = new(); }
        // Valori fuori intervallo, scritti da un'altra versione, vengono riportati nei limiti.
        settings.Lives = Math.Clamp(settings.Lives, MinLives, MaxLives);
        settings.QuestionSeconds = Math.Clamp(settings.QuestionSeconds, MinSeconds, MaxSeconds);
        // Challenge time may go up to 300 seconds, beyond the 120-second question limit.
        settings.ChallengeSeconds = Math.Clamp(settings.ChallengeSeconds, MinSeconds, MaxChallengeSeconds);
        // The lower bound is 1, not MinSeconds, so a zero penalty loads as 1 and 45 loads as 30.
        settings.PenaltySeconds = Math.Clamp(settings.PenaltySeconds, 1, MaxPenaltySeconds);
        return settings;
    }

    // camelCase (Web) ed enum salvati come stringa.
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
    };
}
