/*
 * Shows a non-modal palette of special characters grouped by category. Each button hands its
 * character to a callback supplied by the caller, and the window stays open for further clicks.
 * The groups are plain strings that are parsed into captions and button rows when the dialog is
 * built.
 */
using System.Windows;
using System.Windows.Controls;

namespace RalsaTia.Dialogs;

/// <summary>Sonderzeichen-Palette nach Kategorien; ein Klick fügt das Zeichen an der Cursorposition ein, das Fenster bleibt offen.</summary>
public sealed class SymbolDialog : FormDialog
{
    /// <summary>
    /// Each entry is a caption, a pipe, then characters separated by spaces. Only the first two
    /// pipe-separated parts are read, so neither part may contain a pipe.
    /// </summary>
    private static readonly string[] Groups = new[]
    {
        "Häufig|€ £ $ ¥ ¢ © ® ™ § ¶ ° ± × ÷ ≈ ≠ ≤ ≥ ∞ µ ‰ % ½ ¼ ¾ ² ³ ¹ • · … – — † ‡",
        "Anführungen|„ “ ” ‚ ‘ ’ » « › ‹ \" '",
        "Pfeile|← → ↑ ↓ ↔ ↕ ⇐ ⇒ ⇔ ➜ ➔ ↩ ↪ ⟵ ⟶",
        "Mathematik|∑ ∏ √ ∛ ∫ ∂ ∆ ∇ ∈ ∉ ⊂ ⊃ ∩ ∪ ∧ ∨ ¬ ∀ ∃ ∅ ≡ ∝ ∠ ⊥ ∥ ℕ ℤ ℚ ℝ ℂ",
        "Griechisch|α β γ δ ε ζ η θ ι κ λ μ ν ξ π ρ σ τ υ φ χ ψ ω Γ Δ Θ Λ Ξ Π Σ Φ Ψ Ω",
        "Symbole|✓ ✔ ✗ ✘ ☐ ☑ ☒ ★ ☆ ♥ ♦ ♣ ♠ ☎ ✉ ✂ ✎ ⚠ ☀ ☁ ☂ ☺ ☹ ♪ ♫ ⌘ ⌀ ⏎",
        "Buchstaben|Ä Ö Ü ä ö ü ß ẞ À Á Â Ã Å Æ Ç È É Ê Ë Ì Í Î Ï Ñ Ò Ó Ô Õ Ø Œ Ù Ú Û Ý à á â ã å æ ç è é ê ë ì í î ï ñ ò ó ô õ ø œ ù ú û ý ÿ"
    };

    private readonly Action<string> _insert;

    private SymbolDialog(Action<string> insert)
    {
        _insert = insert;
        Title = "Symbol einfügen";
        var root = new StackPanel();
        var content = new StackPanel { Width = 640, Margin = new Thickness(0, 0, 8, 0) };
        root.Children.Add(new ScrollViewer
        {
            Content = content, MaxHeight = SystemParameters.WorkArea.Height * 0.62,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        });
        foreach (var g in Groups)
        {
            var parts = g.Split('|');
            content.Children.Add(Caption(parts[0].ToUpperInvariant()));
            var wrap = new WrapPanel();
            // RemoveEmptyEntries stops repeated spaces from producing empty buttons.
            foreach (var sym in parts[1].Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                var b = new Button
                {
                    Content = sym, Width = 36, Height = 32, MinWidth = 0, MinHeight = 0,
                    Margin = new Thickness(2), Padding = new Thickness(0), FontSize = 16,
                    ToolTip = $"U+{char.ConvertToUtf32(sym, 0):X4}"
                };
                // Each loop iteration captures its own sym, so each button inserts its own
                // character.
                b.Click += (_, _) => _insert(sym);
                wrap.Children.Add(b);
            }
            content.Children.Add(wrap);
        }
        var hint = new TextBlock
        {
            Text = "Klicken fügt das Zeichen an der Cursorposition ein – das Fenster bleibt offen.",
            Margin = new Thickness(0, 12, 0, 0), FontSize = 11.5
        };
        hint.SetResourceReference(TextBlock.ForegroundProperty, "TextMute");
        root.Children.Add(hint);
        var close = new Button { Content = "Schließen", IsCancel = true, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 14, 0, 0) };
        close.Click += (_, _) => Close();
        root.Children.Add(close);
        Content = root;
    }

    /// <summary>Zeigt das Fenster nicht-modal als Palette.</summary>
    public static void Show(Window owner, Action<string> insert)
    {
        // Show returns immediately instead of blocking like ShowDialog. Setting Owner keeps the
        // palette above the main window.
        new SymbolDialog(insert) { Owner = owner, ShowActivated = true }.Show();
    }
}
