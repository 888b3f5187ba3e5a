/*
 * Holds the program settings as a JSON-serialized object with derived helpers, and loads and saves
 * them at a fixed per-user path. On load, any read or parse failure falls back to defaults; on
 * save, errors propagate to the caller.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace mitaTor.Core;

/// <summary>Ustawienia programu.</summary>
public sealed class AppSettings
{
    /// <summary>Litera dysku, np. <c>"E"</c>.</summary>
    public string DriveLetter { get; set; } = "E";

    public bool AutoMount { get; set; } = true;

    /// <summary>Limit pamięci podręcznej w GB.</summary>
    public int CacheLimitGb { get; set; } = 10;

    public bool StartWithWindows { get; set; }

    public string ApiBaseUrl { get; set; } = "http://127.0.0.1:5780/";

    /// <summary>
    /// Only the first non-blank character counts, upper-cased: " e:" gives 'E', and empty or
    /// whitespace falls back to 'E'.
    /// </summary>
    [JsonIgnore]
    public char DriveLetterChar => string.IsNullOrWhiteSpace(DriveLetter) ? 'E' : char.ToUpperInvariant(DriveLetter.Trim()[0]);

    /// <summary>
    /// The 1024L operand makes the product a long, so 10 GB gives 10737418240 without int overflow.
    /// </summary>
    [JsonIgnore]
    public long CacheLimitBytes => CacheLimitGb * 1024L * 1024 * 1024;

    /// <summary>Punkt montowania, np. <c>E:\</c>.</summary>
    [JsonIgnore]
    public string MountRoot => $"{DriveLetterChar}:\\";

    /// <summary>
    /// Shallow copy; all properties are strings, bools or ints, so editing the copy leaves the
    /// original untouched.
    /// </summary>
    public AppSettings Clone() => (AppSettings)MemberwiseClone();
}

/// <summary>
/// Odczyt i zapis ustawień w pliku JSON <c>%LOCALAPPDATA%\garvoLin\settings.json</c>. Brak pliku
/// albo plik uszkodzony dają ustawienia domyślne.
/// </summary>
public static class AppSettingsStore
{
    public static string DefaultPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "garvoLin", "settings.json");

    public static AppSettings Load(string? filePath = null)
    {
        try
        {
            var tekst = File.ReadAllText(filePath ?? DefaultPath);
            // Load and Save both use default serializer options, so property names stay
            // PascalCase. A null document yields defaults, and properties missing from the file
            // keep their initializers.
            return JsonSerializer.Deserialize<AppSettings>(tekst) ?? new AppSettings();
        }
        catch (Exception)
        {
            return new AppSettings();
        }
    }

    public static void Save(AppSettings settings, string? filePath = null)
    {
        var sciezka = filePath ?? DefaultPath;
        Directory.CreateDirectory(Path.GetDirectoryName(sciezka)!);
        File.WriteAllText(sciezka, JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
    }
}
