namespace RalsaTia.Core.Model;

/// <summary>Einstellungen eines Dokuments: Format, Ränder, Kopf-/Fußzeilen, Schrift, Metadaten.</summary>
public sealed class DocumentSettings
{
    /// <summary>Seitenbreite in DIP (96 DPI). Standard: A4 Hochformat = 210 mm.</summary>
    public double PageWidth { get; set; } = Units.MmToDip(210);

    /// <summary>Seitenhöhe in DIP. Standard: A4 Hochformat = 297 mm.</summary>
    public double PageHeight { get; set; } = Units.MmToDip(297);

    /// <summary>
    /// Margins are in DIP; 2.5 cm is about 94.49 DIP.
    /// </summary>
    public double MarginLeft { get; set; } = Units.CmToDip(2.5);
    public double MarginRight { get; set; } = Units.CmToDip(2.5);
    public double MarginTop { get; set; } = Units.CmToDip(2.5);
    public double MarginBottom { get; set; } = Units.CmToDip(2.0);

    /// <summary>Kopfzeile (wird auf jeder Seite eingeblendet).</summary>
    public string HeaderText { get; set; } = "";

    /// <summary>Fußzeile (wird auf jeder Seite eingeblendet).</summary>
    public string FooterText { get; set; } = "";

    public HeaderFooterAlign HeaderAlign { get; set; } = HeaderFooterAlign.Center;
    public HeaderFooterAlign FooterAlign { get; set; } = HeaderFooterAlign.Center;

    /// <summary>
    /// 9 pt is 12 DIP.
    /// </summary>
    public double HeaderFooterFontSize { get; set; } = Units.PointsToDip(9);
    public string HeaderFooterFont { get; set; } = "Calibri";

    /// <summary>Standard-Schriftart für Absätze ohne explizite Formatierung.</summary>
    public string DefaultFont { get; set; } = "Calibri";

    /// <summary>Standard-Schriftgröße in DIP für Absätze ohne explizite Formatierung.</summary>
    public double DefaultFontSize { get; set; } = Units.PointsToDip(11);

    /// <summary>Ausrichtung: true = Querformat.</summary>
    public bool Landscape => PageWidth > PageHeight;

    // Metadaten
    public string Title { get; set; } = "";
    public string Author { get; set; } = "";
    public string Subject { get; set; } = "";
    public string Keywords { get; set; } = "";

    /// <summary>Ersetzt {SEITE}, {SEITEN}, {DATUM}, {DATEI} durch aktuelle Werte.</summary>
    public static string ExpandPlaceholders(string text, int page, int pages, string fileName)
    {
        // Matching ignores case. "{SEITE}" cannot match inside "{SEITEN}" because of the closing
        // brace, so the order does not matter. The date is today's, written as
        // day.month.four-digit year.
        return text
            .Replace("{SEITE}", page.ToString(), StringComparison.OrdinalIgnoreCase)
            .Replace("{SEITEN}", pages.ToString(), StringComparison.OrdinalIgnoreCase)
            .Replace("{DATUM}", DateTime.Today.ToString("dd.MM.yyyy"), StringComparison.OrdinalIgnoreCase)
            .Replace("{DATEI}", fileName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A shallow copy is independent here because every property is a value type or an immutable
    /// string.
    /// </summary>
    public DocumentSettings Clone() => (DocumentSettings)MemberwiseClone();
}
