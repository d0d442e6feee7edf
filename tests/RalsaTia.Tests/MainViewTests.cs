/*
 * Runs the application's MainView inside MainWindow on the headless platform and drives it as a
 * user would: it clicks buttons found in the logical tree, presses shortcuts, types text and drops
 * files. Start uses Until to wait until the editor has a document and, when a file was given,
 * until its text has loaded. Until pumps the UI dispatcher between short delays because these
 * tests wait for loading, saving and dialogs that finish later. Test files are written through
 * DocumentIO into one shared temp directory.
 */
using System.Windows.Documents;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Input.Raw;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using RalsaTia.App;
using RalsaTia.Core.Formats;
using RalsaTia.Core.Model;
using Xunit;

namespace RalsaTia.Tests;

/// <summary>The Linux program's main window, built as RalsaTiaApp builds it, in the program's own RalsaTiaApp (TestApp), and driven through its own controls.</summary>
public class MainViewTests
{
    /// <summary>
    /// Created once for the class, and every NewFile writes into it by name, so a file with the
    /// same name is overwritten.
    /// </summary>
    static readonly string Dir = Directory.CreateTempSubdirectory("ralsatia-view").FullName;

    public MainViewTests()
    {
        // xUnit runs the constructor before each test, so every test starts with the startup
        // update check turned off.
        RalsaTiaApp.Settings.CheckUpdatesOnStartup = false;
    }

    static string NewFile(string name, string text)
    {
        var s = new DocumentSettings();
        var doc = FlowFactory.CreateDocument(s);
        doc.Blocks.Clear();
        var p = FlowFactory.CreateParagraph(s);
        p.Inlines.Add(new Run(text));
        doc.Blocks.Add(p);
        var path = Path.Combine(Dir, name);
        DocumentIO.Save(doc, s, path);
        return path;
    }

    static async Task<(MainWindow, MainView)> Start(string? file)
    {
        var view = new MainView(file);
        var window = new MainWindow(view);
        window.Show();
        // The wait needs a document and, when a file was given, non-empty text, because the file's
        // content can arrive after Show returns.
        await Until(() => view.Editor.Document is { } d && (file == null || Text(view).Length > 0));
        return (window, view);
    }

    static async Task Until(Func<bool> done)
    {
        // Runs at most 300 rounds of about 10 ms, roughly three seconds. A timeout does not fail
        // here, and the test's own assertions decide instead. The last RunJobs flushes any work
        // queued after the final round.
        for (int i = 0; i < 300 && !done(); i++) { Dispatcher.UIThread.RunJobs(); await Task.Delay(10); }
        Dispatcher.UIThread.RunJobs();
    }

    static string Text(MainView view) => DocumentIO.PlainText(view.Editor.Document);

    static void Click(Control root, Func<Button, bool> which)
    {
        // First throws if no button matches. Raising ClickEvent directly skips pointer input
        // entirely.
        var b = root.GetLogicalDescendants().OfType<Button>().First(which);
        b.Focus(); // as a pointer click does
        b.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    }

