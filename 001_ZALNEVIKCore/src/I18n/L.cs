namespace ZALNEVIK.Core.I18n;

/// <summary>Lingua dell'interfaccia: stato globale, con il testo italiano come chiave e come ripiego quando manca la traduzione.</summary>
public static class L
{
    /// <summary>
    /// Position i maps to (Lng)i, so this array, Names and the Lng order must stay aligned.
    /// </summary>
    static readonly string[] Codes = ["it", "en", "de", "es", "zh", "hr", "sl", "fr"];
    public static readonly string[] Names = ["Italiano", "English", "Deutsch", "Español", "简体中文", "Hrvatski", "Slovenščina", "Français"];
    public static Lng Current { get; private set; }
    public static string CurrentCode => Codes[(int)Current];
    public static IReadOnlyList<string> AllCodes => Codes;

    public static string T(string it) => In(Current, it);

    /// <summary>Testo nella lingua indicata, indipendente dalla lingua corrente; l'italiano o una traduzione mancante restituiscono la chiave.</summary>
    public static string In(Lng lang, string it) =>
        lang == Lng.It || string.IsNullOrEmpty(it)
            ? it
            : LinguaTesti.Texts.TryGetValue(it, out var row) && !string.IsNullOrEmpty(row[(int)lang - 1])
                ? row[(int)lang - 1]
                : it;

    /// <summary>Tutte le chiavi italiane con il loro testo nella lingua indicata.</summary>
    public static Dictionary<string, string> All(Lng lang) => LinguaTesti.Texts.Keys.ToDictionary(k => k, k => In(lang, k));

    /// <summary>Come T, poi formattato con la cultura corrente.</summary>
    public static string T(string it, params object[] args) => string.Format(System.Globalization.CultureInfo.CurrentCulture, T(it), args);

    /// <summary>Imposta la lingua dal codice; se vuoto usa la lingua dell'interfaccia di sistema.</summary>
    public static void Init(string code)
    {
        // An empty code takes the system UI language, for example "en" from en-US.
        if (string.IsNullOrWhiteSpace(code))
            code = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        // Init does not raise Changed, unlike Switch.
        Current = Parse(code);
    }

    /// <summary>Cambia la lingua e, se diversa dalla corrente, notifica <see cref="Changed"/>.</summary>
    public static void Switch(Lng lang)
    {
        if (lang == Current) return;
        Current = lang;
        Changed?.Invoke();
    }

    public static event Action? Changed;

    public static Lng Parse(string code)
    {
        for (var i = 0; i < Codes.Length; i++)
            if (string.Equals(Codes[i], code, StringComparison.OrdinalIgnoreCase)) return (Lng)i;
        // Unknown codes fall back to Italian.
        return Lng.It;
    }
}
