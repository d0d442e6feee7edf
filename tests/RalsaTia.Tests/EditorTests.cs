/*
 * Drives DocumentEditor inside an Avalonia headless window through simulated keys, text input and
 * its public commands. The tests then check paragraph text, caret, formatting, lists, tables,
 * search, undo, clipboard and picture rendering. Open builds the editor and, when blocks are
 * given, loads them into a fresh document. Text and Pos read and address paragraphs through
 * Layout.Order.
 */
using System.Windows;
using System.Windows.Documents;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Media.Imaging;
using RalsaTia.App.Editor;
using RalsaTia.Core.Model;
using SkiaSharp;
using Xunit;

namespace RalsaTia.Tests;

public class EditorTests
{
    /// <summary>The editor in a shown window with focus, holding the given blocks (else a new document).</summary>
    private static (Window Window, DocumentEditor Editor) Open(params Block[] blocks)
    {
        var editor = new DocumentEditor();
        if (blocks.Length > 0)
        {
            var settings = new DocumentSettings();
            var doc = FlowFactory.CreateDocument(settings);
            // The starting blocks of CreateDocument are cleared so that the document holds only
            // the given blocks. With no blocks, the editor is used as constructed and Load is
            // never called.
            doc.Blocks.Clear();
            foreach (var b in blocks) doc.Blocks.Add(b);
            editor.Load(doc, settings, null);
        }
        var window = new Window { Content = editor, Width = 900, Height = 700 };
        // The window is shown and the editor focused before returning, because KeyPress and
        // KeyTextInput on the window go to the focused control.
        window.Show();
        editor.Focus();
        return (window, editor);
    }

    /// <summary>
    /// Paragraphs are joined with newlines, so "a\nb" means two paragraphs in layout order.
    /// </summary>
    private static string Text(DocumentEditor e) => string.Join("\n", e.Layout.Order.Select(ParaModel.Text));

    /// <summary>
    /// A position is a paragraph index into Layout.Order plus a character offset within that
    /// paragraph's text.
    /// </summary>
    private static TextPos Pos(DocumentEditor e, int para, int offset) => new(e.Layout.Order[para], offset);

    private static void Key(Window w, Key key, RawInputModifiers mods = RawInputModifiers.None) => w.KeyPress(key, mods, PhysicalKey.None, null);

    [AvaloniaFact]
    public void TypedTextIsInsertedAndBackspaceDeleteAndEnterEditIt()
    {
        var (w, e) = Open();
        w.KeyTextInput("Hallo Welt");
        // Trace: "Hallo Welt" loses its "t" to Backspace, and Enter starts an empty second
        // paragraph that receives "Zweite". Home then moves to offset 0 and Delete removes "Z",
        // leaving "Hallo Wel" and "weite" with the caret at paragraph 1, offset 0.
        Key(w, Avalonia.Input.Key.Back);
        Key(w, Avalonia.Input.Key.Enter);
        w.KeyTextInput("Zweite");
        Key(w, Avalonia.Input.Key.Home);
        Key(w, Avalonia.Input.Key.Delete);

        Assert.Equal("Hallo Wel\nweite", Text(e));
        Assert.Equal(Pos(e, 1, 0), e.Caret);
    }

    [AvaloniaFact]
    public void CtrlBMakesOnlyTheSelectionBold()
    {
        var (w, e) = Open(new Paragraph(new Run("Hallo Welt")));
        e.SetSelection(Pos(e, 0, 0), Pos(e, 0, 5));
        // The selection covers offsets 0 to 5, which is "Hallo". Ctrl+B splits the run at offset 5
        // so that only the first leaf becomes bold, and CurrentFormat then reports bold.
        Key(w, Avalonia.Input.Key.B, RawInputModifiers.Control);

        var leaves = ParaModel.Leaves(e.Layout.Order[0]);
        Assert.Equal(["Hallo", " Welt"], leaves.Select(l => ((Run)l.Inline).Text));
        Assert.Equal([true, false], leaves.Select(l => ParaModel.Format(l.Inline).Bold));
        Assert.True(e.CurrentFormat().Bold);
    }

    [AvaloniaFact]
    public void BulletsPutTheSelectedParagraphsIntoOneListWithAMarkerEach()
    {
        var (_, e) = Open(new Paragraph(new Run("Punkt eins")), new Paragraph(new Run("Punkt zwei")));
        e.SelectAll();
        // Both paragraphs must end up in the same List, and the first page's overlay must hold one
        // TextDeco for each of the two items.
        e.ToggleList(TextMarkerStyle.Disc);

        var list = EditOps.ListOf(e.Layout.Order[0]);
        Assert.Equal(TextMarkerStyle.Disc, list!.MarkerStyle);
        Assert.Same(list, EditOps.ListOf(e.Layout.Order[1]));
        Assert.Equal(2, e.Layout.Pages[0].Over.OfType<TextDeco>().Count());
    }

