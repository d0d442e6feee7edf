/*
 * Describes a page as plain data: an index, placed lines, and two lists of typed drawing records,
 * one on each side of the lines.
 */
using System.Collections.Generic;
using Avalonia;
using Avalonia.Media.TextFormatting;

namespace RalsaTia.App.Editor;

public abstract record Deco;

public sealed record FillDeco(Rect Rect, uint Color) : Deco;
public sealed record BorderDeco(Rect Rect, System.Windows.Thickness Thickness, uint Color) : Deco;
public sealed record LineDeco(Point A, Point B, uint Color, double Thickness) : Deco;
public sealed record TextDeco(TextLine Line, Point Origin) : Deco;
/// <summary>
/// Holds only a vertical position and a horizontal span, with no color or thickness, unlike the
/// other records.
/// </summary>
public sealed record BreakDeco(double Y, double Left, double Right) : Deco;

public sealed class PageLayout
{
    public int Index { get; init; }
    public List<Deco> Under { get; } = new();
    public List<PlacedLine> Lines { get; } = new();
    public List<Deco> Over { get; } = new();
}
