namespace ZALNEVIK.Core.Quiz;

/// <summary>Una riga della classifica del quiz: posizione, nome, punti, vite e l'eventuale
/// momento dell'eliminazione.</summary>
public sealed record QuizRank(int Position, string Name, int Points, int Lives, int? OutAt);
