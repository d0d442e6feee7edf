/*
 * Builds and styles the WPF FlowDocument content the editor works on: a fixed table of paragraph
 * styles, page-break markers and embedded images. CreateDocument starts a document with one empty
 * paragraph. ApplyStyle writes a style's font, size, colour, spacing and keep-with-next onto a
 * paragraph, then strips the matching inline values so the paragraph's values show through. Page
 * breaks and images are identified by their Tag: a string marker on an empty BlockUIContainer, or
 * an ImageData with the original bytes on the Image. When no size is given, CreateImage uses
 * ImageInfo to turn pixel size and stored resolution into DIP.
 */
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace RalsaTia.Core.Model;

/// <summary>Quelle eines Bildes: rohe Bytes + Medientyp (PNG/JPEG/...).</summary>
public sealed class ImageData
{
    /// <summary>
    /// Keeps the array reference as passed, so later changes to that array show through Bytes.
    /// </summary>
    public ImageData(byte[] bytes, string contentType) { Bytes = bytes; ContentType = contentType; }
    public byte[] Bytes { get; }
    public string ContentType { get; }
}

/// <summary>
/// SizePt, BeforePt and AfterPt are in points and IndentLeftDip is in DIP. Color is 0xRRGGBB as
/// split by Brush. A null Font falls back to DocumentSettings.DefaultFont. OutlineLevel 0 or above
/// marks a heading, and ApplyStyle sets KeepWithNext for it.
/// </summary>
public sealed record ParagraphStyleDef(
    string Id, string Name, string WordName, double SizePt, bool Bold, bool Italic,
    uint Color, double BeforePt, double AfterPt, string? Font = null,
    double IndentLeftDip = 0, int OutlineLevel = -1);

public static partial class FlowFactory
{
    /// <summary>Schlüssel, der Einfügemarkern "Neue Seite" im FlowDocument zugeordnet ist.</summary>
    public const string PageBreakTag = "ralsatia:pagebreak";

    /// <summary>
    /// Id is the value stored in Paragraph.Tag, Name is the display name, and WordName is also
    /// matched by FindStyleByWordName. ApplyStyle ignores SizePt for the "Normal" entry and uses
    /// DocumentSettings.DefaultFontSize instead.
    /// </summary>
    public static readonly ParagraphStyleDef[] Styles =
    {
        new("Normal",    "Standard",        "Normal",    11, false, false, 0x000000, 0, 8),
        new("Title",     "Titel",           "Title",     28, false, false, 0x1F2A44, 0, 4, "Calibri Light"),
        new("Subtitle",  "Untertitel",      "Subtitle",  15, false, false, 0x5A5A5A, 0, 8),
        new("Heading1",  "Überschrift 1",   "heading 1", 16, false, false, 0x2F5496, 12, 4, "Calibri Light", OutlineLevel: 0),
        new("Heading2",  "Überschrift 2",   "heading 2", 13, false, false, 0x2F5496, 6, 3, "Calibri Light", OutlineLevel: 1),
        new("Heading3",  "Überschrift 3",   "heading 3", 12, false, false, 0x1F3763, 4, 2, "Calibri Light", OutlineLevel: 2),
        new("Heading4",  "Überschrift 4",   "heading 4", 11, false, true,  0x2F5496, 4, 2, "Calibri Light", OutlineLevel: 3),
        new("Quote",     "Zitat",           "Quote",     11, false, true,  0x404040, 10, 8, IndentLeftDip: 58),
        new("Code",      "Code",            "Code",      10, false, false, 0x1E293B, 2, 2, "Consolas"),
    };

