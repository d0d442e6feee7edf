/*
 * Pairs a paragraph with an offset, and serves one string to text formatting as a single styled
 * run followed by a paragraph end.
 */
using System;
using System.Windows.Documents;
using Avalonia.Media.TextFormatting;

namespace RalsaTia.App.Editor;

public readonly record struct TextPos(Paragraph Para, int Offset);

public sealed class SimpleSource : ITextSource
{
    private readonly string _text; private readonly TextRunProperties _props;
    public SimpleSource(string text, TextRunProperties props){_text=text;_props=props;}
    /// <summary>
    /// An index inside the string returns every remaining character as one run; any index at or
    /// past its length returns an end-of-paragraph run of length one.
    /// </summary>
    public TextRun GetTextRun(int textSourceIndex)
        => textSourceIndex < _text.Length ? new TextCharacters(_text.AsMemory(textSourceIndex), _props) : new TextEndOfParagraph(1);
}