    [AvaloniaFact]
    public void InsertedTableTakesARowBelowTheCaret()
    {
        var (_, e) = Open();
        e.InsertTable(2, 3);
        e.InsertTyped("A1");
        // InsertTable(2, 3) leaves the caret in the first cell, where "A1" is typed. RowBelow then
        // adds a third row right under row 0 and puts the caret there, so the caret's row is
        // rows[1] with three cells, and A1 stays in rows[0].
        e.TableCommand("RowBelow");

        var (table, row, _) = EditOps.TableContext(e.Caret.Para)!.Value;
        var rows = table.RowGroups[0].Rows;
        Assert.Equal(3, rows.Count);
        Assert.Same(rows[1], row);
        Assert.Equal(3, row.Cells.Count);
        Assert.Equal("A1", ParaModel.Text((Paragraph)rows[0].Cells[0].Blocks.FirstBlock));
    }

    [AvaloniaTheory]
    [InlineData("DeleteRow")]
    [InlineData("DeleteCol")]
    [InlineData("DeleteTable")]
    public void DeletingTheLastRowOrColumnOfTheOnlyTableLeavesOneEmptyParagraph(string command)
    {
        var cell = new Paragraph(new Run("A1"));
        var (_, e) = Open(new Table { RowGroups = { new TableRowGroup { Rows = { new TableRow { Cells = { new TableCell(cell) } } } } } });
        e.SetCaret(new TextPos(cell, 0));
        // With a one-cell table as the only block, each of the three commands removes the whole
        // table. The document must still keep one empty paragraph, and the caret must stand in it.
        e.TableCommand(command);

        Assert.Equal("", ParaModel.Text(Assert.IsType<Paragraph>(Assert.Single(e.Document.Blocks))));
        Assert.Same(e.Document.Blocks.FirstBlock, e.Caret.Para);
    }

    [AvaloniaFact]
    public void DeletingAColumnBesideACellSpanningTwoRowsRemovesThatColumnInBothRows()
    {
        // A spans both rows, so D and E stand in the second and third columns.
        var cellE = new Paragraph(new Run("E"));
        var (_, e) = Open(new Table { RowGroups = { new TableRowGroup { Rows =
        {
            new TableRow { Cells = { new TableCell(new Paragraph(new Run("A"))) { RowSpan = 2 }, new TableCell(new Paragraph(new Run("B"))), new TableCell(new Paragraph(new Run("C"))) } },
            new TableRow { Cells = { new TableCell(new Paragraph(new Run("D"))), new TableCell(cellE) } },
        } } } }, new Paragraph());
        // In the grid, A fills column 1 of both rows, so D and E sit in columns 2 and 3. Deleting
        // the column at E removes C and E, which leaves rows "A B" and "D".
        e.SetCaret(new TextPos(cellE, 0));
        e.TableCommand("DeleteCol");

        var rows = e.Document.Blocks.OfType<Table>().Single().RowGroups[0].Rows;
        Assert.Equal(["A B", "D"], rows.Select(r => string.Join(" ", r.Cells.Select(c => ParaModel.Text((Paragraph)c.Blocks.FirstBlock)))));
    }

    [AvaloniaFact]
    public void AClickInAnEmptyCellBesideItsCaretPutsTheCaretInThatCell()
    {
        var (w, e) = Open();
        w.KeyTextInput("Ein Absatz über die ganze Breite, er steht über beiden Zellen der Tabelle.");
        e.InsertTable(1, 2);
        // After Tab the caret stands in a cell that is still empty. A hit 150 DIP to the right of
        // the caret, at its vertical centre, must resolve to that cell's paragraph and not to the
        // wide paragraph above.
        Key(w, Avalonia.Input.Key.Tab);
        var cell = e.Caret.Para;
        var r = e.CaretViewRect()!.Value;

        Assert.Same(cell, e.HitTest(new Avalonia.Point(r.X + 150, r.Center.Y))!.Value.Para);
    }

    [AvaloniaFact]
    public void ReplaceAllReplacesEveryMatchInEveryParagraph()
    {
        var (_, e) = Open(new Paragraph(new Run("Der Hund bellt.")), new Paragraph(new Run("Ein Hund, kein hund.")));

        // Passing false for both flags lets the lowercase "hund" match too. That gives three
        // replacements, two in the second paragraph, and no match is left afterwards.
        Assert.Equal(3, e.ReplaceAll("Hund", "Katze", false, false));
        Assert.Equal("Der Katze bellt.\nEin Katze, kein Katze.", Text(e));
        Assert.Empty(e.FindAll("Hund", false, false));
    }

