/*
 * Resolves the per-user data folder and builds the database, settings and default recordings paths
 * from it. The folder comes from the ZALNEVIK_DATA_DIR environment variable when that is set and
 * not blank, otherwise from a subfolder of the roaming application data.
 */
using ZALNEVIK.Core.Settings;

namespace ZALNEVIK.Core;

/// <summary>What the user knows the app as — shared so all folders agree.</summary>
public static class AppPaths {
    public const string AppFolderName = "IxletiaKaraokePlayer";

    public static string DataDir {
        get {
            var overridden = Environment.GetEnvironmentVariable("ZALNEVIK_DATA_DIR");
            var dir = !string.IsNullOrWhiteSpace(overridden)
                ? overridden
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), AppFolderName);
            // Every read of DataDir creates the folder if it is missing, so the paths built from
            // it can be written at once.
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    public static string DatabasePath => Path.Combine(DataDir, "library.db");
    public static string SettingsPath => Path.Combine(DataDir, "settings.json");

    public static string DefaultRecordingsDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyMusic), AppFolderName);
}
