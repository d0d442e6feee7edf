using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Documents;
using RalsaTia.Core.Docx;
using RalsaTia.Core.Model;

namespace RalsaTia.Core.Formats;

/// <summary>
/// Opens and saves documents by file extension: Word (.docx, also .docm/.dotx/.dotm to read),
/// OpenDocument (.odt, also .ott to read), RTF, HTML (written with styles, read as plain text) and
/// plain text (.txt, .md). Any other extension throws NotSupportedException.
/// </summary>
public static class DocumentIO
{
    public static DocumentReadResult Open(string path) => Read(File.ReadAllBytes(path), Path.GetFileName(path));

    public static DocumentReadResult Read(byte[] bytes, string fileName) => Extension(fileName) switch
    {
        ".docx" or ".docm" or ".dotx" or ".dotm" => DocxReader.Read(bytes),
        ".odt" or ".ott" => Odt.Read(bytes),
        ".rtf" => Rtf.Read(bytes),
        ".html" or ".htm" => FromText(HtmlText(Decode(bytes))),
        ".txt" or ".md" => FromText(Decode(bytes)),
        var ext => throw Unsupported(ext),
    };

    /// <summary>
    /// The extension of <paramref name="format"/> (a file name or path, or the extension itself)
    /// chooses the writer. Macro files and templates are not written; callers save them as .docx.
    /// </summary>
    public static byte[] Write(FlowDocument doc, DocumentSettings settings, string format) => Extension(format) switch
    {
        ".docx" => DocxWriter.Write(doc, settings),
        ".odt" => Odt.Write(doc, settings),
        ".rtf" => Rtf.Write(doc, settings),
        ".html" or ".htm" => Encoding.UTF8.GetBytes(HtmlWriter.Write(doc, settings)),
        ".txt" or ".md" => Encoding.UTF8.GetBytes(PlainText(doc)),
        var ext => throw Unsupported(ext),
    };

    public static void Save(FlowDocument doc, DocumentSettings settings, string path) => WriteAtomic(path, Write(doc, settings, path));

    public static bool CanSaveNatively(string path) => Extension(path) is ".docx" or ".odt" or ".rtf" or ".html" or ".htm" or ".txt" or ".md";

    /// <summary>
    /// Writes beside the target first and then renames, so a failed write leaves the old file whole.
    /// </summary>
    public static void WriteAtomic(string path, byte[] bytes)
    {
        var tmp = path + ".tmp";
        File.WriteAllBytes(tmp, bytes);
        File.Move(tmp, path, overwrite: true);
    }

    /// <summary>
    /// One line per paragraph in reading order (table cells and list items included), joined by
    /// '\n'. A line break inside a paragraph is also '\n'; images and list markers give no text.
    /// </summary>
    public static string PlainText(FlowDocument doc) => string.Join("\n", Walk(doc.Blocks).OfType<Paragraph>().Select(p => InlineText(p.Inlines)));

    /// <summary>
    /// The marker text of item number <paramref name="n"/> (1-based): "•", "◦", "▪" for bullets,
    /// "3.", "c)", "C.", "iii.", "III." for numbers, as DocxWriter numbers them.
    /// </summary>
    public static string ListMarker(TextMarkerStyle style, int n) => style switch
    {
        TextMarkerStyle.None => "",
        TextMarkerStyle.Disc => "•",
        TextMarkerStyle.Circle => "◦",
        TextMarkerStyle.Square or TextMarkerStyle.Box => "▪",
        TextMarkerStyle.LowerLatin => Latin(n).ToLowerInvariant() + ")",
        TextMarkerStyle.UpperLatin => Latin(n) + ".",
        TextMarkerStyle.LowerRoman => Roman(n).ToLowerInvariant() + ".",
        TextMarkerStyle.UpperRoman => Roman(n) + ".",
        _ => n + ".",
    };

    /// <summary>
    /// Depth first: each block, then the blocks inside it (sections, list items, table cells).
    /// </summary>
    public static IEnumerable<Block> Walk(IEnumerable<Block> blocks)
    {
        foreach (var b in blocks)
        {
            yield return b;
            var inner = b switch
            {
                Section s => s.Blocks,
                List l => l.ListItems.SelectMany(i => i.Blocks),
                Table t => t.RowGroups.SelectMany(g => g.Rows).SelectMany(r => r.Cells).SelectMany(c => c.Blocks),
                _ => Enumerable.Empty<Block>(),
            };
            foreach (var c in Walk(inner)) yield return c;
        }
    }

    private static string Extension(string name) => Path.GetExtension(name).ToLowerInvariant();

    private static NotSupportedException Unsupported(string ext) =>
        new($"Das Dateiformat „{(ext.Length > 0 ? ext : "ohne Endung")}“ wird nicht unterstützt.");

    private static string InlineText(IEnumerable<Inline> inlines) => string.Concat(inlines.Select(i => i switch
    {
        Run r => r.Text,
        LineBreak => "\n",
        Span s => InlineText(s.Inlines),
        _ => "",
    }));

    private static string Decode(byte[] bytes)
    {
        using var reader = new StreamReader(new MemoryStream(bytes), Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Scripts, styles and tags are dropped; block ends and line breaks become line ends.
    /// </summary>
    private static string HtmlText(string html)
    {
        var s = Regex.Replace(html, @"<(script|style|head)\b.*?</\1\s*>|<!--.*?-->", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
        s = Regex.Replace(Regex.Replace(s, @"\s+", " "), @"<br\b[^>]*>|</(p|div|h[1-6]|li|tr|blockquote|pre)\s*>", "\n", RegexOptions.IgnoreCase);
        s = WebUtility.HtmlDecode(Regex.Replace(s, "<[^>]*>", ""));
        return string.Join("\n", s.Split('\n').Select(l => l.Trim())).Trim('\n');
    }

    /// <summary>One paragraph per line, in a document with the default settings.</summary>
    private static DocumentReadResult FromText(string text)
    {
        var settings = new DocumentSettings();
        var doc = FlowFactory.CreateDocument(settings);
        doc.Blocks.Clear();
        foreach (var line in text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
        {
            var p = FlowFactory.CreateParagraph(settings);
            if (line.Length > 0) p.Inlines.Add(new Run(line));
            doc.Blocks.Add(p);
        }
        return new DocumentReadResult { Document = doc, Settings = settings };
    }

    private static string Latin(int n)
    {
        var s = "";
        for (; n > 0; n = (n - 1) / 26) s = (char)('A' + (n - 1) % 26) + s;
        return s;
    }

    private static string Roman(int n)
    {
        var sb = new StringBuilder();
        foreach (var (v, r) in new[] { (1000, "M"), (900, "CM"), (500, "D"), (400, "CD"), (100, "C"), (90, "XC"), (50, "L"), (40, "XL"), (10, "X"), (9, "IX"), (5, "V"), (4, "IV"), (1, "I") })
            for (; n >= v; n -= v) sb.Append(r);
        return sb.ToString();
    }
}