    [AvaloniaFact]
    public void UndoAndRedoStepThroughTypingAndFormatting()
    {
        var (w, e) = Open();
        w.KeyTextInput("Hallo");
        e.SelectAll();
        e.ToggleBold();

        // The first Ctrl+Z reverts only the bold, and the second removes all of the typed "Hallo"
        // in one step. Two Ctrl+Y then redo both, after which nothing is left to redo.
        Key(w, Avalonia.Input.Key.Z, RawInputModifiers.Control);
        Assert.Equal("Hallo", Text(e));
        Assert.False(ParaModel.Format(ParaModel.Leaves(e.Layout.Order[0])[0].Inline).Bold);
        Key(w, Avalonia.Input.Key.Z, RawInputModifiers.Control);
        Assert.Equal("", Text(e));
        Key(w, Avalonia.Input.Key.Y, RawInputModifiers.Control);
        Key(w, Avalonia.Input.Key.Y, RawInputModifiers.Control);
        Assert.Equal("Hallo", Text(e));
        Assert.True(ParaModel.Format(ParaModel.Leaves(e.Layout.Order[0])[0].Inline).Bold);
        Assert.False(e.CanRedo);
    }

    [AvaloniaFact]
    public async Task CopiedTextIsPastedWithItsFormatting()
    {
        var (w, e) = Open(new Paragraph(new Run("fett") { FontWeight = FontWeights.Bold }) { Inlines = { new Run(" normal") } });
        e.SetSelection(Pos(e, 0, 0), Pos(e, 0, 4));
        // Copy puts the plain text "fett" on the clipboard. Pasting at offset 11, the end of "fett
        // normal", appends a bold "fett" as the last leaf and leaves the caret at 15 = 11 + 4.
        await e.CopyAsync();
        Assert.Equal("fett", await w.Clipboard!.TryGetTextAsync());
        e.SetCaret(Pos(e, 0, 11));
        await e.PasteAsync(false);

        var leaves = ParaModel.Leaves(e.Layout.Order[0]);
        Assert.Equal("fett normalfett", Text(e));
        Assert.Equal("fett", ((Run)leaves[^1].Inline).Text);
        Assert.True(ParaModel.Format(leaves[^1].Inline).Bold);
        Assert.Equal(Pos(e, 0, 15), e.Caret);
    }

    [AvaloniaFact]
    public void PicturesAreLaidOutIntoPagesAndDrawnWhereTheyStand()
    {
        using var red = new SKBitmap(60, 40);
        red.Erase(SKColors.Red);
        var png = red.Encode(SKEncodedImageFormat.Png, 100).ToArray();
        // Two 600 x 400 pictures fill an A4 page, so four take two pages.
        var (_, e) = Open(Enumerable.Range(0, 4).Select(_ => (Block)new Paragraph(FlowFactory.CreateImage(png, "image/png", 600, 400))).ToArray());

        // Four pictures give two pages, and the first line of the second page carries the third
        // picture as an ImageTextRun at its full 600 × 400.
        Assert.Equal(2, e.PageCount);
        var line = e.Layout.Pages[1].Lines[0];
        Assert.Equal(new Avalonia.Size(600, 400), line.Box.Line.TextRuns.OfType<ImageTextRun>().Single().Size);
        var s = e.Settings;
        // The second page is drawn into a bitmap the size of the page in whole pixels, then saved
        // and decoded again with SkiaSharp so that single pixels can be read.
        using var target = new RenderTargetBitmap(new Avalonia.PixelSize((int)s.PageWidth, (int)s.PageHeight));
        using (var dc = target.CreateDrawingContext()) e.RenderPage(dc, 1);
        using var ms = new MemoryStream();
        target.Save(ms);
        using var page = SKBitmap.Decode(ms.ToArray());
        // The picture sits on the line's bottom, at the line's left edge.
        int y = (int)(line.Origin.Y + line.Box.Line.Height - 200);
        // y lies 200 above the line's bottom, halfway up the 400-high picture. x + 590 falls
        // inside its 600 width and x + 610 just past it, so the first pixel is red and the second
        // is transparent.
        Assert.Equal(SKColors.Red, page.GetPixel((int)line.Origin.X + 590, y));
        Assert.Equal(0, page.GetPixel((int)line.Origin.X + 610, y).Alpha);
    }
}