    /// <summary>
    /// Matches case-insensitively and returns the first hit. Null or an unknown id gives null.
    /// </summary>
    public static ParagraphStyleDef? FindStyle(string? id) =>
        id == null ? null : Styles.FirstOrDefault(s => s.Id.Equals(id, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Accepts either the WordName or the display Name, so "Überschrift 1" and "heading 1" both
    /// find Heading1.
    /// </summary>
    public static ParagraphStyleDef? FindStyleByWordName(string name) =>
        name == null ? null : Styles.FirstOrDefault(s => s.WordName.Equals(name, StringComparison.OrdinalIgnoreCase) || s.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    public static SolidColorBrush Brush(uint rgb)
    {
        // Takes the low three bytes as red, green and blue; for example, 0x123456 gives R 0x12, G
        // 0x34, B 0x56. Freezing makes the brush read-only so it can be shared between paragraphs.
        var b = new SolidColorBrush(Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb));
        b.Freeze();
        return b;
    }

    // ------------------------------------------------------------------ Kreation

    /// <summary>Erstellt ein neues FlowDocument mit der gegebenen Grundkonfiguration.</summary>
    public static FlowDocument CreateDocument(DocumentSettings settings)
    {
        // The comma list in FontFamily is a fallback chain: if the default font is missing,
        // Calibri and then Arial are tried. The single starting paragraph gives the caret a block
        // to sit in.
        return new FlowDocument
        {
            FontFamily = new FontFamily(settings.DefaultFont + ", Calibri, Arial"),
            FontSize = settings.DefaultFontSize,
            Foreground = Brushes.Black,
            Background = Brushes.White,
            TextAlignment = TextAlignment.Left,
            PagePadding = new Thickness(0),
            LineStackingStrategy = LineStackingStrategy.MaxHeight,
            Blocks = { CreateParagraph(settings) },
        };
    }

    public static Paragraph CreateParagraph(DocumentSettings settings)
    {
        // Ignores its settings argument. The bottom spacing of 8 pt (about 10.67 DIP) matches the
        // AfterPt of the "Normal" entry.
        return new Paragraph { Margin = new Thickness(0, 0, 0, Units.PointsToDip(8)) };
    }

    public static void ApplyStyle(Paragraph p, ParagraphStyleDef style, DocumentSettings settings)
    {
        // "Normal" is stored as a null Tag, so an unstyled paragraph and a Normal paragraph look
        // the same to readers of Tag.
        p.Tag = style.Id == "Normal" ? null : style.Id;
        var family = style.Font == null ? new FontFamily(settings.DefaultFont + ", Calibri, Arial") : new FontFamily(style.Font + ", Calibri, Arial");
        var size = style.Id == "Normal" ? settings.DefaultFontSize : Units.PointsToDip(style.SizePt);
        p.FontFamily = family;
        p.FontSize = size;
        p.FontWeight = style.Bold ? FontWeights.Bold : FontWeights.Normal;
        p.FontStyle = style.Italic ? FontStyles.Italic : FontStyles.Normal;
        p.Foreground = Brush(style.Color);
        // The right margin equals the indent when the indent is positive, so Quote is inset 58 DIP
        // on both sides. A zero or negative indent leaves the right margin at 0.
        p.Margin = new Thickness(style.IndentLeftDip, Units.PointsToDip(style.BeforePt), style.IndentLeftDip > 0 ? style.IndentLeftDip : 0, Units.PointsToDip(style.AfterPt));
        p.KeepWithNext = style.OutlineLevel >= 0;
        // Without this step, font, size, colour, weight or style set locally on runs would
        // override the values just set on the paragraph.
        foreach (var inline in p.Inlines.ToList()) ClearInlineFormatting(inline);
    }

    private static void ClearInlineFormatting(Inline inline)
    {
        inline.ClearValue(TextElement.FontFamilyProperty);
        inline.ClearValue(TextElement.FontSizeProperty);
        inline.ClearValue(TextElement.ForegroundProperty);
        inline.ClearValue(TextElement.FontWeightProperty);
        inline.ClearValue(TextElement.FontStyleProperty);
        // Recurses into spans so nested runs lose their local formatting as well.
        if (inline is Span span) foreach (var child in span.Inlines.ToList()) ClearInlineFormatting(child);
    }

    // ------------------------------------------------------------------ Seitenumbruch (BlockUIContainer mit Marker)

    public static BlockUIContainer CreatePageBreak()
    {
        // The container has no child element; only the Tag string marks it as a page break.
        return new BlockUIContainer { Tag = PageBreakTag, Margin = new Thickness(0) };
    }

    public static bool IsPageBreak(Block b) => b is BlockUIContainer && (b.Tag as string) == PageBreakTag;

    // ------------------------------------------------------------------ Bilder (InlineUIContainer mit Image)

    public static InlineUIContainer CreateImage(byte[] bytes, string contentType, double width, double height)
    {
        // The Tag keeps the original bytes and media type, which GetImageData returns unchanged.
        var img = new Image { Stretch = Stretch.Fill, Tag = new ImageData(bytes, contentType) };
        SetSource(img, bytes);
        if (width <= 0 || height <= 0)
        {
            // Auto: aus Bilddaten ermitteln, sinnvoller Fallback
            if (ImageInfo.TryRead(bytes, out var pw, out var ph, out var dpiX, out var dpiY))
            {
                // Converts pixels to DIP using the stored resolution; for example, 600 px at 144
                // dpi gives 400 DIP. A resolution of 1 or less counts as 96, so the pixel count is
                // used as is.
                width = pw * 96.0 / (dpiX > 1 ? dpiX : 96);
                height = ph * 96.0 / (dpiY > 1 ? dpiY : 96);
            }
        }
        // Used when the bytes cannot be read or report a zero size. Each side is then held to at
        // least 4 DIP.
        if (width <= 0 || height <= 0) { width = 200; height = 150; }
        img.Width = Math.Max(4, width);
        img.Height = Math.Max(4, height);
        return new InlineUIContainer(img) { BaselineAlignment = BaselineAlignment.Bottom };
    }

    /// <summary>
    /// Gives the image a source to show. Only the Windows build defines it (with Decode); the
    /// Linux editor draws pictures from the stored bytes.
    /// </summary>
    static partial void SetSource(Image img, byte[] bytes);

    /// <summary>Liefert die Bilddaten eines eingebetteten Image-Elements.</summary>
    public static ImageData? GetImageData(Image img) => img.Tag as ImageData;

    /// <summary>Ermittelt den Medientyp anhand der Dateisignatur (Fallback: PNG).</summary>
    public static string GuessContentType(byte[] b)
    {
        // Each check looks only at the leading signature bytes. Unknown or empty input falls
        // through to "image/png".
        if (b.Length > 3 && b[0] == 0xFF && b[1] == 0xD8) return "image/jpeg";
        if (b.Length > 8 && b[0] == 0x89 && b[1] == 0x50) return "image/png";
        if (b.Length > 3 && b[0] == 0x47 && b[1] == 0x49 && b[2] == 0x46) return "image/gif";
        if (b.Length > 2 && b[0] == 0x42 && b[1] == 0x4D) return "image/bmp";
        // Accepts both byte-order marks that begin TIFF files.
        if (b.Length > 4 && (b[0] == 0x49 && b[1] == 0x49 || b[0] == 0x4D && b[1] == 0x4D)) return "image/tiff";
        return "image/png";
    }

    // ------------------------------------------------------------------ Kopie/Clone

    public static FlowDocument Clone(FlowDocument source) => source.Clone();
}

/// <summary>Best-effort Auslesen von Größe + DPI gängiger Bildformate (PNG/JPEG/GIF/BMP).</summary>
public static class ImageInfo
{
    public static bool TryRead(byte[] b, out int width, out int height, out double dpiX, out double dpiY)
    {
        // Out values start at zero size and 96 dpi, which callers see whenever false is returned.
        width = height = 0; dpiX = dpiY = 96;
        // Any exception from a read past the end of a truncated file is swallowed, and the method
        // returns false.
        try
        {
            if (b.Length > 24 && b[0] == 0x89 && b[1] == 0x50 && b[2] == 0x4E && b[3] == 0x47) // PNG
            {
                // In PNG the IHDR width and height sit at bytes 16 and 20 as big-endian values. A
                // value with the high bit set reads as negative and makes the method return false.
                width = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(b.AsSpan(16));
                height = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(b.AsSpan(20));
                int off = 8;
                // Walks the chunks: a 4-byte length, a 4-byte type, the data, then a 4-byte CRC;
                // this is why each step adds 12 + len.
                while (off + 12 <= b.Length)
                {
                    int len = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(b.AsSpan(off));
                    string type = Encoding.ASCII.GetString(b, off + 4, 4);
                    // The unit byte at data offset 8 equal to 1 means pixels per metre. The scan
                    // stops at the first pHYs chunk.
                    if (type == "pHYs" && len >= 9 && b[off + 16] == 1)
                    {
                        // Pixels per metre times 0.0254 gives dpi; for example, 3780 becomes
                        // 96.012.
                        dpiX = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(off + 8)) * 0.0254;
                        dpiY = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(off + 12)) * 0.0254;
                        break;
                    }
                    // Stops before the image data, and stops on a negative length so the offset
                    // cannot move backwards.
                    if (type == "IDAT" || type == "IEND" || len < 0) break;
                    off += 12 + len;
                }
                return width > 0 && height > 0;
            }
            if (b.Length > 10 && b[0] == 0x47 && b[1] == 0x49 && b[2] == 0x46) // GIF
            {
                // GIF stores the logical screen width and height as little-endian 16-bit values.
                width = System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(6));
                height = System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(8));
                return width > 0 && height > 0;
            }
            if (b.Length > 26 && b[0] == 0x42 && b[1] == 0x4D) // BMP
            {
                width = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(18));
                // BMP height is negative for top-down bitmaps, so only its magnitude is kept.
                height = Math.Abs(System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(22)));
                if (b.Length > 46)
                {
                    // These are pixels-per-metre fields, converted the same way as in PNG; a value
                    // of zero keeps the 96 dpi default.
                    int xppm = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(38));
                    int yppm = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(42));
                    if (xppm > 0) dpiX = xppm * 0.0254;
                    if (yppm > 0) dpiY = yppm * 0.0254;
                }
                return width > 0 && height > 0;
            }
            if (b.Length > 4 && b[0] == 0xFF && b[1] == 0xD8) // JPEG (grober Marker-Scan)
            {
                int off = 2;
                // The bound keeps the 16-bit reads up to off + 8 inside the array.
                while (off + 9 < b.Length)
                {
                    // Bytes that do not start a marker are skipped one at a time.
                    if (b[off] != 0xFF) { off++; continue; }
                    byte m = b[off + 1];
                    // Marker codes without a length field advance only past their two bytes.
                    if (m == 0xD8 || m == 0x01 || (m >= 0xD0 && m <= 0xD7)) { off += 2; continue; }
                    int len = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(off + 2));
                    if (m == 0xE0 && len >= 14 && b[off + 4] == 0x4A && b[off + 5] == 0x46 && b[off + 6] == 0x49 && b[off + 7] == 0x46)
                    {
                        byte units = b[off + 11];
                        int dx = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(off + 12));
                        int dy = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(off + 14));
                        // Unit 1 is dots per inch and unit 2 is dots per centimetre; for example,
                        // 38 per cm gives 96.52 dpi. Any other unit keeps 96.
                        if (units == 1 && dx > 0 && dy > 0) { dpiX = dx; dpiY = dy; }
                        else if (units == 2 && dx > 0 && dy > 0) { dpiX = dx * 2.54; dpiY = dy * 2.54; }
                    }
                    // A marker in this range, except the three excluded codes, is read as a frame
                    // header, with height before width. The first such header found decides the
                    // result.
                    if ((m >= 0xC0 && m <= 0xCF) && m != 0xC4 && m != 0xC8 && m != 0xCC)
                    {
                        height = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(off + 5));
                        width = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(off + 7));
                        return width > 0 && height > 0;
                    }
                    // Skips the marker bytes plus the segment length; that length already counts
                    // its own two bytes.
                    off += 2 + len;
                }
            }
        }
        catch { }
        // Reached for unknown formats, for a JPEG with no frame header, and after any swallowed
        // exception.
        return false;
    }
}
