/*
 * Implements the ribbon's editing commands on the window's RichTextBox: character formatting,
 * paragraph layout, styles, inserted blocks, tables, images, links, header/footer fields and page
 * setup. Most commands read the current value from Editor.Selection, change the document (often
 * inside an Editor.BeginChange/EndChange pair, so the edit is one undo step), refocus the editor
 * and call UpdateSelectionUi so the ribbon shows the new state. The _updatingUi flag stops ribbon
 * syncing from re-applying values to the text. The _painter dictionary carries captured formatting
 * from OnFormatPainter to ApplyFormatPainter. Page and margin commands write into _settings and
 * then call ApplyPageLayout.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using RalsaTia.Controls;
using RalsaTia.Core.Model;
using RalsaTia.Dialogs;

namespace RalsaTia;

// ═══ formatting, styles, spacing, lists, pages, tables, images, links ══════
public partial class MainWindow
{
    /// <summary>
    /// Inline properties the format painter copies. OnFormatPainter reads each one from the
    /// selection, and ApplyFormatPainter writes back only those that had a single uniform value.
    /// Paragraph-level properties such as alignment or margins are not in the list, so they are
    /// never transferred.
    /// </summary>
    private static readonly DependencyProperty[] PainterProperties =
    {
        TextElement.FontFamilyProperty, TextElement.FontSizeProperty, TextElement.FontWeightProperty,
        TextElement.FontStyleProperty, TextElement.ForegroundProperty, TextElement.BackgroundProperty,
        Inline.TextDecorationsProperty, Inline.BaselineAlignmentProperty,
    };

    // ─── init ─────────────────────────────────────────────────────────────

    private void InitFormattingControls()
    {
        // Lists each installed family by its Source name once, with duplicates removed, sorted
        // case-insensitively in the current culture.
        FontFamilyBox.ItemsSource = System.Windows.Media.Fonts.SystemFontFamilies
            .Select(f => f.Source).Distinct().OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase).ToList();
        // Sizes are shown in points, formatted for the current culture, so 10.5 may appear as
        // 10,5. ApplyFontSize accepts either decimal separator when it parses them back.
        FontSizeBox.ItemsSource = FontSizes.Select(s => s.ToString(System.Globalization.CultureInfo.CurrentCulture)).ToList();

        // Choosing from the drop-down applies the font at once. Typed text is applied only on
        // Enter, so a partial name is not sent to the document while the user is still typing.
        FontFamilyBox.DropDownClosed += (_, _) => ApplyFontFamily();
        FontFamilyBox.PreviewKeyDown += (_, e) =>
        {
            if (e.Key is Key.Enter)
            {
                // Applies the typed name, returns focus to the editor and marks the key handled so
                // the combo box does not also process Enter.
                ApplyFontFamily();
                Editor.Focus();
                e.Handled = true;
            }
            else if (e.Key is Key.Escape)
            {
                // Escape drops the typed text by re-reading the value from the selection, once
                // the box has lost the focus that keeps UpdateSelectionUi off it.
                Editor.Focus();
                UpdateSelectionUi();
                e.Handled = true;
            }
        };
        FontSizeBox.DropDownClosed += (_, _) => ApplyFontSize();
        FontSizeBox.PreviewKeyDown += (_, e) =>
        {
            if (e.Key is Key.Enter)
            {
                // Focus first, so invalid input can be replaced by the current size.
                Editor.Focus();
                ApplyFontSize();
                e.Handled = true;
            }
            else if (e.Key is Key.Escape)
            {
                Editor.Focus();
                UpdateSelectionUi();
                e.Handled = true;
            }
        };

        // The two color buttons start with accent bars showing the initial values of
        // _highlightColor and _fontColor.
        SetAccent(HighlightButton, _highlightColor);
        SetAccent(FontColorButton, _fontColor);
    }

    /// <summary>
    /// Shows a color as the button's accent bar. The brush is frozen, like any frozen WPF
    /// Freezable, so it cannot be changed afterwards and may be shared.
    /// </summary>
    private static void SetAccent(IconButton b, Color c)
    {
        var brush = new SolidColorBrush(c);
        brush.Freeze();
        b.AccentBrush = brush;
    }

    // ─── applying formatting ──────────────────────────────────────────────

    private void ApplyFontFamily()
    {
        // Skipped while UpdateSelectionUi is writing the box's text, so syncing the ribbon never
        // reformats the selection.
        if (_updatingUi)
        {
            return;
        }
        // A blank or whitespace-only entry is ignored rather than applied.
        var name = FontFamilyBox.Text?.Trim();
        if (string.IsNullOrEmpty(name))
        {
            return;
        }
        Apply(TextElement.FontFamilyProperty, new FontFamily(name));
    }

    private void ApplyFontSize()
    {
        if (_updatingUi)
        {
            return;
        }
        // Accepts both ',' and '.' as the decimal separator by normalizing to '.' and parsing with
        // the invariant culture, so "10,5" and "10.5" both give 10.5. Unparsable text or values
        // outside 1 to 1638 points are rejected, and UpdateSelectionUi puts the selection's real
        // size back into the box.
        if (!double.TryParse(FontSizeBox.Text?.Trim().Replace(',', '.'), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var pt) || pt is < 1 or > 1638)
        {
            UpdateSelectionUi();
            return;
        }
        // The point value goes through Units.PointsToDip because TextElement.FontSize holds
        // device-independent units, not points.
        Apply(TextElement.FontSizeProperty, Units.PointsToDip(pt));
    }

    /// <summary>Applies a property to the selection; without selection it also sets the typing style.</summary>
    private void Apply(DependencyProperty property, object? value)
    {
        try
        {
            // On an empty selection, ApplyPropertyValue stores the value as pending formatting for
            // the next typed text. This gives the typing style described in the summary.
            Editor.Selection.ApplyPropertyValue(property, value);
        }
        catch (ArgumentException)
        {
            // property cannot be applied to this element
        }
        // Focus returns to the editor before syncing, so the font boxes no longer hold keyboard
        // focus and UpdateSelectionUi may overwrite their text.
        Editor.Focus();
        UpdateSelectionUi();
    }

    /// <summary>Synchronizes the ribbon controls with the formatting at the caret or selection.</summary>
    private void UpdateSelectionUi()
    {
        // Returns early when no document is attached, since every query below reads the selection
        // or caret of Editor.Document.
        if (Editor.Document is null)
        {
            return;
        }
        // Set for the whole sync and cleared in finally, so an exception partway through cannot
        // leave ApplyFontFamily and ApplyFontSize switched off.
        _updatingUi = true;
        try
        {
            var sel = Editor.Selection;
            // When the selection mixes values, GetPropertyValue returns
            // DependencyProperty.UnsetValue; the type patterns then fail and the buttons show
            // unchecked. Bold counts from SemiBold upward, so SemiBold, Bold and heavier weights
            // all check the button.
            BoldButton.IsChecked = sel.GetPropertyValue(TextElement.FontWeightProperty) is FontWeight w && w >= FontWeights.SemiBold;
            ItalicButton.IsChecked = sel.GetPropertyValue(TextElement.FontStyleProperty) is FontStyle fs && fs != FontStyles.Normal;
            var decorations = sel.GetPropertyValue(Inline.TextDecorationsProperty) as TextDecorationCollection;
            // Both checks scan the whole decoration collection, so text that is both underlined
            // and struck through checks both buttons. A mixed selection yields no collection, and
            // both buttons stay off.
            UnderlineButton.IsChecked = decorations?.Any(d => d.Location == TextDecorationLocation.Underline) == true;
            StrikeButton.IsChecked = decorations?.Any(d => d.Location == TextDecorationLocation.Strikethrough) == true;
            var baseline = sel.GetPropertyValue(Inline.BaselineAlignmentProperty);
            SubButton.IsChecked = baseline is BaselineAlignment b && b == BaselineAlignment.Subscript;
            SupButton.IsChecked = baseline is BaselineAlignment b2 && b2 == BaselineAlignment.Superscript;

            // A box the user is typing in is left alone, so an edit in progress is not replaced by
            // the selection's value as the caret moves.
            if (!FontFamilyBox.IsKeyboardFocusWithin)
            {
                // FontFamily.Source can be a comma-separated fallback list, and only the first
                // name is shown. A mixed selection leaves the box empty.
                FontFamilyBox.Text = sel.GetPropertyValue(TextElement.FontFamilyProperty) is FontFamily f
                    ? f.Source.Split(',')[0].Trim() : "";
            }
            if (!FontSizeBox.IsKeyboardFocusWithin)
            {
                // The size is converted to points and rounded to the nearest half point, with
                // halves rounded away from zero. For example, 11.3 points doubles to 22.6, rounds
                // to 23 and halves to 11.5.
                FontSizeBox.Text = sel.GetPropertyValue(TextElement.FontSizeProperty) is double d
                    ? (Math.Round(Units.DipToPoints(d) * 2, MidpointRounding.AwayFromZero) / 2).ToString(System.Globalization.CultureInfo.CurrentCulture)
                    : "";
            }

            // Alignment is a paragraph property. A selection spanning paragraphs with different
            // alignments checks none of the four buttons.
            var alignment = sel.GetPropertyValue(Block.TextAlignmentProperty);
            AlignLeftButton.IsChecked = alignment is TextAlignment ta && ta == TextAlignment.Left;
            AlignCenterButton.IsChecked = alignment is TextAlignment ta2 && ta2 == TextAlignment.Center;
            AlignRightButton.IsChecked = alignment is TextAlignment ta3 && ta3 == TextAlignment.Right;
            AlignJustifyButton.IsChecked = alignment is TextAlignment ta4 && ta4 == TextAlignment.Justify;

            // The style tile whose Tag equals the caret paragraph's Tag gets the Accent border,
            // and every other tile gets the Line border. Untagged paragraphs count as "Normal".
            // Both brushes come from FindResource, so both resource keys must exist.
            var paragraph = Editor.CaretPosition.Paragraph;
            var tag = paragraph?.Tag as string ?? "Normal";
            foreach (var tile in StylesPanel.Children.OfType<Button>())
            {
                tile.BorderBrush = (string?)tile.Tag == tag ? (Brush)FindResource("Accent") : (Brush)FindResource("Line");
            }
        }
        finally
        {
            _updatingUi = false;
        }
    }

    // ─── individual format commands ───────────────────────────────────────

    private void OnBold(object sender, RoutedEventArgs e) => Exec(EditingCommands.ToggleBold);
    private void OnItalic(object sender, RoutedEventArgs e) => Exec(EditingCommands.ToggleItalic);
    private void OnUnderline(object sender, RoutedEventArgs e) => Exec(EditingCommands.ToggleUnderline);

    /// <summary>
    /// Runs a built-in WPF editing command with the editor as its target, then restores focus and
    /// ribbon state. This makes the ribbon buttons act like the editor's own keyboard commands.
    /// </summary>
    private void Exec(System.Windows.Input.RoutedUICommand command)
    {
        command.Execute(null, Editor);
        Editor.Focus();
        UpdateSelectionUi();
    }

    private void OnStrike(object sender, RoutedEventArgs e) => ToggleStrike();
    private void ToggleStrike()
    {
        // Builds a new collection instead of editing the current one, keeping every decoration
        // that is not strikethrough, such as an underline. A selection that already has
        // strikethrough loses it, and any other selection gains it.
        var current = Editor.Selection.GetPropertyValue(Inline.TextDecorationsProperty) as TextDecorationCollection;
        var has = current?.Any(d => d.Location == TextDecorationLocation.Strikethrough) == true;
        var collection = new TextDecorationCollection();
        if (current is not null)
        {
            foreach (var d in current.Where(d => d.Location != TextDecorationLocation.Strikethrough))
            {
                collection.Add(d);
            }
        }
        if (!has)
        {
            foreach (var d in TextDecorations.Strikethrough)
            {
                collection.Add(d);
            }
        }
        Apply(Inline.TextDecorationsProperty, collection);
    }

    private void OnSubscript(object sender, RoutedEventArgs e) => ToggleBaseline(BaselineAlignment.Subscript);
    private void OnSuperscript(object sender, RoutedEventArgs e) => ToggleBaseline(BaselineAlignment.Superscript);

    private void ToggleBaseline(BaselineAlignment target)
    {
        // Only a selection that is entirely in the target alignment toggles back to Baseline.
        // Anything else, including a mix or the opposite script, switches to the target.
        var active = Editor.Selection.GetPropertyValue(Inline.BaselineAlignmentProperty) is BaselineAlignment b && b == target;
        Apply(Inline.BaselineAlignmentProperty, active ? BaselineAlignment.Baseline : target);
    }

    private void OnGrowFont(object sender, RoutedEventArgs e) => StepFontSize(1);
    private void OnShrinkFont(object sender, RoutedEventArgs e) => StepFontSize(-1);

    private void StepFontSize(int direction)
    {
        // Works in points, starting from the selection's size, or from the document default when
        // sizes are mixed. Growing picks the first FontSizes entry above the current size, else
        // current + 6. Shrinking picks the last entry below, else current − 1 but at least 1. From
        // 11 pt the steps are 12 up and 10.5 down; from 72 pt up gives 78; from 8 pt down gives 7.
        // The 0.01 margin keeps a size that converts back a hair off a list entry from stepping to
        // that same entry.
        var current = Editor.Selection.GetPropertyValue(TextElement.FontSizeProperty) is double d ? Units.DipToPoints(d) : Units.DipToPoints(_settings.DefaultFontSize);
        var target = direction > 0
            ? FontSizes.FirstOrDefault(s => s > current + 0.01, current + 6)
            : FontSizes.Reverse().FirstOrDefault(s => s < current - 0.01, Math.Max(1, current - 1));
        Apply(TextElement.FontSizeProperty, Units.PointsToDip(target));
    }

    private void OnClearFormatting(object sender, RoutedEventArgs e) => ClearFormatting();

    private void ClearFormatting()
    {
        // The clear runs inside Begin/EndChange so it is a single undo step.
        Editor.BeginChange();
        try
        {
            // An empty selection clears the whole content range of the caret's paragraph instead
            // of nothing.
            if (Editor.Selection.IsEmpty)
            {
                var paragraph = Editor.CaretPosition.Paragraph;
                if (paragraph is not null)
                {
                    new TextRange(paragraph.ContentStart, paragraph.ContentEnd).ClearAllProperties();
                }
            }
            else
            {
                Editor.Selection.ClearAllProperties();
            }
        }
        finally
        {
            Editor.EndChange();
        }
        Editor.Focus();
        UpdateSelectionUi();
    }

    // ─── highlight and font color ─────────────────────────────────────────

    private void OnHighlight(object sender, RoutedEventArgs e)
    {
        // The button toggles. A selection whose background is a solid brush of exactly the current
        // highlight color is cleared to null; anything else gets that color. A selection with
        // mixed backgrounds reads as having no brush, so it gets highlighted.
        var active = Editor.Selection.GetPropertyValue(TextElement.BackgroundProperty) is SolidColorBrush b && b.Color == _highlightColor;
        Apply(TextElement.BackgroundProperty, active ? null : Frozen(_highlightColor));
    }

    private void OnPickHighlight(object sender, MouseButtonEventArgs e)
    {
        // Marks the mouse event handled so no other handler acts on the same press.
        e.Handled = true;
        ColorPalette.Show(HighlightButton, "Keine Hervorhebung", c =>
        {
            // A chosen color becomes the remembered highlight and the button accent before it is
            // applied. A null choice removes highlighting and leaves the remembered color
            // unchanged.
            if (c is { } color)
            {
                _highlightColor = color;
                SetAccent(HighlightButton, color);
                Apply(TextElement.BackgroundProperty, Frozen(color));
            }
            else
            {
                Apply(TextElement.BackgroundProperty, null);
            }
        });
    }

    private void OnFontColor(object sender, RoutedEventArgs e) => Apply(TextElement.ForegroundProperty, Frozen(_fontColor));
    private void OnPickFontColor(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        ColorPalette.Show(FontColorButton, "Automatisch (Schwarz)", c =>
        {
            // A null choice applies black but leaves the remembered color and button accent as
            // they were, so the next plain click still uses the last picked color.
            var color = c ?? Colors.Black;
            if (c is not null)
            {
                _fontColor = color;
                SetAccent(FontColorButton, color);
            }
            Apply(TextElement.ForegroundProperty, Frozen(color));
        });
    }

    /// <summary>
    /// Brushes made here are frozen before they go into the document, so they cannot be modified
    /// later and can be shared between elements.
    /// </summary>
    private static SolidColorBrush Frozen(Color c)
    {
        var brush = new SolidColorBrush(c);
        brush.Freeze();
        return brush;
    }

    // ─── format painter ───────────────────────────────────────────────────

    private void OnFormatPainter(object sender, RoutedEventArgs e)
    {
        // The toggle button controls the painter. Unchecking it discards any captured formatting;
        // checking it captures formatting from the current selection.
        if (FormatPainterButton.IsChecked != true)
        {
            _painter = null;
            return;
        }
        // Values the selection does not hold uniformly come back as UnsetValue and are left out.
        // ApplyFormatPainter therefore changes only properties that had one value at capture time.
        _painter = new Dictionary<DependencyProperty, object>();
        foreach (var property in PainterProperties)
        {
            var value = Editor.Selection.GetPropertyValue(property);
            if (value != DependencyProperty.UnsetValue)
            {
                _painter[property] = value;
            }
        }
        Status("Format übertragen: jetzt den Zieltext markieren");
        Editor.Focus();
    }

    /// <summary>
    /// Called after each left mouse-up in the editor while _painter is set (see InitEditorEvents).
    /// It waits for a non-empty selection, applies all captured values as one undo step, then
    /// switches the painter off, so each capture is used once.
    /// </summary>
    private void ApplyFormatPainter()
    {
        if (_painter is null || Editor.Selection.IsEmpty)
        {
            return;
        }
        Editor.BeginChange();
        try
        {
            foreach (var (property, value) in _painter)
            {
                Editor.Selection.ApplyPropertyValue(property, value);
            }
        }
        finally
        {
            Editor.EndChange();
        }
        _painter = null;
        FormatPainterButton.IsChecked = false;
        Status("Format übertragen");
        UpdateSelectionUi();
    }

    // ─── paragraph formatting ─────────────────────────────────────────────

    private List<Paragraph> SelectedParagraphs()
    {
        // A paragraph counts as selected when its content overlaps the selection, ends included,
        // so a paragraph ending exactly where the selection starts is still in. AllParagraphs
        // descends into lists, tables and sections, so paragraphs inside them are found too.
        var sel = Editor.Selection;
        var list = AllParagraphs(Editor.Document.Blocks)
            .Where(p => p.ContentEnd.CompareTo(sel.Start) >= 0 && p.ContentStart.CompareTo(sel.End) <= 0).ToList();
        // When nothing overlaps, the caret's paragraph is used. The list can still be empty if the
        // caret is not in a paragraph, and then ForParagraphs leaves the text untouched.
        if (list.Count == 0)
        {
            var current = Editor.CaretPosition.Paragraph;
            if (current is not null)
            {
                list.Add(current);
            }
        }
        return list;
    }

    /// <summary>
    /// Runs an action on each selected paragraph as one undo step, then marks the document dirty,
    /// refocuses the editor and syncs the ribbon. The paragraph commands below all go through here.
    /// </summary>
    private void ForParagraphs(Action<Paragraph> action)
    {
        Editor.BeginChange();
        try
        {
            foreach (var paragraph in SelectedParagraphs())
            {
                action(paragraph);
            }
        }
        finally
        {
            Editor.EndChange();
        }
        Editor.Focus();
        MarkDirty();
        UpdateSelectionUi();
    }

    private void OnAlign(object sender, RoutedEventArgs e)
    {
        // The button's Tag picks the command. A missing or unknown Tag falls back to left
        // alignment.
        var command = ((sender as FrameworkElement)?.Tag as string) switch
        {
            "Center" => EditingCommands.AlignCenter,
            "Right" => EditingCommands.AlignRight,
            "Justify" => EditingCommands.AlignJustify,
            _ => EditingCommands.AlignLeft,
        };
        Exec(command);
    }

    private void OnBullets(object sender, RoutedEventArgs e) => Exec(EditingCommands.ToggleBullets);
    private void OnNumbering(object sender, RoutedEventArgs e) => Exec(EditingCommands.ToggleNumbering);
    private void OnIndent(object sender, RoutedEventArgs e) => Exec(EditingCommands.IncreaseIndentation);
    private void OnOutdent(object sender, RoutedEventArgs e) => Exec(EditingCommands.DecreaseIndentation);

    private void OnListStyle(object sender, RoutedEventArgs e)
    {
        // The menu item's Tag must name a TextMarkerStyle value; otherwise nothing happens.
        if (sender is not MenuItem { Tag: string tag } || !Enum.TryParse<TextMarkerStyle>(tag, out var style))
        {
            return;
        }
        // Disc, Circle, Square and Box are bullet styles. Every other marker style counts as
        // numbered, which decides the toggle command used to create a list when needed.
        var numbered = style is not (TextMarkerStyle.Disc or TextMarkerStyle.Circle
            or TextMarkerStyle.Square or TextMarkerStyle.Box);
        // Outside a list, the caret's paragraph is first turned into a list with the matching
        // toggle command, and the list is looked up again. If that still finds none, only focus is
        // restored.
        var list = CurrentList();
        if (list is null)
        {
            (numbered ? EditingCommands.ToggleNumbering : EditingCommands.ToggleBullets).Execute(null, Editor);
            list = CurrentList();
        }
        if (list is not null)
        {
            // Setting MarkerStyle on the List restyles every item in that list, not only the
            // caret's item.
            Editor.BeginChange();
            list.MarkerStyle = style;
            Editor.EndChange();
            MarkDirty();
        }
        Editor.Focus();
    }

    private List? CurrentList()
    {
        // Climbs the parent chain from the caret's paragraph through TextElements and returns the
        // nearest enclosing List. The walk ends at the first element that is not a TextElement,
        // such as the FlowDocument, and then returns null.
        DependencyObject? element = Editor.CaretPosition.Paragraph;
        while (element is TextElement e)
        {
            if (e is List l)
            {
                return l;
            }
            element = e.Parent;
        }
        return null;
    }

    private void OnLineSpacing(object sender, RoutedEventArgs e)
    {
        // The Tag holds the spacing factor as an invariant-culture number. An unparsable Tag does
        // nothing.
        if (sender is not MenuItem { Tag: string tag } || !double.TryParse(tag, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var factor))
        {
            return;
        }
        ForParagraphs(p =>
        {
            // A factor of 1 or less removes the local LineHeight. Larger factors set a fixed
            // height from the paragraph's own font size: a 16-DIP font with factor 1.5 gives 16 ×
            // 1.17 × 1.5 = 28.08.
            if (factor <= 1)
            {
                p.ClearValue(Block.LineHeightProperty);
            }
            else
            {
                p.LineHeight = Math.Round(p.FontSize * 1.17 * factor, 2);
            }
        });
    }

    /// <summary>
    /// Block margins can hold NaN, which a Thickness built from them would carry along. This maps
    /// NaN to 0 and keeps any other value.
    /// </summary>
    internal static double ZeroIfNaN(double value) => double.IsNaN(value) ? 0 : value;

    private void OnParagraphSpacing(object sender, RoutedEventArgs e)
    {
        // "noafter" zeroes the space below and "after" sets 8 points below. Any other Tag,
        // including none, sets 12 points above. The remaining sides are kept.
        var tag = (sender as MenuItem)?.Tag as string;
        ForParagraphs(p =>
        {
            var m = p.Margin;
            p.Margin = tag switch
            {
                "noafter" => new Thickness(ZeroIfNaN(m.Left), ZeroIfNaN(m.Top), ZeroIfNaN(m.Right), 0),
                "after" => new Thickness(ZeroIfNaN(m.Left), ZeroIfNaN(m.Top), ZeroIfNaN(m.Right), Units.PointsToDip(8)),
                _ => new Thickness(ZeroIfNaN(m.Left), Units.PointsToDip(12), ZeroIfNaN(m.Right), ZeroIfNaN(m.Bottom)),
            };
        });
    }

    private void OnParagraphShading(object sender, RoutedEventArgs e)
    {
        // The color callback runs after the palette returns a choice, so SelectedParagraphs is
        // evaluated then, against the selection at that moment.
        ColorPalette.Show((FrameworkElement)sender, "Keine Schattierung", c =>
        {
            ForParagraphs(p =>
            {
                if (c is { } color)
                {
                    p.Background = Frozen(color);
                }
                else
                {
                    p.ClearValue(TextElement.BackgroundProperty);
                }
            });
        });
    }

    private void OnParagraphBorder(object sender, RoutedEventArgs e)
    {
        // The on/off decision is made once for all selected paragraphs, before any change. If any
        // of them already has a bottom border, all of them lose border, brush and padding.
        // Otherwise all get a 1-DIP bottom rule with 2 DIP of padding between text and rule.
        var selected = SelectedParagraphs();
        var has = selected.Any(p => p.BorderThickness.Bottom > 0);
        ForParagraphs(p =>
        {
            if (has)
            {
                p.ClearValue(Block.BorderThicknessProperty);
                p.ClearValue(Block.BorderBrushProperty);
                p.ClearValue(Block.PaddingProperty);
            }
            else
            {
                p.BorderBrush = Frozen(Color.FromRgb(64, 64, 64));
                p.BorderThickness = new Thickness(0, 0, 0, 1);
                p.Padding = new Thickness(0, 0, 0, 2);
            }
        });
    }

    // ─── styles panel ─────────────────────────────────────────────────────

    private void BuildStylesPanel()
    {
        // Creates one tile for each entry in FlowFactory.Styles, in that order. The tile's Tag
        // holds the style Id, which UpdateSelectionUi compares with paragraph Tags to mark the
        // active style.
        foreach (var style in FlowFactory.Styles)
        {
            // The label previews the style at three quarters of its point size, clamped to 11–15:
            // a 26 pt style shows at 15, a 10 pt style at 11, and a 16 pt style at 12.
            var label = new TextBlock
            {
                Text = style.Name,
                FontSize = Math.Clamp(style.SizePt * 0.75, 11, 15),
                FontStyle = style.Italic ? FontStyles.Italic : FontStyles.Normal,
                FontFamily = style.Font == "Consolas" ? new FontFamily("Consolas") : (FontFamily)FindResource("UiFont"),
                FontWeight = style.Id.StartsWith("Heading") || style.Id == "Title" ? FontWeights.SemiBold : FontWeights.Normal,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            // Set as resource references rather than fixed brushes, so the labels follow whatever
            // the Text, Accent and TextDim resources resolve to.
            label.SetResourceReference(TextBlock.ForegroundProperty,
                style.Id == "Normal" ? "Text" : style.Id.StartsWith("Heading") || style.Id == "Title" ? "Accent" : "TextDim");

            var tile = new Button
            {
                Content = label,
                Tag = style.Id,
                ToolTip = $"Formatvorlage „{style.Name}“ anwenden",
                Style = (Style)FindResource("StyleTile"),
            };
            // Each lambda captures its own style from the foreach variable, so every tile applies
            // the style it displays.
            tile.Click += (_, _) => ApplyParagraphStyle(style);
            StylesPanel.Children.Add(tile);
        }
    }

    private void ApplyParagraphStyle(ParagraphStyleDef style)
    {
        // RefreshNavigation follows because the headings pane lists paragraphs by their Tag, which
        // applying a style may change.
        ForParagraphs(p => FlowFactory.ApplyStyle(p, style, _settings));
        RefreshNavigation();
        Status($"Formatvorlage „{style.Name}“ angewendet");
    }

    /// <summary>Usable text-area width in DIP for tables and images.</summary>
    private double UsableWidth => Math.Max(50, _settings.PageWidth - _settings.MarginLeft - _settings.MarginRight);

    // ─── inserting text, symbols, date ────────────────────────────────────

    private void InsertText(string text)
    {
        // Setting Selection.Text puts plain text in place of the selection. The selection then
        // covers the new text, and collapsing it to its end lets typing continue after it.
        Editor.BeginChange();
        try
        {
            Editor.Selection.Text = text;
            var after = Editor.Selection.End;
            Editor.Selection.Select(after, after);
        }
        finally
        {
            Editor.EndChange();
        }
        Editor.Focus();
    }

    private void OnInsertDate(object sender, RoutedEventArgs e)
    {
        var now = DateTime.Now;
        // The date strings use the fixed de-DE culture whatever the system culture is. Each menu
        // item inserts its string at the selection through InsertText.
        var culture = System.Globalization.CultureInfo.GetCultureInfo("de-DE");
        var menu = new ContextMenu { PlacementTarget = DateButton, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        foreach (var format in new[] { now.ToString("dd.MM.yyyy", culture), now.ToString("d. MMMM yyyy", culture),
            now.ToString("dddd, d. MMMM yyyy", culture), now.ToString("yyyy-MM-dd", culture), now.ToString("HH:mm", culture), now.ToString("dd.MM.yyyy HH:mm", culture) })
        {
            // Copied into a per-iteration local so each click handler inserts its own string.
            var text = format;
            var item = new MenuItem { Header = text };
            item.Click += (_, _) => InsertText(text);
            menu.Items.Add(item);
        }
        // The menu is built on every click, so the offered times are current, and it opens below
        // DateButton.
        menu.IsOpen = true;
    }

    private void OnInsertSymbol(object sender, RoutedEventArgs e) => SymbolDialog.Show(this, InsertText);

    // ─── blocks: page break, line, table ──────────────────────────────────

    /// <summary>Inserts a block at the caret, splitting the current paragraph if needed.</summary>
    private void InsertBlock(Block block, bool ensureParagraphAfter = true)
    {
        // Deletes any selection, then places the block relative to the caret's paragraph, all as
        // one undo step.
        Editor.BeginChange();
        try
        {
            if (!Editor.Selection.IsEmpty)
            {
                Editor.Selection.Text = "";
            }
            var caret = Editor.CaretPosition;
            var paragraph = caret.Paragraph;
            // Only paragraphs sitting directly in the document or in a Section are split or
            // wrapped. A caret in a list item or table cell takes the else branch, where the block
            // goes after the whole outermost block.
            if (paragraph is not null && paragraph.Parent is FlowDocument or Section)
            {
                // The paragraph's text before and after the caret decides the placement. At the
                // start, or in an empty paragraph, the block goes before it and the caret stays in
                // it. At the end, the block follows and the caret moves to the next paragraph. In
                // the middle, the paragraph is split, the block goes between the halves, and the
                // caret goes to the start of the second half.
                var before = new TextRange(paragraph.ContentStart, caret).Text;
                var after = new TextRange(caret, paragraph.ContentEnd).Text;
                if (before.Length == 0 && after.Length == 0)
                {
                    paragraph.SiblingBlocks.InsertBefore(paragraph, block);
                    Editor.CaretPosition = paragraph.ContentStart;
                }
                else if (before.Length == 0)
                {
                    paragraph.SiblingBlocks.InsertBefore(paragraph, block);
                    Editor.CaretPosition = paragraph.ContentStart;
                }
                else if (after.Length == 0)
                {
                    paragraph.SiblingBlocks.InsertAfter(paragraph, block);
                    PlaceCaretAfter(block, ensureParagraphAfter);
                }
                else
                {
                    // InsertParagraphBreak splits the paragraph at the caret and returns a
                    // position in the new second paragraph.
                    var newParagraph = caret.InsertParagraphBreak().Paragraph;
                    newParagraph.SiblingBlocks.InsertBefore(newParagraph, block);
                    Editor.CaretPosition = newParagraph.ContentStart;
                }
            }
            else
            {
                // The caret is inside a list or a table, or in no paragraph at all. TopLevelBlock
                // finds the outermost block containing it; with no containing block, the new block
                // is appended to the document.
                var owner = TopLevelBlock(caret);
                if (owner is not null)
                {
                    owner.SiblingBlocks.InsertAfter(owner, block);
                    PlaceCaretAfter(block, ensureParagraphAfter);
                }
                else
                {
                    Editor.Document.Blocks.Add(block);
                    PlaceCaretAfter(block, ensureParagraphAfter);
                }
            }
        }
        finally
        {
            Editor.EndChange();
        }
        Editor.Focus();
    }

    /// <summary>
    /// Walks upward from the pointer's parent, remembering the last Block seen, and returns it when
    /// that element's parent is the FlowDocument. For a caret in a table cell's paragraph, the walk
    /// passes the Paragraph, cell, row and row group and returns the Table.
    /// </summary>
    private Block? TopLevelBlock(TextPointer pos)
    {
        DependencyObject? element = pos.Parent;
        Block? block = null;
        while (element is TextElement e)
        {
            if (e is Block b)
            {
                block = b;
            }
            if (e.Parent is FlowDocument)
            {
                return block;
            }
            element = e.Parent;
        }
        return block;
    }

    private void PlaceCaretAfter(Block block, bool ensureParagraph)
    {
        // An existing following paragraph takes the caret. Otherwise, when requested, a new
        // paragraph from FlowFactory.CreateParagraph is added so the user can keep typing below a
        // block at the end of the document. With ensureParagraph false and no paragraph after the
        // block, the caret stays where it was.
        if (block.NextBlock is Paragraph p)
        {
            Editor.CaretPosition = p.ContentStart;
        }
        else if (ensureParagraph)
        {
            var newP = FlowFactory.CreateParagraph(_settings);
            block.SiblingBlocks.InsertAfter(block, newP);
            Editor.CaretPosition = newP.ContentStart;
        }
    }

    private void OnPageBreak(object sender, RoutedEventArgs e) => InsertPageBreak();

    private void InsertPageBreak()
    {
        // Uses the default ensureParagraphAfter, so a break at the very end still gets an empty
        // paragraph after it.
        InsertBlock(FlowFactory.CreatePageBreak());
        MarkDirty();
        Status("Seitenumbruch eingefügt (klicken zum Markieren, Entf zum Löschen)");
    }

    private void OnInsertLine(object sender, RoutedEventArgs e)
    {
        // The line is an empty paragraph whose bottom border draws the rule. The 4-point font
        // keeps the empty line short, so the rule sits close to the text above it.
        var line = new Paragraph
        {
            BorderBrush = Frozen(Color.FromRgb(128, 128, 128)),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Margin = new Thickness(0, 0, 0, Units.PointsToDip(8)),
            FontSize = Units.PointsToDip(4),
        };
        InsertBlock(line);
        MarkDirty();
    }

    private void OnInsertTable(object sender, RoutedEventArgs e)
    {
        // A null result means the dialog was cancelled.
        var dialog = TableDialog.Show(this);
        if (dialog is null)
        {
            return;
        }
        var table = CreateTable(dialog.Rows, dialog.Columns, dialog.HeaderRow);
        InsertBlock(table);
        // After insertion, the caret moves into the first cell so typing starts inside the new
        // table.
        if (table.RowGroups[0].Rows[0].Cells[0].Blocks.FirstBlock is Paragraph firstParagraph)
        {
            Editor.CaretPosition = firstParagraph.ContentStart;
        }
        MarkDirty();
    }

    private Table CreateTable(int rows, int cols, bool header)
    {
        // CellSpacing 0 makes neighboring cell borders touch. Columns share UsableWidth equally,
        // so three columns on a 600-DIP text area get 200 DIP each, and all rows go into one
        // TableRowGroup.
        var table = new Table { CellSpacing = 0, Margin = new Thickness(0, 0, 0, Units.PointsToDip(8)) };
        for (var c = 0; c < cols; c++)
        {
            table.Columns.Add(new TableColumn { Width = new GridLength(UsableWidth / cols) });
        }
        var group = new TableRowGroup();
        table.RowGroups.Add(group);
        for (var r = 0; r < rows; r++)
        {
            var row = new TableRow();
            for (var c = 0; c < cols; c++)
            {
                var cell = NewCell();
                // Only row 0 gets the header fill and bold weight, and only when a header row was
                // requested.
                if (r == 0 && header)
                {
                    cell.Background = Frozen(Color.FromRgb(217, 226, 243));
                    cell.FontWeight = FontWeights.Bold;
                }
                row.Cells.Add(cell);
            }
            group.Rows.Add(row);
        }
        return table;
    }

    /// <summary>
    /// Each cell holds one margin-free paragraph, so it has a place for the caret. A template cell
    /// passes on its border brush, border thickness and padding. Without a template, the cell gets
    /// a black 0.5-DIP border and 5/2 DIP padding.
    /// </summary>
    private static TableCell NewCell(TableCell? template = null)
    {
        return new TableCell(new Paragraph { Margin = new Thickness(0) })
        {
            BorderBrush = template?.BorderBrush ?? Brushes.Black,
            BorderThickness = template?.BorderThickness ?? new Thickness(0.5),
            Padding = template?.Padding ?? new Thickness(5, 2, 5, 2),
        };
    }

    /// <summary>
    /// Climbs from the caret's parent to the nearest enclosing TableCell, or returns null when the
    /// caret is outside any table.
    /// </summary>
    private TableCell? CurrentCell()
    {
        DependencyObject? element = Editor.CaretPosition.Parent;
        while (element is TextElement e)
        {
            if (e is TableCell c)
            {
                return c;
            }
            element = e.Parent;
        }
        return null;
    }

    /// <summary>
    /// Returns null unless the cell sits in a row, inside a row group, inside a Table.
    /// </summary>
    private static Table? TableOf(TableCell cell) => (cell.Parent as TableRow)?.Parent is TableRowGroup g ? g.Parent as Table : null;

    /// <summary>
    /// Counts logical columns, treating a ColumnSpan below 1 as 1: with spans 2, 1, 1 the third
    /// cell starts at column 3. Returns the row's total width if the cell is not found.
    /// </summary>
    private static int LogicalColumn(TableCell cell)
    {
        var row = (TableRow)cell.Parent;
        var column = 0;
        foreach (var c in row.Cells)
        {
            if (c == cell)
            {
                return column;
            }
            column += Math.Max(1, c.ColumnSpan);
        }
        return column;
    }

    /// <summary>
    /// Finds the cell covering a logical column. With spans 2, 1, columns 0 and 1 map to the first
    /// cell, column 2 maps to the second, and column 3 returns null.
    /// </summary>
    private static TableCell? CellAtColumn(TableRow row, int column)
    {
        var position = 0;
        foreach (var cell in row.Cells)
        {
            var span = Math.Max(1, cell.ColumnSpan);
            if (column >= position && column < position + span)
            {
                return cell;
            }
            position += span;
        }
        return null;
    }

    private void OnTableEdit(object sender, RoutedEventArgs e)
    {
        var action = (sender as FrameworkElement)?.Tag as string;
        var cell = CurrentCell();
        // The commands need the caret inside a table; otherwise a status message asks for it and
        // nothing changes.
        if (cell is null || TableOf(cell) is not { } table)
        {
            Status("Setzen Sie die Einfügemarke zuerst in eine Tabelle.");
            return;
        }
        var row = (TableRow)cell.Parent;
        var group = (TableRowGroup)row.Parent;
        var column = LogicalColumn(cell);
        // The table width in logical columns is the larger of its declared column count and its
        // widest row (counting spans). This lets a new row span the full width even when a row is
        // wider than Columns.
        var columnCount = Math.Max(table.Columns.Count, group.Rows.Max(r => r.Cells.Sum(c => Math.Max(1, c.ColumnSpan))));

        Editor.BeginChange();
        try
        {
            switch (action)
            {
                case "rowAbove":
                case "rowBelow":
                    {
                        // The new row gets one unspanned cell per logical column, styled like the
                        // current cell. It goes into the current cell's row group, above or below
                        // its row. The caret moves to the cell at the same logical index, clamped
                        // to the last cell.
                        var newRow = new TableRow();
                        for (var i = 0; i < columnCount; i++)
                        {
                            newRow.Cells.Add(NewCell(cell));
                        }
                        var insertAt = group.Rows.IndexOf(row) + (action == "rowBelow" ? 1 : 0);
                        group.Rows.Insert(insertAt, newRow);
                        Editor.CaretPosition = newRow.Cells[Math.Min(column, newRow.Cells.Count - 1)].ContentStart
                            .GetInsertionPosition(LogicalDirection.Forward);
                        break;
                    }
                case "deleteRow":
                    // Deleting the only row in the table, counted across all row groups, deletes
                    // the whole table.
                    if (table.RowGroups.Sum(g => g.Rows.Count) <= 1)
                    {
                        DeleteTable(table);
                        break;
                    }
                    // The caret moves to the first cell of the next row in the same group, or of
                    // the previous row when the deleted row was the last.
                    var targetRow = group.Rows.ElementAtOrDefault(group.Rows.IndexOf(row) + 1)
                        ?? group.Rows.ElementAtOrDefault(group.Rows.IndexOf(row) - 1);
                    group.Rows.Remove(row);
                    if (targetRow?.Cells.FirstOrDefault() is { } firstCell)
                    {
                        Editor.CaretPosition = firstCell.ContentStart.GetInsertionPosition(LogicalDirection.Forward);
                    }
                    break;
                case "colRight":
                case "colLeft":
                    {
                        // A column to the right goes in at the logical column just past the
                        // current cell's span; a column to the left goes in at the cell's own
                        // column. Each row gets a new cell before the cell covering that column,
                        // or at the end when the row is shorter. Column widths are then spread
                        // over one more column.
                        var index = action == "colRight" ? column + Math.Max(1, cell.ColumnSpan) : column;
                        foreach (var r in table.RowGroups.SelectMany(g => g.Rows))
                        {
                            var at = CellAtColumn(r, index);
                            var newCell = NewCell(cell);
                            if (at is null)
                            {
                                r.Cells.Add(newCell);
                            }
                            else
                            {
                                r.Cells.Insert(r.Cells.IndexOf(at), newCell);
                            }
                        }
                        RebuildColumns(table, columnCount + 1);
                        break;
                    }
                case "deleteCol":
                    // Deleting the last remaining column deletes the table.
                    if (columnCount <= 1)
                    {
                        DeleteTable(table);
                        break;
                    }
                    // In each row, a cell covering the deleted column loses one unit of span if it
                    // spans several columns; otherwise it is removed. Rows that do not reach the
                    // column are left unchanged.
                    foreach (var r in table.RowGroups.SelectMany(g => g.Rows))
                    {
                        var target = CellAtColumn(r, column);
                        if (target is not null)
                        {
                            if (target.ColumnSpan > 1)
                            {
                                target.ColumnSpan--;
                            }
                            else
                            {
                                r.Cells.Remove(target);
                            }
                        }
                    }
                    RebuildColumns(table, columnCount - 1);
                    // If any cell remains in the current row, the caret returns to it at the same
                    // logical index, clamped to the last cell.
                    if (row.Cells.Count > 0)
                    {
                        Editor.CaretPosition = row.Cells[Math.Min(column, row.Cells.Count - 1)].ContentStart
                            .GetInsertionPosition(LogicalDirection.Forward);
                    }
                    break;
                case "cellColor":
                    // The target cells are captured now, before the palette opens. The color
                    // callback later paints them as its own undo step and marks the document dirty
                    // itself.
                    var selectedCells = SelectedCells(table);
                    ColorPalette.Show((FrameworkElement)sender, "Keine Füllung", c =>
                    {
                        Editor.BeginChange();
                        foreach (var target in selectedCells)
                        {
                            if (c is { } color)
                            {
                                target.Background = Frozen(color);
                            }
                            else
                            {
                                target.ClearValue(TextElement.BackgroundProperty);
                            }
                        }
                        Editor.EndChange();
                        MarkDirty();
                    });
                    break;
                case "borders":
                    // One toggle for the whole table. If any cell has a non-zero border, every
                    // cell's border is removed; otherwise every cell gets a black 0.5-DIP border.
                    var cells = table.RowGroups.SelectMany(g => g.Rows).SelectMany(r => r.Cells).ToList();
                    var hasBorders = cells.Any(c => c.BorderThickness != default);
                    foreach (var c in cells)
                    {
                        c.BorderThickness = hasBorders ? new Thickness(0) : new Thickness(0.5);
                        c.BorderBrush = Brushes.Black;
                    }
                    break;
                case "deleteTable":
                    DeleteTable(table);
                    break;
            }
        }
        finally
        {
            Editor.EndChange();
        }
        // Runs once for any action after the table was found.
        MarkDirty();
        Editor.Focus();
    }

    /// <summary>
    /// Replaces all column definitions with equal shares of UsableWidth, so earlier widths are
    /// replaced whenever a column is added or removed. Math.Max guards the division when count is
    /// 0.
    /// </summary>
    private void RebuildColumns(Table table, int count)
    {
        table.Columns.Clear();
        for (var i = 0; i < count; i++)
        {
            table.Columns.Add(new TableColumn { Width = new GridLength(UsableWidth / Math.Max(1, count)) });
        }
    }

    /// <summary>
    /// Uses the same overlap rule as SelectedParagraphs, applied to this table's cells, and falls
    /// back to the caret's cell.
    /// </summary>
    private List<TableCell> SelectedCells(Table table)
    {
        var sel = Editor.Selection;
        var list = table.RowGroups.SelectMany(g => g.Rows).SelectMany(r => r.Cells)
            .Where(c => c.ContentEnd.CompareTo(sel.Start) >= 0 && c.ContentStart.CompareTo(sel.End) <= 0).ToList();
        if (list.Count == 0)
        {
            var current = CurrentCell();
            if (current is not null)
            {
                list.Add(current);
            }
        }
        return list;
    }

    private void DeleteTable(Table table)
    {
        // The neighboring block is read before removal, because a detached table no longer has
        // siblings. A document left with no blocks gets a new paragraph, so the caret still has a
        // place.
        var blocks = table.SiblingBlocks;
        var fallback = table.NextBlock ?? table.PreviousBlock;
        blocks?.Remove(table);
        if (Editor.Document.Blocks.Count == 0)
        {
            Editor.Document.Blocks.Add(FlowFactory.CreateParagraph(_settings));
        }
        if (fallback is not null)
        {
            Editor.CaretPosition = fallback.ContentStart.GetInsertionPosition(LogicalDirection.Forward);
        }
    }

    /// <summary>Tab at the end of the last cell appends a new row.</summary>
    private bool HandleTableTab(bool backwards)
    {
        // Returns false outside tables, so Tab keeps its normal behavior there. Inside a table the
        // key is always consumed, even on Shift+Tab in the first cell, where nothing moves.
        var cell = CurrentCell();
        if (cell is null || TableOf(cell) is not { } table)
        {
            return false;
        }
        // Cells are visited in document order: row by row across all row groups, then left to
        // right within each row.
        var cells = table.RowGroups.SelectMany(g => g.Rows).SelectMany(r => r.Cells).ToList();
        var index = cells.IndexOf(cell);
        TableCell? target;
        if (backwards)
        {
            target = index > 0 ? cells[index - 1] : null;
        }
        else if (index + 1 < cells.Count)
        {
            target = cells[index + 1];
        }
        else
        {
            // Last cell of the table: append a new row.
            Editor.BeginChange();
            // Tab in the very last cell appends a row to the same group that copies this row's
            // layout. It has one new cell per existing cell, each styled like its source, and the
            // lambda passed to With copies that cell's ColumnSpan.
            var row = (TableRow)cell.Parent;
            var rowGroup = (TableRowGroup)row.Parent;
            var newRow = new TableRow();
            foreach (var c in row.Cells)
            {
                newRow.Cells.Add(NewCell(c).With(n => n.ColumnSpan = c.ColumnSpan));
            }
            rowGroup.Rows.Add(newRow);
            Editor.EndChange();
            target = newRow.Cells.FirstOrDefault();
            MarkDirty();
        }

        // Selects the target cell's content, from its first insertion position to the end of its
        // last paragraph. If the cell's last block is not a paragraph, the selection stays where
        // it was.
        if (target is not null && target.Blocks.LastBlock is Paragraph paragraph)
        {
            Editor.Selection.Select(target.ContentStart.GetInsertionPosition(LogicalDirection.Forward), paragraph.ContentEnd);
        }
        return true;
    }

    // ─── images & links ───────────────────────────────────────────────────

    private void OnInsertImage(object sender, RoutedEventArgs e)
    {
        // The first filter entry lists the same extensions as ImageExtensions, which drag and drop
        // uses.
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "Bilder|*.png;*.jpg;*.jpeg;*.gif;*.bmp;*.tif;*.tiff|Alle Dateien|*.*",
            Title = "Bild einfügen",
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }
        InsertImageFile(dialog.FileName, null);
    }

    /// <summary>
    /// at is the insertion point for dropped files; null means use the current selection.
    /// Unreadable files, data that FlowFactory.Decode rejects and any other failure end in an error
    /// dialog instead of an exception.
    /// </summary>
    private void InsertImageFile(string file, TextPointer? at)
    {
        try
        {
            var bytes = File.ReadAllBytes(file);
            if (FlowFactory.Decode(bytes) is null)
            {
                throw new InvalidDataException("Das Bildformat wird nicht unterstützt.");
            }
            InsertImageBytes(bytes, FlowFactory.GuessContentType(bytes), at);
        }
        catch (Exception ex)
        {
            MessageDialog.Show(this, "Bild einfügen", $"Das Bild konnte nicht eingefügt werden.\n\n{ex.Message}", icon: DialogIcon.Error);
        }
    }

    private void InsertImageBytes(byte[] bytes, string contentType, TextPointer? at)
    {
        // Only the Image from FlowFactory.CreateImage's container is kept. It is detached first
        // because a WPF element can have only one logical parent, and it goes into a new
        // InlineUIContainer below.
        var container = FlowFactory.CreateImage(bytes, contentType, 0, 0);
        var image = (Image)container.Child!;
        container.Child = null; // the image is placed into a new container at the insertion point

        var usable = UsableWidth;
        // An image wider than the text area shrinks to fit while keeping its aspect ratio. Height
        // is scaled first because it needs the old Width: on a 600-DIP text area, a 900 × 600
        // image becomes 600 × 400.
        if (image.Width > usable)
        {
            image.Height *= usable / image.Width;
            image.Width = usable;
        }

        Editor.BeginChange();
        try
        {
            // A drop position replaces the selection outright. Otherwise any selected content is
            // deleted first, so the image takes its place.
            if (at is not null)
            {
                Editor.Selection.Select(at, at);
            }
            else if (!Editor.Selection.IsEmpty)
            {
                Editor.Selection.Text = "";
            }
            var position = Editor.Selection.Start.GetInsertionPosition(LogicalDirection.Forward);
            // Creating the InlineUIContainer with a position inserts it there.
            // BaselineAlignment.Bottom aligns the image's bottom with the bottom of the line, and
            // the caret is placed right after the image.
            var inline = new InlineUIContainer(image, position) { BaselineAlignment = BaselineAlignment.Bottom };
            Editor.CaretPosition = inline.ElementEnd;
        }
        finally
        {
            Editor.EndChange();
        }
        MarkDirty();
        Editor.Focus();
        Status("Bild eingefügt – Größe über LAYOUT › Bildgröße oder Rechtsklick ändern");
    }

    private bool PasteImageFromClipboard()
    {
        try
        {
            // Declines whenever the clipboard also offers RTF, a XAML package or text. Content
            // copied from documents or web pages then takes the regular paste with its formatting,
            // and only pure image data is handled here.
            if (!Clipboard.ContainsImage() || Clipboard.ContainsData(DataFormats.Rtf) || Clipboard.ContainsData(DataFormats.XamlPackage) || Clipboard.ContainsText())
            {
                return false;
            }
            var source = Clipboard.GetImage();
            if (source is null)
            {
                return false;
            }
            // The bitmap is re-encoded as PNG, giving InsertImageBytes a byte array and content
            // type just as for images loaded from files. Any failure returns false, and the
            // callers then run the normal paste.
            var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
            encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(source));
            using var stream = new MemoryStream();
            encoder.Save(stream);
            InsertImageBytes(stream.ToArray(), "image/png", null);
            return true;
        }
        catch
        {
            return false;
        }
    }

    private Image? SelectedImage()
    {
        var sel = Editor.Selection;
        // Steps through the selection by context positions and returns the first image found in an
        // inline or block UI container.
        for (TextPointer? p = sel.Start; p is not null && p.CompareTo(sel.End) < 0; p = p.GetNextContextPosition(LogicalDirection.Forward))
        {
            if (p.GetAdjacentElement(LogicalDirection.Forward) is InlineUIContainer { Child: Image img })
            {
                return img;
            }
            if (p.GetAdjacentElement(LogicalDirection.Forward) is BlockUIContainer { Child: Image img2 })
            {
                return img2;
            }
        }
        // Point-selection (image marked with a single click): pointer right before the element.
        foreach (var direction in new[] { LogicalDirection.Forward, LogicalDirection.Backward })
        {
            // For an empty selection next to an image, the elements on both sides are checked,
            // forward first.
            var container = sel.Start.GetAdjacentElement(direction);
            if (container is InlineUIContainer { Child: Image image1 })
            {
                return image1;
            }
            if (container is Image image2)
            {
                return image2;
            }
        }
        return null;
    }

    private void OnImageSize(object sender, RoutedEventArgs e)
    {
        var choice = (sender as MenuItem)?.Tag as string;
        var image = SelectedImage();
        if (image is null)
        {
            Status("Klicken Sie zuerst auf ein Bild.");
            return;
        }
        // The aspect ratio comes from the current size, so a resize keeps the image's proportions.
        // Math.Max avoids dividing by a zero width.
        var ratio = image.Height / Math.Max(1, image.Width);
        // The natural width in DIP is the pixel width times 96 over the bitmap's horizontal DPI,
        // with a DPI of 1 or less treated as 96. For example, 1200 pixels at 300 DPI give 384 DIP.
        // Non-bitmap sources use the current width.
        var naturalWidth = image.Source is System.Windows.Media.Imaging.BitmapSource bs
            ? bs.PixelWidth * 96.0 / (bs.DpiX > 1 ? bs.DpiX : 96) : image.Width;
        double width;
        switch (choice)
        {
            case "fit":
                width = UsableWidth;
                break;
            // Offers the current width in centimeters and accepts entries strictly between 0.2 and
            // 100 cm, with either decimal separator. A cancelled dialog returns null and leaves
            // the image unchanged.
            case "custom":
                var result = InputDialog.Show(this, "Bildbreite", "Breite in cm:",
                    (Units.DipToMm(image.Width) / 10).ToString("0.##", System.Globalization.CultureInfo.CurrentCulture),
                    v => double.TryParse(v.Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var cm) && cm > 0.2 && cm < 100
                        ? null : "Bitte eine Breite zwischen 0,2 und 100 cm eingeben.");
                if (result is null)
                {
                    return;
                }
                // Parses with the same ',' to '.' replacement the validator used, so a value the
                // validator accepted parses the same way here.
                width = Units.CmToDip(double.Parse(result.Replace(',', '.'), System.Globalization.CultureInfo.InvariantCulture));
                break;
            default:
                // Any other Tag is an invariant-culture scale factor applied to the natural width:
                // "0.5" gives half size and "1" the original size.
                width = naturalWidth * double.Parse(choice ?? "1", System.Globalization.CultureInfo.InvariantCulture);
                break;
        }
        Editor.BeginChange();
        // Both sides have a minimum of 4 DIP.
        image.Width = Math.Max(4, width);
        image.Height = Math.Max(4, width * ratio);
        Editor.EndChange();
        MarkDirty();
    }

    // ─── links ────────────────────────────────────────────────────────────

    private Hyperlink? CurrentHyperlink(TextPointer? pos = null)
    {
        // Searches upward from the given position, or from the selection start, through parent
        // TextElements for an enclosing Hyperlink.
        DependencyObject? element = (pos ?? Editor.Selection.Start).Parent;
        while (element is TextElement e)
        {
            if (e is Hyperlink h)
            {
                return h;
            }
            element = e.Parent;
        }
        return null;
    }

    private static Uri? ParseLink(string text)
    {
        text = text.Trim();
        if (text.Length == 0)
        {
            return null;
        }
        if (!text.Contains("://") && !text.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase))
        {
            text = text.Contains('@') && !text.Contains('/') ? "mailto:" + text : "https://" + text;
        }
        return Uri.TryCreate(text, UriKind.Absolute, out var uri) ? uri : null;
    }

    private void OnInsertLink(object sender, RoutedEventArgs e) => InsertOrEditLink();

    private void InsertOrEditLink()
    {
        var existing = CurrentHyperlink();
        // The validator accepts an empty entry only when editing an existing link, where it means
        // remove the link. Every other entry must pass ParseLink.
        var input = InputDialog.Show(this, existing is null ? "Link einfügen" : "Link bearbeiten",
            existing is null ? "Webadresse oder E-Mail-Adresse:" : "Adresse (leer lassen, um den Link zu entfernen):",
            existing?.NavigateUri?.ToString() ?? "https://",
            v => string.IsNullOrWhiteSpace(v) && existing is not null || ParseLink(v) is not null ? null : "Bitte eine gültige Adresse eingeben.");
        if (input is null)
        {
            return;
        }

        Editor.BeginChange();
        try
        {
            // Editing keeps the link's text and changes only its target and tooltip.
            if (existing is not null)
            {
                if (string.IsNullOrWhiteSpace(input))
                {
                    RemoveLink(existing);
                }
                else
                {
                    existing.NavigateUri = ParseLink(input);
                    existing.ToolTip = LinkTip(existing.NavigateUri);
                }
            }
            else
            {
                // Never null here, because the validator already required ParseLink to succeed for
                // a new link.
                var uri = ParseLink(input)!;
                Hyperlink link;
                // Without a selection, the address itself becomes the link text, with the
                // seven-character "mailto:" prefix cut off for e-mail links. With a selection, the
                // selected content becomes the link.
                if (Editor.Selection.IsEmpty)
                {
                    var display = uri.Scheme == "mailto" ? uri.OriginalString[7..] : uri.OriginalString;
                    link = new Hyperlink(new Run(display), Editor.CaretPosition.GetInsertionPosition(LogicalDirection.Forward));
                }
                else
                {
                    link = new Hyperlink(Editor.Selection.Start, Editor.Selection.End);
                }
                link.NavigateUri = uri;
                // New links get a fixed foreground, an underline and a tooltip. The caret then
                // moves past the link, so further typing is outside it.
                link.Foreground = Frozen(Color.FromRgb(5, 99, 193));
                link.TextDecorations = TextDecorations.Underline;
                link.ToolTip = LinkTip(uri);
                Editor.CaretPosition = link.ElementEnd;
            }
        }
        finally
        {
            Editor.EndChange();
        }
        MarkDirty();
        Editor.Focus();
    }

    /// <summary>
    /// The tooltip shows the address on the first line and the Ctrl+click hint on the second;
    /// OnEditorMouseDown handles that click.
    /// </summary>
    private static string LinkTip(Uri? uri) => $"{uri}\nStrg+Klick zum Öffnen";

    private void RemoveLink(Hyperlink link)
    {
        // Replaces the link with one plain Run holding its text, so formatting nested inside the
        // link is not kept. Only links directly inside a Paragraph or Span are replaced. The caret
        // goes to where the link started.
        var text = new TextRange(link.ContentStart, link.ContentEnd).Text;
        var caret = link.ElementStart;
        if (link.Parent is Paragraph paragraph)
        {
            var run = new Run(text);
            paragraph.Inlines.InsertBefore(link, run);
            paragraph.Inlines.Remove(link);
        }
        else if (link.Parent is Span span)
        {
            var run = new Run(text);
            span.Inlines.InsertBefore(link, run);
            span.Inlines.Remove(link);
        }
        Editor.CaretPosition = caret.GetInsertionPosition(LogicalDirection.Forward);
    }

    private static void OpenLink(Uri? uri)
    {
        // Only http, https and mailto addresses are passed to the shell; other schemes are
        // ignored, and launch failures are swallowed.
        if (uri is null || uri.Scheme is not ("http" or "https" or "mailto"))
        {
            return;
        }
        try
        {
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch
        {
            // no handler available
        }
    }

    // ─── headers & footers ────────────────────────────────────────────────

    private void OnHeaderFooter(object sender, RoutedEventArgs e) => EditHeaderFooter();

    private void EditHeaderFooter()
    {
        // The dialog works on _settings directly. On a false result nothing is marked dirty or
        // refreshed.
        if (!HeaderFooterDialog.Show(this, _settings))
        {
            return;
        }
        MarkDirty();
        UpdateHeaderFooterPreview();
    }

    private void OnHeaderFooterPreviewClick(object sender, MouseButtonEventArgs e)
    {
        // A double click on the header or footer preview opens the same dialog.
        if (e.ClickCount == 2)
        {
            e.Handled = true;
            EditHeaderFooter();
        }
    }

    private void OnPageNumbers(object sender, RoutedEventArgs e)
    {
        // The presets overwrite the header or footer text and its alignment;
        // DocumentSettings.ExpandPlaceholders fills in the braced fields. "remove" strips only the
        // page fields and keeps any other header and footer text.
        switch ((sender as MenuItem)?.Tag as string)
        {
            case "footer-center":
                _settings.FooterText = "Seite {SEITE} von {SEITEN}";
                _settings.FooterAlign = HeaderFooterAlign.Center;
                break;
            case "footer-right":
                _settings.FooterText = "{SEITE}";
                _settings.FooterAlign = HeaderFooterAlign.Right;
                break;
            case "header-right":
                _settings.HeaderText = "Seite {SEITE}";
                _settings.HeaderAlign = HeaderFooterAlign.Right;
                break;
            case "remove":
                _settings.HeaderText = RemovePageFields(_settings.HeaderText);
                _settings.FooterText = RemovePageFields(_settings.FooterText);
                break;
        }
        MarkDirty();
        UpdateHeaderFooterPreview();
        Status("Seitenzahlen aktualisiert – sichtbar in Seitenansicht, Druck, PDF und Word");
    }

    private static string RemovePageFields(string text)
    {
        // First removes, ignoring case, the whole phrases the presets write, including an optional
        // "von {SEITEN}" part and its spacing. Then it removes any remaining placeholders and
        // trims the result.
        text = System.Text.RegularExpressions.Regex.Replace(text, @"Seite\s*\{SEITE\}(\s*von\s*\{SEITEN\})?", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        return text.Replace("{SEITE}", "").Replace("{SEITEN}", "").Trim();
    }

    // ─── page setup ───────────────────────────────────────────────────────

    private void OnPageSetup(object sender, RoutedEventArgs e)
    {
        if (!PageSetupDialog.Show(this, _settings))
        {
            return;
        }
        ApplyPageLayout();
        MarkDirty();
    }

    private void OnMargins(object sender, RoutedEventArgs e)
    {
        // The Tag lists the left, right, top and bottom margins in centimeters, comma-separated in
        // the invariant culture, in that order.
        if ((sender as MenuItem)?.Tag is not string key)
        {
            return;
        }
        var cm = key.Split(',').Select(x => double.Parse(x, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
        _settings.MarginLeft = Units.CmToDip(cm[0]);
        _settings.MarginRight = Units.CmToDip(cm[1]);
        _settings.MarginTop = Units.CmToDip(cm[2]);
        _settings.MarginBottom = Units.CmToDip(cm[3]);
        ApplyPageLayout();
        MarkDirty();
    }

    private void OnOrientation(object sender, RoutedEventArgs e)
    {
        var landscape = (sender as MenuItem)?.Tag as string == "landscape";
        // Returns when the requested orientation matches _settings.Landscape. Otherwise width and
        // height are swapped; that swap is the whole change to the page size.
        if (landscape == _settings.Landscape)
        {
            return;
        }
        (_settings.PageWidth, _settings.PageHeight) = (_settings.PageHeight, _settings.PageWidth);
        ApplyPageLayout();
        MarkDirty();
    }

    private void OnPaperSize(object sender, RoutedEventArgs e)
    {
        if ((sender as MenuItem)?.Tag is not string key)
        {
            return;
        }
        // The Tag gives portrait width and height in millimeters. In landscape they are swapped,
        // so the current orientation is kept.
        var mm = key.Split(',').Select(x => double.Parse(x, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
        var width = Units.MmToDip(mm[0]);
        var height = Units.MmToDip(mm[1]);
        if (_settings.Landscape)
        {
            (width, height) = (height, width);
        }
        _settings.PageWidth = width;
        _settings.PageHeight = height;
        ApplyPageLayout();
        MarkDirty();
    }
}
