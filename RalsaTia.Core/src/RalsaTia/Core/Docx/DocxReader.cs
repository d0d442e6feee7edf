/*
 * Converts the bytes of a docx package into a WPF FlowDocument, together with page settings and a
 * list of warnings. Read opens the package and hands it to a ReadContext. Its Read loads theme
 * fonts, styles and numbering before it walks the body, because every paragraph and run resolves
 * its format against those tables. Formatting is built up in layers: document defaults and the
 * default paragraph style, then the style chain, then list level indents, then direct properties.
 * Each layer is merged into a mutable RunFmt or ParaFmt. Block reading keeps a path of open WPF
 * lists, inline reading can split one Word paragraph at page breaks, and each distinct warning
 * text is reported once.
 */
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using RalsaTia.Core.Model;
using D = DocumentFormat.OpenXml.Drawing;
using DW = DocumentFormat.OpenXml.Drawing.Wordprocessing;
using RDoc = DocumentFormat.OpenXml.Wordprocessing;
using T = System.Windows.Documents;
using Drawing = DocumentFormat.OpenXml.Wordprocessing.Drawing;
using FontFamily = System.Windows.Media.FontFamily;
using Hyperlink = DocumentFormat.OpenXml.Wordprocessing.Hyperlink;
using ListItem = System.Windows.Documents.ListItem;
using Paragraph = System.Windows.Documents.Paragraph;
using Run = DocumentFormat.OpenXml.Wordprocessing.Run;
using Style = DocumentFormat.OpenXml.Wordprocessing.Style;
using Table = System.Windows.Documents.Table;
using TableCell = System.Windows.Documents.TableCell;
using TableRow = DocumentFormat.OpenXml.Wordprocessing.TableRow;
using TextAlignment = System.Windows.TextAlignment;

namespace RalsaTia.Core.Docx;

// Liest die Textinhalte eines docx, soweit sie in der Dokumentoberfläche
// darstellbar sind: Absätze, Zeichenformatierung, Listen, Tabellen und
// eingebettete Grafiken. Bilder stehen als einfache Inlines im Textfluss,
// auch wenn Word sie als freie Zeichnung verankert hat. EMF/WMF-Grafiken
// sind Windows-Metadateien, die von der WPF-Bildkomponente nicht decodiert
// werden.
public static class DocxReader
{
	/// <summary>
	/// When forPrint is true, page breaks are recorded as BreakPageBefore on the following
	/// paragraph instead of becoming separate page-break blocks.
	/// </summary>
	public static DocumentReadResult Read(byte[] bytes, bool forPrint = false)
	{
		using var ms = new MemoryStream();
		ms.Write(bytes, 0, bytes.Length);
		ms.Position = 0;
		// The second argument false opens the package without editing, so the reader only queries
		// parts and never writes them back.
		using var pkg = WordprocessingDocument.Open(ms, false);
		var ctx = new ReadContext(pkg, forPrint);
		return ctx.Read();
	}

	/// <summary>
	/// A toggle element counts as on when its val attribute is missing or is one of "1", "true" or
	/// "on". Any other value, such as "0" or "false", turns the property off explicitly. That
	/// explicit false matters: in the merge functions it overrides an inherited true.
	/// </summary>
	private static bool OnOff(OpenXmlElement e)
	{
		// `<w:b/>` ohne val = an.
		var v = e.GetAttributes().FirstOrDefault(a => a.LocalName == "val").Value;
		return v is null || v == "1" || v == "true" || v == "on";
	}

	/// <summary>
	/// Returns null when the element is null or has no attribute with that local name.
	/// </summary>
	private static string? Attr(OpenXmlElement? e, string name)
		=> e?.GetAttributes().FirstOrDefault(a => a.LocalName == name).Value;

