/*
 * Keeps AppSettings as indented JSON in a settings.json file inside a SpectrumAnalyzer folder
 * under the user's local application data. Load turns a missing, unreadable or malformed file into
 * fresh defaults, while Save creates the folder first and lets its own errors reach the caller.
 */
using System.IO;
using System.Text.Json;

namespace SpectrumAnalyzer.Services;

/// <summary>Keeps AppSettings as JSON under the user's local application data.</summary>
public static class SettingsStore
{
    private static readonly string Folder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SpectrumAnalyzer");
    private static readonly string FilePath = Path.Combine(Folder, "settings.json");
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    /// <summary>A missing or unreadable file gives the defaults.</summary>
    public static AppSettings Load()
    {
        // A file holding only the JSON literal null deserializes to null, which also gives the
        // defaults.
        try { return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)) ?? new AppSettings(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return new AppSettings(); }
    }

    public static void Save(AppSettings settings)
    {
        // CreateDirectory does nothing when the folder already exists, so this also covers the
        // first save.
        Directory.CreateDirectory(Folder);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(settings, Options));
    }
}
