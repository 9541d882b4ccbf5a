namespace ZALNEVIK.Core.I18n;

/// <summary>
/// The translation table <see cref="L"/> reads: Italian key to its texts in the order of
/// <see cref="Lng"/> after It (En, De, Es, Zh, Hr, Sl, Fr). A key missing here, or an empty
/// text, shows the Italian key itself.
/// </summary>
public static class LinguaTesti
{
    public static readonly Dictionary<string, string[]> M = [];
}
