/*
 * Two modal forms edit a DocumentSettings object in place, one for the descriptive metadata and
 * one for paper size and margins. Each builds a StackPanel with the FormDialog helpers and writes
 * back to the settings only inside the accept-button handler, right before calling Accept. The
 * static Show methods create the form with the given owner and return true only when ShowDialog
 * returns true.
 */
using System.Windows;
using System.Windows.Controls;
using RalsaTia.Core.Model;
using RalsaTia.Services;

namespace RalsaTia.Dialogs;

/// <summary>Dokumenteigenschaften: Titel, Autor, Betreff und Stichwörter.</summary>
public sealed class DocumentPropertiesDialog : FormDialog
{
    private DocumentPropertiesDialog(DocumentSettings s, string info)
    {
        Title = "Dokumenteigenschaften";
        var panel = new StackPanel { Width = 460 };
        panel.Children.Add(Caption("BESCHREIBUNG"));
        var title = Field(panel, "Titel", s.Title);
        var author = Field(panel, "Autor", s.Author);
        var subject = Field(panel, "Betreff", s.Subject);
        var keywords = Field(panel, "Stichwörter", s.Keywords);
        var infoText = new TextBlock { Text = info, Margin = new Thickness(0, 12, 0, 0), FontSize = 11.5, TextWrapping = TextWrapping.Wrap };
        infoText.SetResourceReference(TextBlock.ForegroundProperty, "TextMute");
        panel.Children.Add(infoText);
        // Settings are written only here, and each value is trimmed first, so leaving the form any
        // other way keeps the old metadata.
        panel.Children.Add(Buttons("Übernehmen", () =>
        {
            s.Title = title.Text.Trim();
            s.Author = author.Text.Trim();
            s.Subject = subject.Text.Trim();
            s.Keywords = keywords.Text.Trim();
            Accept();
        }));
        Content = panel;
    }

    public static bool Show(Window owner, DocumentSettings s, string info)
        => new DocumentPropertiesDialog(s, info) { Owner = owner }.ShowDialog() == true;
}

/// <summary>Papierformat in Millimetern und Seitenränder in Zentimetern.</summary>
public sealed class PageSetupDialog : FormDialog
{
    private PageSetupDialog(DocumentSettings s)
    {
        Title = "Seite einrichten";
        var panel = new StackPanel { Width = 440 };
        panel.Children.Add(Caption("PAPIER (MM)"));
        var paper = Row(panel);
        // Page size is stored in DIPs and shown in millimetres with one optional decimal.
        var width = Number(paper, "Breite", Units.DipToMm(s.PageWidth), "0.#");
        var height = Number(paper, "Höhe", Units.DipToMm(s.PageHeight), "0.#");
        panel.Children.Add(Caption("SEITENRÄNDER (CM)"));
        var topBottom = Row(panel);
        // Margins are shown in centimetres by dividing the millimetre value by 10, with up to two
        // decimals.
        var top = Number(topBottom, "Oben", Units.DipToMm(s.MarginTop) / 10, "0.##");
        var bottom = Number(topBottom, "Unten", Units.DipToMm(s.MarginBottom) / 10, "0.##");
        var leftRight = Row(panel);
        var left = Number(leftRight, "Links", Units.DipToMm(s.MarginLeft) / 10, "0.##");
        var right = Number(leftRight, "Rechts", Units.DipToMm(s.MarginRight) / 10, "0.##");
        panel.Children.Add(ErrorText);
        panel.Children.Add(Buttons("Übernehmen", () =>
        {
            // Checks run in order and stop at the first failure, so the settings are never partly
            // updated. The paper size must be between 50 and 2000 mm.
            if (!TryNumber(width, 50, 2000, out var pw) || !TryNumber(height, 50, 2000, out var ph))
            {
                ShowError("Papierbreite und -höhe müssen zwischen 50 und 2000 mm liegen.");
                return;
            }
            // Each margin must be between 0 and 30 cm before the combined check below.
            if (!TryNumber(top, 0, 30, out var mt) || !TryNumber(bottom, 0, 30, out var mb) ||
                !TryNumber(left, 0, 30, out var ml) || !TryNumber(right, 0, 30, out var mr))
            {
                ShowError("Die Ränder müssen zwischen 0 und 30 cm liegen.");
                return;
            }
            // Opposite margins, converted to mm, must leave at least 20 mm of paper. For example,
            // 210 mm wide paper with 10 cm left and right margins gives 200 > 190, which is
            // rejected.
            if ((ml + mr) * 10 > pw - 20 || (mt + mb) * 10 > ph - 20)
            {
                ShowError("Die Ränder sind für dieses Papierformat zu groß.");
                return;
            }
            // Width and height are converted from mm and the margins from cm, back to DIPs.
            s.PageWidth = Units.MmToDip(pw);
            s.PageHeight = Units.MmToDip(ph);
            s.MarginTop = Units.CmToDip(mt);
            s.MarginBottom = Units.CmToDip(mb);
            s.MarginLeft = Units.CmToDip(ml);
            s.MarginRight = Units.CmToDip(mr);
            Accept();
        }));
        Content = panel;
    }

    public static bool Show(Window owner, DocumentSettings s)
        => new PageSetupDialog(s) { Owner = owner }.ShowDialog() == true;
}
