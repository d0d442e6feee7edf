using System.IO;

namespace RalsaTia.Services;

/// <summary>
/// Portables Speicherkonzept:
/// Alle nutzerbezogenen Dateien (Einstellungen, Vorlagen) liegen in einem
/// Ordner neben der Anwendung. Wenn dieser Ordner nicht beschreibbar ist
/// (z. B. Programme unter Windows), wird auf den Benutzerdatenordner ausgewichen.
/// </summary>
public static class AppPaths
{
    /// <summary>
    /// The root is chosen once, on first access. IsPortable stays false until Root has been read.
    /// </summary>
    private static readonly Lazy<string> LazyRoot = new(DetermineRoot);
    public static string Root => LazyRoot.Value;
    public static bool IsPortable { get; private set; }

    public static string SettingsFile => Path.Combine(Root, "einstellungen.json");
    /// <summary>
    /// Every access tries to create the folder. Failures are ignored, so the returned path may not
    /// exist.
    /// </summary>
    public static string TemplatesDir => Ensure(Path.Combine(Root, "Vorlagen"));

    private static string Ensure(string dir)
    {
        try { Directory.CreateDirectory(dir); } catch { }
        return dir;
    }

    private static string DetermineRoot()
    {
        // Zuerst: neben der Anwendung (portabel)
        string beside = AppContext.BaseDirectory;
        string candidate = Path.Combine(beside, "RalsaTia-Daten");
        // The legacy folder is moved before the write test so that the moved folder is the one
        // probed. Nothing moves if the new folder already exists.
        AdoptLegacy(Path.Combine(beside, "NeoWrite-Daten"), candidate);
        if (CanWrite(candidate))
        {
            IsPortable = true;
            return candidate;
        }
        // Fallback: Benutzerprofil
        string user = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RalsaTia");
        AdoptLegacy(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "NeoWrite"), user);
        // A failure here is ignored, so the profile path is returned even if it could not be
        // created.
        Ensure(user);
        return user;
    }

    /// <summary>Überführt Daten aus der früheren Umgebung (NeoWrite) beim ersten Start.</summary>
    private static void AdoptLegacy(string oldDir, string newDir)
    {
        try
        {
            if (!Directory.Exists(newDir) && Directory.Exists(oldDir))
                Directory.Move(oldDir, newDir);
        }
        catch { }
    }

    /// <summary>
    /// Writes and deletes a probe file. A failed write can leave the empty folder behind.
    /// </summary>
    private static bool CanWrite(string dir)
    {
        try
        {
            Directory.CreateDirectory(dir);
            string probe = Path.Combine(dir, ".schreibtest");
            File.WriteAllText(probe, "ok");
            File.Delete(probe);
            return true;
        }
        catch { return false; }
    }
}
