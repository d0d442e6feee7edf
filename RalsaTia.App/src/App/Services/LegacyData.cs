using System.IO;

namespace RalsaTia.App.Services;

/// <summary>Macht den Umzug von NeoWrite zu RalsaTia auf jedem Gerät gleich.</summary>
public static class LegacyData
{
    /// <summary>Früherer Name des Datenordners.</summary>
    public const string OldName = "NeoWrite";

    /// <summary>
    /// Legt alte Daten am neuen Namen ab. Ein vorhandenes
    /// Zielverzeichnis gewinnt – alte Daten verdrängen nichts,
    /// und ein halb umgezogenes Gerät kommt nicht ins Schwanken.
    /// </summary>
    public static string Adopt(string oldDir, string newDir)
    {
        try
        {
            // Moves only when the new folder does not exist yet, so a move never overwrites
            // anything. newDir is returned even when the move fails.
            if (!Directory.Exists(newDir) && Directory.Exists(oldDir))
                Directory.Move(oldDir, newDir);
        }
        catch { /* wird beim nächsten Start noch einmal versucht */ }
        return newDir;
    }
}
