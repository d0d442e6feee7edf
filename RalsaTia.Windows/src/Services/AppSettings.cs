/*
 * Keeps the user's preferences and persists them as JSON in the file that AppPaths.SettingsFile
 * points to. Load returns the deserialized settings, or a fresh set of defaults when the file is
 * missing, unreadable or holds JSON null. Save writes indented JSON and silently drops any I/O or
 * serialization error. AddRecent updates the recent-files list and saves straight away.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalsaTia.Services;

/// <summary>Persistente Anwendungseinstellungen.</summary>
public sealed class AppSettings
{
    public List<string> RecentFiles { get; set; } = new();
    /// <summary>
    /// NaN means no stored position, and JSON has no number form for it, so Load and Save both
    /// enable AllowNamedFloatingPointLiterals so that NaN is written and read back as the named
    /// literal.
    /// </summary>
    public double WindowLeft { get; set; } = double.NaN;
    public double WindowTop { get; set; } = double.NaN;
    public double WindowWidth { get; set; } = 1400;
    public double WindowHeight { get; set; } = 900;
    public bool WindowMaximized { get; set; }
    public string Theme { get; set; } = "Neon";
    public bool SpellCheck { get; set; } = true;
    public string Language { get; set; } = "de-DE";
    public bool ShowNavigation { get; set; } = true;
    public double Zoom { get; set; } = 1.0;
    public string DefaultFont { get; set; } = "Calibri";
    public double DefaultFontSizePt { get; set; } = 11;
    public string AuthorName { get; set; } = Environment.UserName;

    public static AppSettings Load()
    {
        try
        {
            // Any exception, including malformed JSON, falls through to the defaults below instead
            // of stopping startup.
            if (File.Exists(AppPaths.SettingsFile))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(AppPaths.SettingsFile),
                       new JsonSerializerOptions { NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals })
                       ?? new AppSettings();
        }
        catch { }
        return new AppSettings();
    }

    public void Save()
    {
        try
        {
            File.WriteAllText(AppPaths.SettingsFile,
                JsonSerializer.Serialize(this, new JsonSerializerOptions
                { WriteIndented = true, NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals }));
        }
        catch { }
    }

    public void AddRecent(string path)
    {
        // The removal ignores case, so reopening "C:\a.txt" as "c:\A.TXT" moves the entry to the
        // front instead of duplicating it. With 13 entries after the insert, RemoveRange(12, 1)
        // keeps the newest 12.
        RecentFiles.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
        RecentFiles.Insert(0, path);
        if (RecentFiles.Count > 12) RecentFiles.RemoveRange(12, RecentFiles.Count - 12);
        Save();
    }
}
