using System.Runtime.CompilerServices;

namespace ZALNEVIK.App.ViewModels;

/// <summary>Una riga dell’orologio (player): nome, tempo formattato, il
/// giocatore/squadra di turno e il vincitore.</summary>
public sealed record QuizClockRow(string Name, string Time, bool IsTurn,
                                  bool IsWinner);
