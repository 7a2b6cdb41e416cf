/*
 * Loads user preferences once into a shared instance from a JSON file under the roaming
 * application-data folder. Save writes them back indented, with enums stored as their names.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace InspectSpy.Core;

public sealed class AppSettings
{
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    public ReadMode ReadMode { get; set; }
    public string Language { get; set; } = "en";
    public string VirusTotalKey { get; set; } = "";

    [JsonIgnore]
    public bool IsArabic => Language == "ar";

    /// <summary>
    /// Built by Load on first access, so Current does not see later changes to the file on disk.
    /// </summary>
    public static AppSettings Current { get; } = Load();

    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Inspect-Spy", "settings.json");

    private static AppSettings Load()
    {
        try
        {
            // A missing file, unreadable JSON or a literal null document all fall back to the
            // defaults: English and an empty key.
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath), Json) ?? new AppSettings();
        }
        catch { }
        return new AppSettings();
    }

    public void Save()
    {
        try
        {
            // The folder is created first because WriteAllText does not create missing
            // directories.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, Json));
        }
        catch { }
    }
}
