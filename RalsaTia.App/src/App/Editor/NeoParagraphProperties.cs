using Avalonia.Media;
using Avalonia.Media.TextFormatting;
using RalsaTia.Core.Model;

namespace RalsaTia.App.Editor;

/// <summary>
/// Absatz-Eigenschaften fuer die Text-Darstellung: Ausrichtung aus dem Writer-Absatz, kein
/// zusaetzlicher editor-interner Zeilenabstand (LineHeight = 0 laesst Avalonia die natuerliche
/// Zeilenhoehe der Schriftart nutzen).
/// </summary>
public sealed class NeoParagraphProperties : TextParagraphProperties
{
    private readonly TextRunProperties _defaults;
    private readonly TextAlignment _alignment;

    public NeoParagraphProperties(TextRunProperties defaults, TextAlignment alignment)
    {
        _defaults = defaults;
        _alignment = alignment;
    }

    /// <summary>
    /// Always left to right; no paragraph is laid out mirrored.
    /// </summary>
    public override FlowDirection FlowDirection => FlowDirection.LeftToRight;
    public override TextAlignment TextAlignment => _alignment;
    public override double LineHeight => 0;  // natuerliche Zeilenhoehe nutzen (keine Pixel-Abstaende)
    /// <summary>
    /// Each paragraph is formatted through its own source, so every layout starts at a paragraph's
    /// first line.
    /// </summary>
    public override bool FirstLineInParagraph => true;

    public override TextRunProperties DefaultTextRunProperties => _defaults;
    public override TextWrapping TextWrapping => TextWrapping.Wrap;
    /// <summary>
    /// No first-line indent is applied by the layout itself.
    /// </summary>
    public override double Indent => 0;
    /// <summary>
    /// Default tab stops every 1.25 cm, converted to device-independent pixels.
    /// </summary>
    public override double DefaultIncrementalTab => Units.CmToDip(1.25);
}
