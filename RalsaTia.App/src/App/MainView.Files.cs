/*
 * Handles opening, exporting and printing documents, drag and drop onto the view, and the
 * full-screen "Datei" backstage menu of MainView. Every open route ends in OpenLocalPathAsync,
 * which parses the file's bytes on a worker thread and loads the editor. Files without a local
 * path, and streams handed in from outside, are first copied into a fresh working copy under the
 * cache directory. PDF export and printing both render through PdfExport and differ only in where
 * the bytes go. Shared state is _location, _docName and _settings.Recent, and every route that
 * replaces the current document first has to pass ConfirmDiscardAsync.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Material.Icons;
using Material.Icons.Avalonia;
using RalsaTia.App.Dialogs;
using RalsaTia.App.Editor;
using RalsaTia.App.Services;
using RalsaTia.Core.Docx;
using RalsaTia.Core.Formats;
using Neo.Ui;
using RalsaTia.App;

namespace RalsaTia.App
{
    public sealed partial class MainView : UserControl
    {
        #region File operations

        private async Task OpenAsync()
        {
            HideBackstage();
            // The discard prompt runs first, so declining it means no picker is shown; a missing
            // storage provider also ends the method silently.
            if (!await ConfirmDiscardAsync() || Storage is not { } storage)
                return;
            IReadOnlyList<IStorageFile> files;
            try
            {
                files = await storage.OpenFilePickerAsync(new FilePickerOpenOptions
                {
                    Title = "Dokument öffnen",
                    AllowMultiple = false,
                    FileTypeFilter = [AllDocs, DocxType, OdtType, RtfType, TextType, HtmlType, FilePickerFileTypes.All],
                });
            }
            catch (Exception ex)
            {
                await ShowError("Die Dateiauswahl konnte nicht geöffnet werden.\n\nDetails: " + ex.Message);
                return;
            }

            // A cancelled picker yields an empty list rather than an exception.
            if (files.Count == 0)
                return;
            await OpenStorageFileAsync(files[0]);
        }

        /// <summary>
        /// Both branches pass a StorageLocation wrapping the picked file, so the document's
        /// location refers to that file and not to any working copy.
        /// </summary>
        private async Task OpenStorageFileAsync(IStorageFile file)
        {
            // Use the real path whenever the platform offers one.
            if (file.TryGetLocalPath() is { } local)
            {
                await OpenLocalPathAsync(local, new StorageLocation(file));
                return;
            }

            // Otherwise (e.g. Android content:// URIs) work on a local copy.
            try
            {
                var workingCopy = WorkingCopyPath(file.Name);
                // The using blocks close both streams before OpenLocalPathAsync reads the copy
                // back with File.ReadAllBytes, so the copy is complete and no longer held open.
                using (var src = await file.OpenReadAsync())
                using (var dst = File.Create(workingCopy))
                    await src.CopyToAsync(dst);
                await OpenLocalPathAsync(workingCopy, new StorageLocation(file));
            }
            catch (Exception ex)
            {
                await ShowError("„" + file.Name + "“ konnte nicht gelesen werden.\n\nDetails: " + ex.Message);
            }
        }

        /// <summary>
        /// Each call creates a new directory under the cache named by the first 12 hex digits of a
        /// GUID, so two files with the same name never overwrite each other's working copies.
        /// </summary>
        private static string WorkingCopyPath(string fileName)
        {
            var dir = Path.Combine(Platform.Current.CacheDirectory, "dokumente", Guid.NewGuid().ToString("N")[..12]);
            Directory.CreateDirectory(dir);
            // Splitting on the invalid characters and joining with "_" replaces each one, so
            // "a/b.docx" becomes "a_b.docx"; a name that ends up blank or whitespace falls back to
            // "Dokument.docx".
            var safe = string.Join("_", fileName.Split(Path.GetInvalidFileNameChars()));
            return Path.Combine(dir, string.IsNullOrWhiteSpace(safe) ? "Dokument.docx" : safe);
        }

        /// <summary>Opens a document from outside the app picker (e.g. the file manager on another programme).</summary>
        public async Task OpenExternalAsync(Stream content, string name, string where, Func<string, Task<bool>> writeBack)
        {
            // The caller's stream is consumed right away into memory, before any waiting for
            // startup or for the user's answer.
            using var buffer = new MemoryStream();
            await content.CopyToAsync(buffer);
            // CopyToAsync leaves the buffer positioned at its end, so it is rewound before being
            // copied into the working file.
            _ = buffer.Seek(0, SeekOrigin.Begin);
            // Nothing touches the UI until _startedTcs has completed.
            await _startedTcs.Task;
            HideBackstage();
            if (!await ConfirmDiscardAsync())
                return;
            try
            {
                var local = WorkingCopyPath(name);
                using (var dst = File.Create(local))
                    await buffer.CopyToAsync(dst);
                // The ExternalLocation carries the writeBack callback, and the document is kept
                // out of the recent list.
                await OpenLocalPathAsync(local, new ExternalLocation(name, where, writeBack), false, addRecent: false);
            }
            catch (Exception ex)
            {
                await ShowError("„" + name + "“ konnte nicht gelesen werden.\n\nDetails: " + ex.Message);
            }
        }

        /// <summary>Starts a new document with the shared text.</summary>
        public async Task OpenSharedTextAsync(string text, string subject)
        {
            await _startedTcs.Task;
            HideBackstage();
            if (!await ConfirmDiscardAsync())
                return;
            // The shared text always goes into a new document built with no template.
            NewDocument(null);
            if (!string.IsNullOrWhiteSpace(subject))
            {
                // A non-blank subject becomes a Heading1 paragraph, and the following NewParagraph
                // keeps the shared text out of that heading.
                this.Editor.InsertText(subject.Trim());
                this.Editor.SetStyle("Heading1");
                this.Editor.NewParagraph();
            }

            this.Editor.PasteText(text);
            // MarkSaved followed by MarkModified leaves the editor flagged as modified once the
            // content has been inserted.
            this.Editor.MarkSaved();
            this.Editor.MarkModified();
        }

        /// <summary>
        /// Central loader. The format, title and status texts come from location.FileName, not from
        /// path, because path may point to a working copy.
        /// </summary>
        public async Task OpenLocalPathAsync(string path, DocumentLocation? location = null, bool fallbackToNew = false, bool addRecent = true)
        {
            location ??= new LocalLocation(path);
            try
            {
                this.SetStatus("Lade " + location.FileName + " …");
                // The whole file is read into memory and parsed on the thread pool; everything
                // after the await touches the UI.
                var result = await Task.Run(() => DocumentIO.Read(File.ReadAllBytes(path), location.FileName));
                var ext = Path.GetExtension(location.FileName).ToLowerInvariant();
                // Templates open as new, unsaved documents: _location becomes null and the name
                // gets a .docx extension, so "Brief.dotx" turns into "Brief.docx". Templates are
                // also never added to the recent list.
                var template = ext is ".dotx" or ".dotm" or ".ott";
                _location = template ? null : location;
                _docName = template ? Path.GetFileNameWithoutExtension(location.FileName) + ".docx" : location.FileName;
                this.Editor.Load(result.Document, result.Settings, Path.GetFileNameWithoutExtension(location.FileName));
                UpdateTitle();
                UpdateUndoButtons();
                ScheduleStats();
                if (addRecent && !template)
                {
                    // ToRecentAsync may return null, in which case no recent entry is recorded.
                    var recent = await location.ToRecentAsync();
                    if (recent != null)
                        _settings.AddRecent(recent);
                }

                var warnings = result.Warnings.ToList();
                // The macro notice for .docm and .dotm files is put before the reader's own
                // warnings, and all of them share one bar separated by two spaces.
                if (ext is ".docm" or ".dotm")
                    warnings.Insert(0, "Makros werden nicht ausgeführt und beim Speichern nicht übernommen.");
                if (warnings.Count > 0)
                {
                    this._warningText.Text = "Hinweis: " + string.Join("  ", warnings);
                    this._warningBar.IsVisible = true;
                }
                else
                    this._warningBar.IsVisible = false;

                this.SetStatus($"{location.FileName} geöffnet · {this.Editor.PageCount} Seite(n)");
                // The navigation pane is rebuilt only while it is visible.
                if (_navPane.IsVisible)
                    RebuildNavigation();
            }
            catch (Exception ex)
            {
                // Clears the "Lade …" status that was set before the failure.
                StatusText.Text = "";
                // Maps the exception type to a user message; a NotSupportedException's own message
                // is shown as it stands.
                var detail = ex is NotSupportedException ns ? ns.Message
                    : ex is IOException ? "Die Datei ist möglicherweise gesperrt oder nicht vorhanden."
                    : ex is InvalidDataException or FileFormatException or System.Xml.XmlException ? "Die Datei ist beschädigt oder kein unterstütztes Dokument."
                    : "Die Datei konnte nicht gelesen werden.";
                // _location is only assigned after a successful read, so a failed read leaves the
                // previous value. A blank document is created only when fallbackToNew was asked
                // for and no document with a location is current.
                if (fallbackToNew && _location == null)
                    NewDocument(null);
                await ShowError($"„{location.FileName}“ konnte nicht geöffnet werden.\n\n{detail}\n\nDetails: {ex.Message}");
            }
        }

        private static bool IsNative(string name)
        {
            return DocumentIO.CanSaveNatively(name);
        }

        /// <summary>
        /// No discard prompt is needed here because the current document stays open.
        /// </summary>
        private async Task ExportPdfAsync()
        {
            HideBackstage();
            if (Storage is not { } storage)
                return;
            IStorageFile? file;
            try
            {
                file = await storage.SaveFilePickerAsync(new FilePickerSaveOptions
                {
                    Title = "Als PDF exportieren",
                    SuggestedFileName = Path.GetFileNameWithoutExtension(_docName) + ".pdf",
                    DefaultExtension = "pdf",
                    FileTypeChoices = [PdfType],
                    ShowOverwritePrompt = true,
                });
            }
            catch (Exception ex)
            {
                await ShowError("Die Dateiauswahl konnte nicht geöffnet werden.\n\nDetails: " + ex.Message);
                return;
            }

            if (file == null)
                return;
            try
            {
                SetStatus("Erzeuge PDF …");
                var bytes = await PdfExport.ExportAsync(this.Editor);
                var target = new StorageLocation(file);
                // A target with a local path is written directly; otherwise the bytes go to a
                // working copy that CommitAsync then transfers to the chosen file.
                var working = target.LocalPath ?? WorkingCopyPath(file.Name);
                await File.WriteAllBytesAsync(working, bytes);
                await target.CommitAsync(working);
                this.SetStatus("PDF gespeichert: " + file.Name + $" ({this.Editor.PageCount} Seite(n))");
            }
            catch (Exception ex)
            {
                await ShowError("Das PDF konnte nicht erzeugt werden.\n\nDetails: " + ex.Message);
            }
        }

        private async Task PrintAsync()
        {
            HideBackstage();
            try
            {
                SetStatus("Bereite den Druck vor …");
                var bytes = await PdfExport.ExportAsync(this.Editor);
                // The print PDF has a fixed name under cache/drucken derived from _docName, so
                // printing the same document again overwrites the previous file.
                var path = Path.Combine(Platform.Current.CacheDirectory, "drucken", Path.GetFileNameWithoutExtension(_docName) + ".pdf");
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                await File.WriteAllBytesAsync(path, bytes);
                // The PDF is handed to the platform's default handler, and printing itself happens
                // there.
                Platform.Current.OpenUrl(path);
                this.SetStatus("Das Dokument wurde als PDF geöffnet – dort „Drucken“ wählen.");
            }
            catch (Exception ex)
            {
                await ShowError("Der Druck konnte nicht vorbereitet werden.\n\nDetails: " + ex.Message);
            }
        }

        /// <summary>
        /// Path entries are checked for existence, and bookmark entries are resolved through the
        /// storage provider. A failure removes the entry from the saved list before reporting it.
        /// An entry with neither a path nor a bookmark, or a bookmark with no storage provider,
        /// does nothing after the prompt.
        /// </summary>
        private async Task OpenRecentAsync(RecentFile recent)
        {
            HideBackstage();
            if (!await ConfirmDiscardAsync())
                return;
            if (recent.Path != null)
            {
                if (!File.Exists(recent.Path))
                {
                    _ = this._settings.Recent.Remove(recent);
                    this._settings.Save();
                    await ShowError("„" + recent.Name + "“ wurde nicht gefunden (verschoben oder gelöscht).");
                    return;
                }

                // Opening through the path records the entry again via AddRecent.
                await OpenLocalPathAsync(recent.Path, addRecent: true);
            }
            else if (recent.Bookmark != null && Storage is { } storage)
            {
                try
                {
                    if (await storage.OpenFileBookmarkAsync(recent.Bookmark) is { } file)
                    {
                        await OpenStorageFileAsync(file);
                        return;
                    }
                }
                catch
                {
                }

                // Reached when the bookmark resolved to null or any exception was swallowed above.
                _ = this._settings.Recent.Remove(recent);
                this._settings.Save();
                await ShowError("„" + recent.Name + "“ kann nicht mehr geöffnet werden. Bitte die Datei erneut über „Öffnen“ auswählen.");
            }
        }
        #endregion

        #region Drag and drop

        /// <summary>
        /// If any dropped file has an image extension, only the images are inserted and all other
        /// files are ignored. Otherwise only the first file is opened. The extension check is
        /// case-insensitive.
        /// </summary>
        private void OnDrop(object? sender, DragEventArgs e)
        {
            var files = e.DataTransfer.TryGetFiles()?.OfType<IStorageFile>().ToList();
            if (files == null || files.Count == 0)
                return;
            var images = files.Where(f => Path.GetExtension(f.Name).ToLowerInvariant() is ".png" or ".jpg" or ".jpeg" or ".gif" or ".bmp").ToList();
            if (images.Count > 0)
            {
                // The asynchronous reading is posted to the UI thread, so the drop handler itself
                // returns at once.
                Dispatcher.UIThread.Post(async () =>
                {
                    // As with "Bild einfügen", an unreadable file shows a message and the rest
                    // are still inserted.
                    foreach (var img in images)
                    {
                        try
                        {
                            using var s = await img.OpenReadAsync();
                            using var ms = new MemoryStream();
                            await s.CopyToAsync(ms);
                            this.InsertImageBytes(ms.ToArray());
                        }
                        catch (Exception ex)
                        {
                            await ShowError("„" + img.Name + "“ konnte nicht gelesen werden.\n\nDetails: " + ex.Message);
                        }
                    }
                });
            }
            else
            {
                // Opening replaces the document, so it is gated by the discard prompt; inserting
                // images is not.
                var first = files[0];
                Dispatcher.UIThread.Post(async () =>
                {
                    if (await ConfirmDiscardAsync())
                        await this.OpenStorageFileAsync(first);
                });
            }
        }
        #endregion

        #region Backstage (file menu, like Word)

        /// <summary>
        /// The backstage is rebuilt on every show, so the recent list and the "Speichern" subtitle
        /// reflect the current state.
        /// </summary>
        private void ShowBackstage()
        {
            HideSelectionToolbar();
            _backstageLayer.Children.Clear();
            _backstageLayer.Children.Add(this.BuildBackstage());
            _backstageLayer.IsVisible = true;
        }

        private void HideBackstage()
        {
            // Callers such as OpenAsync call this unconditionally, and the early return keeps them
            // from moving focus when the backstage is already closed.
            if (!_backstageLayer.IsVisible)
                return;
            _backstageLayer.IsVisible = false;
            // Clearing the children drops the built controls; ShowBackstage creates new ones.
            _backstageLayer.Children.Clear();
            this.FocusEditor();
        }

        private Control BuildBackstage()
        {
            var panel = new Border();
            // Bound as a resource observable so the background follows resource changes such as a
            // theme switch.
            _ = panel.Bind(Border.BackgroundProperty, panel.GetResourceObservable("AppBackground"));
            var commands = new StackPanel { Spacing = 2 };
            // Each command row goes through Item, which closes the backstage before running its
            // action.
            Item(MaterialIconKind.FilePlus, "Neu", "Leeres Dokument", () => _ = NewAsync(null));
            Item(MaterialIconKind.FolderOpen, "Öffnen …", ".docx, .odt, .rtf, .txt, .html", () => this.OpenAsync());
            // The subtitle shows the current file name, or nothing for a document without a
            // location.
            Item(MaterialIconKind.ContentSave, "Speichern", _location?.FileName, () => SaveDocumentAsync(false));
            Item(MaterialIconKind.ContentSaveEdit, "Speichern unter …", "Word, OpenDocument, RTF, HTML, Text", () => SaveDocumentAsync(true));
            Item(MaterialIconKind.FilePdfBox, "Als PDF exportieren …", "Seiten wie angezeigt, Text durchsuchbar", () => this.ExportPdfAsync());
            // Print, keyboard shortcuts and quit are left out on mobile.
            if (!_mobile)
                Item(MaterialIconKind.Printer, "Drucken …", "Öffnet das PDF im Standardprogramm", () => this.PrintAsync());
            Item(MaterialIconKind.FileDocumentOutline, "Eigenschaften …", "Titel, Autor, Betreff, Stichwörter", () => _ = EditPropertiesAsync());
            commands.Children.Add(Spacer());
            Item(MaterialIconKind.Update, "Nach Updates suchen", "Aktuelle Version: " + UpdateService.DisplayVersion, () => _ = CheckUpdatesAsync(true));
            if (!_mobile)
                Item(MaterialIconKind.Keyboard, "Tastenkürzel", null, () => _ = ShowShortcutsAsync());
            Item(MaterialIconKind.Information, "Über RalsaTia", null, () => _ = ShowAboutAsync());
            if (!_mobile)
                Item(MaterialIconKind.ExitToApp, "Beenden", null, () => this.QuitAsync());

            void Item(MaterialIconKind icon, string title, string? subtitle, Action action)
            {
                commands.Children.Add(UiKit.Row(icon, title, subtitle, () =>
                {
                    this.HideBackstage();
                    action();
                }));
            }

            var templates = new StackPanel { Spacing = 2 };
            templates.Children.Add(new TextBlock { Text = "VORLAGEN", Classes = { "label" }, Margin = new Thickness(12, 4, 0, 8) });
            // Each template key is passed to NewAsync, and the returned task is discarded.
            foreach (var (key, icon, title, desc) in new[]
            {
                ("letter", MaterialIconKind.EmailOutline, "Brief", "Geschäftsbrief nach DIN 5008"),
                ("report", MaterialIconKind.FileChartOutline, "Bericht", "Titel, Kapitel, Seitenzahlen"),
                ("minutes", MaterialIconKind.FormatListChecks, "Protokoll", "Besprechung mit Tagesordnung"),
                ("cv", MaterialIconKind.CardAccountDetailsOutline, "Lebenslauf", "Tabellarisch"),
            })
            {
                templates.Children.Add(UiKit.Row(icon, title, desc, () =>
                {
                    _ = NewAsync(key);
                }));
            }

            var recent = new StackPanel { Spacing = 2 };
            recent.Children.Add(new TextBlock { Text = "ZULETZT VERWENDET", Classes = { "label" }, Margin = new Thickness(12, 4, 0, 8) });
            // Because && binds tighter than ||, bookmark entries are always listed and path
            // entries only when the file exists. At most 12 entries are shown.
            var items = this._settings.Recent.Where(r => r.Bookmark != null || r.Path != null && File.Exists(r.Path)).Take(12).ToList();
            if (items.Count == 0)
                recent.Children.Add(new TextBlock { Text = "Noch keine Dokumente geöffnet.", Classes = { "mute" }, Margin = new Thickness(12, 0, 0, 0) });
            foreach (var r in items)
            {
                // The subtitle shows the local path, or the stored Location for bookmark entries.
                recent.Children.Add(UiKit.Row(MaterialIconKind.FileWordOutline, r.Name, r.Path ?? r.Location, () =>
                {
                    this.HideBackstage();
                    _ = OpenRecentAsync(r);
                }));
            }

            var header = new DockPanel { Margin = new Thickness(0, 0, 0, 14) };
            var back = UiKit.Tool(MaterialIconKind.ArrowLeft, "Zurück (Esc)", this.HideBackstage);
            DockPanel.SetDock(back, Dock.Left);
            header.Children.Add(back);
            header.Children.Add(new TextBlock { Text = "Datei", Classes = { "h1" }, Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });

            Control second;
            // Compact layouts stack the three cards in one column; otherwise the commands get a
            // 320-pixel column and templates and recent files share the rest.
            if (_compact)
            {
                second = new StackPanel { Spacing = 14, Children = { Card(commands), Card(templates), Card(recent) } };
            }
            else
            {
                var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("320,*") };
                grid.Children.Add(Card(commands));
                var right = new StackPanel { Spacing = 14, Margin = new Thickness(16, 0, 0, 0) };
                right.Children.Add(Card(templates));
                right.Children.Add(Card(recent));
                Grid.SetColumn(right, 1);
                grid.Children.Add(right);
                second = grid;
            }

            var content = new StackPanel { Margin = new Thickness(_compact ? 12 : 28, _compact ? 10 : 22), MaxWidth = 1100, HorizontalAlignment = HorizontalAlignment.Stretch, Children = { header, second } };
            // Horizontal scrolling is disabled so the content is sized to the available width.
            panel.Child = new ScrollViewer { Content = content, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
            return panel;
        }

        private static Border Card(Control child) => new Border { Padding = new Thickness(6), Child = child, Classes = { "card" } };
        /// <summary>
        /// A 1-pixel rule whose colour comes from the "Line" resource.
        /// </summary>
        private static Control Spacer()
        {
            var line = new Border { Height = 1, Margin = new Thickness(10, 6) };
            _ = line.Bind(Border.BackgroundProperty, line.GetResourceObservable("Line"));
            return line;
        }
        /// <summary>
        /// QuitRequested is raised only after the user confirms discarding unsaved changes.
        /// </summary>
        private async Task QuitAsync()
        {
            if (await ConfirmDiscardAsync())
                QuitRequested?.Invoke(this, EventArgs.Empty);
        }
        #endregion
    }
}