    /// <summary>
    /// A control shows the text when a TextBlock inside it has exactly that text, or when it is a
    /// Button whose Content is that string.
    /// </summary>
    static bool Shows(Control b, string text) => b.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == text) || b is Button { Content: string s } && s == text;

    [AvaloniaFact]
    public async Task OpensTheDocxGivenAtStart()
    {
        var (window, view) = await Start(NewFile("start.docx", "Quartalsbericht Nord"));
        Assert.Contains("Quartalsbericht Nord", Text(view));
        // The window title must start with the name of the opened file.
        Assert.StartsWith("start.docx", window.Title);
    }

    [AvaloniaFact]
    public async Task NewDocumentFromTemplate()
    {
        var (_, view) = await Start(null);
        Click(view, b => AutomationProperties.GetName(b) == "Datei-Menü");
        // Opens the file menu, then picks the row button showing "Brief", a template whose text
        // holds the greeting line.
        Click(view, b => b.Classes.Contains("row") && Shows(b, "Brief"));
        await Until(() => Text(view).Contains("Sehr geehrte Damen und Herren,"));
        Assert.Contains("Sehr geehrte Damen und Herren,", Text(view));
    }

    [AvaloniaTheory]
    [InlineData("a.odt")]
    [InlineData("a.rtf")]
    [InlineData("a.docx")]
    public async Task SavesInItsFormatAndReadsBack(string name)
    {
        var path = NewFile(name, "Anfang");
        var (window, view) = await Start(path);
        view.Editor.SelectAll();
        view.Editor.InsertText("Geändert und gespeichert");
        // Ctrl+S saves in the file's own format. The wait ends once IsModified is false, and then
        // the file is read fresh from disk.
        window.KeyPressQwerty(PhysicalKey.S, RawInputModifiers.Control);
        await Until(() => !view.Editor.IsModified);
        Assert.Contains("Geändert und gespeichert", DocumentIO.PlainText(DocumentIO.Open(path).Document));
    }

    [AvaloniaFact]
    public async Task TypingWhileTheFileIsWrittenKeepsTheUnsavedMark()
    {
        var path = NewFile("weiter.docx", "Anfang");
        var (window, view) = await Start(path);
        view.Editor.InsertText("gespeichert ");
        // Text typed right after Ctrl+S, while the save is running, must not reach the file, which
        // holds only "gespeichert Anfang". The editor must also stay marked as modified once the
        // save message appears.
        window.KeyPressQwerty(PhysicalKey.S, RawInputModifiers.Control);
        view.Editor.InsertText("danach getippt ");
        await Until(() => view.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text?.StartsWith("Gespeichert: weiter.docx") == true));
        Assert.Equal("gespeichert Anfang", DocumentIO.PlainText(DocumentIO.Open(path).Document));
        Assert.True(view.Editor.IsModified);
    }

    [AvaloniaFact]
    public async Task FindAndReplaceThroughTheFindBar()
    {
        var (window, view) = await Start(NewFile("find.docx", "Apfel und Apfel und Birne"));
        window.KeyPressQwerty(PhysicalKey.H, RawInputModifiers.Control);
        var boxes = view.GetLogicalDescendants().OfType<TextBox>().ToList();
        // Ctrl+H opens the find bar, and its two boxes are found by their placeholder text.
        boxes.First(t => t.PlaceholderText == "Suchen …").Text = "Apfel";
        boxes.First(t => t.PlaceholderText == "Ersetzen durch …").Text = "Pflaume";
        Click(view, b => Shows(b, "Alle ersetzen"));
        Assert.Equal("Pflaume und Pflaume und Birne", Text(view));
    }

    [AvaloniaFact]
    public async Task ClosingAsksAboutUnsavedChanges()
    {
        var (window, view) = await Start(null);
        view.Editor.InsertText("ungespeichert");
        bool closed = false;
        window.Closed += (_, _) => closed = true;
        // With unsaved text, Close is held back while a prompt offers "Nicht speichern", and
        // choosing that option lets the window close.
        window.Close();
        await Until(() => view.GetLogicalDescendants().OfType<Button>().Any(b => Shows(b, "Nicht speichern")));
        Assert.False(closed);
        Click(view, b => Shows(b, "Nicht speichern"));
        await Until(() => closed);
        Assert.True(closed);
    }

    [AvaloniaFact]
    public async Task SymbolClickInsertsItAndClosesTheDialog()
    {
        var (_, view) = await Start(null);
        Click(view, b => b is RadioButton { Tag: "Einfügen" });
        Click(view, b => AutomationProperties.GetName(b) == "Sonderzeichen");
        await Until(() => view.GetLogicalDescendants().OfType<Button>().Any(b => Shows(b, "Schließen")));
        // Clicking "€" in the symbol dialog must insert it into the document and close the dialog,
        // which is detected by its "Schließen" button disappearing.
        Click(view, b => b.Content is "€");
        await Until(() => Text(view).Contains('€'));
        Assert.Contains("€", Text(view));
        Assert.DoesNotContain(view.GetLogicalDescendants().OfType<Button>(), b => Shows(b, "Schließen"));
    }

    [AvaloniaFact]
    public async Task TypingAfterTheTableDialogGoesIntoTheDocument()
    {
        var (window, view) = await Start(null);
        Click(view, b => b is RadioButton { Tag: "Einfügen" });
        Click(view, b => AutomationProperties.GetName(b) == "Tabelle einfügen");
        await Until(() => view.GetLogicalDescendants().OfType<Button>().Any(b => Shows(b, "Einfügen") && b.Classes.Contains("primary")));
        // The primary button labelled "Einfügen" confirms the table dialog. After the table
        // exists, keyboard text sent to the window must land in the document.
        Click(view, b => Shows(b, "Einfügen") && b.Classes.Contains("primary"));
        await Until(() => view.Editor.Document.Blocks.OfType<Table>().Any());
        window.KeyTextInput("Alpha");
        Assert.Contains("Alpha", Text(view));
    }

    [AvaloniaFact]
    public async Task ADroppedPictureThatCannotBeReadShowsAMessage()
    {
        var (window, view) = await Start(null);
        var path = Path.Combine(Dir, "entfernt.png");
        // A one-byte .png is written, fetched as a storage file and then deleted, so the drop
        // carries a file that can no longer be read. DragEnter and then Drop must end in a message
        // naming the file.
        File.WriteAllBytes(path, [1]);
        var file = await window.StorageProvider.TryGetFileFromPathAsync(path);
        File.Delete(path);
        var data = new DataTransfer();
        data.Add(DataTransferItem.CreateFile(file!));
        foreach (var step in new[] { RawDragEventType.DragEnter, RawDragEventType.Drop })
            window.DragDrop(new Avalonia.Point(400, 300), step, data, DragDropEffects.Copy);
        await Until(() => view.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text?.Contains("„entfernt.png“ konnte nicht gelesen werden.") == true));
        Assert.Contains(view.GetLogicalDescendants().OfType<TextBlock>(), t => t.Text?.Contains("„entfernt.png“ konnte nicht gelesen werden.") == true);
    }
}
