namespace ZALNEVIK.App.ViewModels;

/// <summary>
/// Una riga dello stage quiz (pulsanti con esito): lettera, testo, esito
/// (corretta/sbagliata) e il conteggio accanto.
/// </summary>
public sealed record QuizStageOption(
    string Letter,
    string Text,
    bool IsCorrect,
    bool IsWrong,
    string Count);
