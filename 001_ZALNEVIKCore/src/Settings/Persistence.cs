using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZALNEVIK.Core.Settings;

/// <summary>
/// Saves and loads <see cref="AppSettings"/> as an indented JSON file. A file that
/// fails to parse is set aside as <c>.bad</c> and the defaults take over —
/// settings are a convenience, never a reason to refuse to start.
/// </summary>
public sealed class SettingsStore(string path) {
    /// <summary>
    /// Null properties are left out of the file, so an unset optional setting stays absent rather
    /// than being written as null.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public string Path { get; } = path;

    public AppSettings Load() {
        try {
            if (File.Exists(Path))
                return (JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(Path), Json)
                    ?? new AppSettings()).Normalize();
        } catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException) {
            try {
                // The unreadable file is copied aside as .bad, replacing any older copy, before
                // the defaults are used; if the copy itself fails that is ignored, so loading
                // still goes on.
                File.Copy(Path, Path + ".bad", overwrite: true);
            } catch {
            }
        }

        return new AppSettings().Normalize();
    }

    public void Save(AppSettings settings) {
        string temporary = Path + ".tmp";
        // Writing to a .tmp file first and then moving it over the real one means an interrupted
        // write can't leave a half-written settings file.
        File.WriteAllText(temporary, JsonSerializer.Serialize(settings, Json));
        File.Move(temporary, Path, overwrite: true);
    }
}

public static class ControlKey {
    public const int Length = 32;
    /// <summary>
    /// 16 random bytes become 32 lowercase hex characters, which matches the Length that IsValid
    /// checks.
    /// </summary>
    public static string New() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(Length / 2));
    /// <summary>
    /// Null, any length other than 32, or a non-hex character is invalid; upper and lower case hex
    /// are both accepted.
    /// </summary>
    public static bool IsValid(string key) =>
        key is { Length: Length } && key.All(char.IsAsciiHexDigit);
}
