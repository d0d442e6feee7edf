using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Documents;

namespace RalsaTia.App.Editor;
/// <summary>
/// Start and End are offsets within the paragraph content, and End is exclusive: Start 10 with
/// Length 5 gives End 15.
/// </summary>
public sealed class LineBox
{
	/// <summary>Die umgebrochene Zeile.</summary>
	public required Avalonia.Media.TextFormatting.TextLine Line { get; init; }
	/// <summary>Anfang der Zeile im Inhalt des Absatzes.</summary>
	public int Start { get; init; }
	public int Length { get; init; }
	public int End => Start + Length;

	/// <summary>Einrückung der Zeile im Absatz.</summary>
	public double X { get; init; }

	public double Y { get; init; }

	/// <summary>Oberkante des Textes in der Zeile.</summary>
	public double TextTop { get; init; }

	/// <summary>Höhe der Zeile, ab der die nächste beginnt,
	/// ohne den Abstand zwischen Absätzen.</summary>
	public double Advance { get; init; }
}

/// <summary>Ein Absatz, bereits umgebrochen.</summary>
public sealed class ParaLayout
{
	public required Paragraph Para { get; init; }
	public required ParagraphSource Source { get; init; }
	public List<LineBox> Lines { get; } = new();
	public double Width { get; init; }
	public double SpaceBefore { get; init; }
	public double SpaceAfter { get; init; }
	public double PadTop { get; init; }
	public double PadBottom { get; init; }

	/// <summary>Absatzumrandung mit Innenrand.</summary>
	public double BoxLeft { get; init; }
	public double BoxRight { get; init; }

	public bool HasBox { get; init; }
	public int Length => Source.Length;
}

/// <summary>Lage einer Zeile auf der Seite.</summary>
public sealed class PlacedLine
{
	public required ParaLayout Para { get; init; }
	public required LineBox Box { get; init; }
	public int Index { get; init; }
	public int Page { get; init; }

	/// <summary>Linke Kante auf der Seite.</summary>
	public double X { get; init; }

	/// <summary>Oberkante der Zeile auf der Seite.</summary>
	public double Y { get; init; }

	/// <summary>
	/// The only settable member, so it can be assigned after placement.
	/// </summary>
	public int Order { get; set; }

	/// <summary>Punkt, an dem der Text der Zeile gezeichnet wird.</summary>
	public Avalonia.Point Origin => new(X + Box.X, Y + Box.TextTop);
	/// <summary>
	/// Spans the paragraph's width from the line's indent, so a click beside the text, as in an
	/// empty table cell, still finds its own line. Height is Advance, which excludes paragraph spacing.
	/// </summary>
	public Avalonia.Rect Bounds => new(X + Box.X, Y, Math.Max(Para.Width - Box.X, 1), Box.Advance);
}
