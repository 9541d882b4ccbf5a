using System.Runtime.CompilerServices;
using ZALNEVIK.Core.I18n;

namespace ZALNEVIK.App.ViewModels;

/// <summary>Una riga della classifica di gara: posizione, nome, punti e
/// stato; gli esclusi sono marcati.</summary>
public sealed record QuizRankRow(int Position, string Name, int Points,
                                 string Status, bool IsOut)
{
    /// <summary>
    /// Appends the degree sign directly with no culture formatting, so Position 3 shows "3°".
    /// </summary>
    public string PositionText => Position + "°";
    /// <summary>
    /// Points fill the {0} slot of the localized "punti" template.
    /// </summary>
    public string PointsText => L.T("{0} punti", Points);
}
