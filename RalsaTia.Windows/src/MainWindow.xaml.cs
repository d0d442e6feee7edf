/*
 * Holds the main window's state and the document lifecycle: creating, opening, saving, exporting
 * and printing, plus window placement, full screen, theme restart, status bar, zoom and the
 * headings pane. The constructor builds the UI, starts with a new document and opens any startup
 * file once the window has loaded. SetDocument is where a document becomes current; it sets
 * _loading so the edit handlers stay quiet until a ContextIdle callback clears it. _dirty is set
 * through MarkDirty and cleared by SetDocument and SaveTo. It drives the title marker and the
 * ConfirmDiscard prompt that runs before actions replace the document.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using RalsaTia.Controls;
using RalsaTia.Core.Docx;
using RalsaTia.Core.Export;
using RalsaTia.Core.Formats;
using RalsaTia.Core.Model;
using RalsaTia.Dialogs;
using RalsaTia.Services;

namespace RalsaTia;

public partial class MainWindow : Window
{
    // ─── dialog state ─────────────────────────────────────────────────────
    private FindReplaceWindow? _findWindow;
    /// <summary>
    /// True while UpdateSelectionUi writes the ribbon controls; ApplyFontFamily and ApplyFontSize
    /// ignore calls during that time.
    /// </summary>
    private bool _updatingUi;

    // ─── formatting state ─────────────────────────────────────────────────
    private Color _highlightColor = Colors.Yellow;
    private Color _fontColor = Color.FromRgb(225, 29, 72);
    /// <summary>
    /// Formatting captured by the format painter, keyed by property; null when the painter is off.
    /// </summary>
    private Dictionary<DependencyProperty, object>? _painter;

    // ─── document & settings ──────────────────────────────────────────────
    private readonly AppSettings _app = AppSettings.Load();
    /// <summary>
    /// Page size, margins, default font, header/footer and properties of the current document;
    /// SetDocument replaces it.
    /// </summary>
    private DocumentSettings _settings = new();
    private string? _path;
    /// <summary>
    /// _dirty marks unsaved changes. _loading suppresses MarkDirty and the editor event handlers
    /// while a document is being set.
    /// </summary>
    private bool _dirty;
    private bool _loading;
    /// <summary>
    /// Number used in the untitled name; raised for each new document and each document opened from
    /// a template.
    /// </summary>
    private int _untitledCounter = 1;

    private static readonly string[] ImageExtensions = new[] { ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".tif", ".tiff" };
    /// <summary>
    /// Font-size steps in points, in ascending order. The size box offers them, and StepFontSize
    /// depends on the order when it looks for the next larger or smaller size.
    /// </summary>
    private static readonly double[] FontSizes = new[] { 8d, 9d, 10d, 10.5, 11d, 12d, 14d, 16d, 18d, 20d, 22d, 24d, 26d, 28d, 32d, 36d, 40d, 48d, 60d, 72d };

    private readonly DispatcherTimer _refreshTimer;
    private bool _fullscreen;
    /// <summary>
    /// _settingZoom stops the slider's change event from calling SetZoom again while SetZoom moves
    /// the slider. _refreshingNavigation does the same for the headings list.
    /// </summary>
    private bool _settingZoom;
    private bool _refreshingNavigation;
    /// <summary>
    /// Set once the theme switch has already dealt with unsaved changes, so closing does not ask
    /// again.
    /// </summary>
    private bool _skipCloseConfirm;
    /// <summary>
    /// Window bounds from before entering full screen; saved on close instead of the full-screen
    /// size.
    /// </summary>
    private Rect _fullscreenRestore = Rect.Empty;

    public MainWindow(string? startupFile)
    {
        InitializeComponent();

        RestoreWindowPlacement();

        PortableBadge.Text = AppPaths.IsPortable ? "PORTABEL" : "";
        PortableBadge.ToolTip = $"Einstellungen: {AppPaths.Root}";
        ThemeNeonToggle.IsChecked = !App.IsDark;
        ThemeDarkToggle.IsChecked = App.IsDark;

        if (App.IsDark)
        {
            PageBorder.BorderBrush = new SolidColorBrush(Color.FromArgb(96, 128, 128, 144));
        }

        // Background priority and a 350 ms interval. Each tick stops the timer, so the refresh
        // runs once per pause in typing.
        _refreshTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(350) };
        _refreshTimer.Tick += (_, _) => { _refreshTimer.Stop(); RefreshNavigation(); UpdateStatus(); };

        InitFormattingControls();
        BuildStylesPanel();
        InitEditorEvents();

        SpellToggle.IsChecked = _app.SpellCheck;
        NavigationToggle.IsChecked = _app.ShowNavigation;
        ApplyNavigationVisibility();
        RefreshRecent();
        NewDocument();

        // A stored zoom outside 0.2 to 4 (both excluded) falls back to 100 %; SetZoom then clamps
        // the value to 0.3–3.
        SetZoom(_app.Zoom is > 0.2 and < 4 ? _app.Zoom : 1);

        Closing += OnWindowClosing;
        StateChanged += (_, _) => MaxButton.Content = WindowState == WindowState.Maximized ? "\uE923" : "\uE922";

        Loaded += (_, _) => UpdateService.CheckOnStartup(this, Status);

        // ApplyPageLayout runs again once the window has loaded. A startup file is opened with
        // confirmed set to true, since the new empty document has nothing to lose.
        Loaded += (_, _) =>
        {
            ApplyPageLayout();
            if (startupFile is not null)
            {
                OpenFile(startupFile, confirmed: true);
            }
            Editor.Focus();
        };
    }

    /// <summary>
    /// Untitled documents are named from the counter, such as Dokument2. Saved documents use the
    /// file name with its extension.
    /// </summary>
    private string DisplayName => _path is null ? $"Dokument{_untitledCounter}" : Path.GetFileName(_path);

    // ═══ document lifecycle ═══════════════════════════════════════════════

    private void NewDocument()
    {
        // The settings come from the application defaults, with the default size passed through
        // Units.PointsToDip.
        var settings = new DocumentSettings
        {
            DefaultFont = _app.DefaultFont,
            DefaultFontSize = Units.PointsToDip(_app.DefaultFontSizePt),
            Author = _app.AuthorName,
        };
        SetDocument(FlowFactory.CreateDocument(settings), settings, null);
    }

    private void SetDocument(FlowDocument doc, DocumentSettings settings, string? path)
    {
        // Set first, so the TextChanged and SelectionChanged handlers and MarkDirty do nothing
        // while the document is swapped below.
        _loading = true;
        _settings = settings;
        // A document without an author gets the configured author name.
        if (_settings.Author.Length == 0)
        {
            _settings.Author = _app.AuthorName;
        }

        // The language is set on both the document and the editor, so spell checking uses the
        // language chosen in the app.
        doc.Language = System.Windows.Markup.XmlLanguage.GetLanguage(_app.Language);
        Editor.Document = doc;
        Editor.Language = System.Windows.Markup.XmlLanguage.GetLanguage(_app.Language);
        SpellCheck.SetIsEnabled(Editor, _app.SpellCheck);

        ApplyPageLayout();
        _path = path;
        _dirty = false;
        UpdateTitle();
        HideWarning();

        // The caret goes to the first insertion position and the view scrolls to the top.
        Editor.CaretPosition = doc.ContentStart.GetInsertionPosition(LogicalDirection.Forward);
        EditorScroll.ScrollToHome();
        // ContextIdle is lower than layout and background priorities, so _loading stays set
        // through the notifications the new document raises. Only then are the headings, status
        // and ribbon refreshed.
        Dispatcher.BeginInvoke(() =>
        {
            _loading = false;
            RefreshNavigation();
            UpdateStatus();
            UpdateSelectionUi();
        }, DispatcherPriority.ContextIdle);
    }

    /// <summary>
    /// The editor is as wide as the page and at least one page tall, and the document's PagePadding
    /// holds the margins, so the on-screen page follows the page settings.
    /// </summary>
    private void ApplyPageLayout()
    {
        var s = _settings;
        Editor.Width = s.PageWidth;
        Editor.MinHeight = s.PageHeight;
        Editor.Document.PagePadding = new Thickness(s.MarginLeft, s.MarginTop, s.MarginRight, s.MarginBottom);
        Editor.Document.PageWidth = s.PageWidth;
        UpdateHeaderFooterPreview();
    }

    private void UpdateHeaderFooterPreview()
    {
        static TextAlignment Align(HeaderFooterAlign a) => a switch
        {
            HeaderFooterAlign.Left => TextAlignment.Left,
            HeaderFooterAlign.Right => TextAlignment.Right,
            _ => TextAlignment.Center,
        };

        var s = _settings;
        var pages = EstimatePages(out _);
        // Header placeholders are expanded as page 1 and footer placeholders as the last page,
        // both against the estimated page count.
        HeaderPreview.Text = DocumentSettings.ExpandPlaceholders(s.HeaderText, 1, pages, DisplayName);
        FooterPreview.Text = DocumentSettings.ExpandPlaceholders(s.FooterText, pages, pages, DisplayName);
        // The previews sit in the page margins: the header at 40 % of the top margin and the
        // footer at 35 % of the bottom margin, each at least 6 DIP. A 96-DIP top margin puts the
        // header 38.4 DIP down.
        HeaderPreview.Margin = new Thickness(s.MarginLeft, Math.Max(6, s.MarginTop * 0.4), s.MarginRight, 0);
        FooterPreview.Margin = new Thickness(s.MarginLeft, 0, s.MarginRight, Math.Max(6, s.MarginBottom * 0.35));
        HeaderPreview.TextAlignment = Align(s.HeaderAlign);
        FooterPreview.TextAlignment = Align(s.FooterAlign);
        // The configured font comes first in the family string, followed by fixed fallback
        // families.
        HeaderPreview.FontFamily = FooterPreview.FontFamily = new FontFamily($"{s.HeaderFooterFont}, Calibri, Arial");
        HeaderPreview.FontSize = FooterPreview.FontSize = s.HeaderFooterFontSize;
        // A preview whose text is empty or only whitespace is hidden.
        HeaderPreview.Visibility = HeaderPreview.Text.Trim().Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        FooterPreview.Visibility = FooterPreview.Text.Trim().Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void MarkDirty()
    {
        // Ignored while loading. The title is redrawn only on the first change, not on every
        // keystroke.
        if (_loading)
        {
            return;
        }

        if (!_dirty)
        {
            _dirty = true;
            UpdateTitle();
        }
    }

    private void UpdateTitle()
    {
        TitleText.Text = DisplayName;
        DirtyMarker.Visibility = _dirty ? Visibility.Visible : Visibility.Collapsed;
        Title = $"{(_dirty ? "● " : "")}{TitleText.Text} – RalsaTia";
    }

    private void OnNew(object sender, RoutedEventArgs e)
    {
        if (!ConfirmDiscard())
        {
            return;
        }
        // The counter rises only after the user agreed to discard, so a cancelled New does not use
        // up a number.
        _untitledCounter++;
        NewDocument();
        Status("Neues Dokument");
    }

    private void OnNewFromTemplate(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem { Tag: string kind } || !ConfirmDiscard())
        {
            return;
        }

        var settings = new DocumentSettings
        {
            DefaultFont = _app.DefaultFont,
            DefaultFontSize = Units.PointsToDip(_app.DefaultFontSizePt),
            Author = _app.AuthorName,
        };
        // Templates.Create builds the document for the menu item's Tag; it opens unsaved, under a
        // new untitled name.
        var doc = Templates.Create(kind, settings, _app.AuthorName);
        _untitledCounter++;
        SetDocument(doc, settings, null);
        Status("Vorlage geöffnet – Platzhalter in eckigen Klammern ersetzen");
    }

    private void OnOpen(object sender, RoutedEventArgs e)
    {
        if (!ConfirmDiscard())
        {
            return;
        }
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "Alle Dokumente|*.docx;*.docm;*.dotx;*.dotm;*.odt;*.rtf;*.txt;*.md;*.htm;*.html|" +
                "Word-Dokument (*.docx;*.docm)|*.docx;*.docm|" +
                "Word-Vorlage (*.dotx;*.dotm)|*.dotx;*.dotm|" +
                "OpenDocument-Text (*.odt)|*.odt|" +
                "Rich Text (*.rtf)|*.rtf|" +
                "Text (*.txt;*.md)|*.txt;*.md|" +
                "Webseite (*.htm;*.html)|*.htm;*.html|" +
                "Alle Dateien (*.*)|*.*",
            Title = "Dokument öffnen",
        };
        // The dialog opens in the current file's folder when there is one.
        if (_path is not null)
        {
            dialog.InitialDirectory = Path.GetDirectoryName(_path);
        }
        if (dialog.ShowDialog(this) == true)
        {
            OpenFile(dialog.FileName);
        }
    }

    private void OpenFile(string path, bool confirmed = true)
    {
        if (!confirmed && !ConfirmDiscard())
        {
            return;
        }

        try
        {
            Mouse.OverrideCursor = Cursors.Wait;
            var result = DocumentIO.Open(path);
            var extension = Path.GetExtension(path).ToLowerInvariant();
            // Word and OpenDocument templates open as new untitled documents with no path, so Save
            // goes to Save As instead of overwriting the template.
            var isTemplate = extension is ".dotx" or ".dotm" or ".ott";
            // The counter rises before SetDocument, whose title then shows the new name.
            if (isTemplate)
            {
                _untitledCounter++;
            }
            SetDocument(result.Document, result.Settings, isTemplate ? null : path);
            // The opened file is added to the recent list, templates included.
            _app.AddRecent(path);
            RefreshRecent();

            // Duplicate warnings are merged. Notes for macro-enabled and HTML files go first, and
            // at most four warnings are shown, joined in one bar.
            var warnings = result.Warnings.Distinct().ToList();
            if (extension is ".docm" or ".dotm")
            {
                warnings.Insert(0, "Makros werden nicht ausgeführt und beim Speichern nicht übernommen (gespeichert wird als .docx).");
            }
            if (extension is ".htm" or ".html")
            {
                warnings.Insert(0, "Webseiten werden als reiner Text übernommen.");
            }
            if (warnings.Count > 0)
            {
                ShowWarning(string.Join("  ·  ", warnings.Take(4)));
            }
            Status(isTemplate ? $"Vorlage „{Path.GetFileName(path)}“ als neues Dokument geöffnet" : $"Geöffnet: {Path.GetFileName(path)}");
        }
        catch (NotSupportedException ex)
        {
            // A NotSupportedException gets its own dialog; any other failure shows a general
            // dialog with the exception text. The wait cursor is reset in all cases.
            MessageDialog.Show(this, "Format nicht unterstützt", ex.Message, icon: DialogIcon.Warning);
        }
        catch (Exception ex)
        {
            MessageDialog.Show(this, "Öffnen fehlgeschlagen", $"Die Datei „{Path.GetFileName(path)}“ konnte nicht geöffnet werden.\n\n{ex.Message}", icon: DialogIcon.Error);
        }
        finally
        {
            Mouse.OverrideCursor = null;
        }
    }

    private void OnSave(object sender, RoutedEventArgs e) => Save();
    private void OnSaveAs(object sender, RoutedEventArgs e) => SaveAs();

    private bool Save()
    {
        // Untitled documents, and files whose format cannot be written back natively, go through
        // Save As. The result tells whether the document was actually saved, which ConfirmDiscard
        // relies on.
        if (_path is null || !DocumentIO.CanSaveNatively(_path))
        {
            return SaveAs();
        }
        return SaveTo(_path);
    }

    private bool SaveAs()
    {
        // The suggested name is the document title made safe for file names, else the untitled
        // name; a saved document uses its file name without extension.
        var baseName = _path is null
            ? (_settings.Title.Length > 0 ? MakeFileName(_settings.Title) : DisplayName)
            : Path.GetFileNameWithoutExtension(_path);
        // The current extension preselects the matching filter (indexes start at 1). Untitled
        // documents and unknown extensions default to Word.
        var currentExt = _path is null ? ".docx" : Path.GetExtension(_path).ToLowerInvariant();

        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "Word-Dokument (*.docx)|*.docx|" +
                "OpenDocument-Text (*.odt)|*.odt|" +
                "Rich Text (*.rtf)|*.rtf|" +
                "PDF (*.pdf)|*.pdf|" +
                "Webseite (*.html)|*.html|" +
                "Nur Text (*.txt)|*.txt",
            FileName = baseName,
            AddExtension = true,
            DefaultExt = ".docx",
            FilterIndex = currentExt switch
            {
                ".odt" => 2,
                ".rtf" => 3,
                ".html" or ".htm" => 5,
                ".txt" or ".md" => 6,
                _ => 1,
            },
            Title = "Speichern unter",
        };
        if (_path is not null)
        {
            dialog.InitialDirectory = Path.GetDirectoryName(_path);
        }

        if (dialog.ShowDialog(this) != true)
        {
            return false;
        }

        var extension = Path.GetExtension(dialog.FileName).ToLowerInvariant();
        // Choosing PDF exports a copy and returns false, so the document keeps its path and stays
        // unsaved.
        if (extension == ".pdf")
        {
            ExportPdfTo(dialog.FileName);
            return false;
        }
        // Plain-text targets ask for confirmation, because formatting, tables and images are lost.
        if (extension is ".txt" or ".md")
        {
            var answer = MessageDialog.Show(this, "Nur Text speichern",
                "Beim Speichern als reiner Text gehen Formatierung, Tabellen und Bilder verloren. Fortfahren?",
                MessageBoxButton.YesNo, DialogIcon.Warning);
            if (answer != MessageBoxResult.Yes)
            {
                return false;
            }
        }
        return SaveTo(dialog.FileName);
    }

    /// <summary>
    /// Replaces every character that is invalid in file names with '_', trims the result and keeps
    /// at most 60 characters.
    /// </summary>
    private static string MakeFileName(string title)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var clean = new string(title.Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim();
        return clean.Length <= 60 ? clean : clean[..60];
    }

    /// <summary>
    /// On failure the path, dirty flag and title stay as they were, and the method returns false.
    /// </summary>
    private bool SaveTo(string path)
    {
        try
        {
            Mouse.OverrideCursor = Cursors.Wait;
            DocumentIO.Save(Editor.Document, _settings, path);
        }
        catch (Exception ex)
        {
            Mouse.OverrideCursor = null;
            MessageDialog.Show(this, "Speichern fehlgeschlagen",
                $"Die Datei konnte nicht gespeichert werden.\n\n{ex.Message}", icon: DialogIcon.Error);
            return false;
        }
        finally
        {
            Mouse.OverrideCursor = null;
        }

        // The file becomes the document's path only after a successful write. The header/footer
        // preview is refreshed because it passes DisplayName to the placeholders, and DisplayName
        // may have changed.
        _path = path;
        _dirty = false;
        UpdateTitle();
        UpdateHeaderFooterPreview();
        _app.AddRecent(path);
        RefreshRecent();
        // For RTF, HTML and text formats, the status adds that header/footer and page format are
        // not stored in that format.
        var extension = Path.GetExtension(path).ToLowerInvariant();
        Status(extension is ".rtf" or ".html" or ".htm" or ".txt" or ".md"
            ? $"Gespeichert: {Path.GetFileName(path)} (Kopf-/Fußzeile und Seitenformat werden in diesem Format nicht gespeichert)"
            : $"Gespeichert: {Path.GetFileName(path)}");
        return true;
    }

    private void OnExportPdf(object sender, RoutedEventArgs e) => ExportPdf();

    private void ExportPdf()
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "PDF (*.pdf)|*.pdf",
            FileName = $"{(_path is null ? DisplayName : Path.GetFileNameWithoutExtension(_path))}.pdf",
            Title = "Als PDF exportieren",
        };
        if (_path is not null)
        {
            dialog.InitialDirectory = Path.GetDirectoryName(_path);
        }
        if (dialog.ShowDialog(this) == true)
        {
            ExportPdfTo(dialog.FileName);
        }
    }

    /// <summary>
    /// PdfExporter.Export produces the bytes and DocumentIO.WriteAtomic writes them; the user may
    /// then open the PDF through the shell. The document's own path and dirty state are not
    /// touched.
    /// </summary>
    private void ExportPdfTo(string file)
    {
        try
        {
            Mouse.OverrideCursor = Cursors.Wait;
            var bytes = PdfExporter.Export(Editor.Document, _settings, DisplayName);
            DocumentIO.WriteAtomic(file, bytes);
            Mouse.OverrideCursor = null;
            var answer = MessageDialog.Show(this, "PDF erstellt", $"„{Path.GetFileName(file)}“ wurde erstellt. Jetzt öffnen?",
                MessageBoxButton.YesNo, DialogIcon.Info);
            if (answer == MessageBoxResult.Yes)
            {
                Process.Start(new ProcessStartInfo(file) { UseShellExecute = true });
            }
        }
        catch (Exception ex)
        {
            Mouse.OverrideCursor = null;
            MessageDialog.Show(this, "PDF-Export fehlgeschlagen", ex.Message, icon: DialogIcon.Error);
        }
    }

    /// <summary>
    /// Printing and the print preview both paginate through PagedDocument, from the editor's
    /// document and the current settings.
    /// </summary>
    private System.Windows.Documents.DocumentPaginator CreatePaginator()
    {
        var prepared = PagedDocument.Prepare(Editor.Document, _settings);
        return PagedDocument.CreatePaginator(prepared, _settings, DisplayName);
    }

    private void OnPrint(object sender, RoutedEventArgs e) => Print();

    private void Print()
    {
        var dialog = new System.Windows.Controls.PrintDialog();
        if (dialog.ShowDialog() != true)
        {
            return;
        }
        try
        {
            Mouse.OverrideCursor = Cursors.Wait;
            // The print job's name includes the document's display name.
            dialog.PrintDocument(CreatePaginator(), $"RalsaTia – {DisplayName}");
            Status("An den Drucker gesendet");
        }
        catch (Exception ex)
        {
            MessageDialog.Show(this, "Drucken fehlgeschlagen", ex.Message, icon: DialogIcon.Error);
        }
        finally
        {
            Mouse.OverrideCursor = null;
        }
    }

    private void OnPrintPreview(object sender, RoutedEventArgs e)
    {
        try
        {
            Mouse.OverrideCursor = Cursors.Wait;
            // The preview gets Print and ExportPdf as callbacks, so its buttons run the same code
            // as the ribbon.
            var window = new PrintPreviewWindow(CreatePaginator(), Print, ExportPdf) { Owner = this };
            Mouse.OverrideCursor = null;
            window.ShowDialog();
        }
        catch (Exception ex)
        {
            Mouse.OverrideCursor = null;
            MessageDialog.Show(this, "Seitenansicht", ex.Message, icon: DialogIcon.Error);
        }
    }

    private void OnProperties(object sender, RoutedEventArgs e)
    {
        var text = DocumentIO.PlainText(Editor.Document);
        // The properties dialog also shows the file path, word count and page estimate. A true
        // result marks the document dirty.
        var stats = $"Datei: {_path ?? "noch nicht gespeichert"}\nUmfang: {CountWords(text):N0} Wörter · ca. {EstimatePages(out _)} Seite(n)";
        if (DocumentPropertiesDialog.Show(this, _settings, stats))
        {
            MarkDirty();
        }
    }

    private void RefreshRecent()
    {
        RecentPanel.Children.Clear();
        // Files that no longer exist are skipped and at most eight are shown. An empty list shows
        // a placeholder line instead.
        var recent = _app.RecentFiles.Where(File.Exists).Take(8).ToList();
        if (recent.Count == 0)
        {
            var placeholder = new TextBlock
            {
                Text = "Noch keine Dokumente geöffnet.",
                Margin = new Thickness(6, 4, 0, 0),
            };
            placeholder.SetResourceReference(TextBlock.ForegroundProperty, "TextMute");
            RecentPanel.Children.Add(placeholder);
            return;
        }
        foreach (var file in recent)
        {
            var button = new IconButton
            {
                Glyph = "\uE8A5",
                Label = Path.GetFileName(file),
                ToolTip = file,
                HorizontalAlignment = HorizontalAlignment.Left,
                Width = 215,
            };
            // Each button asks about unsaved changes before opening its file.
            button.Click += (_, _) =>
            {
                if (ConfirmDiscard())
                {
                    OpenFile(file);
                }
            };
            RecentPanel.Children.Add(button);
        }
    }

    private bool ConfirmDiscard()
    {
        if (!_dirty)
        {
            return true;
        }
        var answer = MessageDialog.Show(this, "Änderungen speichern?",
            $"Möchten Sie die Änderungen an „{DisplayName}“ speichern?",
            MessageBoxButton.YesNoCancel, DialogIcon.Question);
        // Yes returns the outcome of Save, so a cancelled Save As dialog, a PDF choice or a failed
        // save also cancels the pending action. No discards the changes. Cancel, or closing the
        // dialog, returns false.
        return answer switch
        {
            MessageBoxResult.Yes => Save(),
            MessageBoxResult.No => true,
            _ => false,
        };
    }

    // ═══ window placement & chrome ════════════════════════════════════════

    private void RestoreWindowPlacement()
    {
        // The size is never below the window's minimum.
        Width = Math.Max(MinWidth, _app.WindowWidth);
        Height = Math.Max(MinHeight, _app.WindowHeight);
        // The saved position is used only if it lies in the virtual screen: more than 50 DIP past
        // its left and top edges, and at least 100 DIP short of its right and bottom edges.
        // Otherwise the default start location is used.
        if (!double.IsNaN(_app.WindowLeft) && !double.IsNaN(_app.WindowTop) &&
            _app.WindowLeft > SystemParameters.VirtualScreenLeft - 50 &&
            _app.WindowTop > SystemParameters.VirtualScreenTop - 50 &&
            _app.WindowLeft < SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth - 100 &&
            _app.WindowTop < SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight - 100)
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = _app.WindowLeft;
            Top = _app.WindowTop;
        }
        if (_app.WindowMaximized)
        {
            WindowState = WindowState.Maximized;
        }
    }

    private void OnWindowClosing(object? sender, CancelEventArgs e)
    {
        // Closing is cancelled if the user does not agree to discard or save the unsaved changes.
        if (!_skipCloseConfirm && !ConfirmDiscard())
        {
            e.Cancel = true;
            return;
        }
        _findWindow?.Close();
        // The saved bounds are the normal-state rectangle: the live bounds in the normal state,
        // RestoreBounds when minimized or maximized, and the bounds from before full screen when
        // in full screen. In full screen, maximized is saved as false.
        var restore = WindowState == WindowState.Normal ? new Rect(Left, Top, Width, Height) : RestoreBounds;
        if (_fullscreen)
        {
            restore = _fullscreenRestore;
        }
        _app.WindowMaximized = WindowState == WindowState.Maximized && !_fullscreen;
        if (!restore.IsEmpty)
        {
            _app.WindowLeft = restore.Left;
            _app.WindowTop = restore.Top;
            _app.WindowWidth = restore.Width;
            _app.WindowHeight = restore.Height;
        }
        _app.Save();
    }

    private void OnMinimize(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    private void OnMaximize(object sender, RoutedEventArgs e) => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    private void OnCloseWindow(object sender, RoutedEventArgs e) => Close();

    protected override void OnStateChanged(EventArgs e)
    {
        base.OnStateChanged(e);
        // A maximized window, other than in full screen, gets a 6-DIP inset on its root border.
        RootBorder.Margin = WindowState == WindowState.Maximized && !_fullscreen ? new Thickness(6) : new Thickness(0);
    }

    private void OnFullscreen(object sender, RoutedEventArgs e) => ToggleFullscreen();

    private void ToggleFullscreen()
    {
        _fullscreen = !_fullscreen;
        if (_fullscreen)
        {
            // Switching to Normal before Maximized causes a real state change even when the window
            // was already maximized, so OnStateChanged runs. The margin is then reset to 0 for
            // full screen.
            _fullscreenRestore = WindowState == WindowState.Normal ? new Rect(Left, Top, Width, Height) : RestoreBounds;
            Ribbon.Visibility = Visibility.Collapsed;
            WindowState = WindowState.Normal;
            WindowState = WindowState.Maximized;
            RootBorder.Margin = new Thickness(0);
            Status("Vollbild – F11 oder Esc zum Beenden");
        }
        else
        {
            Ribbon.Visibility = Visibility.Visible;
            // Leaving full screen always returns to the normal window state, even if the window
            // was maximized before.
            WindowState = WindowState.Normal;
        }
    }

    private void OnThemeNeon(object sender, RoutedEventArgs e) => SwitchUiTheme("Neon");
    private void OnThemeDark(object sender, RoutedEventArgs e) => SwitchUiTheme("Dark");

    private void SwitchUiTheme(string theme)
    {
        // The toggles are first reset to the active theme, so they still show it if the user
        // declines or cancels. A click on the theme already active does nothing more.
        ThemeNeonToggle.IsChecked = !App.IsDark;
        ThemeDarkToggle.IsChecked = App.IsDark;
        if (theme == "Dark" == App.IsDark)
        {
            return;
        }
        var answer = MessageDialog.Show(this, "Design wechseln",
            $"Zum {(theme == "Dark" ? "schlichten Dark Mode" : "Neon-Design")} wechseln? RalsaTia wird dafür neu gestartet.",
            MessageBoxButton.YesNo, DialogIcon.Question);
        if (answer != MessageBoxResult.Yes)
        {
            return;
        }
        // Unsaved changes are dealt with before restarting. The new theme is saved, a new process
        // is started with the current file if it exists on disk, and this window closes without
        // asking again.
        if (!ConfirmDiscard())
        {
            return;
        }
        _app.Theme = theme;
        _app.Save();
        try
        {
            var exe = Environment.ProcessPath;
            if (exe is not null)
            {
                var args = _path is not null && File.Exists(_path) ? $"\"{_path}\"" : "";
                Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = false });
            }
        }
        catch
        {
            // restart couldn't be launched – the theme applies on next start
        }
        _skipCloseConfirm = true;
        Close();
    }

    private void OnAbout(object sender, RoutedEventArgs e) => AboutDialog.Show(this);

    private void OnShortcuts(object sender, RoutedEventArgs e)
    {
        MessageDialog.Show(this, "Tastenkürzel",
            "Datei\n" +
            "  Strg+N – Neu · Strg+O – Öffnen · Strg+S – Speichern · F12 – Speichern unter · Strg+P – Drucken\n\n" +
            "Bearbeiten\n" +
            "  Strg+Z / Y – Rückgängig / Wiederholen · Strg+X / C / V – Ausschneiden / Kopieren / Einfügen\n" +
            "  Strg+A – Alles markieren · Strg+F – Suchen · Strg+H – Ersetzen · F7 – Nächster Rechtschreibfehler\n\n" +
            "Format\n" +
            "  Strg+B / I / U – Fett / Kursiv / Unterstrichen · Strg+# / Strg++ – Tief- / Hochgestellt\n" +
            "  Strg+L / E / R / J – Links / Zentriert / Rechts / Blocksatz · Strg+] / [ – Schrift größer / kleiner\n" +
            "  Strg+Leertaste – Zeichenformatierung entfernen\n\n" +
            "Einfügen\n" +
            "  Strg+Enter – Seitenumbruch · Umschalt+Enter – Zeilenumbruch · Strg+K – Link\n" +
            "  Tab in Tabellen – nächste Zelle (in der letzten Zelle: neue Zeile)\n\n" +
            "Ansicht\n" +
            "  Strg+Mausrad – Zoom · Strg+0 – 100 % · F11 – Vollbild\n" +
            "  Strg+Klick auf einen Link öffnet ihn im Browser",
            icon: DialogIcon.Info);
    }

    private void Status(string text) => StatusText.Text = text;

    private void ShowWarning(string text)
    {
        WarningText.Text = text;
        WarningBar.Visibility = Visibility.Visible;
    }

    private void HideWarning() => WarningBar.Visibility = Visibility.Collapsed;
    private void OnCloseWarning(object sender, RoutedEventArgs e) => HideWarning();

    /// <summary>
    /// Refreshes the page indicator, word count, language label and header/footer preview. It runs
    /// from the debounce timer and after loading.
    /// </summary>
    private void UpdateStatus()
    {
        var pages = EstimatePages(out var current);
        PageText.Text = $"SEITE {current} VON {pages}";
        var text = DocumentIO.PlainText(Editor.Document);
        CountText.Text = $"{CountWords(text):N0} Wörter";
        LanguageText.Text = LanguageName(_app.Language) + (_app.SpellCheck ? "" : " (Prüfung aus)");
        UpdateHeaderFooterPreview();
    }

    private static string LanguageName(string tag) => tag switch
    {
        "de-DE" => "Deutsch",
        "en-US" => "Englisch (USA)",
        "en-GB" => "Englisch (GB)",
        "fr-FR" => "Französisch",
        "es-ES" => "Spanisch",
        _ => tag,
    };

    /// <summary>
    /// A word starts with a letter or digit and continues through letters, digits, apostrophes,
    /// hyphens and dots, so "e.g. it's well-known" counts as 3 words.
    /// </summary>
    internal static int CountWords(string text) => Regex.Matches(text, @"[\p{L}\p{N}][\p{L}\p{N}'’\-\.]*").Count;

    /// <summary>
    /// Estimates from the screen layout instead of paginating. Boundaries start at the top margin,
    /// add the top of the position after each top-level page break, and end at the content's
    /// bottom, never above the last break. Each span between boundaries counts at least one page.
    /// With a 1000-DIP text height, a span from 96 to 2600 gives ceil(2503/1000) = 3 pages, and a
    /// caret at 1200 is on page (1200 − 96)/1000 + 1 = 2. No layout yet, or any exception, gives 1.
    /// </summary>
    private int EstimatePages(out int caretPage)
    {
        caretPage = 1;
        try
        {
            var doc = Editor.Document;
            var pageHeight = Math.Max(50, _settings.PageHeight - _settings.MarginTop - _settings.MarginBottom);
            var contentEnd = doc.ContentEnd.GetCharacterRect(LogicalDirection.Backward);
            if (contentEnd.IsEmpty)
            {
                return 1;
            }
            var boundaries = new List<double> { _settings.MarginTop };
            foreach (var block in doc.Blocks)
            {
                if (FlowFactory.IsPageBreak(block))
                {
                    var breakAt = block.ElementEnd.GetCharacterRect(LogicalDirection.Forward);
                    if (!breakAt.IsEmpty)
                    {
                        boundaries.Add(breakAt.Top);
                    }
                }
            }
            boundaries.Add(Math.Max(contentEnd.Bottom, boundaries[^1]));
            var caretRect = Editor.CaretPosition.GetCharacterRect(LogicalDirection.Forward);
            var page = 0;
            for (var i = 0; i + 1 < boundaries.Count; i++)
            {
                var length = boundaries[i + 1] - boundaries[i];
                var pagesHere = Math.Max(1, (int)Math.Ceiling((length - 1) / pageHeight));
                // The last span also takes a caret below the content end. The caret's page within
                // a span is clamped to that span's page count.
                if (!caretRect.IsEmpty && caretRect.Top >= boundaries[i] - 1 && (caretRect.Top < boundaries[i + 1] || i + 2 == boundaries.Count))
                {
                    caretPage = page + Math.Clamp((int)((caretRect.Top - boundaries[i]) / pageHeight) + 1, 1, pagesHere);
                }
                page += pagesHere;
            }
            return Math.Max(1, page);
        }
        catch
        {
            return 1;
        }
    }

    // ═══ zoom ═════════════════════════════════════════════════════════════

    private void OnZoomIn(object sender, RoutedEventArgs e) => SetZoom(ZoomTransform.ScaleX * 1.1);
    private void OnZoomOut(object sender, RoutedEventArgs e) => SetZoom(ZoomTransform.ScaleX / 1.1);
    private void OnZoom100(object sender, RoutedEventArgs e) => SetZoom(1);
    private void OnZoomPageWidth(object sender, RoutedEventArgs e)
    {
        var available = EditorScroll.ViewportWidth > 0 ? EditorScroll.ViewportWidth : EditorScroll.ActualWidth;
        // Fits the page plus 2 DIP into the viewport less 60 DIP: a 900-DIP viewport and a 794-DIP
        // page give 840/796 ≈ 1.055.
        SetZoom((available - 60) / (_settings.PageWidth + 2));
    }

    private void SetZoom(double z)
    {
        // Clamped to 30–300 %. The slider and label are updated while _settingZoom is set, and the
        // value is stored in the app settings.
        z = Math.Clamp(z, 0.3, 3);
        _settingZoom = true;
        ZoomTransform.ScaleX = ZoomTransform.ScaleY = z;
        ZoomSlider.Value = z * 100;
        ZoomText.Text = $"{z * 100:0} %";
        _settingZoom = false;
        _app.Zoom = z;
    }

    private void OnZoomSliderChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Ignores changes made by SetZoom itself, and changes raised before the transform or the
        // label exists.
        if (_settingZoom || ZoomTransform is null || ZoomText is null)
        {
            return;
        }
        SetZoom(e.NewValue / 100);
    }

    private void OnEditorMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (Keyboard.Modifiers != ModifierKeys.Control)
        {
            return;
        }
        e.Handled = true;
        // Each Ctrl+wheel step multiplies or divides the zoom by 1.1. Without Ctrl the handler
        // returns and the wheel scrolls as usual.
        SetZoom(ZoomTransform.ScaleX * (e.Delta > 0 ? 1.1 : 1 / 1.1));
    }

    // ═══ navigation, help ═════════════════════════════════════════════════

    private void OnToggleNavigation(object sender, RoutedEventArgs e)
    {
        _app.ShowNavigation = NavigationToggle.IsChecked == true;
        ApplyNavigationVisibility();
    }

    private void ApplyNavigationVisibility()
    {
        NavigationPanel.Visibility = _app.ShowNavigation ? Visibility.Visible : Visibility.Collapsed;
        NavigationColumn.Width = _app.ShowNavigation ? new GridLength(240) : new GridLength(0);
    }

    private void RefreshNavigation()
    {
        if (!_app.ShowNavigation)
        {
            return;
        }
        _refreshingNavigation = true;
        HeadingsList.Items.Clear();
        foreach (var paragraph in AllParagraphs(Editor.Document.Blocks))
        {
            // Paragraphs tagged Title or Heading1 to Heading4 become entries; other paragraphs and
            // empty headings are skipped. Levels 0 and 1 are not indented, deeper levels are
            // indented 14 DIP per level beyond 1, and levels 0 and 1 are semi-bold. Each item's
            // Tag keeps its paragraph for OnHeadingSelected.
            var level = (paragraph.Tag as string) switch
            {
                "Title" => 0,
                "Heading1" => 1,
                "Heading2" => 2,
                "Heading3" => 3,
                "Heading4" => 4,
                _ => -1,
            };
            if (level < 0)
            {
                continue;
            }
            var text = new TextRange(paragraph.ContentStart, paragraph.ContentEnd).Text.Trim();
            if (text.Length == 0)
            {
                continue;
            }
            HeadingsList.Items.Add(new ListBoxItem
            {
                Content = new TextBlock
                {
                    Text = text,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    Margin = new Thickness(Math.Max(0, level - 1) * 14, 0, 0, 0),
                    FontWeight = level <= 1 ? FontWeights.SemiBold : FontWeights.Normal,
                    ToolTip = text,
                },
                Tag = paragraph,
            });
        }
        NoHeadingsText.Visibility = HeadingsList.Items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        _refreshingNavigation = false;
    }

    private void OnHeadingSelected(object sender, SelectionChangedEventArgs e)
    {
        if (_refreshingNavigation || HeadingsList.SelectedItem is not ListBoxItem { Tag: Paragraph paragraph })
        {
            return;
        }
        // Moves the caret into the heading and scrolls it near the top. The list selection is
        // cleared afterwards at Background priority, so choosing the same heading again raises
        // SelectionChanged again.
        Editor.CaretPosition = paragraph.ContentStart.GetInsertionPosition(LogicalDirection.Forward);
        ScrollToPointer(paragraph.ContentStart, top: true);
        Editor.Focus();
        Dispatcher.BeginInvoke(() =>
        {
            _refreshingNavigation = true;
            HeadingsList.SelectedItem = null;
            _refreshingNavigation = false;
        }, DispatcherPriority.Background);
    }

    /// <summary>Scrolls the editor so that the given position becomes visible (or moves to the top).</summary>
    private void ScrollToPointer(TextPointer pointer, bool top = false)
    {
        // UpdateLayout runs first so the character rectangle reflects the current layout and zoom.
        UpdateLayout();
        var rect = pointer.GetCharacterRect(LogicalDirection.Forward);
        if (rect.IsEmpty)
        {
            return;
        }
        // Translating into the scroll viewer's space includes the zoom transform, and the
        // rectangle's height is scaled by the zoom to match. A position already visible stays put
        // unless top is requested. Otherwise it is scrolled to 40 DIP below the top, or a third of
        // the way down the viewport.
        var pos = Editor.TranslatePoint(rect.TopLeft, EditorScroll);
        var viewport = EditorScroll.ViewportHeight;
        if (!top && pos.Y >= 0 && pos.Y + rect.Height * ZoomTransform.ScaleY <= viewport)
        {
            return;
        }
        EditorScroll.ScrollToVerticalOffset(Math.Max(0, EditorScroll.VerticalOffset + pos.Y - (top ? 40 : viewport / 3)));
    }

    /// <summary>
    /// Yields paragraphs depth-first in document order, descending into list items, table cells and
    /// sections. Other blocks, such as UI containers, yield nothing.
    /// </summary>
    internal static IEnumerable<Paragraph> AllParagraphs(IEnumerable<Block> blocks)
    {
        foreach (var block in blocks)
        {
            switch (block)
            {
                case Paragraph p:
                    yield return p;
                    break;
                case List l:
                    foreach (var item in l.ListItems)
                    foreach (var p in AllParagraphs(item.Blocks))
                    {
                        yield return p;
                    }
                    break;
                case Table t:
                    foreach (var cell in t.RowGroups.SelectMany(g => g.Rows).SelectMany(r => r.Cells))
                    foreach (var p in AllParagraphs(cell.Blocks))
                    {
                        yield return p;
                    }
                    break;
                case Section s:
                    foreach (var p in AllParagraphs(s.Blocks))
                    {
                        yield return p;
                    }
                    break;
            }
        }
    }
}
