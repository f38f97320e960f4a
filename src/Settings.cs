/*
 * Keeps user launcher settings as indented JSON in settings.json inside a SeldaNia folder under
 * roaming application data. Load starts from defaults and replaces them with the stored file when
 * it parses. A non-empty url from launcher.json next to the executable then overrides Url. Save
 * writes everything back. Both methods swallow every I/O or parse error, so a broken file silently
 * yields defaults.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace SeldaNia;

internal sealed class Settings
{
    public string Url { get; set; }
    public string Profile { get; set; }
    public int Ram { get; set; }
    public bool Fullscreen { get; set; }
    public string Jvm { get; set; } = "";
    public int ResW { get; set; } = 1280;
    public int ResH { get; set; } = 720;
    public string ModrinthPfad { get; set; }
    public bool CloseAfter { get; set; } = true;
    public List<string> Installed { get; set; } = new();
    public List<string> Custom { get; set; } = new();
    public Dictionary<string, List<string>> CustomJe { get; set; } = new();

    public static string Dir
    {
        get
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "SeldaNia");
        }
    }

    private static string FilePath { get { return Path.Combine(Dir, "settings.json"); } }

    public static Settings Load()
    {
        var s = new Settings();
        try
        {
            if (File.Exists(FilePath))
                s = JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath)) ?? s;
        }
        catch { }
        // Vorkonfiguration aus launcher.json
        try
        {
            string p = Path.Combine(AppContext.BaseDirectory, "launcher.json");
            if (File.Exists(p))
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(p));
                if (doc.RootElement.TryGetProperty("url", out var u))
                {
                    string v = u.GetString();
                    // A missing or empty url leaves the stored Url unchanged, and a non-string url
                    // throws in GetString and is ignored by the catch.
                    if (!string.IsNullOrEmpty(v)) s.Url = v;
                }
            }
        }
        catch { }
        return s;
    }

    public void Save()
    {
        try
        {
            // Creates the folder on the first save and does nothing if it already exists.
            Directory.CreateDirectory(Dir);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }
}
