using System.IO;
using System.Text.RegularExpressions;

namespace ZALNEVIK.Core;

/// <summary>
/// Hilfsfunktionen um Fehler-Logs zu bereinigen.
///
/// Meldungen aus .NET-Exceptions enthalten die Build-Pfade der Dateien wo die
/// jeweilige Methode CODIERT WAR — auf einem anderen Rechner enden die dann im
/// falschen Ordner. Kann nur durch NEU kompilieren wirklich gelöst werden, das
/// hier räumt aber bereits gesammelte Einträge auf.
/// </summary>
public static partial class ErrorLog {
    /// <summary>
    /// Matches only a drive-letter path after " in " and up to the folder before src\ZALNEVIK., so
    /// C:\b\x\src\ZALNEVIK.Core\A.cs becomes .\src\ZALNEVIK.Core\A.cs.
    /// </summary>
    [GeneratedRegex(@"(?<= in )[A-Za-z]:\\[^\r\n]*?\\(?=src\\ZALNEVIK\.)")]
    private static partial Regex BuildRoot();

    /// <summary>Ersetzt bekannte Build-Wurzeln durch .\\ sodass nur Quellcode übrig bleibt.</summary>
    public static string StripBuildPaths(string text) => BuildRoot().Replace(text, ".\\");

    /// <summary>Die error.log im Datenordner, für Core und App gleich.</summary>
    public static string LogPath => Path.Combine(AppPaths.DataDir, "error.log");

    /// <summary>Hängt einen Eintrag an die error.log an; ein Log wirft nie.</summary>
    public static void Log(string? message, Exception? ex) {
        if (message == null && ex == null) return;
        try { File.AppendAllText(LogPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}{(message != null && ex != null ? ": " : "")}{ex}\n\n"); }
        catch { }
    }

    /// <summary>Bereinigt die Datei auf der Platte.</summary>
    public static void CleanFile(string path) {
        // Cleaning a log must never throw, so any failure leaves the file as it was.
        try {
            if (!File.Exists(path)) return;
            var text = File.ReadAllText(path);
            var fixedText = StripBuildPaths(text);
            // Rewrites only when something changed, leaving untouched files unmodified.
            if (fixedText != text) File.WriteAllText(path, fixedText);
        } catch { }
    }
}