	/// <summary>
	/// Parses with the invariant culture, so "1.5" gives 1.5 on every locale. A missing or
	/// non-numeric attribute gives null, and callers use that null to keep the value they already
	/// had.
	/// </summary>
	private static double? Num(OpenXmlElement e, string name)
		=> double.TryParse(Attr(e, name), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : null;

	// ------------------------------------------------------------ Fassungen

	// Aufgelöste Schriftart-Eigenschaften. null = von übergeordneter Ebene erben.
	internal sealed class RunFmt
	{
		public string? Font, FontTheme;
		/// <summary>
		/// The size is in half-points, as in w:sz: 24 means 12 pt.
		/// </summary>
		public double? SizeHp;
		public bool? Bold, Italic, Strike, DStrike, Caps, SmallCaps, Vanish;
		public string? Underline; // single, double, words …
		public string? Color, Highlight, Shading, VertAlign;
		public RunFmt Clone() => (RunFmt)MemberwiseClone();
	}

	// Aufgelöste Absatz-Eigenschaften. Abstände/Einzüge in Twips, wie im docx.
	internal sealed class ParaFmt
	{
		public string? Jc;
		public double? IndLeft, IndRight, FirstLine, Hanging, Before, After, Line;
		public string? LineRule;
		public bool? KeepNext, PageBreakBefore;
		public string? Shading;
		/// <summary>
		/// Each border side is the tuple (line style, w:sz in eighths of a point, hex colour).
		/// </summary>
		public (string Val, double Sz, string Color)? BTop, BBottom, BLeft, BRight;
		public int? NumId, Ilvl;
		public string? StyleId;
		public ParaFmt Clone() => (ParaFmt)MemberwiseClone();
	}

	// Zeicheneigenschaften auf eine bestehende Fassung anwenden. Gesetzte Eigenschaften überschreiben.
	internal static void MergeRun(RunFmt f, OpenXmlElement? rpr)
	{
		if (rpr is null) return;
		foreach (var c in rpr.ChildElements)
			switch (c.LocalName)
			{
				case "rFonts":
					{
						// An explicit ascii or hAnsi font takes priority over a theme font, and
						// whichever one is set clears the other. Without that, a theme font
						// inherited from a style would hide a direct font set on the run.
						var ascii = Attr(c, "ascii") ?? Attr(c, "hAnsi");
						var theme = Attr(c, "asciiTheme") ?? Attr(c, "hAnsiTheme");
						if (ascii is not null) { f.Font = ascii; f.FontTheme = null; }
						else if (theme is not null) { f.FontTheme = theme; f.Font = null; }
						break;
					}
				case "b": f.Bold = OnOff(c); break;
				case "i": f.Italic = OnOff(c); break;
				case "strike": f.Strike = OnOff(c); break;
				case "dstrike": f.DStrike = OnOff(c); break;
				case "caps": f.Caps = OnOff(c); break;
				case "smallCaps": f.SmallCaps = OnOff(c); break;
				case "vanish": f.Vanish = OnOff(c); break;
				// A bare <w:u/> counts as single underline. The value "none" is kept here and
				// filtered out later in ApplyRunFormat.
				case "u": f.Underline = Attr(c, "val") ?? "single"; break;
				case "color": if (Attr(c, "val") is { } cv) f.Color = cv; break;
				case "sz": if (Num(c, "val") is { } sz) f.SizeHp = sz; break;
				case "highlight": f.Highlight = Attr(c, "val"); break;
				case "shd":
					{
						var fill = Attr(c, "fill");
						// A fill of "auto" means no shading, so the inherited shading is left
						// untouched.
						if (fill is not null && fill != "auto") f.Shading = fill;
						break;
					}
				case "vertAlign": f.VertAlign = Attr(c, "val"); break;
			}
	}

	internal static void MergePara(ParaFmt f, OpenXmlElement? ppr)
	{
		if (ppr is null) return;
		foreach (var c in ppr.ChildElements)
			switch (c.LocalName)
			{
				case "jc": f.Jc = Attr(c, "val"); break;
				// The logical start and end attributes are used when left and right are missing.
				// If neither is present, the inherited value stays.
				case "ind":
					f.IndLeft = Num(c, "left") ?? Num(c, "start") ?? f.IndLeft;
					f.IndRight = Num(c, "right") ?? Num(c, "end") ?? f.IndRight;
					// FirstLine and Hanging exclude each other, and the last one read wins.
					// Example: a style with firstLine 360, followed by direct hanging 240, leaves
					// only Hanging 240.
					if (Num(c, "firstLine") is { } fl) { f.FirstLine = fl; f.Hanging = null; }
					if (Num(c, "hanging") is { } hg) { f.Hanging = hg; f.FirstLine = null; }
					break;
				case "spacing":
					f.Before = Num(c, "before") ?? f.Before;
					f.After = Num(c, "after") ?? f.After;
					// Line and LineRule are always set together. A line value without a lineRule
					// means "auto", so 360 means 1.5 lines in CreateParagraph.
					if (Num(c, "line") is { } ls)
					{
						f.Line = ls;
						f.LineRule = Attr(c, "lineRule") ?? "auto";
					}
					break;
				case "keepNext": f.KeepNext = OnOff(c); break;
				case "pageBreakBefore": f.PageBreakBefore = OnOff(c); break;
				case "shd":
					{
						var fill = Attr(c, "fill");
						if (fill is not null && fill != "auto") f.Shading = fill;
						break;
					}
				case "pBdr":
					foreach (var b in c.ChildElements)
					{
						// Missing attributes on a border side default to a single black line with
						// sz 4, which is half a point.
						var side = (Attr(b, "val") ?? "single", Num(b, "sz") ?? 4, Attr(b, "color") ?? "000000");
						switch (b.LocalName)
						{
							case "top": f.BTop = side; break;
							case "bottom": f.BBottom = side; break;
							case "left": f.BLeft = side; break;
							case "right": f.BRight = side; break;
						}
					}
					break;
				case "numPr":
					foreach (var n in c.ChildElements)
					{
						// Both values go through the double parser and are then truncated to int.
						if (n.LocalName == "numId" && Num(n, "val") is { } nid) f.NumId = (int)nid;
						if (n.LocalName == "ilvl" && Num(n, "val") is { } lv) f.Ilvl = (int)lv;
					}
					break;
				case "pStyle": f.StyleId = Attr(c, "val"); break;
			}
	}

	/// <summary>
	/// One level of a numbering definition. The defaults describe a plain bullet list that starts
	/// at 1; LevelFor returns them for unknown numIds or levels.
	/// </summary>
	private sealed class ListLevel
	{
		public string Format = "bullet";
		public string Text = "•";
		public int Start = 1;
		public double? IndLeft, Hanging;
	}

	// Eine geöffnete Listen-Ebene im Lese-Durchlauf.
	private sealed class OpenList
	{
		public required List List;
		public required int Level;
	}

	/// <summary>
	/// Holds the per-document state for one Read. The caches are filled in Read before the body is
	/// walked, and the body methods depend on them. One instance should handle a single Read call,
	/// because the defaults are merged in place.
	/// </summary>
	private sealed class ReadContext
	{
		private readonly WordprocessingDocument _pkg;
		private readonly bool _forPrint;
		private readonly MainDocumentPart _main;
		/// <summary>
		/// Relationship ids for hyperlinks and images are resolved against this part. It is set
		/// only to the main part.
		/// </summary>
		private OpenXmlPart _currentPart;
		private readonly Dictionary<string, Style> _styles = [];
		/// <summary>
		/// The outer key is the numId of a numbering instance. The value is the level table of its
		/// abstract definition, keyed by ilvl. Two instances that share an abstract definition
		/// share the same dictionary.
		/// </summary>
		private readonly Dictionary<int, Dictionary<int, ListLevel>> _numbering = [];

		private readonly RunFmt _defaultRun = new();
		private readonly ParaFmt _defaultPara = new();
		/// <summary>
		/// These fallbacks are used when the theme part lacks a Latin typeface for its minor (body)
		/// or major (heading) font.
		/// </summary>
		private string _minorFont = "Calibri";
		private string _majorFont = "Calibri Light";

		private readonly DocumentSettings _settings = new();
		private readonly List<string> _warnings = [];
		/// <summary>
		/// This set removes duplicate warnings, while _warnings keeps the order in which they first
		/// occurred.
		/// </summary>
		private readonly HashSet<string> _warned = [];
		/// <summary>
		/// Set only in print mode, when a page break was seen but no following paragraph has taken
		/// it yet. If the body ends while it is still set, the break is dropped.
		/// </summary>
		private bool _pendingPageBreak;

		public ReadContext(WordprocessingDocument pkg, bool forPrint)
		{
			_pkg = pkg;
			_forPrint = forPrint;
			_main = pkg.MainDocumentPart
				?? throw new InvalidDataException("Die Datei enthält kein Word-Dokument.");
			_currentPart = _main;
		}

		private void Warn(string text) { if (_warned.Add(text)) _warnings.Add(text); }

		/// <summary>
		/// The order matters. Theme fonts must be known before ResolveFont runs, and styles and
		/// numbering must be loaded before any paragraph is read. The body's default font and size
		/// are taken from the merged default run format.
		/// </summary>
		public DocumentReadResult Read()
		{
			LoadTheme();
			LoadStyles();
			LoadNumbering();
			ReadSection();
			ReadCoreProperties();

			_settings.DefaultFont = ResolveFont(_defaultRun) ?? "Calibri";
			if (_defaultRun.SizeHp is { } hp) _settings.DefaultFontSize = Units.HalfPointsToDip(hp);
			var doc = FlowFactory.CreateDocument(_settings);
			// The document returned by the factory may already contain blocks, so they are
			// cleared. If the body produces nothing, one empty paragraph is added so the document
			// is never empty.
			doc.Blocks.Clear();
			var body = _main.Document?.Body;
			if (body is not null)
				ReadBlocks(body.ChildElements, doc.Blocks);
			if (doc.Blocks.Count == 0) doc.Blocks.Add(FlowFactory.CreateParagraph(_settings));
			var result = new DocumentReadResult { Document = doc, Settings = _settings };
			result.Warnings.AddRange(_warnings);
			return result;
		}

		// -------------------------------------------------------- Grundzustand

		private void LoadTheme()
		{
			var fonts = _main.ThemePart?.Theme?.ThemeElements?.FontScheme;
			// Empty typeface strings are ignored, so the fallback names stay.
			if (fonts?.MinorFont?.LatinFont?.Typeface?.Value is { Length: > 0 } minor) _minorFont = minor;
			if (fonts?.MajorFont?.LatinFont?.Typeface?.Value is { Length: > 0 } major) _majorFont = major;
		}

		/// <summary>
		/// Loads in this order: docDefaults, then every style indexed by id (a duplicate id keeps
		/// the last one), then the paragraph style marked as default. The default paragraph style
		/// is merged on top of the docDefaults into _defaultRun and _defaultPara.
		/// </summary>
		private void LoadStyles()
		{
			var styles = _main.StyleDefinitionsPart?.Styles;
			if (styles is null) return;

			var dd = styles.DocDefaults;
			MergeRun(_defaultRun, dd?.RunPropertiesDefault?.RunPropertiesBaseStyle);
			MergePara(_defaultPara, dd?.ParagraphPropertiesDefault?.ParagraphPropertiesBaseStyle);

			foreach (var st in styles.Elements<Style>())
				if (st.StyleId?.Value is { } id) _styles[id] = st;

			// Der als Standard markierte Absatzstil gilt zusätzlich als
			// Grundformat über den Dokumentdefaults. Wird ein anderer
			// Absatzstil zugewiesen, gewinnt der.
			var normal = styles.Elements<Style>().FirstOrDefault(s => s.Type?.Value == StyleValues.Paragraph && (s.Default?.Value ?? false));
			if (normal is not null)
			{
				MergeRun(_defaultRun, normal.StyleRunProperties);
				MergePara(_defaultPara, normal.StyleParagraphProperties);
			}
		}

		// Aufgelöste Stilkette vom Wurzelstil abwärts, endlos-sicher.
		private IEnumerable<Style> StyleChain(string? id)
		{
			var chain = new List<Style>();
			var seen = new HashSet<string>();
			while (id is not null && seen.Add(id) && _styles.TryGetValue(id, out var st))
			{
				chain.Insert(0, st);
				id = st.BasedOn?.Val?.Value;
			}
			return chain;
		}

		/// <summary>
		/// Reads each abstract numbering definition into a level table, then maps every numbering
		/// instance to its abstract definition. An instance that points to an unknown abstract id
		/// is left out, so its paragraphs later get the default bullet level.
		/// </summary>
		private void LoadNumbering()
		{
			var num = _main.NumberingDefinitionsPart?.Numbering;
			if (num is null) return;
			var abstracts = new Dictionary<int, Dictionary<int, ListLevel>>();
			foreach (var an in num.Elements<AbstractNum>())
			{
				if (an.AbstractNumberId?.Value is not { } aid) continue;
				var levels = new Dictionary<int, ListLevel>();
				foreach (var lv in an.Elements<Level>())
				{
					// A level without ilvl is stored as level 0. If two levels share an index, the
					// later one replaces the earlier one.
					var idx = lv.LevelIndex?.Value ?? 0;
					var ind = lv.PreviousParagraphProperties?.Indentation;
					levels[idx] = new ListLevel
					{
						Format = lv.NumberingFormat?.Val?.InnerText ?? "bullet",
						Text = lv.LevelText?.Val?.Value ?? "•",
						Start = lv.StartNumberingValue?.Val?.Value ?? 1,
						IndLeft = double.TryParse(ind?.Left?.Value ?? ind?.Start?.Value, out var l) ? l : null,
						Hanging = double.TryParse(ind?.Hanging?.Value, out var h) ? h : null
					};
				}
				abstracts[aid] = levels;
			}
			foreach (var ni in num.Elements<NumberingInstance>())
			{
				if (ni.NumberID?.Value is not { } nid || ni.AbstractNumId?.Val?.Value is not { } aid) continue;
				if (abstracts.TryGetValue(aid, out var lv)) _numbering[nid] = lv;
			}
		}

		private ListLevel LevelFor(int numId, int ilvl)
			=> _numbering.TryGetValue(numId, out var lv) && lv.TryGetValue(ilvl, out var l) ? l : new ListLevel();

		/// <summary>
		/// An explicit font name wins. A theme name that starts with "major" (for example
		/// majorHAnsi) maps to the heading font, and any other theme name maps to the body font.
		/// Returns null when the run format sets neither.
		/// </summary>
		private string? ResolveFont(RunFmt f)
		{
			if (f.Font is not null) return f.Font;
			if (f.FontTheme is not null) return f.FontTheme.StartsWith("major", StringComparison.OrdinalIgnoreCase) ? _majorFont : _minorFont;
			return null;
		}

		// Die letzte Abschnittseinstellung definiert Seite, Ränder sowie
		// Kopf- und Fußzeile.
		private void ReadSection()
		{
			// The last sectPr that is a direct child of the body is the final section. If there is
			// none, the last sectPr found anywhere in the body is used, for example one inside
			// paragraph properties.
			var sectPr = _main.Document?.Body?.Elements<SectionProperties>().LastOrDefault()
				?? _main.Document?.Body?.Descendants<SectionProperties>().LastOrDefault();
			if (sectPr is null) return;
			var size = sectPr.GetFirstChild<PageSize>();
			if (size?.Width?.Value is { } w && size.Height?.Value is { } h)
			{
				_settings.PageWidth = Units.TwipsToDip(w);
				_settings.PageHeight = Units.TwipsToDip(h);
			}
			var m = sectPr.GetFirstChild<PageMargin>();
			if (m is not null)
			{
				if (m.Left?.Value is { } l) _settings.MarginLeft = Units.TwipsToDip(l);
				if (m.Right?.Value is { } r) _settings.MarginRight = Units.TwipsToDip(r);
				// Top and bottom margins are stored as absolute values, so a negative top margin
				// still yields a positive distance.
				if (m.Top?.Value is { } t) _settings.MarginTop = Units.TwipsToDip(Math.Abs(t));
				if (m.Bottom?.Value is { } b) _settings.MarginBottom = Units.TwipsToDip(Math.Abs(b));
			}

			// Only a header or footer reference with type "default", or with no type, is used.
			// First-page and even-page variants are ignored.
			var headerId = sectPr.Elements<HeaderReference>().FirstOrDefault(r => r.Type is null || r.Type.Value == HeaderFooterValues.Default)?.Id?.Value;
			if (headerId is not null && _main.GetPartById(headerId) is HeaderPart hp && hp.Header is not null)
				(_settings.HeaderText, _settings.HeaderAlign) = PlainText(hp.Header);
			var footerId = sectPr.Elements<FooterReference>().FirstOrDefault(r => r.Type is null || r.Type.Value == HeaderFooterValues.Default)?.Id?.Value;
			if (footerId is not null && _main.GetPartById(footerId) is FooterPart fp && fp.Footer is not null)
				(_settings.FooterText, _settings.FooterAlign) = PlainText(fp.Footer);
		}

		// Kopf- und Fußzeilenfelder werden auf Platzhalter abgebildet,
		// Absatzzeilen mit \n verbunden und die Ausrichtung des ersten
		// verwendeten Absatzes übernommen.
		private static (string Text, HeaderFooterAlign Align) PlainText(OpenXmlElement root)
		{
			var lines = new List<string>();
			var align = HeaderFooterAlign.Left;
			var first = true;
			foreach (var p in root.Descendants<RDoc.Paragraph>())
			{
				var sb = new System.Text.StringBuilder();
				bool inField = false;
				string instr = "";
				// Complex fields are tracked across the descendants of the paragraph. Instruction
				// text is collected between Begin and Separate, and at Separate a known field's
				// placeholder is written. The instruction stays set until End.
				foreach (var e in p.Descendants())
				{
					if (e is FieldChar fc)
					{
						if (fc.FieldCharType?.Value == FieldCharValues.Begin) { inField = true; instr = ""; }
						else if (fc.FieldCharType?.Value == FieldCharValues.Separate) { inField = false; sb.Append(FieldPlaceholder(instr) ?? ""); }
						// A field with no separator has no result: End emits its placeholder.
						else if (fc.FieldCharType?.Value == FieldCharValues.End) { if (inField) sb.Append(FieldPlaceholder(instr) ?? ""); inField = false; instr = ""; }
					}
					else if (e is FieldCode fcode && inField) instr += fcode.Text;
					else if (e is SimpleField sf) sb.Append(FieldPlaceholder(sf.Instruction?.Value ?? "") ?? sf.InnerText);
					else if (e is Text t)
					{
						// Result text is written only when the current field has no placeholder.
						// For "PAGE", the cached page number is replaced by {SEITE}. For an
						// unknown field such as "REF x", FieldPlaceholder returns null and the
						// cached result text shows through. Text inside a simple field is skipped
						// because the SimpleField branch has already written it.
						if (!inField && FieldPlaceholder(instr) is null && t.Ancestors<SimpleField>().FirstOrDefault() is null)
							sb.Append(t.Text);
					}
					else if (e is TabChar && !inField) sb.Append('\t');
				}
				var line = sb.ToString();
				// A blank line is kept once an earlier line has been kept, so blank lines in the
				// middle remain, while blank lines at the start never enter the list.
				if (line.Trim().Length > 0 || lines.Count > 0)
				{
					if (first)
					{
						align = p.ParagraphProperties?.Justification?.Val?.InnerText switch
						{
							"center" => HeaderFooterAlign.Center,
							"right" or "end" => HeaderFooterAlign.Right,
							_ => HeaderFooterAlign.Left
						};
						first = false;
					}
					lines.Add(line);
				}
			}
			return (string.Join('\n', lines).Trim('\n'), align);
		}

		/// <summary>
		/// Uses the first word of the instruction, in upper case, as the key. " page \* MERGEFORMAT
		/// " gives "PAGE" and so "{SEITE}". An empty or unknown instruction gives null.
		/// </summary>
		private static string? FieldPlaceholder(string instr)
		{
			var key = instr.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()?.ToUpperInvariant();
			return key switch
			{
				"PAGE" => "{SEITE}",
				"NUMPAGES" or "SECTIONPAGES" => "{SEITEN}",
				"DATE" or "TIME" or "SAVEDATE" or "CREATEDATE" => "{DATUM}",
				"FILENAME" => "{DATEI}",
				_ => null
			};
		}

		private void ReadCoreProperties()
		{
			// Missing package properties become empty strings, so the settings never hold null for
			// these four fields.
			var cp = _pkg.PackageProperties;
			_settings.Title = cp.Title ?? "";
			_settings.Author = cp.Creator ?? "";
			_settings.Subject = cp.Subject ?? "";
			_settings.Keywords = cp.Keywords ?? "";
		}

		// ------------------------------------------------------------- Körper

		private void ReadBlocks(IEnumerable<OpenXmlElement> elements, BlockCollection target)
		{
			// Offene Listen, vom Stamm bis zur tiefsten Ebene.
			var lists = new List<OpenList>();
			// The numId of the list that is currently open. A paragraph with a different numId
			// closes all open lists and starts a new top-level list.
			int? openNum = null;
			foreach (var el in elements)
			{
				switch (el)
				{
					case RDoc.Paragraph p:
						var pf = EffectivePara(p);
						var paras = ReadParagraph(p, pf);
						// Only numIds greater than 0 make a list paragraph. numId 0 is Word's way
						// of turning off numbering that a style would add.
						var isList = pf.NumId is > 0;
						for (var pi = 0; pi < paras.Count; pi++)
						{
							var para = paras[pi];
							// A null entry stands for a page break. It ends every open list before
							// the break is added, or before it is marked pending in print mode.
							if (para is null) { CloseLists(lists); openNum = null; AddPageBreak(target); continue; }
							// A break that is still pending is placed before this paragraph. On
							// screen it becomes a break block, and the open lists close as they do
							// for a direct break.
							if (_pendingPageBreak && !_forPrint)
							{
								CloseLists(lists); openNum = null;
								target.Add(FlowFactory.CreatePageBreak());
								_pendingPageBreak = false;
							}
							else if (_pendingPageBreak) { para.BreakPageBefore = true; _pendingPageBreak = false; }
							// Only the first part of a paragraph split by page breaks joins the
							// list, also when a leading page-break-before entry comes first. A null
							// entry has already closed the lists, so the later parts go in as plain
							// blocks.
							if (isList && (pi == 0 || pi == 1 && paras[0] is null))
							{
								var nid = pf.NumId!.Value;
								// Word defines levels 0 to 8, so out-of-range ilvl values are
								// clamped into that range.
								var ilvl = Math.Clamp(pf.Ilvl ?? 0, 0, 8);
								// Andere Nummerierungsinstanz → neue Liste.
								if (openNum != nid) { CloseLists(lists); openNum = nid; }
								AddToList(target, lists, nid, ilvl, para);
							}
							else
							{
								// A paragraph that belongs to a list but is not the first part
								// stays out of the list without closing it. A paragraph that does
								// not belong to a list closes all open lists.
								if (!isList) { CloseLists(lists); openNum = null; }
								target.Add(para);
							}
						}
						break;
					case RDoc.Table t:
						// Tabelle: die umschließenden Listen enden.
						CloseLists(lists); openNum = null;
						target.Add(ReadTable(t));
						break;
					// Block content controls and custom XML blocks are unwrapped and read
					// recursively into the same target. They start with a new list path.
					case SdtBlock sdt:
						if (sdt.SdtContentBlock is not null) ReadBlocks(sdt.SdtContentBlock.ChildElements, target);
						break;
					case CustomXmlBlock cx:
						ReadBlocks(cx.ChildElements, target);
						break;
					// These elements carry no visible content. Any other element type is also
					// ignored, because no case matches it.
					case SectionProperties or BookmarkStart or BookmarkEnd or ProofError or PermStart or PermEnd:
						break;
				}
			}
		}

		// Für den Druck wird der Umbruch am nächsten Absatz vermerkt,
		// sonst als eigener Block eingefügt.
		private void AddPageBreak(BlockCollection target)
		{
			if (_forPrint) _pendingPageBreak = true;
			else target.Add(FlowFactory.CreatePageBreak());
		}

		/// <summary>
		/// Clearing is enough, because the WPF lists already sit in the document. The next list
		/// paragraph then starts a new top-level list.
		/// </summary>
		private static void CloseLists(List<OpenList> lists)
		{
			lists.Clear();
		}

		// Absatz in die offenen Listen einhängen. lists ist
		// der Pfad vom Stamm zur tiefsten Liste: Ebenen, die
		// tiefer liegen, werden geschlossen, eine fehlende
		// angelegt - geschachtelt in den letzten Eintrag der
		// einfassenden Liste.
		private void AddToList(BlockCollection target, List<OpenList> lists, int numId, int ilvl, Paragraph para)
		{
			while (lists.Count > 0 && lists[^1].Level > ilvl) lists.RemoveAt(lists.Count - 1);
			if (lists.Count == 0 || lists[^1].Level < ilvl)
			{
				var lvl = LevelFor(numId, ilvl);
				var list = new List
				{
					MarkerStyle = MarkerFor(lvl),
					StartIndex = Math.Max(1, lvl.Start),
					Margin = default,
					Padding = new Thickness(Math.Max(18, Units.TwipsToDip(lvl.Hanging ?? 360) + 6), 0, 0, 0)
				};
				if (lists.Count == 0)
				{
					// Only a top-level list gets a left margin. The margin is the level's left
					// indent (720 twips by default) minus the padding, so the text lines up with
					// Word's indent. A negative result is clamped to 0.
					var ml = Units.TwipsToDip(lvl.IndLeft ?? 720) - list.Padding.Left;
					list.Margin = new Thickness(Math.Max(0, ml), 0, 0, 0);
					target.Add(list);
				}
				else
				{
					var host = lists[^1].List;
					var item = host.ListItems.LastListItem;
					// When the parent list has no items yet, an empty item is created to hold the
					// nested list.
					if (item is null) { item = new ListItem(); host.ListItems.Add(item); }
					item.Blocks.Add(list);
				}
				lists.Add(new OpenList { List = list, Level = ilvl });
			}
			// The list's padding and margin now supply the indent, so the paragraph's own left
			// margin and first-line indent are reset.
			para.Margin = new Thickness(0, para.Margin.Top, para.Margin.Right, para.Margin.Bottom);
			para.TextIndent = 0;
			lists[^1].List.ListItems.Add(new ListItem(para));
		}

		/// <summary>
		/// Numeric formats map to the WPF marker styles. For bullet formats and unknown formats,
		/// the marker is chosen by the level's bullet text. Any bullet text not listed falls back
		/// to a disc.
		/// </summary>
		private static TextMarkerStyle MarkerFor(ListLevel l)
		{
			return l.Format switch
			{
				"decimal" or "ordinal" or "decimalZero" => TextMarkerStyle.Decimal,
				"lowerLetter" => TextMarkerStyle.LowerLatin,
				"upperLetter" => TextMarkerStyle.UpperLatin,
				"lowerRoman" => TextMarkerStyle.LowerRoman,
				"upperRoman" => TextMarkerStyle.UpperRoman,
				"none" => TextMarkerStyle.None,
				_ => l.Text switch
				{
					"o" => TextMarkerStyle.Circle,
					"\uF0A7" or "▪" or "■" => TextMarkerStyle.Square,
					"\uF0FC" or "✓" => TextMarkerStyle.Box,
					_ => TextMarkerStyle.Disc
				}
			};
		}

		/// <summary>
		/// Builds the effective format in this order: defaults, then the style chain, then list
		/// level indents, then direct properties. direct is read first only to learn the
		/// paragraph's style id and numbering. The list indents come after the style but before the
		/// direct properties, so a direct w:ind still wins.
		/// </summary>
		private ParaFmt EffectivePara(RDoc.Paragraph p)
		{
			var direct = new ParaFmt();
			MergePara(direct, p.ParagraphProperties);
			// Kaskade: Dokumentdefaults → Stilkette → Listenebene →
			// direkte Absatzeigenschaften.
			var effective = _defaultPara.Clone();
			// Numbering is cleared from the defaults so that only a style or the paragraph itself
			// can make a paragraph a list item.
			effective.NumId = null; effective.Ilvl = null;
			foreach (var st in StyleChain(direct.StyleId))
				MergePara(effective, st.StyleParagraphProperties);
			if ((direct.NumId ?? effective.NumId) is > 0 and var nid)
			{
				var lvl = LevelFor(nid, direct.Ilvl ?? effective.Ilvl ?? 0);
				effective.IndLeft = lvl.IndLeft ?? effective.IndLeft;
				effective.Hanging = lvl.Hanging ?? effective.Hanging;
			}
			MergePara(effective, p.ParagraphProperties);
			// Reset to the direct style id. A pStyle inside a style's own properties does not
			// change which style the paragraph reports.
			effective.StyleId = direct.StyleId;
			return effective;
		}

		// Schriftkaskade eines Absatzes: Dokument-Defaults → Stilkette.
		private RunFmt ParagraphRunBase(ParaFmt pf)
		{
			var r = _defaultRun.Clone();
			foreach (var st in StyleChain(pf.StyleId))
				MergeRun(r, st.StyleRunProperties);
			return r;
		}

		/// <summary>
		/// Returns the WPF paragraphs for one Word paragraph. A null entry marks a page break
		/// between them. With pageBreakBefore the list starts with null. Every page break found in
		/// a run adds a null and then a new paragraph with the same format.
		/// </summary>
		private List<Paragraph?> ReadParagraph(RDoc.Paragraph p, ParaFmt pf)
		{
			var paras = new List<Paragraph?>();
			var inherited = ParagraphRunBase(pf);
			if (pf.PageBreakBefore == true) paras.Add(null);

			var para = CreateParagraph(pf, inherited);
			paras.Add(para);
			// Aktueller Absatz: wird bei einem Seitenumbruch durch einen neuen ersetzt.
			var state = new FieldState();
			ReadInlines(p.ChildElements, para.Inlines, inherited, null, ref para, paras, pf, state);

			// Leere Absätze direkt vor oder nach einem Seitenumbruch entfernen.
			if (paras.Contains(null))
			{
				// Empty parts next to a break are removed, walking backwards so that the indices
				// still to be checked do not move. Example: [empty, null, "Text"] becomes [null,
				// "Text"], so a break at the very start leaves no blank paragraph in front of it.
				for (var idx = paras.Count - 1; idx >= 0; idx--)
				{
					var q = paras[idx];
					if (q is not null && IsEmpty(q)
						&& (idx > 0 && paras[idx - 1] is null || idx + 1 < paras.Count && paras[idx + 1] is null))
						paras.RemoveAt(idx);
				}
			}
			return paras;
		}

		/// <summary>
		/// A paragraph counts as empty when all its inlines are empty runs or empty spans. A
		/// paragraph with no inlines at all also counts as empty.
		/// </summary>
		private static bool IsEmpty(Paragraph para)
			=> para.Inlines.All(i => i is T.Run r && string.IsNullOrEmpty(r.Text) || i is Span s && s.Inlines.Count == 0);

		private Paragraph CreateParagraph(ParaFmt pf, RunFmt baseRun)
		{
			// Extreme Abstände und Einzüge werden begrenzt, damit das
			// Layout nicht aus dem Rahmen fällt.
			const double safe = 2000;
			// Twips are converted to DIP and clamped to ±2000 DIP. A missing value gives 0.
			static double Safe(double? twips) => Math.Clamp(Units.TwipsToDip(twips ?? 0), -safe, safe);
			var para = new Paragraph();

			// Bekannte Absatzstile außer Standard werden am Absatz als Tag vermerkt.
			var style = FlowFactory.FindStyleByWordName(pf.StyleId is not null ? StyleName(pf.StyleId) : null);
			if (style is not null && style.Id != "Normal") para.Tag = style.Id;
			para.TextAlignment = pf.Jc switch
			{
				"center" => TextAlignment.Center,
				"right" or "end" => TextAlignment.Right,
				"both" or "distribute" => TextAlignment.Justify,
				_ => TextAlignment.Left
			};

			var left = Safe(pf.IndLeft);
			var right = Safe(pf.IndRight);
			var before = Math.Max(0, Safe(pf.Before));
			var after = Math.Max(0, Safe(pf.After));
			// Margins are never negative. The first-line indent can be negative, which is how a
			// hanging indent is expressed.
			para.Margin = new Thickness(Math.Max(0, left), before, Math.Max(0, right), after);
			if (pf.FirstLine is { } fl) para.TextIndent = Safe(fl);
			else if (pf.Hanging is { } hg) para.TextIndent = -Safe(hg);
			if (pf.KeepNext == true) para.KeepWithNext = true;

			// Feste und Mindest-Zeilenhöhen werden direkt übernommen;
			// Mehrfachabstand wird aus der Grundschriftgröße geschätzt.
			var fontDip = Units.HalfPointsToDip(baseRun.SizeHp ?? 22);
			if (pf.Line is { } line)
			{
				if (pf.LineRule == "exact" || pf.LineRule == "atLeast")
					para.LineHeight = Math.Clamp(Units.TwipsToDip(line), 1, 500);
				else if (Math.Abs(line - 240) > 1)
					para.LineHeight = Math.Clamp(fontDip * 1.17 * line / 240, 1, 500);
			}

			if (pf.Shading is { } fill && TryColor(fill, out var fillRgb))
				para.Background = FlowFactory.Brush(fillRgb);
			if (pf.BTop is not null || pf.BBottom is not null || pf.BLeft is not null || pf.BRight is not null)
			{
				// A side with style nil or none draws nothing. Otherwise the width is sz eighths
				// of a point, at least 0.75. sz 4 gives 0.5 pt × DipPerPoint, which is then raised
				// to 0.75 if smaller.
				double Bd((string Val, double Sz, string Color)? b) => b is { } bb && bb.Val != "nil" && bb.Val != "none"
					? Math.Max(0.75, bb.Sz / 8 * Units.DipPerPoint) : 0;
				para.BorderThickness = new Thickness(Bd(pf.BLeft), Bd(pf.BTop), Bd(pf.BRight), Bd(pf.BBottom));
				// One brush serves all four sides. Its colour comes from the first side that is
				// set, in the order bottom, top, left, right. An unreadable colour becomes black.
				var c = (pf.BBottom ?? pf.BTop ?? pf.BLeft ?? pf.BRight)!.Value.Color;
				para.BorderBrush = FlowFactory.Brush(TryColor(c, out var cv) ? cv : 0);
				para.Padding = new Thickness(para.BorderThickness.Left > 0 ? 4 : 0, para.BorderThickness.Top > 0 ? 2 : 0, para.BorderThickness.Right > 0 ? 4 : 0, para.BorderThickness.Bottom > 0 ? 2 : 0);
			}

			// Only font, size, weight, style and colour are set on the paragraph, so runs inherit
			// them through WPF.
			ApplyRunFormat(para, baseRun, true);
			return para;
		}

		private string StyleName(string id) => _styles.TryGetValue(id, out var st) ? st.StyleName?.Val?.Value ?? id : id;

		/// <summary>
		/// Walks the inline children of a paragraph. Wrapper elements such as hyperlinks, simple
		/// fields, content controls, tracked insertions, smart tags and custom XML are unwrapped
		/// recursively. The current paragraph and the list of paragraphs are passed along so that a
		/// page break deep inside a wrapper still splits the paragraph. Elements not matched here,
		/// such as deleted runs, are skipped.
		/// </summary>
		private void ReadInlines(IEnumerable<OpenXmlElement> elements, InlineCollection target, RunFmt baseRun, Uri? link, ref Paragraph current, List<Paragraph?> paragraphs, ParaFmt pf, FieldState field)
		{
			foreach (var el in elements)
			{
				switch (el)
				{
					case Run r:
						// target is passed by reference. After a page break, the next elements in
						// this loop go into the new paragraph.
						ReadRun(r, ref target, baseRun, link, ref current, paragraphs, pf, field);
						break;
					case Hyperlink h:
						{
							Uri? uri = null;
							var rid = h.Id?.Value;
							if (rid is not null)
								uri = _currentPart.HyperlinkRelationships.FirstOrDefault(x => x.Id == rid)?.Uri;
							if (uri is not null)
							{
								var span = new T.Hyperlink { NavigateUri = uri, Foreground = FlowFactory.Brush(0x0563C1), TextDecorations = TextDecorations.Underline };
								target.Add(span);
								ReadInlines(h.ChildElements, span.Inlines, baseRun, uri, ref current, paragraphs, pf, field);
							}
							else
								ReadInlines(h.ChildElements, target, baseRun, null, ref current, paragraphs, pf, field);
							break;
						}
					case SimpleField sf:
						ReadInlines(sf.ChildElements, target, baseRun, link, ref current, paragraphs, pf, field);
						break;
					case SdtRun sdt:
						// Inhaltssteuerelemente: reine Hülle um den bearbeitbaren Text.
						if (sdt.SdtContentRun is not null)
							ReadInlines(sdt.SdtContentRun.ChildElements, target, baseRun, link, ref current, paragraphs, pf, field);
						break;
					case InsertedRun ir:
						ReadInlines(ir.ChildElements, target, baseRun, link, ref current, paragraphs, pf, field);
						break;
					case OpenXmlElement u when u.LocalName == "smartTag":
						ReadInlines(u.ChildElements, target, baseRun, link, ref current, paragraphs, pf, field);
						break;
					case CustomXmlRun cr:
						// CustomXml-Hüllen neutral durchlassen,
						// sonst verschwindet ihr Inhalt stillschweigend.
						ReadInlines(cr.ChildElements, target, baseRun, link, ref current, paragraphs, pf, field);
						break;
					// Only the text content of the formula is kept, in italics.
					case DocumentFormat.OpenXml.Math.OfficeMath or DocumentFormat.OpenXml.Math.Paragraph:
						// Formeln sind ein eigenes Universum; ihr Textfallback reicht
						// als kursiver Text.
						target.Add(new System.Windows.Documents.Run(el.InnerText) { FontStyle = FontStyles.Italic });
						Warn("Formeln werden als einfacher Text angezeigt.");
						break;
				}
			}
		}

		/// <summary>
		/// The run format is built as the paragraph base, then the character style chain, then
		/// direct run properties. Hidden runs are dropped entirely. Text is collected in a buffer
		/// and written as one WPF run whenever a non-text child (symbol, break, image) has to be
		/// inserted, so the order of the content is kept.
		/// </summary>
		private void ReadRun(Run r, ref InlineCollection target, RunFmt baseRun, Uri? link, ref Paragraph current, List<Paragraph?> paragraphs, ParaFmt pf, FieldState field)
		{
			var rf = baseRun.Clone();
			var charStyle = r.RunProperties?.RunStyle?.Val?.Value;
			foreach (var st in StyleChain(charStyle))
				MergeRun(rf, st.StyleRunProperties);
			MergeRun(rf, r.RunProperties);
			if (rf.Vanish == true) return;

			var text = new System.Text.StringBuilder();
			void Flush(InlineCollection into)
			{
				if (text.Length == 0) return;
				var s = text.ToString();
				// Caps is applied by converting the text to upper case in the current culture.
				// Small caps are left to the font typography in ApplyRunFormat.
				if (rf.Caps == true) s = s.ToUpper(CultureInfo.CurrentCulture);
				var run = new System.Windows.Documents.Run(s);
				ApplyRunFormat(run, rf, false);
				into.Add(run);
				text.Clear();
			}

			foreach (var child in r.ChildElements)
			{
				switch (child)
				{
					case FieldChar fc:
						// Text between Begin and Separate is instruction code and is hidden. After
						// Separate, the cached field result is shown as normal text. Depth never
						// falls below 0, even when End elements are unbalanced.
						if (fc.FieldCharType?.Value == FieldCharValues.Begin) { field.Depth++; field.InInstruction = true; }
						else if (fc.FieldCharType?.Value == FieldCharValues.Separate) field.InInstruction = false;
						else if (fc.FieldCharType?.Value == FieldCharValues.End) { field.Depth = Math.Max(0, field.Depth - 1); field.InInstruction = false; }
						break;
					case FieldCode:
						// Feldzeichenfolge: Für den Text uninteressant, das Ergebnis steht im Folge-Text.
						break;
					case Text t:
						if (!field.InInstruction) text.Append(t.Text);
						break;
					case TabChar when !field.InInstruction:
						text.Append('\t');
						break;
					case NoBreakHyphen:
						// Written as U+2011 NON-BREAKING HYPHEN.
						text.Append('‑');
						break;
					case SoftHyphen:
						text.Append('\u00AD');
						break;
					// The symbol code is hex. Codes from 0xF000 up are moved down by 0xF000:
					// "F0B7" gives 0xF0B7 and then 0xB7. That character is shown in the symbol's
					// own font when one is given.
					case SymbolChar s when int.TryParse(s.Char?.Value, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var code):
						{
							// Zeichen aus dem privaten Bereich ab U+F000 auf den Code der Symbolschrift zurückführen.
							Flush(target);
							var sr = new System.Windows.Documents.Run(((char)(code >= 0xF000 ? code - 0xF000 : code)).ToString());
							ApplyRunFormat(sr, rf, false);
							if (s.Font?.Value is { } sf) sr.FontFamily = new FontFamily(sf);
							target.Add(sr);
						}
						break;
					case Break br when !field.InInstruction:
						// A page break closes the current paragraph. A null marker and a new
						// paragraph with the same format are added, and target switches to the new
						// paragraph's inlines. Any other break type becomes a line break.
						if (br.Type?.Value == BreakValues.Page)
						{
							Flush(target);
							paragraphs.Add(null);
							current = CreateParagraph(pf, baseRun);
							paragraphs.Add(current);
							target = current.Inlines;
						}
						else { Flush(target); target.Add(new LineBreak()); }
						break;
					case CarriageReturn:
						Flush(target); target.Add(new LineBreak());
						break;
					// Word's record of where it last broke the page, not a real break, so it is
					// ignored.
					case LastRenderedPageBreak:
						break;
					case Drawing d:
						Flush(target);
						if (ReadDrawing(d) is { } img) target.Add(img);
						break;
					case Picture pict:
						Flush(target);
						if (ReadVmlPicture(pict) is { } legacy) target.Add(legacy);
						break;
					// Only a warning is raised. The reference mark is not shown.
					case FootnoteReference or EndnoteReference:
						Warn("Fuß- und Endnoten werden nicht angezeigt.");
						break;
				}
			}
			Flush(target);
		}

		/// <summary>
		/// Applies the resolved run format to a WPF text element. Only properties that are set are
		/// written, so unset ones keep what WPF inherits from the parent. Paragraphs receive only
		/// the basic font properties.
		/// </summary>
		private void ApplyRunFormat(TextElement el, RunFmt f, bool isParagraph)
		{
			// Calibri and Arial are added as fallbacks, in case the font named in the document is
			// not installed.
			if (ResolveFont(f) is { } font) el.FontFamily = new FontFamily(font + ", Calibri, Arial");
			if (f.SizeHp is { } hp)
			{
				el.FontSize = Math.Max(1, Units.HalfPointsToDip(hp));
			}
			if (f.Bold is { } b) el.FontWeight = b ? FontWeights.Bold : FontWeights.Normal;
			if (f.Italic is { } it) el.FontStyle = it ? FontStyles.Italic : FontStyles.Normal;
			if (f.Color is { } color && color != "auto" && TryColor(color, out var rgb))
				el.Foreground = FlowFactory.Brush(rgb);
			// Bei Absätzen nur Schrift und Farbe: Dekoration, Hintergrund
			// und Kapitälchen gelten nur für Läufe.
			if (isParagraph) return;
			if (el is Inline inline)
			{
				var dec = new TextDecorationCollection();
				if (f.Underline is not null and not "none")
				{
					foreach (var d in TextDecorations.Underline)
						dec.Add(d);
				}
				if (f.Strike == true || f.DStrike == true)
					foreach (var d in TextDecorations.Strikethrough) dec.Add(d);
				// Underline of any style and both single and double strike are drawn with WPF's
				// standard single underline and strikethrough.
				if (dec.Count > 0) inline.TextDecorations = dec;
				if (f.VertAlign == "superscript") inline.BaselineAlignment = BaselineAlignment.Superscript;
				else if (f.VertAlign == "subscript") inline.BaselineAlignment = BaselineAlignment.Subscript;
				// The smaller superscript or subscript size is applied only when the run has its
				// own size. 24 half-points gives three quarters of the 12 pt size.
				if (f.VertAlign is "superscript" or "subscript" && f.SizeHp is { } shp)
					el.FontSize = Units.HalfPointsToDip(shp) * 0.75;
			}
			// Hervorhebung hat Vorrang vor Schattierung.
			if (f.Highlight is { } hl && HighlightColor(hl) is { } hlColor)
				el.Background = FlowFactory.Brush(hlColor);
			else if (f.Shading is { } shd && TryColor(shd, out var shdColor))
				el.Background = FlowFactory.Brush(shdColor);
			// Kapitälchen aus der Schriftart.
			if (f.SmallCaps == true) Typography.SetCapitals(el, FontCapitals.SmallCaps);
		}

		/// <summary>
		/// Accepts exactly six hex digits. "auto", names and three-digit forms fail and leave rgb
		/// at 0.
		/// </summary>
		internal static bool TryColor(string hex, out uint rgb)
		{
			rgb = 0;
			return hex.Length == 6 && uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out rgb);
		}

		/// <summary>
		/// Maps Word's fixed highlight names to RGB values. Any other name, including "none", gives
		/// null, so the shading check that follows can still apply.
		/// </summary>
		internal static uint? HighlightColor(string name) => name switch
		{
			"yellow" => 0xFFFF00,
			"green" => 0x00FF00,
			"cyan" => 0x00FFFF,
			"magenta" => 0xFF00FF,
			"blue" => 0x0000FF,
			"red" => 0xFF0000,
			"darkBlue" => 0x000080,
			"darkCyan" => 0x008080,
			"darkGreen" => 0x008000,
			"darkMagenta" => 0x800080,
			"darkRed" => 0x800000,
			"darkYellow" => 0x808000,
			"darkGray" => 0x808080,
			"lightGray" => 0xC0C0C0,
			"black" => 0x000000,
			"white" => 0xFFFFFF,
			_ => null
		};

		// -------------------------------------------------------- Grafik / VML

		private InlineUIContainer? ReadDrawing(Drawing d)
		{
			var embed = d.Descendants<D.Blip>().FirstOrDefault()?.Embed?.Value;
			if (embed is null)
			{
				// Ohne eingebettetes Bild: Warnung je nach Art der Grafik.
				if (d.Descendants().Any(x => x.LocalName == "chart")) Warn("Diagramme werden nicht angezeigt.");
				else if (d.Descendants().Any(x => x.LocalName == "txbx" || x.LocalName == "txbxContent")) Warn("Textfelder werden nicht angezeigt.");
				else Warn("Einige Grafiken (Formen, SmartArt) werden nicht angezeigt.");
				return null;
			}
			// A relationship id that does not point to an image part gives no image and no
			// warning.
			if (_currentPart.GetPartById(embed!) is not ImagePart ip) return null;
			byte[] bytes;
			using (var s = ip.GetStream())
			using (var ms = new MemoryStream())
			{
				s.CopyTo(ms);
				bytes = ms.ToArray();
			}

			double w = 0, h = 0;
			// The extent is given in EMU. Without one, the size stays 0 × 0 and is passed to
			// CreateImage in that form.
			if (d.Descendants<DW.Extent>().FirstOrDefault() is { Cx.Value: { } cx, Cy.Value: { } cy })
			{
				w = Units.EmuToDip(cx);
				h = Units.EmuToDip(cy);
			}
			if (d.Anchor is not null) Warn("Frei positionierte Bilder werden im Textfluss angezeigt.");
			var ct = ip.ContentType;
			// EMF/WMF kann WPF nicht decodieren.
			if (ct is "image/x-emf" or "image/x-wmf" or "image/emf" or "image/wmf")
			{
				Warn("EMF/WMF-Grafiken können nicht angezeigt werden.");
				return null;
			}

			return FlowFactory.CreateImage(bytes, ct, w, h);
		}

		private InlineUIContainer? ReadVmlPicture(Picture pict)
		{
			// Legacy VML pictures: the relationship id is read from the id attribute of the first
			// imagedata element. No size is read, so 0 × 0 is passed.
			var imageData = pict.Descendants().FirstOrDefault(x => x.LocalName == "imagedata");
			var rid = imageData?.GetAttributes().FirstOrDefault(a => a.LocalName == "id").Value;
			if (rid is null || _currentPart.GetPartById(rid) is not ImagePart ip) return null;
			using var s = ip.GetStream();
			using var ms = new MemoryStream();
			s.CopyTo(ms);
			return FlowFactory.CreateImage(ms.ToArray(), ip.ContentType, 0, 0);
		}

		// ------------------------------------------------------------ Tabelle

		private Table ReadTable(RDoc.Table t)
		{
			var table = new Table { CellSpacing = 0, Margin = new Thickness(0, 0, 0, Units.PointsToDip(8)) };
			var grid = t.GetFirstChild<TableGrid>();
			var widths = grid?.Elements<GridColumn>()
				.Select(g => double.TryParse(g.Width?.Value, out var w) ? Units.TwipsToDip(w) : 100.0).ToList() ?? [];
			// Spaltenzahl aus dem Raster oder der breitesten Zeile; Spalten ohne Rasterbreite automatisch.
			var cols = Math.Max(widths.Count, t.Elements<TableRow>().Select(r => r.Elements<RDoc.TableCell>().Sum(c => c.TableCellProperties?.GridSpan?.Val?.Value ?? 1)).DefaultIfEmpty(1).Max());
			for (var i = 0; i < cols; i++)
				table.Columns.Add(new TableColumn { Width = i < widths.Count ? new GridLength(Math.Max(10, widths[i])) : GridLength.Auto });

			bool hasBorders;
			double borderSize;
			var tblPr = t.GetFirstChild<TableProperties>();
			var borders = tblPr?.TableBorders;
			var tableStyle = tblPr?.TableStyle?.Val?.Value;
			if (borders is null && tableStyle is not null)
				foreach (var st in StyleChain(tableStyle))
					borders = st.StyleTableProperties?.TableBorders ?? borders;
			hasBorders = borders is not null && borders.ChildElements.Any(b =>
			{
				var v = Attr(b, "val");
				return v != "nil" && v != "none";
			});
			// Gitter-Tabellenstile ohne gefundene Rahmen trotzdem umrahmt darstellen.
			if (tableStyle is not null && borders is null
				&& (tableStyle.Contains("Grid", StringComparison.OrdinalIgnoreCase) || tableStyle.Contains("Gitter", StringComparison.OrdinalIgnoreCase) || tableStyle.Contains("raster", StringComparison.OrdinalIgnoreCase)))
				hasBorders = true;
			string? borderColor = borders?.ChildElements.Select(b => Attr(b, "color")).FirstOrDefault(c => c is not null && c != "auto");
			var borderBrush = FlowFactory.Brush(borderColor is not null && TryColor(borderColor, out var bc) ? bc : 0);
			// The first side with a size is used for every cell. The default is 4 (half a point),
			// and dividing by 8 turns eighths of a point into points before the conversion to DIP.
			borderSize = borders?.ChildElements.Select(b => Num(b, "sz")).FirstOrDefault(s => s is not null) ?? 4;
			borderSize = borderSize / 8 * Units.DipPerPoint;

			var group = new TableRowGroup();
			table.RowGroups.Add(group);
			// Zellen der vorigen Zeile für Zusammenführung indiziert.
			var prev = new Dictionary<int, TableCell>();
			foreach (var row in t.Elements<TableRow>())
			{
				var tr = new T.TableRow();
				group.Rows.Add(tr);
				// gridBefore skips the leading grid columns that have no cell, so merges are
				// looked up at the right column.
				var col = row.TableRowProperties?.GetFirstChild<GridBefore>()?.Val?.Value ?? 0;
				foreach (var cell in row.Elements<RDoc.TableCell>())
				{
					var tcPr = cell.TableCellProperties;
					var span = tcPr?.GridSpan?.Val?.Value ?? 1;
					var vm = tcPr?.VerticalMerge;
					// A vMerge without a value means "continue". The cell is not created, the
					// first cell above grows by one row, and the column advances past the span.
					// The entry stays, so the merge can continue over further rows.
					if (vm is not null && (vm.Val is null || vm.Val.Value == MergedCellValues.Continue))
					{
						// Fortsetzung: Rowspan der Kopfzelle erhöhen.
						if (prev.TryGetValue(col, out var head)) head.RowSpan++;
						col += span;
						continue;
					}

					var tc = new TableCell { ColumnSpan = span, Padding = new Thickness(7, 2, 7, 2) };
					// Each cell draws half the border width, so with CellSpacing 0 two
					// neighbouring cells together draw the full width.
					if (hasBorders) { tc.BorderBrush = borderBrush; tc.BorderThickness = new Thickness(Math.Max(0.5, borderSize) / 2); }
					var b = tcPr?.TableCellBorders;
					if (b is not null)
					{
						double Bd(OpenXmlElement? e)
						{
							// A side missing from the cell's own borders falls back to the table
							// border, or to none if the table has no borders.
							if (e is null) return hasBorders ? Math.Max(0.5, borderSize) / 2 : 0;
							var v = Attr(e, "val");
							if (v == "nil" || v == "none") return 0;
							return Math.Max(0.5, (Num(e, "sz") ?? 4) / 8 * Units.DipPerPoint) / 2;
						}
						tc.BorderThickness = new Thickness(Bd((OpenXmlElement?)b.LeftBorder ?? b.StartBorder),
							Bd(b.TopBorder), Bd((OpenXmlElement?)b.RightBorder ?? b.EndBorder),
							Bd(b.BottomBorder));
						if (tc.BorderBrush is null) tc.BorderBrush = borderBrush;
					}
					var shd = tcPr?.Shading?.Fill?.Value;
					if (shd is not null && shd != "auto" && TryColor(shd, out var sc)) tc.Background = FlowFactory.Brush(sc);

					// Zellinhalt als Blockfolge, Absatzstil bleibt je Absatz.
					ReadBlocks(cell.ChildElements.Where(x => x is not TableCellProperties), tc.Blocks);
					if (tc.Blocks.Count == 0) tc.Blocks.Add(new Paragraph());
					// Große untere Absatzabstände entfallen in Zellen.
					foreach (var p in tc.Blocks.OfType<Paragraph>())
						if (p.Margin.Bottom > 4) p.Margin = new Thickness(p.Margin.Left, p.Margin.Top, p.Margin.Right, 0);
					tr.Cells.Add(tc);

					// Only a restarting cell opens a merge at this column. Any other cell created
					// at this column ends the merge.
					if (vm is not null && vm.Val?.Value == MergedCellValues.Restart) prev[col] = tc;
					else prev.Remove(col);
					col += span;
				}
			}
			return table;
		}

		/// <summary>
		/// Field state for one paragraph. InInstruction hides text and tabs while a field
		/// instruction is being read. Depth counts nested Begin elements.
		/// </summary>
		private sealed class FieldState
		{
			public int Depth;
			public bool InInstruction;
		}
	}
}
