using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Platform.Storage;

namespace RalsaTia.App.Services;

/// <summary>
/// Woher die geöffnete Datei stammt: ein normaler Dateipfad oder ein gesicherter Ort der Plattform.
/// Das Programm spricht nur mit dieser Abstraktion.
/// </summary>
public abstract class DocumentLocation
{
    /// <summary>Der Name der Datei.</summary>
    public abstract string FileName { get; }

    /// <summary>Wo die Datei liegt, in Worten: ein Ordner oder der Anbieter des gesicherten Ortes.</summary>
    public abstract string Where { get; }

    /// <summary>Pfad, wo ein nutzbarer Dateipfad vorliegt; <c>null</c> dort, wo es keinen direkten Dateipfad gibt.</summary>
    public virtual string? LocalPath => null;

    /// <summary>Überträgt die gespeicherte Arbeitsdatei an diesen Ort.</summary>
    public abstract Task CommitAsync(string workingFile);

    /// <summary>True when the working file is this location's own local file, so nothing needs transferring.</summary>
    protected bool WrittenInPlace(string workingFile) => LocalPath is { } local
        && System.String.Equals(System.IO.Path.GetFullPath(workingFile), System.IO.Path.GetFullPath(local), System.StringComparison.Ordinal);

    /// <summary>Erstellt einen Eintrag, über den sich die Datei später ohne Dialog öffnen lässt; <c>null</c>, wenn das nicht geht.</summary>
    public abstract Task<RecentFile> ToRecentAsync();
}

/// <summary>Eine Datei unter einem normalen Dateipfad.</summary>
public sealed class LocalLocation : DocumentLocation
{
    private readonly string _path;

    /// <summary>
    /// The path is made absolute once, so CommitAsync and recent-list entries compare the same
    /// form.
    /// </summary>
    public LocalLocation(string path) => _path = System.IO.Path.GetFullPath(path);

    public override string FileName => System.IO.Path.GetFileName(_path);
    public override string Where => System.IO.Path.GetDirectoryName(_path)!;
    public override string LocalPath => _path;

    public override Task CommitAsync(string workingFile)
    {
        // SaveAsync writes directly to LocalPath when it exists, so no copy is needed in that
        // case.
        if (!WrittenInPlace(workingFile))
            System.IO.File.Copy(workingFile, _path, overwrite: true);
        return Task.CompletedTask;
    }

    public override Task<RecentFile> ToRecentAsync()
        => Task.FromResult(new RecentFile { Name = FileName, Path = _path, Location = Where });
}

/// <summary>
/// Eine Datei, die über den Storage-Provider der Plattform erreicht wird. Hat sie keinen lokalen Pfad,
/// wird eine Arbeitskopie geschrieben und übertragen; statt des Pfades merkt sich die Liste
/// zuletzt verwendeter Dateien ein Lesezeichen.
/// </summary>
public sealed class StorageLocation : DocumentLocation
{
    private readonly IStorageFile _file;

    public StorageLocation(IStorageFile file) => _file = file;

    /// <summary>Die Datei des Storage-Providers.</summary>
    public IStorageFile File => _file;

    public override string FileName => _file.Name;
    /// <summary>
    /// file: URIs yield their folder. Other providers yield the URI host.
    /// </summary>
    public override string Where => _file.Path.IsFile
        ? System.IO.Path.GetDirectoryName(_file.Path.LocalPath)!
        : _file.Path.Host;
    /// <summary>
    /// This is null for provider files without a file-system path. SaveAsync then writes a working
    /// copy and CommitAsync transfers it.
    /// </summary>
    public override string? LocalPath => _file.TryGetLocalPath();

    public override Task CommitAsync(string workingFile)
    {
        // With a local path the file was written there directly, so nothing is transferred.
        if (WrittenInPlace(workingFile))
            return Task.CompletedTask;
        return Platform.Current.WriteStorageFileAsync(_file, workingFile);
    }

    public override async Task<RecentFile> ToRecentAsync()
    {
        if (LocalPath is { } local)
            return new RecentFile { Name = FileName, Path = local, Location = Where };

        string? bookmark = null;
        // Bookmark errors are swallowed. Without a bookmark there is no entry, and the file can
        // only be reached again through the dialog.
        try { if (_file.CanBookmark) bookmark = await _file.SaveBookmarkAsync(); } catch { /* ohne Lesezeichen nur durch den Dialog */ }
        return bookmark == null ? null! : new RecentFile { Name = FileName, Bookmark = bookmark, Location = Where };
    }
}
