/*
 * Opens a .docx given as bytes and passes it to ReadContext, and supplies the attribute helpers
 * and format merging that reader relies on. MergeRun and MergePara copy the recognised children of
 * one rPr or pPr element into a mutable RunFmt or ParaFmt. They overwrite only what that element
 * sets, so calling them in order over defaults, style chain and direct properties yields the
 * effective format. A null field in the format classes means "not set" and lets an earlier layer
 * show through.
 */
using System.Globalization;
using System.IO;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;

namespace RalsaTia.Core.Docx;

/// <summary>
/// Liest eine .docx-Datei in ein FlowDocument samt Dokumenteinstellungen.
///
/// Absatz- und Zeichenformate werden effektiv berechnet: Dokumentenvorgabe →
/// Formatvorlage (mit basedOn-Kette) → Direktattribute. Nummerierte Absätze werden als
/// WPF-Listen (<see cref="System.Windows.Documents.List"/>) angelegt.
/// </summary>
public static partial class DocxReader
{
    /// <summary>
    /// The package is opened read-only over a MemoryStream copy and is disposed with it when this
    /// method returns, so the result must be complete once ReadContext.Read returns.
    /// </summary>
    public static DocumentReadResult Read(byte[] bytes, bool forPrint = false)
    {
        using var ms = new MemoryStream();
        ms.Write(bytes, 0, bytes.Length);
        ms.Position = 0;
        using var pkg = WordprocessingDocument.Open(ms, false);
        return new ReadContext(pkg, forPrint).Read();
    }

    /// <summary>Liefert einen Attributwert eines Elements anhand des lokalen Namens.</summary>
    private static string? Attr(OpenXmlElement? e, string name) =>
        e?.GetAttributes().FirstOrDefault(a => a.LocalName == name).Value;

    /// <summary>
    /// Parses with invariant culture and float style, e.g. "240" gives 240 and "12.5" gives 12.5.
    /// Absent or non-numeric values such as "auto" give null.
    /// </summary>
    private static double? Num(OpenXmlElement? e, string name)
    {
        var s = Attr(e, name);
        return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : null;
    }

    /// <summary>
    /// A toggle without val is on, as in &lt;w:b/&gt;. "1", "true" and "on" are on, and any other
    /// value, such as "0" or "false", is off.
    /// </summary>
    private static bool OnOff(OpenXmlElement e)
    {
        var v = Attr(e, "val");
        return v == null || v is "1" or "true" or "on";
    }

    /// <summary>Überträgt die Zeichenattribute eines rPr-Elements in das Format.</summary>
    internal static void MergeRun(RunFmt f, OpenXmlElement? rpr)
    {
        if (rpr == null) return;
        // Unrecognised children are ignored. Attributes are read by local name only, so namespaces
        // are not checked.
        foreach (var c in rpr.ChildElements)
        {
            switch (c.LocalName)
            {
                case "rFonts":
                    // An explicit ascii or hAnsi font clears the theme font and the other way
                    // round, so the last layer that names a font wins whichever kind it is.
                    var font = Attr(c, "ascii") ?? Attr(c, "hAnsi");
                    var theme = Attr(c, "asciiTheme") ?? Attr(c, "hAnsiTheme");
                    if (font != null) { f.Font = font; f.FontTheme = null; }
                    else if (theme != null) { f.FontTheme = theme; f.Font = null; }
                    break;
                case "b": f.Bold = OnOff(c); break;
                case "i": f.Italic = OnOff(c); break;
                case "strike": f.Strike = OnOff(c); break;
                case "dstrike": f.DStrike = OnOff(c); break;
                case "caps": f.Caps = OnOff(c); break;
                case "smallCaps": f.SmallCaps = OnOff(c); break;
                case "vanish": f.Vanish = OnOff(c); break;
                // A u element without val means single.
                case "u": f.Underline = Attr(c, "val") ?? "single"; break;
                case "color":
                    if (Attr(c, "val") is { } color) f.Color = color;
                    break;
                case "sz":
                    // sz is in half points, e.g. 24 is 12 pt.
                    if (Num(c, "val") is { } sz) f.SizeHp = sz;
                    break;
                case "highlight": f.Highlight = Attr(c, "val"); break;
                case "shd":
                    // A fill of auto leaves the earlier shading in place.
                    if (Attr(c, "fill") is { } fill && fill != "auto") f.Shading = fill;
                    break;
                case "vertAlign": f.VertAlign = Attr(c, "val"); break;
            }
        }
    }

