namespace RalsaTia.App.Services;

/// <summary>
/// Ort einer Datei, die uns eine andere App freigegeben hat.
/// <para>
/// CanWrite=false heißt: gelesen/geöffnet wird alles, nur Speichern bleibt bei
/// „Speichern unter…".
/// </para>
/// </summary>
public sealed class ExternalLocation : DocumentLocation
{
    /// <summary>
    /// Null means the sharing app granted no write access. CommitAsync then always throws, and the
    /// user has to fall back to "Save As".
    /// </summary>
    private readonly Func<string, Task<bool>>? _writeBack;

    public ExternalLocation(string name, string where, Func<string, Task<bool>>? writeBack)
    {
        FileName = name;
        Where = where;
        _writeBack = writeBack;
    }

    public override string FileName { get; }
    public override string Where { get; }

    /// <summary>Wahr, wenn „Speichern" wirklich in die Originaldatei zurückschreibt.</summary>
    public bool CanWrite => _writeBack != null;

    public override async Task CommitAsync(string workingFile)
    {
        // A callback that returns false is handled like a missing one, so a refused write-back
        // never counts as saved.
        if (_writeBack is null || !await _writeBack(workingFile))
            throw new UnauthorizedAccessException(
                "Die App, aus der die Datei geöffnet wurde, erlaubt kein Zurückschreiben. Bitte „Speichern unter“ verwenden.");
    }

    // Bewusst nicht im Zuletzt-Liste: ein freigegebener Provider-URI soll
    // nicht in den Verlauf wandern, sondern ist flüchtig.
    public override Task<RecentFile?> ToRecentAsync() => Task.FromResult<RecentFile?>(null);
}
