/*
 * Tests of the flow document model that the editor and the file formats share. They cover property
 * values inherited from the document down to runs, cloning a document so that the copy is
 * independent of its source, and moving elements between parent collections. Each test builds
 * content through FlowFactory and checks it through the element API.
 */
using System.Windows;
using System.Windows.Documents;
using RalsaTia.Core.Model;
using Xunit;

namespace RalsaTia.Tests;

public class DocumentModelTests
{
    [Fact]
    public void DocumentValuesReachRunsUnlessSetLocally()
    {
        // The run has no local FontSize, so its 20 comes down the tree from the document default
        // through the paragraph, and ReadLocalValue confirms that nothing was written on the run
        // itself.
        var doc = FlowFactory.CreateDocument(new DocumentSettings { DefaultFontSize = 20 });
        var run = new Run("Text");
        var para = (Paragraph)doc.Blocks.FirstBlock;
        para.Inlines.Add(run);

        Assert.Equal(20, run.FontSize);
        Assert.Same(DependencyProperty.UnsetValue, run.ReadLocalValue(TextElement.FontSizeProperty));
        // A local 9 overrides only the run while the paragraph keeps 20, and clearing that local
        // value lets the inherited 20 show again.
        run.FontSize = 9;
        Assert.Equal(9, run.FontSize);
        Assert.Equal(20, para.FontSize);
        run.ClearValue(TextElement.FontSizeProperty);
        Assert.Equal(20, run.FontSize);
    }

    [Fact]
    public void CloneCopiesValuesAndContentIntoAnIndependentDocument()
    {
        var settings = new DocumentSettings { DefaultFontSize = 20 };
        var doc = FlowFactory.CreateDocument(settings);
        var para = (Paragraph)doc.Blocks.FirstBlock;
        FlowFactory.ApplyStyle(para, FlowFactory.FindStyle("Heading1"), settings);
        var run = new Run("Titel") { TextDecorations = TextDecorations.Underline.Clone() };
        para.Inlines.Add(new Italic(run));

        var copy = doc.Clone();
        var copyPara = (Paragraph)copy.Blocks.FirstBlock;
        var copyRun = (Run)((Span)copyPara.Inlines[0]).Inlines[0];

        Assert.Equal("Heading1", copyPara.Tag);
        Assert.Equal(para.Margin, copyPara.Margin);
        Assert.Equal(FontStyles.Italic, copyRun.FontStyle);
        Assert.True(copyRun.TextDecorations.Has(TextDecorationLocation.Underline));
        Assert.NotSame(run.TextDecorations, copyRun.TextDecorations);
        copyRun.Text = "Anders";
        copy.FontSize = 30;
        Assert.Equal("Titel", run.Text);
        Assert.Equal(20, doc.FontSize);
    }

    [Fact]
    public void AddingAnElementStillInAnotherCollectionMovesIt()
    {
        var first = new Paragraph(new Run("a"));
        var second = new Paragraph();
        var run = (Run)first.Inlines[0];
        var section = new Section(first);

        // The run is added to second while first still holds it, which takes it out of first, so
        // it has one parent at a time.
        second.Inlines.Add(run);
        section.Blocks.InsertAfter(first, second);

        Assert.Equal(0, first.Inlines.Count);
        Assert.Same(second, run.Parent);
        Assert.Same(second.Inlines, run.SiblingInlines);
        Assert.Same(second, first.NextBlock);
        Assert.Same(section, second.Parent);
    }
}