    /// <summary>Überträgt die Absatzattribute eines pPr-Elements in das Format.</summary>
    internal static void MergePara(ParaFmt f, OpenXmlElement? ppr)
    {
        if (ppr == null) return;
        foreach (var c in ppr.ChildElements)
        {
            switch (c.LocalName)
            {
                case "jc": f.Jc = Attr(c, "val"); break;
                case "ind":
                    // A side keeps its earlier value when this ind does not set it. left falls
                    // back to start, and right to end.
                    f.IndLeft = Num(c, "left") ?? Num(c, "start") ?? f.IndLeft;
                    f.IndRight = Num(c, "right") ?? Num(c, "end") ?? f.IndRight;
                    // firstLine and hanging exclude each other. If one element carries both,
                    // hanging wins because it is read second.
                    if (Num(c, "firstLine") is { } firstLine) { f.FirstLine = firstLine; f.Hanging = null; }
                    if (Num(c, "hanging") is { } hanging) { f.Hanging = hanging; f.FirstLine = null; }
                    break;
                case "spacing":
                    f.Before = Num(c, "before") ?? f.Before;
                    f.After = Num(c, "after") ?? f.After;
                    // lineRule becomes auto whenever line is given without a rule, so an earlier
                    // exact rule is not kept.
                    if (Num(c, "line") is { } line)
                    {
                        f.Line = line;
                        f.LineRule = Attr(c, "lineRule") ?? "auto";
                    }
                    break;
                case "keepNext": f.KeepNext = OnOff(c); break;
                case "pageBreakBefore": f.PageBreakBefore = OnOff(c); break;
                case "shd":
                    if (Attr(c, "fill") is { } fill && fill != "auto") f.Shading = fill;
                    break;
                case "pBdr":
                    foreach (var side in c.ChildElements)
                    {
                        // Missing border attributes default to single, 4 eighths of a point and
                        // 000000.
                        var border = (Attr(side, "val") ?? "single", Num(side, "sz") ?? 4, Attr(side, "color") ?? "000000");
                        switch (side.LocalName)
                        {
                            case "top": f.BTop = border; break;
                            case "bottom": f.BBottom = border; break;
                            case "left": f.BLeft = border; break;
                            case "right": f.BRight = border; break;
                        }
                    }
                    break;
                case "numPr":
                    foreach (var n in c.ChildElements)
                    {
                        // numId and ilvl are truncated to int. numId 0 is stored as given and
                        // counts as no numbering in ReadBlocks and EffectivePara.
                        if (n.LocalName == "numId" && Num(n, "val") is { } id) f.NumId = (int)id;
                        if (n.LocalName == "ilvl" && Num(n, "val") is { } lvl) f.Ilvl = (int)lvl;
                    }
                    break;
                case "pStyle": f.StyleId = Attr(c, "val"); break;
            }
        }
    }

    /// <summary>
    /// Null in any field means inherit. Clone is a shallow copy, which is enough because every
    /// field is a string or a nullable value.
    /// </summary>
    internal sealed class RunFmt
    {
        public string? Font;          // ascii-/hAnsi-Schriftname
        public string? FontTheme;     // minorHAnsi | majorHAnsi
        public double? SizeHp;        // Halbpunkte
        public bool? Bold;
        public bool? Italic;
        public bool? Strike, DStrike, Caps, SmallCaps, Vanish;
        public string? Underline;     // none | single | double …
        public string? Color;         // RRGGBB
        public string? Highlight;     // Name
        public string? Shading;       // RRGGBB
        public string? VertAlign;
        public RunFmt Clone() => (RunFmt)MemberwiseClone();
    }

    /// <summary>
    /// Indents and spacing are kept in twips until CreateParagraph converts them. Clone is shallow,
    /// and every field is a string or a nullable value.
    /// </summary>
    internal sealed class ParaFmt
    {
        public string? Jc;
        public double? IndLeft, IndRight, FirstLine, Hanging;  // Twips
        public double? Before, After, Line;                    // Twips
        public string? LineRule;
        public bool? KeepNext;
        public bool? PageBreakBefore;
        public string? Shading;
        // Rahmen je Seite: Linienart, Stärke in Achtelpunkt, Farbe – oder null.
        public (string Style, double Size, string Color)? BTop, BBottom, BLeft, BRight;
        public int? NumId, Ilvl;
        public string? StyleId;
        public ParaFmt Clone() => (ParaFmt)MemberwiseClone();
    }

    /// <summary>
    /// Its defaults (bullet, "•", start 1, no indents) are what LevelFor returns for unknown
    /// numbering.
    /// </summary>
    private sealed class ListLevel
    {
        public string Format = "bullet";  // bullet | decimal | lowerLetter | …
        public string Text = "•";         // Kürzel: %1, %2 … für die Ebenennummern
        public int Start = 1;
        public double? IndLeft, Hanging;  // Twips
    }

    /// <summary>
    /// Pairs a WPF list with the Word level it stands for, so AddToList can pop or nest by level.
    /// </summary>
    private sealed class OpenList { public required System.Windows.Documents.List List; public required int Level; }
}
