using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalsaTia.App.Services;

/// <summary>
/// Ein Eintrag der Liste zuletzt verwendeter Dateien. Gibt es keinen nutzbaren Pfad, bleibt die Datei
/// nur über ein Lesezeichen erreichbar; <see cref="Path"/> ist dann <c>null</c>.
/// </summary>
public sealed class RecentFile
{
    /// <summary>Voller Pfad auf einem normalen Ziel. <c>null</c> auf Systemen mit gesicherten Orten.</summary>
    public string? Path { get; set; }
    /// <summary>Lesezeichen des gesicherten Ortes; ohne dieses kann die zuletzt verwendete Datei nach dem Neustart nicht mehr geöffnet werden.</summary>
    public string? Bookmark { get; set; }
    public string Name { get; set; } = "";
    public string? Location { get; set; }
    public System.DateTime OpenedAt { get; set; }
}

/// <summary>
/// Die Einstellungen des Programms: Erscheinungsbild, Vorgaben, letztes Fenstermaß, zuletzt
/// geöffnete Dateien. Eine kleine JSON-Datei im Programmdatenordner.
/// </summary>
public sealed class AppSettings
{
    public string Theme { get; set; } = "Neon";                       // Name der Palette.

    public bool CheckUpdatesOnStartup { get; set; } = true;
    /// <summary>Eine Version, die übersprungen werden soll.</summary>
    public string? SkippedUpdate { get; set; }

    /// <summary>Wird beim Speichern als Autor eingetragen, wenn das Dokument keinen hat.</summary>
    public string AuthorName { get; set; } = "";

    public double Zoom { get; set; } = 100;
    public bool ShowNavigation { get; set; }
    public bool ShowFormattingMarks { get; set; }

    /// <summary>Standardfarben für Schrift und Hervorhebung.</summary>
    public uint FontColor { get; set; } = 0x00C00000;
    public uint HighlightColor { get; set; } = 0x00FFFF00;

    public bool WindowMaximized { get; set; }
    public double WindowWidth { get; set; } = 1360;
    public double WindowHeight { get; set; } = 880;

    public List<RecentFile> Recent { get; set; } = [];

    [JsonIgnore]
    private static string FilePath => System.IO.Path.Combine(Platform.Current.DataDirectory, "einstellungen.json");

    /// <summary>
    /// This lets NaN or Infinity in double fields such as the window size be written and read
    /// instead of throwing.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
    };

    /// <summary>Lädt die Datei. Bei Fehlern oder fehlender Datei gelten die Standardwerte.</summary>
    public static AppSettings Load()
    {
        try
        {
            // A missing file, unreadable JSON or a literal null all produce the defaults.
            if (System.IO.File.Exists(FilePath))
                return JsonSerializer.Deserialize<AppSettings>(System.IO.File.ReadAllText(FilePath), Options) ?? new AppSettings();
        }
        catch { /* weiter mit Standardeinstellungen */ }
        return new AppSettings();
    }

    /// <summary>Schreibt <c>einstellungen.json.tmp</c> und benennt nach dem erfolgreichen Vorgang um.</summary>
    public void Save()
    {
        try
        {
            System.IO.Directory.CreateDirectory(Platform.Current.DataDirectory);
            // The temporary file plus Move means an interrupted write leaves the previous settings
            // file intact.
            System.IO.File.WriteAllText(FilePath + ".tmp", JsonSerializer.Serialize(this, Options));
            System.IO.File.Move(FilePath + ".tmp", FilePath, overwrite: true);
        }
        catch { /* wir versuchen das beim nächsten Anlass erneut; das Programm läuft weiter */ }
    }

    public void AddRecent(RecentFile file)
    {
        // A file counts as the same when it has the same path (ordinal, case-sensitive) or the
        // same bookmark. For path-less entries, the same location and name also count. The entry
        // then moves to the top instead of appearing twice.
        Recent.RemoveAll(r => (file.Path != null && System.String.Equals(r.Path, file.Path, System.StringComparison.Ordinal))
                              || (file.Bookmark != null && r.Bookmark == file.Bookmark)
                              || (file.Path == null && file.Location != null && r.Location == file.Location && r.Name == file.Name));
        file.OpenedAt = System.DateTime.Now;
        Recent.Insert(0, file);
        // Only the 15 most recent entries are kept.
        if (Recent.Count > 15) Recent.RemoveRange(15, Recent.Count - 15);
        // Every change is saved immediately. Save swallows its own errors.
        Save();
    }
}
