/*
 * Converts one opened Word package into a WPF FlowDocument plus page and metadata settings, and
 * collects warnings, each reported once, for content it cannot show. Read runs the loaders first
 * (theme fonts, default and style formats, numbering levels, the last section's page setup with
 * header and footer text, package properties) because the body pass depends on their tables. The
 * body pass walks block elements and turns each Word paragraph into one or more WPF paragraphs
 * through the inline and run readers. It groups numbered paragraphs into nested WPF lists and
 * converts tables cell by cell through the same block reader. Formats are layered by cloning a
 * base RunFmt or ParaFmt and merging the style chain and direct properties over it. Page breaks
 * travel as null entries in paragraph lists and, when printing, as a pending flag carried to the
 * next paragraph.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using RalsaTia.Core.Model;
using BlockCollection = System.Windows.Documents.BlockCollection;
using FontFamily = System.Windows.Media.FontFamily;
using InlineCollection = System.Windows.Documents.InlineCollection;
using InlineUIContainer = System.Windows.Documents.InlineUIContainer;
using ListItem = System.Windows.Documents.ListItem;
using M = DocumentFormat.OpenXml.Math;
using Paragraph = System.Windows.Documents.Paragraph;
using Style = DocumentFormat.OpenXml.Wordprocessing.Style;
using TableColumn = System.Windows.Documents.TableColumn;
using TextAlignment = System.Windows.TextAlignment;

namespace RalsaTia.Core.Docx;

public static partial class DocxReader
{
    /// <summary>Zustand beim Lesen eines einzelnen Dokuments.</summary>
    private sealed class ReadContext
    {
        /// <summary>
        /// Keeps complex-field state across all runs of one paragraph, because a field's begin,
        /// instruction, separator and end usually sit in different runs. ReadParagraph creates one
        /// instance per paragraph.
        /// </summary>
        private sealed class FieldState
        {
            public int Depth;
            /// <summary>
            /// True from a Begin field char until the next Separate or End. Text, tabs and breaks
            /// met in that span belong to the instruction and are dropped, so only the cached
            /// result after Separate is shown.
            /// </summary>
            public bool InInstruction;
        }

        private readonly WordprocessingDocument _pkg;
        private readonly bool _forPrint;
        private readonly MainDocumentPart _main;
        /// <summary>
        /// Every style in styles.xml, keyed by style id. StyleChain follows basedOn links through
        /// this map, so LoadStyles must fill it before any body content is read.
        /// </summary>
        private readonly Dictionary<string, Style> _styles = new();
        /// <summary>
        /// Filled by LoadNumbering. Several numIds share one level dictionary instance when they
        /// point to the same abstract definition.
        /// </summary>
        private readonly Dictionary<int, Dictionary<int, ListLevel>> _numbering = new(); // numId → Ebene → Format
        /// <summary>
        /// Cloned as the base run format of every paragraph. Its font and size also set the
        /// document default font in Read.
        /// </summary>
        private readonly RunFmt _defaultRun = new();   // DocDefaults + Standard-Stil
        /// <summary>
        /// EffectivePara clones this for each paragraph and clears any numbering it carries.
        /// </summary>
        private readonly ParaFmt _defaultPara = new();
        private OpenXmlPart _currentPart;            // Part, dessen r:id aufgelöst wird
        private bool _pendingPageBreak;              // Seitenumbruch vor dem nächsten Absatz (nur fürs Drucken)
        /// <summary>
        /// Fallback theme fonts for runs that name a theme font when the package has no theme part
        /// or no Latin typeface. LoadTheme overwrites them.
        /// </summary>
        private string _minorFont = "Calibri";
        private string _majorFont = "Calibri Light";
        /// <summary>
        /// Filled by the loaders, passed to FlowFactory when the document and fallback paragraph
        /// are created, and returned in the result.
        /// </summary>
        private readonly DocumentSettings _settings = new();
        /// <summary>
        /// _warnings keeps the order in which warnings first appear, and _warned rejects repeats. A
        /// warning raised per image or per run is therefore reported once.
        /// </summary>
        private readonly List<string> _warnings = new();
        private readonly HashSet<string> _warned = new();

        /// <summary>
        /// Throws InvalidDataException when the package has no main document part, so every other
        /// member can rely on _main.
        /// </summary>
        public ReadContext(WordprocessingDocument pkg, bool forPrint)
        {
            _pkg = pkg;
            _forPrint = forPrint;
            _main = pkg.MainDocumentPart ?? throw new InvalidDataException("Die Datei enthält kein Word-Dokument.");
            // Hyperlink and image relationship ids are resolved against this part.
            _currentPart = _main;
        }

        private void Warn(string text)
        {
            if (_warned.Add(text)) _warnings.Add(text);
        }
        /// <summary>
        /// The order matters: theme fonts must exist before ResolveFont runs, and styles, numbering
        /// and section settings must be loaded before the document is created from _settings and
        /// the body is read.
        /// </summary>
        public DocumentReadResult Read()
        {
            LoadTheme();
            LoadStyles();
            LoadNumbering();
            ReadSection();
            ReadCoreProperties();
            // Falls back to Calibri when the defaults set neither an explicit font nor a theme
            // font. A theme font resolves through the values set by LoadTheme.
            _settings.DefaultFont = ResolveFont(_defaultRun) ?? "Calibri";
            // Without a sz in the defaults, the settings keep their own default size.
            if (_defaultRun.SizeHp is { } hp) _settings.DefaultFontSize = Units.HalfPointsToDip(hp);

            var flow = FlowFactory.CreateDocument(_settings);
            // Cleared so the document holds only the blocks read from the body.
            flow.Blocks.Clear();
            var body = _main.Document?.Body;
            if (body != null) ReadBlocks(body.ChildElements, flow.Blocks);
            // A body with no readable blocks, or no body at all, still yields one empty paragraph,
            // so the result is never an empty document.
            if (flow.Blocks.Count == 0) flow.Blocks.Add(FlowFactory.CreateParagraph(_settings));

            var result = new DocumentReadResult { Document = flow, Settings = _settings };
            result.Warnings.AddRange(_warnings);
            return result;
        }

        /// <summary>Schriftschemata aus theme1.xml (minor = Grundschrift, major = Überschriften).</summary>
        private void LoadTheme()
        {
            // Only the Latin typefaces are read. A missing or empty typeface keeps the Calibri
            // defaults.
            var fonts = _main.ThemePart?.Theme?.ThemeElements?.FontScheme;
            var minor = fonts?.MinorFont?.LatinFont?.Typeface?.Value;
            if (!string.IsNullOrEmpty(minor)) _minorFont = minor!;
            var major = fonts?.MajorFont?.LatinFont?.Typeface?.Value;
            if (!string.IsNullOrEmpty(major)) _majorFont = major!;
        }

        /// <summary>Dokumentenvorgaben und Absatzformatvorlagen einlesen.</summary>
        private void LoadStyles()
        {
            var styles = _main.StyleDefinitionsPart?.Styles;
            if (styles == null) return;
            var dd = styles.DocDefaults;
            // DocDefaults are merged first and the default paragraph style over them, so the
            // style's values win in _defaultRun and _defaultPara.
            MergeRun(_defaultRun, dd?.RunPropertiesDefault?.RunPropertiesBaseStyle);
            MergePara(_defaultPara, dd?.ParagraphPropertiesDefault?.ParagraphPropertiesBaseStyle);
            // A later style with the same id overwrites an earlier one, and styles without an id
            // are skipped.
            foreach (var s in styles.Elements<Style>())
                if (s.StyleId?.Value is { } id) _styles[id] = s;
            // Standard-Absatzstil anwenden
            var std = styles.Elements<Style>().FirstOrDefault(s =>
                s.Type?.Value == StyleValues.Paragraph && (s.Default?.Value ?? false));
            // Only the first paragraph style marked default is merged, and only its own
            // properties; its basedOn chain is not followed here.
            if (std != null)
            {
                MergeRun(_defaultRun, std.StyleRunProperties);
                MergePara(_defaultPara, std.StyleParagraphProperties);
            }
        }

        /// <summary>Die basedOn-Vorfahren eines Stils (anwenden: Wurzel zuerst).</summary>
        private IEnumerable<Style> StyleChain(string? id)
        {
            // Walks basedOn links upward and inserts each style at the front, so the list runs
            // root first and later merges let derived styles win. Example: Heading1 basedOn Normal
            // gives [Normal, Heading1]. The seen set stops a cycle A→B→A after A and B. An unknown
            // id ends the walk, and a null id gives an empty list.
            var list = new List<Style>();
            var seen = new HashSet<string>();
            while (id != null && seen.Add(id) && _styles.TryGetValue(id, out var s))
            {
                list.Insert(0, s);
                id = s.BasedOn?.Val?.Value;
            }
            return list;
        }

        /// <summary>numbering.xml: Abstrakte Nummerierungen + Nummerierungsinstanzen.</summary>
        private void LoadNumbering()
        {
            // Runs in two passes. Abstract definitions are collected first, then each numbering
            // instance is bound to the level table of its abstract definition. Instances that
            // point to an unknown abstract id are left out, so LevelFor gives them a default
            // bullet level.
            var num = _main.NumberingDefinitionsPart?.Numbering;
            if (num == null) return;
            var abstractDefs = new Dictionary<int, Dictionary<int, ListLevel>>();
            foreach (var an in num.Elements<AbstractNum>())
            {
                if (an.AbstractNumberId?.Value is not { } anid) continue;
                var levels = new Dictionary<int, ListLevel>();
                foreach (var lvl in an.Elements<Level>())
                {
                    // A level without ilvl is stored as level 0 and replaces any earlier level 0
                    // of the same definition.
                    var ilvl = lvl.LevelIndex?.Value ?? 0;
                    var ind = lvl.PreviousParagraphProperties?.Indentation;
                    // Defaults are bullet format, "•" and start 1. Indents come from the level's
                    // ind (left, else start) in twips, parsed with the current culture. They stay
                    // null when missing or unparseable.
                    levels[ilvl] = new ListLevel
                    {
                        Format = lvl.NumberingFormat?.Val?.InnerText ?? "bullet",
                        Text = lvl.LevelText?.Val?.Value ?? "•",
                        Start = lvl.StartNumberingValue?.Val?.Value ?? 1,
                        IndLeft = double.TryParse(ind?.Left?.Value ?? ind?.Start?.Value, out var l) ? l : null,
                        Hanging = double.TryParse(ind?.Hanging?.Value, out var h) ? h : null
                    };
                }
                abstractDefs[anid] = levels;
            }
            foreach (var ni in num.Elements<NumberingInstance>())
            {
                if (ni.NumberID?.Value is not { } id) continue;
                if (ni.AbstractNumId?.Val?.Value is { } aid && abstractDefs.TryGetValue(aid, out var lv))
                    _numbering[id] = lv;
            }
        }

        /// <summary>
        /// Returns a new default level (bullet, start 1, no indents) when the numId or level is
        /// unknown, so callers never receive null.
        /// </summary>
        private ListLevel LevelFor(int numId, int ilvl) =>
            _numbering.TryGetValue(numId, out var levels) && levels.TryGetValue(ilvl, out var l)
                ? l : new ListLevel();

        /// <summary>
        /// An explicit font name wins. A theme name starting with "major" maps to the heading font
        /// and any other theme name to the body font. Null means neither is set.
        /// </summary>
        private string? ResolveFont(RunFmt f)
        {
            if (f.Font != null) return f.Font;
            if (f.FontTheme != null)
                return f.FontTheme.StartsWith("major", StringComparison.OrdinalIgnoreCase) ? _majorFont : _minorFont;
            return null;
        }

        /// <summary>Seitenaufbau: Größe, Ränder, Kopf- und Fußzeile.</summary>
        private void ReadSection()
        {
            // Prefers the last sectPr that is a direct child of the body, otherwise the last one
            // nested anywhere below it. This one section's page setup is applied to the whole
            // document.
            var sect = _main.Document?.Body?.Elements<SectionProperties>().LastOrDefault()
                       ?? _main.Document?.Body?.Descendants<SectionProperties>().LastOrDefault();
            if (sect == null) return;
            var size = sect.GetFirstChild<PageSize>();
            // The page size is taken only when both width and height are present, so a
            // half-specified pgSz keeps the defaults.
            if (size?.Width?.Value is { } w && size.Height?.Value is { } hgt)
            {
                _settings.PageWidth = Units.TwipsToDip(w);
                _settings.PageHeight = Units.TwipsToDip(hgt);
            }
            if (sect.GetFirstChild<PageMargin>() is { } m)
            {
                if (m.Left?.Value is { } l) _settings.MarginLeft = Units.TwipsToDip(l);
                if (m.Right?.Value is { } r) _settings.MarginRight = Units.TwipsToDip(r);
                // Math.Abs turns a negative top or bottom margin into its size, e.g. -1440 twips
                // counts as 1440.
                if (m.Top?.Value is { } t) _settings.MarginTop = Units.TwipsToDip(Math.Abs(t));
                if (m.Bottom?.Value is { } b) _settings.MarginBottom = Units.TwipsToDip(Math.Abs(b));
            }

            // Kopfzeile
            var hdrRef = sect.Elements<HeaderReference>()
                .FirstOrDefault(r => r.Type == null || r.Type.Value == HeaderFooterValues.Default)?.Id?.Value;
            // Only the default header and footer (type default, or no type) are used; first-page
            // and even-page variants are skipped. If the relationship is not a header part, the
            // header text stays unset.
            if (hdrRef != null && _main.GetPartById(hdrRef) is HeaderPart hp && hp.Header != null)
            {
                var (text, align) = PlainText(hp.Header);
                _settings.HeaderText = text;
                _settings.HeaderAlign = align;
            }
            // The footer follows the same selection rule as the header.
            var ftrRef = sect.Elements<FooterReference>()
                .FirstOrDefault(r => r.Type == null || r.Type.Value == HeaderFooterValues.Default)?.Id?.Value;
            if (ftrRef != null && _main.GetPartById(ftrRef) is FooterPart fp && fp.Footer != null)
            {
                var (text, align) = PlainText(fp.Footer);
                _settings.FooterText = text;
                _settings.FooterAlign = align;
            }
        }

        /// <summary>
        /// Kopf-/Fußzeilentext mit der Ausrichtung des ersten nichtleeren Absatzes. Bekannte
        /// Felder werden als Platzhalter ({SEITE}, {DATUM} …) geschrieben, Tabulatoren bleiben erhalten.
        /// </summary>
        private static (string Text, HeaderFooterAlign Align) PlainText(OpenXmlElement root)
        {
            // Each w:p found anywhere under the root becomes one line, and the lines are joined
            // with "\n".
            var lines = new List<string>();
            var align = HeaderFooterAlign.Left;
            var first = true;
            foreach (var p in root.Descendants<DocumentFormat.OpenXml.Wordprocessing.Paragraph>())
            {
                var sb = new System.Text.StringBuilder();
                // inField and instr are reset for each paragraph, so a field split across
                // paragraphs is not joined.
                var inField = false;
                var instr = "";
                foreach (var node in p.Descendants())
                {
                    switch (node)
                    {
                        case FieldChar fc:
                            if (fc.FieldCharType?.Value == FieldCharValues.Begin) { inField = true; instr = ""; break; }
                            // Separate writes the placeholder of a known instruction and leaves
                            // the instruction part, so the result text that follows is checked by
                            // the Text case below.
                            if (fc.FieldCharType?.Value == FieldCharValues.Separate)
                            { inField = false; sb.Append(FieldPlaceholder(instr) ?? ""); break; }
                            // instr is cleared only at End, so a known field's cached result text
                            // (such as "3") is suppressed until then. Results of unknown fields
                            // stay visible. A field with no separator emits its placeholder here.
                            if (fc.FieldCharType?.Value == FieldCharValues.End)
                            { if (inField) sb.Append(FieldPlaceholder(instr) ?? ""); inField = false; instr = ""; }
                            break;
                        // Instruction text may be split over several instrText elements, and the
                        // pieces are concatenated.
                        case FieldCode code: if (inField) instr += code.Text; break;
                        case SimpleField sf: // Feld in einem einzigen Element (mit oder ohne Ergebnis)
                            // A fldSimple yields its placeholder when the instruction is known,
                            // otherwise its whole inner text.
                            sb.Append(FieldPlaceholder(sf.Instruction?.Value ?? "") ?? sf.InnerText); break;
                        case Text t:
                            // The ancestor check keeps text inside a fldSimple from being written
                            // a second time after the SimpleField case above.
                            if (!inField && FieldPlaceholder(instr) == null
                                    && t.Ancestors<SimpleField>().FirstOrDefault() == null)
                                sb.Append(t.Text);
                            break;
                        case TabChar: if (!inField) sb.Append('\t'); break;
                    }
                }
                var line = sb.ToString();
                // Blank paragraphs are dropped only before the first kept line, and the final
                // Trim('\n') removes empty trailing ones. Example: paragraphs "", "Page {SEITE}",
                // "" give "Page {SEITE}".
                if (line.Trim().Length == 0 && lines.Count == 0) continue;
                // Alignment comes only from the first kept paragraph: center, right or end, and
                // Left for anything else.
                if (first)
                {
                    var j = p.ParagraphProperties?.Justification?.Val?.InnerText;
                    align = j switch
                    {
                        "center" => HeaderFooterAlign.Center,
                        "right" or "end" => HeaderFooterAlign.Right,
                        _ => HeaderFooterAlign.Left
                    };
                    first = false;
                }
                lines.Add(line);
            }
            return (string.Join("\n", lines).Trim('\n'), align);
        }

        /// <summary>Feld ohne bekanntes Ergebnis – wird als Platzhalter angezeigt.</summary>
        private static string? FieldPlaceholder(string instr) =>
            instr.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()?.ToUpperInvariant() switch
            {
                "PAGE" => "{SEITE}",
                "NUMPAGES" or "SECTIONPAGES" => "{SEITEN}",
                "DATE" or "TIME" or "SAVEDATE" or "CREATEDATE" => "{DATUM}",
                "FILENAME" => "{DATEI}",
                _ => null
            };

        /// <summary>
        /// Missing package properties become empty strings, so these four settings never hold null.
        /// </summary>
        private void ReadCoreProperties()
        {
            var p = _pkg.PackageProperties;
            _settings.Title = p.Title ?? "";
            _settings.Author = p.Creator ?? "";
            _settings.Subject = p.Subject ?? "";
            _settings.Keywords = p.Keywords ?? "";
        }

        /// <summary>Liest die Absätze in einen FlowDocument-Blockcontainer.</summary>
        private void ReadBlocks(IEnumerable<OpenXmlElement> elements, BlockCollection target)
        {
            // The list state is local to one call. Each recursive call for a table cell, content
            // control or custom XML block starts with no open list, and the outer lists stay open
            // behind it.
            var lists = new List<OpenList>();     // offene Listen je Ebene
            int? listNum = null;                  // numId der offenen Liste
            foreach (var child in elements)
            {
                switch (child)
                {
                    case DocumentFormat.OpenXml.Wordprocessing.Paragraph p:
                        // One Word paragraph may expand to several WPF paragraphs, with a null
                        // entry marking a page break between them.
                        var pf = EffectivePara(p);
                        var paras = ReadParagraph(p, pf);
                        // numId 0 means no numbering, so only positive ids put a paragraph into a
                        // list.
                        var numbered = pf.NumId is > 0;
                        for (var i = 0; i < paras.Count; i++)
                        {
                            var para = paras[i];
                            // A page break closes the open lists, so numbering after the break
                            // starts in a new WPF list.
                            if (para == null)                       // vorausgehender Seitenumbruch
                            {
                                CloseLists(lists); listNum = null;
                                AddPageBreak(target);
                                continue;
                            }
                            // A break pending from AddPageBreak is applied here. In print mode it
                            // becomes BreakPageBefore on this paragraph; otherwise a page-break
                            // block is inserted before it and the lists are closed.
                            if (_pendingPageBreak && !_forPrint)
                            {
                                CloseLists(lists); listNum = null;
                                target.Add(FlowFactory.CreatePageBreak());
                                _pendingPageBreak = false;
                            }
                            else if (_pendingPageBreak)
                            {
                                para.BreakPageBefore = true;
                                _pendingPageBreak = false;
                            }
                            // Only the first piece of a split paragraph joins the list, also when
                            // a leading page-break-before marker comes first. Pieces after an
                            // in-paragraph page break are added as plain blocks.
                            if (numbered && (i == 0 || i == 1 && paras[0] == null))
                            {
                                var listId = pf.NumId!.Value;
                                // Levels are clamped to 0..8, e.g. ilvl 12 becomes 8 and -1
                                // becomes 0.
                                var ilvl = Math.Clamp(pf.Ilvl ?? 0, 0, 8);
                                // A different numId closes the current lists, so two numberings
                                // never share a WPF list even when they are adjacent.
                                if (listNum != listId) { CloseLists(lists); listNum = listId; }
                                AddToList(target, lists, listId, ilvl, para);
                            }
                            else
                            {
                                // A paragraph without numbering ends the list. Later pieces of a
                                // numbered paragraph are added as plain blocks and leave the lists
                                // open.
                                if (!numbered) { CloseLists(lists); listNum = null; }
                                target.Add(para);
                            }
                        }
                        break;
                    case Table t:
                        // Tables end any open list.
                        CloseLists(lists); listNum = null;
                        target.Add(ReadTable(t));
                        break;
                    case SdtBlock sdt:          // Inhaltssteuerelement
                        // Content controls and custom XML are transparent, and their children are
                        // read into the same target.
                        if (sdt.SdtContentBlock != null) ReadBlocks(sdt.SdtContentBlock.ChildElements, target);
                        break;
                    case CustomXmlBlock cx:
                        ReadBlocks(cx.ChildElements, target);
                        break;
                    case SectionProperties or BookmarkStart or BookmarkEnd or ProofError or PermStart or PermEnd:
                        break;                   // bewusst ignoriert
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// In print mode the break moves onto the next paragraph through _pendingPageBreak;
        /// otherwise a page-break block is added at once. A break with no following paragraph stays
        /// pending and adds nothing.
        /// </summary>
        private void AddPageBreak(BlockCollection target)
        {
            if (_forPrint) _pendingPageBreak = true;
            else target.Add(FlowFactory.CreatePageBreak());
        }

        /// <summary>
        /// Clearing only forgets which lists are open; the WPF lists already added stay in the
        /// target.
        /// </summary>
        private static void CloseLists(List<OpenList> lists) => lists.Clear();

        /// <summary>Hängt einen Listenabsatz an die passende Ebene oder erzeugt sie verschachtelt.</summary>
        private void AddToList(BlockCollection target, List<OpenList> lists, int numId, int ilvl, Paragraph para)
        {
            // Auf die Zielebene zurückgehen / eine neue öffnen
            while (lists.Count > 0 && lists[^1].Level > ilvl)
                lists.RemoveAt(lists.Count - 1);
            // Deeper levels are popped first, and a new list opens when none is open or the top
            // one is shallower. Example: with open levels [0,1], ilvl 0 pops level 1 and appends
            // to level 0. With [0], ilvl 2 nests a new list recorded as level 2, with no level-1
            // list between.
            if (lists.Count == 0 || lists[^1].Level < ilvl)
            {
                // The marker style, start number and indents come from the level for this numId
                // and ilvl.
                var def = LevelFor(numId, ilvl);
                var list = new System.Windows.Documents.List
                {
                    MarkerStyle = MarkerFor(def),
                    StartIndex = Math.Max(1, def.Start),
                    // Einzug und Abstand in DIP: die Nummer steht im Padding links vom
                    // Textanfang; die Breite folgt dem hängenden Einzug
                    Margin = new Thickness(0),
                    Padding = new Thickness(Math.Max(18, Units.TwipsToDip(def.Hanging ?? 360) + 6), 0, 0, 0)
                };
                // Only a top-level list gets a left margin: the level's left indent (720 twips
                // when unset) minus the marker padding, not below 0.
                if (lists.Count == 0)
                {
                    var left = Units.TwipsToDip(def.IndLeft ?? 720) - list.Padding.Left;
                    list.Margin = new Thickness(Math.Max(0, left), 0, 0, 0);
                    target.Add(list);
                }
                else
                {
                    // verschachtelt: in den letzten Eintrag der übergeordneten Liste
                    var parentList = lists[^1].List;
                    // A nested list goes into the parent's last item. If the parent has no items
                    // yet, an empty item is created to hold it.
                    var parentItem = parentList.ListItems.LastListItem;
                    if (parentItem == null) { parentItem = new ListItem(); parentList.ListItems.Add(parentItem); }
                    parentItem.Blocks.Add(list);
                }
                lists.Add(new OpenList { List = list, Level = ilvl });
            }
            // The paragraph's left margin and first-line indent are cleared because the list
            // margin and padding now carry the indentation. Top, right and bottom spacing stay.
            para.Margin = new Thickness(0, para.Margin.Top, para.Margin.Right, para.Margin.Bottom);
            para.TextIndent = 0;
            lists[^1].List.ListItems.Add(new ListItem(para));
        }

        /// <summary>
        /// Numbered formats map to WPF marker styles. Any other format is treated as a bullet whose
        /// level text picks circle, square or box, and unknown text gets a disc.
        /// </summary>
        private static TextMarkerStyle MarkerFor(ListLevel l) =>
            l.Format switch
            {
                "decimal" or "ordinal" or "decimalZero" => TextMarkerStyle.Decimal,
                "lowerLetter" => TextMarkerStyle.LowerLatin,
                "upperLetter" => TextMarkerStyle.UpperLatin,
                "lowerRoman" => TextMarkerStyle.LowerRoman,
                "upperRoman" => TextMarkerStyle.UpperRoman,
                "none" => TextMarkerStyle.None,
                _ => l.Text switch           // Aufzählungszeichen nach Grafikzeichenfont
                {
                    "o" => TextMarkerStyle.Circle,
                    "\uF0A7" or "▪" or "■" => TextMarkerStyle.Square,
                    "\uF0FC" or "✓" => TextMarkerStyle.Box,
                    _ => TextMarkerStyle.Disc
                }
            };

        /// <summary>Effektiver Absatzstil: DocDefaults → Absatzformatvorlage → Direktattribute.</summary>
        private ParaFmt EffectivePara(DocumentFormat.OpenXml.Wordprocessing.Paragraph p)
        {
            // eff holds only the paragraph's direct properties. They supply its style id and
            // numbering before the layered result is built in def.
            var eff = new ParaFmt();
            MergePara(eff, p.ParagraphProperties);
            // def starts from a clone, so _defaultPara stays unchanged between paragraphs.
            var def = _defaultPara.Clone();
            def.NumId = def.Ilvl = null;  // sonst erbt jeder Absatz die Listennummerierung des Standardstils
            var styleId = eff.StyleId;
            // The style chain is merged root first so derived styles win, and numbering set by a
            // style is kept.
            foreach (var s in StyleChain(styleId))
                MergePara(def, s.StyleParagraphProperties);
            // Listennummerierung: Einzüge der Ebene übernehmen
            if ((eff.NumId ?? def.NumId) is { } nid && nid > 0)
            {
                // Direct numbering wins over style numbering. The level's indents override the
                // style's but not the paragraph's own ind, which is merged next. Example: style
                // left 0 and level left 720 give 720, and a direct left of 360 gives 360.
                var lvl = LevelFor(nid, eff.Ilvl ?? def.Ilvl ?? 0);
                def.IndLeft = lvl.IndLeft ?? def.IndLeft;
                def.Hanging = lvl.Hanging ?? def.Hanging;
            }
            // Direct properties are merged last, so they win over defaults, style and list level.
            MergePara(def, p.ParagraphProperties);
            // Makes the result's StyleId exactly the paragraph's own pStyle, or null when it has
            // none, whatever the merged styles contained.
            def.StyleId = styleId;
            return def;
        }

        /// <summary>Grundformat der Zeichen eines Absatzes (Vorgaben + Absatzformatvorlage).</summary>
        private RunFmt ParagraphRunBase(ParaFmt pf)
        {
            // Run defaults are cloned, then the paragraph style's run properties are merged root
            // first.
            var f = _defaultRun.Clone();
            foreach (var s in StyleChain(pf.StyleId)) MergeRun(f, s.StyleRunProperties);
            return f;
        }

        /// <summary>Erzeugt aus einem DOCX-Absatz einen oder – per null-Markierung – mehrere FlowDocument-Absätze.</summary>
        private List<Paragraph?> ReadParagraph(DocumentFormat.OpenXml.Wordprocessing.Paragraph p, ParaFmt pf)
        {
            // The result holds a leading null when pageBreakBefore is set, then the first
            // paragraph. ReadInlines appends a null and a new paragraph for each page break inside
            // the runs.
            var result = new List<Paragraph?>();
            var baseRun = ParagraphRunBase(pf);
            if (pf.PageBreakBefore == true) result.Add(null);

            var para = CreateParagraph(pf, baseRun);
            result.Add(para);
            // One FieldState serves the whole paragraph, so a field spread over several runs keeps
            // its state between them.
            var field = new FieldState();
            // para is passed by ref and moved to the newest paragraph after each page break; the
            // list already holds every piece.
            ReadInlines(p.ChildElements, para.Inlines, baseRun, null, ref para, result, pf, field);

            // leere Absätze direkt neben einem Seitenumbruch verwerfen
            if (result.Contains(null))
            {
                // The backward scan removes empty paragraphs next to a page-break marker. Example:
                // "A" then a page break gives [P("A"), null, P()], and the empty P() goes, leaving
                // [P("A"), null]. An empty paragraph with pageBreakBefore, [null, P()], becomes
                // [null].
                for (var i = result.Count - 1; i >= 0; i--)
                {
                    if (result[i] is { } q && IsEmpty(q))
                        if ((i > 0 && result[i - 1] == null) || (i + 1 < result.Count && result[i + 1] == null))
                            result.RemoveAt(i);
                }
            }
            return result;
        }

        /// <summary>
        /// A paragraph counts as empty when it has no inlines, or only Runs with empty text and
        /// Spans (hyperlinks included) without children. A LineBreak or image makes it non-empty.
        /// </summary>
        private static bool IsEmpty(Paragraph para) =>
            para.Inlines.All(i => i is System.Windows.Documents.Run r && string.IsNullOrEmpty(r.Text)
                || i is System.Windows.Documents.Span { Inlines.Count: 0 });

        /// <summary>Absatz mit seiner Absatzformatierung anlegen.</summary>
        private Paragraph CreateParagraph(ParaFmt pf, RunFmt baseRun)
        {
            var para = new Paragraph();
            // FlowFactory matches the Word style's display name, or the id when there is no name.
            // Any match other than Normal is stored in Tag.
            var pl = FlowFactory.FindStyleByWordName(pf.StyleId == null ? null : StyleName(pf.StyleId));
            if (pl != null && pl.Id != "Normal") para.Tag = pl.Id;

            // both and distribute give Justify; start, unknown or missing values give Left.
            para.TextAlignment = pf.Jc switch
            {
                "center" => TextAlignment.Center,
                "right" or "end" => TextAlignment.Right,
                "both" or "distribute" => TextAlignment.Justify,
                _ => TextAlignment.Left
            };

            // Einzüge in DIP; übergroße Werte begrenzen.
            double Safe(double? twips) => Math.Clamp(Units.TwipsToDip(twips ?? 0), -2000, 2000);
            // Safe converts twips to DIP and clamps the result to ±2000 DIP. A missing value
            // counts as 0.
            var left = Safe(pf.IndLeft);
            var right = Safe(pf.IndRight);
            // Abstände nie negativ übernehmen
            var before = Math.Max(0, Safe(pf.Before));
            var after = Math.Max(0, Safe(pf.After));
            // Negative left and right indents, and negative spacing before or after, become 0.
            para.Margin = new Thickness(Math.Max(0, left), before, Math.Max(0, right), after);
            // firstLine gives a positive first-line indent and hanging a negative one. MergePara
            // keeps at most one of them set.
            if (pf.FirstLine != null) para.TextIndent = Safe(pf.FirstLine);
            else if (pf.Hanging != null) para.TextIndent = -Safe(pf.Hanging);
            if (pf.KeepNext == true) para.KeepWithNext = true;

            // Auto line spacing uses the base run size, or 22 half points when no size is known.
            var sizeDip = Units.HalfPointsToDip(baseRun.SizeHp ?? 22);
            if (pf.Line is { } ln)
            {
                if (pf.LineRule is "exact" or "atLeast") para.LineHeight = Math.Clamp(Units.TwipsToDip(ln), 1, 500);
                else if (Math.Abs(ln - 240) > 1) // 240 = einfacher Abstand → Standardwert
                    para.LineHeight = Math.Clamp(sizeDip * 1.17 * ln / 240, 1, 500);
            }

            if (pf.Shading != null && TryColor(pf.Shading, out var sh))
                para.Background = FlowFactory.Brush(sh);

            // Each present side gets a border whose width comes from BorderWidth. One brush serves
            // all sides, taken from the first present of bottom, top, left and right; the if
            // guarantees one exists. It is black when that color is not six hex digits. Bordered
            // sides get 4 DIP of horizontal or 2 DIP of vertical padding.
            if (pf.BTop != null || pf.BBottom != null || pf.BLeft != null || pf.BRight != null)
            {
                para.BorderThickness = new Thickness(BorderWidth(pf.BLeft), BorderWidth(pf.BTop), BorderWidth(pf.BRight), BorderWidth(pf.BBottom));
                var any = pf.BBottom ?? pf.BTop ?? pf.BLeft ?? pf.BRight!.Value;
                para.BorderBrush = FlowFactory.Brush(TryColor(any.Color, out var c) ? c : 0);
                para.Padding = new Thickness(para.BorderThickness.Left > 0 ? 4 : 0, para.BorderThickness.Top > 0 ? 2 : 0,
                    para.BorderThickness.Right > 0 ? 4 : 0, para.BorderThickness.Bottom > 0 ? 2 : 0);
            }
            // With isParagraph set, only font, size, weight, style and color are applied. The
            // paragraph shading set above is therefore not replaced by run backgrounds.
            ApplyRunFormat(para, baseRun, isParagraph: true);
            return para;
        }

        /// <summary>
        /// Gives the display name of a known style, otherwise the id itself.
        /// </summary>
        private string? StyleName(string id) => _styles.TryGetValue(id, out var s) ? s.StyleName?.Val?.Value ?? id : id;

        /// <summary>Liest Laufelemente eines Absatzes mit dem jeweils gerade gültigen Zeichenformat.</summary>
        private void ReadInlines(IEnumerable<OpenXmlElement> elements, InlineCollection target, RunFmt baseRun,
            Uri? link, ref Paragraph current, List<Paragraph?> paragraphs, ParaFmt pf, FieldState field)
        {
            foreach (var child in elements)
            {
                switch (child)
                {
                    case Run run:
                        // target is passed by ref. After a page break inside the run it points to
                        // the new paragraph's inlines, so later siblings in this call are added
                        // there.
                        ReadRun(run, ref target, baseRun, link, ref current, paragraphs, pf, field);
                        break;
                    case Hyperlink h:
                        Uri? uri = null;
                        // The r:id is looked up among the current part's hyperlink relationships.
                        // A link without a resolvable id is read as plain inline content.
                        if (h.Id?.Value is { } rid)
                            uri = _currentPart.HyperlinkRelationships.FirstOrDefault(x => x.Id == rid)?.Uri;
                        if (uri != null)
                        {
                            // Resolved links get a fixed blue and an underline, and a color set on
                            // the runs inside is applied to those runs.
                            var hl = new System.Windows.Documents.Hyperlink
                            {
                                NavigateUri = uri,
                                Foreground = FlowFactory.Brush(0x0563C1),
                                TextDecorations = TextDecorations.Underline
                            };
                            target.Add(hl);
                            ReadInlines(h.ChildElements, hl.Inlines, baseRun, uri, ref current, paragraphs, pf, field);
                        }
                        else
                            ReadInlines(h.ChildElements, target, baseRun, null, ref current, paragraphs, pf, field);
                        break;
                    case SimpleField sf: // Feldzeichen ohne Feldcodes (z. B. PAGE im Fuß)
                        ReadInlines(sf.ChildElements, target, baseRun, link, ref current, paragraphs, pf, field);
                        break;
                    case SdtRun sdt: // Inhaltssteuerelement (Tags, Datumsauswahl …)
                        if (sdt.SdtContentRun != null)
                            ReadInlines(sdt.SdtContentRun.ChildElements, target, baseRun, link, ref current, paragraphs, pf, field);
                        break;
                    // Tracked insertions are shown as ordinary text. Deleted runs match no case
                    // and are dropped.
                    case InsertedRun ins:
                        ReadInlines(ins.ChildElements, target, baseRun, link, ref current, paragraphs, pf, field);
                        break;
                    // smartTag is matched by its local name rather than by a typed class.
                    case OpenXmlElement smartTag when smartTag.LocalName == "smartTag":
                        ReadInlines(smartTag.ChildElements, target, baseRun, link, ref current, paragraphs, pf, field);
                        break;
                    case CustomXmlRun cx:
                        ReadInlines(cx.ChildElements, target, baseRun, link, ref current, paragraphs, pf, field);
                        break;
                    // Math is reduced to its inner text in italics, and the warning is recorded
                    // once.
                    case M.OfficeMath or M.Paragraph:
                        var em = new System.Windows.Documents.Run(child.InnerText) { FontStyle = System.Windows.FontStyles.Italic };
                        target.Add(em);
                        Warn("Formeln werden als einfacher Text angezeigt.");
                        break;
                }
            }
        }

        private void ReadRun(Run r, ref InlineCollection target, RunFmt baseRun, Uri? link, ref Paragraph current,
            List<Paragraph?> paragraphs, ParaFmt pf, FieldState field)
        {
            // A run's format is layered as paragraph base, then the character style chain (root
            // first), then the run's own rPr.
            var chain = baseRun.Clone();
            if (r.RunProperties?.RunStyle?.Val?.Value is { } cs)
                foreach (var s in StyleChain(cs)) MergeRun(chain, s.StyleRunProperties);
            MergeRun(chain, r.RunProperties);
            // Hidden runs are dropped whole, including any field chars they contain, so those
            // chars do not change the field state.
            if (chain.Vanish == true) return;

            var text = new System.Text.StringBuilder();
            void Flush(InlineCollection into)
            {
                // Flush turns the collected text into one WPF Run with this run's format. It is
                // called before anything that must keep its position after the text (symbols,
                // breaks, images) and once at the end.
                if (text.Length == 0) return;
                var t = text.ToString();
                // All caps is applied by changing the text with the current culture, unlike small
                // caps, which uses typography.
                if (chain.Caps == true) t = t.ToUpper(CultureInfo.CurrentCulture);
                var run = new System.Windows.Documents.Run(t);
                ApplyRunFormat(run, chain, isParagraph: false);
                into.Add(run);
                text.Clear();
            }

            foreach (var node in r.ChildElements)
            {
                switch (node)
                {
                    case FieldChar fc: // Feld: im Fuß/Kopf getrennt gelesen
                        var fcType = fc.FieldCharType?.Value;
                        // Begin enters the instruction part, and Separate leaves it so the cached
                        // result is kept. End also leaves it, and Depth stays at 0 or above.
                        if (fcType == FieldCharValues.Begin) { field.Depth++; field.InInstruction = true; }
                        else if (fcType == FieldCharValues.Separate) field.InInstruction = false;
                        else if (fcType == FieldCharValues.End) { field.Depth = Math.Max(0, field.Depth - 1); field.InInstruction = false; }
                        break;
                    case FieldCode: break;
                    case Text t: if (!field.InInstruction) text.Append(t.Text); break;
                    case TabChar: if (!field.InInstruction) text.Append('\t'); break;
                    case NoBreakHyphen: text.Append('‑'); break;
                    // Soft hyphens are kept as U+00AD so the renderer can still break there.
                    case SoftHyphen: text.Append('\u00AD'); break;
                    case SymbolChar sym:
                        // w:char holds hex digits, and an unparseable value skips the symbol.
                        // Codes at or above 0xF000 are lowered by 0xF000, e.g. F041 becomes 0x41.
                        // The symbol's own font is set after the run format, so it wins.
                        if (!int.TryParse(sym.Char?.Value, System.Globalization.NumberStyles.HexNumber,
                                CultureInfo.InvariantCulture, out var cp)) break;
                        Flush(target);
                        var srun = new System.Windows.Documents.Run(((char)(cp >= 0xF000 ? cp - 0xF000 : cp)).ToString());
                        ApplyRunFormat(srun, chain, isParagraph: false);
                        if (sym.Font?.Value is { } fontName) srun.FontFamily = new FontFamily(fontName);
                        target.Add(srun);
                        break;
                    case Break br:
                        if (field.InInstruction) break;
                        // Only a page break starts a new paragraph. The text so far is flushed,
                        // then a null marker and a paragraph with the same paragraph format and
                        // base run are appended, and output is redirected to it. Any other break
                        // type, or none, becomes a LineBreak.
                        if (br.Type?.Value is { } bt && bt == BreakValues.Page)
                        {
                            Flush(target);
                            paragraphs.Add(null); // Seitenumbruch
                            current = CreateParagraph(pf, baseRun);
                            paragraphs.Add(current);
                            target = current.Inlines;
                        }
                        else { Flush(target); target.Add(new System.Windows.Documents.LineBreak()); }
                        break;
                    case CarriageReturn: Flush(target); target.Add(new System.Windows.Documents.LineBreak()); break;
                    case LastRenderedPageBreak: break; // vom Schreiber erzeugtes Umbruchzeichen - ist kein Druckumbruch
                    case Drawing drawing:
                        // Text is flushed before the image so the image keeps its place. A drawing
                        // that yields no image adds nothing.
                        Flush(target);
                        var img = ReadDrawing(drawing);
                        if (img != null) target.Add(img);
                        break;
                    case Picture pic:
                        Flush(target);
                        var vml = ReadVmlPicture(pic);
                        if (vml != null) target.Add(vml);
                        break;
                    case FootnoteReference or EndnoteReference: Warn("Fuß- und Endnoten werden nicht angezeigt."); break;
                    case CommentReference: break;
                }
            }
            Flush(target);
        }

        /// <summary>Wendet das Zeichenformat auf ein TextElement an.</summary>
        private void ApplyRunFormat(System.Windows.Documents.TextElement el, RunFmt f, bool isParagraph)
        {
            // Calibri and Arial are appended as fallback families, e.g. "Cambria, Calibri, Arial".
            if (ResolveFont(f) is { } fn)
                el.FontFamily = new FontFamily(fn + ", Calibri, Arial");
            // Each property is set only when the format defines it, so unset values are inherited
            // from the enclosing element.
            if (f.SizeHp is { } hp)
                el.FontSize = Math.Max(1, Units.HalfPointsToDip(hp));
            if (f.Bold is { } b)
                el.FontWeight = b ? FontWeights.Bold : FontWeights.Normal;
            if (f.Italic is { } i)
                el.FontStyle = i ? System.Windows.FontStyles.Italic : System.Windows.FontStyles.Normal;
            // "auto" and values that are not six hex digits leave the inherited color.
            if (f.Color is { } col && col != "auto" && TryColor(col, out var rgb))
                el.Foreground = FlowFactory.Brush(rgb);

            if (isParagraph) return;
            if (el is System.Windows.Documents.Inline inl)
            {
                var deco = new TextDecorationCollection();
                // Any underline style other than none becomes one single underline, and single and
                // double strike both become one strikethrough.
                if (f.Underline != null && f.Underline != "none") foreach (var d in TextDecorations.Underline) deco.Add(d);
                if (f.Strike == true || f.DStrike == true) foreach (var d in TextDecorations.Strikethrough) deco.Add(d);
                if (deco.Count > 0) inl.TextDecorations = deco;
                if (f.VertAlign == "superscript") inl.BaselineAlignment = BaselineAlignment.Superscript;
                else if (f.VertAlign == "subscript") inl.BaselineAlignment = BaselineAlignment.Subscript;
                // Superscript and subscript text is drawn at 75% of its explicit size. Without an
                // explicit size the inherited size is kept.
                if (f.VertAlign is "superscript" or "subscript" && f.SizeHp is { } hp2) el.FontSize = Units.HalfPointsToDip(hp2) * 0.75;
            }
            // Highlight wins over shading. An unknown highlight name falls through to the shading
            // fill.
            if (f.Highlight is { } hlName && HighlightColor(hlName) is { } hc)
                el.Background = FlowFactory.Brush(hc);
            else if (f.Shading is { } shd && TryColor(shd, out var shdRgb))
                el.Background = FlowFactory.Brush(shdRgb);
            if (f.SmallCaps == true) System.Windows.Documents.Typography.SetCapitals(el, System.Windows.FontCapitals.SmallCaps);
        }

        /// <summary>
        /// Accepts exactly six hex digits, e.g. "1F4E79" gives 0x1F4E79. "auto", "#FF0000" or
        /// eight-digit values fail, and rgb stays 0.
        /// </summary>
        internal static bool TryColor(string hex, out uint rgb)
        {
            rgb = 0;
            return hex.Length == 6 && uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out rgb);
        }

        /// <summary>
        /// Unknown names, including none, return null, so no background is set.
        /// </summary>
        internal static uint? HighlightColor(string name) => name switch
        {
            "yellow" => 0xFFFF00, "green" => 0x00FF00, "cyan" => 0x00FFFF, "magenta" => 0xFF00FF,
            "blue" => 0x0000FF, "red" => 0xFF0000, "darkBlue" => 0x000080, "darkCyan" => 0x008080,
            "darkGreen" => 0x008000, "darkMagenta" => 0x800080, "darkRed" => 0x800000,
            "darkYellow" => 0x808000, "darkGray" => 0x808080, "lightGray" => 0xC0C0C0,
            "black" => 0x000000, "white" => 0xFFFFFF, _ => null
        };

        private InlineUIContainer? ReadDrawing(Drawing d)
        {
            // Only the first blip in the drawing is used.
            var blip = d.Descendants<DocumentFormat.OpenXml.Drawing.Blip>().FirstOrDefault();
            // Without an embedded blip there is no image. The warning names a chart or text box by
            // looking for those element names, otherwise generic shapes.
            if (blip?.Embed?.Value is not { } rid)
            {
                if (d.Descendants().Any(x => x.LocalName == "chart")) Warn("Diagramme werden nicht angezeigt.");
                else if (d.Descendants().Any(x => x.LocalName == "txbx" || x.LocalName == "txbxContent")) Warn("Textfelder werden nicht angezeigt.");
                else Warn("Einige Grafiken (Formen, SmartArt) werden nicht angezeigt.");
                return null;
            }
            // The id is resolved against the current part. A target that is not an image returns
            // null without a warning.
            if (_currentPart.GetPartById(rid) is not ImagePart part) return null;
            byte[] bytes;
            // The part stream is copied into a byte array and closed before the image is built.
            using (var s = part.GetStream()) { using var ms = new MemoryStream(); s.CopyTo(ms); bytes = ms.ToArray(); }
            double w = 0, h = 0;
            var ext = d.Descendants<DocumentFormat.OpenXml.Drawing.Wordprocessing.Extent>().FirstOrDefault();
            // wp:extent is in EMU. When it is missing, width and height stay 0.
            if (ext?.Cx?.Value is { } cx && ext.Cy?.Value is { } cy) { w = Units.EmuToDip(cx); h = Units.EmuToDip(cy); }
            // Anchored (floating) drawings are still placed inline.
            if (d.Anchor != null) Warn("Frei positionierte Bilder werden im Textfluss angezeigt.");
            // EMF and WMF content types are rejected with a warning.
            if (part.ContentType is "image/x-emf" or "image/x-wmf" or "image/emf" or "image/wmf")
            {
                Warn("EMF/WMF-Grafiken können nicht angezeigt werden.");
                return null;
            }
            return FlowFactory.CreateImage(bytes, part.ContentType, w, h);
        }

        private InlineUIContainer? ReadVmlPicture(Picture pict)
        {
            // The imagedata element and its id attribute are matched by local name. When the
            // attribute is absent, the default attribute's Value is null and nothing is returned.
            // No size is taken from the VML shape, so 0×0 is passed.
            var imgData = pict.Descendants().FirstOrDefault(x => x.LocalName == "imagedata");
            var rid = imgData?.GetAttributes().FirstOrDefault(a => a.LocalName == "id").Value;
            if (rid == null || _currentPart.GetPartById(rid) is not ImagePart part) return null;
            using var s = part.GetStream(); using var ms = new MemoryStream(); s.CopyTo(ms);
            return FlowFactory.CreateImage(ms.ToArray(), part.ContentType, 0, 0);
        }

        /// <summary>Rahmenstärke einer Absatzkante in DIP (Achtelpunkt → DIP).</summary>
        private static double BorderWidth(System.ValueTuple<string, double, string>? b) =>
            b == null || b.Value.Item1 is "nil" or "none"
                ? 0
                : Math.Max(0.75, b.Value.Item2 / 8d * Units.DipPerPoint);

        /// <summary>Liest eine Tabelle samt Spaltenbreiten, Rahmen und verbundenen Zellen.</summary>
        private System.Windows.Documents.Table ReadTable(Table t)
        {
            // CellSpacing 0 lets adjacent cell borders touch, and an 8 pt bottom margin separates
            // the table from the next block.
            var table = new System.Windows.Documents.Table { CellSpacing = 0 };
            table.Margin = new Thickness(0, 0, 0, Units.PointsToDip(8));

            // Spaltenbreiten aus dem Raster
            var cols = t.GetFirstChild<TableGrid>()?.Elements<GridColumn>()
                .Select(g => double.TryParse(g.Width?.Value, out var w) ? Units.TwipsToDip(w) : 100).ToList() ?? new List<double>();
            // The column count is the larger of the grid columns and the widest row's summed
            // gridSpan, and a table without rows counts as 1. Example: a 3-column grid with a row
            // spanning 2+2 gives 4 columns, the fourth with Auto width. Grid widths that fail to
            // parse become 100 DIP, and each width is at least 10 DIP.
            var gridCols = Math.Max(cols.Count, t.Elements<TableRow>().Select(r => r.Elements<TableCell>()
                .Sum(c => c.TableCellProperties?.GridSpan?.Val?.Value ?? 1)).DefaultIfEmpty(1).Max());
            for (var i = 0; i < gridCols; i++)
                table.Columns.Add(new TableColumn
                {
                    Width = i < cols.Count
                        ? new GridLength(Math.Max(10, cols[i]))
                        : GridLength.Auto
                });

            // Standardrahmen aus Tabelleneigenschaft oder Tabellenvorlage; Zellen ohne eigene
            // Kanten bekommen ihn.
            var props = t.GetFirstChild<TableProperties>();
            // The table's own tblBorders win. Otherwise the style chain is searched root first, so
            // the most derived style that defines borders wins.
            var tblBorders = props?.TableBorders;
            var styleId = props?.TableStyle?.Val?.Value;
            if (tblBorders == null && styleId != null)
                foreach (var s in StyleChain(styleId))
                    tblBorders = s.StyleTableProperties?.TableBorders ?? tblBorders;
            // A border element without a val attribute counts as present.
            var hasBorders = tblBorders != null && tblBorders.ChildElements.Any(b =>
                Attr(b, "val") is not ("nil" or "none"));
            // Gitternetz-Vorlage ohne auflösbare Rahmen: einfache Linien zeichnen.
            if (tblBorders == null && styleId != null && (styleId.Contains("Grid", StringComparison.OrdinalIgnoreCase)
                    || styleId.Contains("Gitter", StringComparison.OrdinalIgnoreCase) || styleId.Contains("raster", StringComparison.OrdinalIgnoreCase)))
                hasBorders = true;
            // The color is the first border color that is not auto, and a missing or invalid color
            // gives black. The size is the first sz in eighths of a point, 4 when absent, e.g. sz
            // 8 gives 1 pt.
            var borderColor = tblBorders != null
                ? tblBorders.ChildElements.Select(b => Attr(b, "color")).FirstOrDefault(c => c != null && c != "auto")
                : null;
            var oneBrush = FlowFactory.Brush(TryColor(borderColor ?? "", out var bc) ? bc : 0);
            var borderSize = (tblBorders?.ChildElements.Select(b => Num(b, "sz")).FirstOrDefault(s => s != null) ?? 4) / 8d
                * Units.DipPerPoint;

            // All rows go into one row group.
            var rowGroup = new System.Windows.Documents.TableRowGroup();
            table.RowGroups.Add(rowGroup);
            // offene vertikal verbundene Zellen je Rasterspalte
            var openCells = new Dictionary<int, System.Windows.Documents.TableCell>();
            foreach (var tr in t.Elements<TableRow>())
            {
                var row = new System.Windows.Documents.TableRow();
                rowGroup.Rows.Add(row);
                // gridCol tracks each cell's grid column. It starts after any gridBefore columns
                // and grows by every cell's span, merged cells included.
                var gridCol = tr.TableRowProperties?.GetFirstChild<GridBefore>()?.Val?.Value ?? 0;
                foreach (var tc in tr.Elements<TableCell>())
                {
                    var tcp = tc.TableCellProperties;
                    var span = tcp?.GridSpan?.Val?.Value ?? 1;
                    // A vMerge with no val or with continue adds a row to the open cell that
                    // started in this grid column and creates no cell. Without an open cell it is
                    // skipped.
                    if (tcp?.VerticalMerge is { } vm && (vm.Val == null || vm.Val.Value == MergedCellValues.Continue))
                    {
                        if (openCells.TryGetValue(gridCol, out var open)) open.RowSpan++;
                        gridCol += span;
                        continue;
                    }
                    var cell = new System.Windows.Documents.TableCell
                    {
                        ColumnSpan = span,
                        Padding = new Thickness(7, 2, 7, 2)
                    };
                    // Default borders are halved because each cell draws its own edge and
                    // neighbouring edges lie side by side. The width is at least 0.5 before
                    // halving.
                    if (hasBorders) { cell.BorderBrush = oneBrush; cell.BorderThickness = new Thickness(Math.Max(0.5, borderSize) / 2); }
                    var cb = tcp?.TableCellBorders;
                    if (cb != null)
                    {
                        // A side missing from tcBorders falls back to the table default, and nil
                        // or none gives 0. Otherwise the side uses its own sz, at least 0.5,
                        // halved. Left and right fall back to start and end.
                        double CellBorderWidth(OpenXmlElement? b) => b == null
                            ? (hasBorders ? Math.Max(0.5, borderSize) / 2 : 0)
                            : (Attr(b, "val") is "nil" or "none" ? 0
                                : Math.Max(0.5, (Num(b, "sz") ?? 4) / 8d * Units.DipPerPoint) / 2);
                        cell.BorderThickness = new Thickness(CellBorderWidth((OpenXmlElement?)cb.LeftBorder ?? cb.StartBorder),
                            CellBorderWidth(cb.TopBorder), CellBorderWidth((OpenXmlElement?)cb.RightBorder ?? cb.EndBorder), CellBorderWidth(cb.BottomBorder));
                        // An existing brush is kept; the table color is set only when the table
                        // had no default borders.
                        cell.BorderBrush ??= oneBrush;
                    }
                    if (tcp?.Shading?.Fill?.Value is { } fill && fill != "auto" && TryColor(fill, out var fRgb))
                        cell.Background = FlowFactory.Brush(fRgb);
                    // Cell contents go through ReadBlocks, so paragraphs, lists and nested tables
                    // are read the same way as in the body.
                    ReadBlocks(tc.ChildElements.Where(x => x is not TableCellProperties), cell.Blocks);
                    // An empty cell gets one empty paragraph.
                    if (cell.Blocks.Count == 0) cell.Blocks.Add(new Paragraph());
                    // Absatzabstände unten in Zellen entfernen
                    foreach (var pr in cell.Blocks.OfType<System.Windows.Documents.Paragraph>())
                        if (pr.Margin.Bottom > 4) pr.Margin = new Thickness(pr.Margin.Left, pr.Margin.Top, pr.Margin.Right, 0);
                    row.Cells.Add(cell);
                    // A restart cell is remembered by its starting grid column for later continue
                    // cells, and any other cell clears that column. Example: restart in row 1 and
                    // continue in rows 2 and 3 gives RowSpan 3; a plain cell in row 4 removes the
                    // entry.
                    if (tcp?.VerticalMerge?.Val?.Value == MergedCellValues.Restart)
                        openCells[gridCol] = cell;
                    else openCells.Remove(gridCol);
                    gridCol += span;
                }
            }
            return table;
        }
    }
}
