/*
 * Edits the header and footer settings of a DocumentSettings object: text, alignment, font size
 * and font. The controls are filled from the settings when the dialog is built. Nothing is written
 * back until Übernehmen passes validation, so cancelling leaves the settings unchanged. Show
 * builds the dialog, shows it modally and reports whether the values were applied.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RalsaTia.Core.Model;

namespace RalsaTia.Dialogs;

/// <summary>Kopf- und Fußzeile des Dokuments (Word-Prinzip: erscheinen in jeder Seitenansicht, im Druck, als PDF und in der DOCX).</summary>
public sealed class HeaderFooterDialog : FormDialog
{
    private HeaderFooterDialog(DocumentSettings s)
    {
        Title = "Kopf- und Fußzeile";
        var root = new StackPanel { Width = 520 };
        root.Children.Add(Caption("KOPFZEILE"));
        var header = MultiLine(root, s.HeaderText);
        var headerAlign = AlignBox(root, s.HeaderAlign);
        root.Children.Add(Caption("FUSSZEILE"));
        var footer = MultiLine(root, s.FooterText);
        var footerAlign = AlignBox(root, s.FooterAlign);
        var bottom = Row(root, 2);
        // The settings store the size in device-independent units, but the field shows points. The
        // value is converted back on apply.
        var size = Number(bottom, "Schriftgröße (pt)", Units.DipToPoints(s.HeaderFooterFontSize), "0.#");
        var fontPanel = new StackPanel { Margin = new Thickness(0, 0, 10, 0) };
        fontPanel.Children.Add(Lbl("Schriftart"));
        // The box is editable, so a font name that is not installed can still be typed. The list
        // holds the installed families sorted by name.
        var fontBox = new ComboBox { IsEditable = true, Text = s.HeaderFooterFont,
            ItemsSource = Fonts.SystemFontFamilies.Select(f => f.Source).OrderBy(n => n).ToList() };
        fontPanel.Children.Add(fontBox);
        bottom.Children.Add(fontPanel);
        var hint = new TextBlock
        {
            Text = "Platzhalter: {SEITE} = Seitenzahl · {SEITEN} = Seitenanzahl · {DATUM} = heutiges Datum · {DATEI} = Dateiname\n" +
                   "Beispiel: „Seite {SEITE} von {SEITEN}“. Kopf- und Fußzeile erscheinen in Druck, Seitenansicht, PDF und Word.",
            Margin = new Thickness(0, 12, 0, 0), FontSize = 11.5, TextWrapping = TextWrapping.Wrap
        };
        hint.SetResourceReference(TextBlock.ForegroundProperty, "TextMute");
        root.Children.Add(hint);
        root.Children.Add(ErrorText);
        root.Children.Add(Buttons("Übernehmen", () =>
        {
            // The size must be between 4 and 72 pt. On failure nothing is written, and the dialog
            // stays open with the error.
            if (!TryNumber(size, 4, 72, out var pt)) ShowError("Die Schriftgröße muss zwischen 4 und 72 pt liegen.");
            else
            {
                // Trailing spaces and trailing line breaks are dropped from both texts.
                s.HeaderText = header.Text.TrimEnd();
                s.FooterText = footer.Text.TrimEnd();
                // The selected index is cast straight to the enum. This relies on AlignBox adding
                // its three items in the enum's order.
                s.HeaderAlign = (HeaderFooterAlign)headerAlign.SelectedIndex;
                s.FooterAlign = (HeaderFooterAlign)footerAlign.SelectedIndex;
                s.HeaderFooterFontSize = Units.PointsToDip(pt);
                // A blank font field keeps the existing font instead of clearing it.
                if (fontBox.Text.Trim().Length > 0) s.HeaderFooterFont = fontBox.Text.Trim();
                Accept();
            }
        }));
        Content = root;
    }

    private static TextBox MultiLine(Panel root, string text)
    {
        // The height is fixed, and a scrollbar appears once the text grows past it.
        var box = new TextBox { Text = text, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
            Height = 62, VerticalContentAlignment = VerticalAlignment.Top,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        root.Children.Add(box);
        return box;
    }

    private static ComboBox AlignBox(Panel root, HeaderFooterAlign value)
    {
        var box = new ComboBox { Width = 160, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 6, 0, 0) };
        box.Items.Add("Linksbündig");
        box.Items.Add("Zentriert");
        box.Items.Add("Rechtsbündig");
        box.SelectedIndex = (int)value;
        root.Children.Add(box);
        return box;
    }

    /// <summary>Zeigt den Dialog modal; schreibt bei Erfolg die Werte in <paramref name="s"/>.</summary>
    public static bool Show(Window owner, DocumentSettings s) =>
        new HeaderFooterDialog(s) { Owner = owner }.ShowDialog() == true;
}
