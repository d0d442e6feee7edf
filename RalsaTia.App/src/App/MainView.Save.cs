/*
 * Saves the editor's document either back to its current location or to a file the user picks, and
 * returns whether it was written. Saving in place requires that saveAs is false, a location
 * exists, IsNative accepts its name, and it is not an ExternalLocation with CanWrite false; for
 * .txt, .md, .html and .htm names the user can keep the format, switch to Save As, or cancel.
 * Clones of the document and settings are written on a worker thread into a working file and then
 * committed to the target. Location, name and the recent list change only after the commit
 * succeeds.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Neo.Ui;
using RalsaTia.Core.Formats;
using RalsaTia.App.Services;
using IOPath = System.IO.Path;

namespace RalsaTia.App;

/// <summary>
/// Speichern. Die Datei liegt auf einem lokalen Pfad oder hinter einem geschützten
/// Geräte-Zugriff. Beides steckt in der <see cref="DocumentLocation"/>.
/// </summary>
public sealed partial class MainView
{
    private async Task<bool> SaveDocumentAsync(bool saveAs)
    {
        HideBackstage();
        var location = _location;

        var inPlace = !saveAs && location != null && IsNative(location.FileName) &&
                      location is not ExternalLocation { CanWrite: false };
        if (inPlace)
        {
            var ext = IOPath.GetExtension(location!.FileName).ToLowerInvariant();
            if (ext is ".txt" or ".md" or ".html" or ".htm")
            {
                var answer = await Dialogs.MessageAsync("Speichern",
                    $"„{location.FileName}“ ist kein Word-Dokument. Beim Speichern als {IOPath.GetExtension(location.FileName)} " +
                    "gehen Formatierungen teilweise verloren.",
                    DialogKind.Warning, "Trotzdem speichern", "Als .docx speichern …", "Abbrechen");
                // Answer indexes follow the button order, so 2 is "Abbrechen" and 1 is the .docx
                // choice.
                if (answer == 2) return false;
                if (answer == 1) inPlace = false;                             // „als .docx speichern" = Speichern unter.
            }
        }

        StorageLocation? picked = null;
        if (!inPlace)
        {
            var picker = Storage;
            if (picker == null) return false;
            // Example: "Brief.odt" suggests "Brief.docx"; with no location the current document
            // name is used instead.
            var suggested = IOPath.GetFileNameWithoutExtension(location?.FileName ?? _docName) + ".docx";
            IStorageFile? storageFile;
            try
            {
                storageFile = await picker.SaveFilePickerAsync(new FilePickerSaveOptions
                {
                    Title = "Speichern unter",
                    SuggestedFileName = suggested,
                    DefaultExtension = "docx",
                    FileTypeChoices = [DocxType, OdtType, RtfType, HtmlType, TextType],
                    ShowOverwritePrompt = true,
                });
            }
            catch (Exception ex)
            {
                await ShowError("Die Dateiauswahl konnte nicht geöffnet werden." +
                                $"\n\nDetails: {ex.Message}");
                return false;
            }
            if (storageFile == null) return false;
            picked = new StorageLocation(storageFile);
        }

        try
        {
            // Non-null in both cases: picked is set whenever inPlace is false, and inPlace is only
            // true when location is not null.
            var target = (picked ?? location)!;
            var format = target.FileName;
            // Example: a name IsNative rejects, such as "notes.xyz", becomes "notes.docx" for the
            // writer, while the target keeps its own name.
            if (!IsNative(format)) format = IOPath.ChangeExtension(format, ".docx");

            // With a local path the file is written straight to the target, so CommitAsync finds
            // the same path and transfers nothing.
            var working = target.LocalPath ?? WorkingCopyPath(format);
            // The clones let the background write proceed while the live document keeps changing.
            var doc = Editor.Document.Clone();
            var settings = Editor.Settings.Clone();
            // The fallback author is set only on the cloned settings, so the editor's own settings
            // stay unchanged.
            if (settings.Author.Length == 0) settings.Author = _settings.AuthorName;
            // Edits made while the copies are written are not in the file, so they keep the
            // unsaved mark.
            var editedMeanwhile = false;
            EventHandler onEdit = (_, _) => editedMeanwhile = true;
            Editor.Changed += onEdit;
            try
            {
                await Task.Run(() => DocumentIO.WriteAtomic(working, DocumentIO.Write(doc, settings, format)));
                await target.CommitAsync(working);

                _location = target;
                _docName = target.FileName;
                var recent = await target.ToRecentAsync();
                if (recent != null) _settings.AddRecent(recent);
            }
            finally
            {
                // Runs even when writing or committing throws, so the handler never stays
                // attached.
                Editor.Changed -= onEdit;
            }
            if (!editedMeanwhile) Editor.MarkSaved();
            UpdateTitle();
            SetStatus($"Gespeichert: {target.FileName} · {DateTime.Now:HH:mm:ss}");
            return true;
        }
        catch (Exception ex)
        {
            // IOException and UnauthorizedAccessException get the hint about a locked or read-only
            // file; any other exception gets the generic message.
            var reason = ex is IOException or UnauthorizedAccessException
                ? "Die Datei ist vermutlich in einem anderen Programm geöffnet oder schreibgeschützt."
                : "Beim Schreiben ist ein Fehler aufgetreten.";
            await ShowError("Die Datei konnte nicht gespeichert werden.\n\n" + reason +
                            $"\n\nDetails: {ex.Message}");
            return false;
        }
    }
}
