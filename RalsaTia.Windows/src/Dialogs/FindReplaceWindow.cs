/*
 * Builds a find-and-replace window that does no searching itself. Its buttons pass the search
 * text, the replacement and the two checkbox options to three delegates supplied by the caller,
 * and the results appear in a status line. Prepare sets up the same instance before each opening:
 * it hides the replacement field and its two buttons for plain search and may seed the search
 * text. Every action returns early when the search text is empty, so no delegate ever receives an
 * empty pattern.
 */
using System.Windows;
using System.Windows.Controls;
using RalsaTia.Core.Model;

namespace RalsaTia.Dialogs;

/// <summary>Suchen/Ersetzen als frei bewegliches Fenster.</summary>
public sealed class FindReplaceWindow : FormDialog
{
    private readonly TextBox _find;
    private readonly TextBox _replace;
    private readonly CheckBox _case;
    private readonly CheckBox _word;
    private readonly TextBlock _status;
    private readonly StackPanel _replacePanel;
    /// <summary>
    /// Arguments: search text, match case, whole words, direction (true for Weitersuchen, false for
    /// Zurück). Returns whether a match was found.
    /// </summary>
    private readonly Func<string, bool, bool, bool, bool> _findNext;
    /// <summary>
    /// Arguments: search text, replacement, match case, whole words. A false result is shown as "no
    /// further match".
    /// </summary>
    private readonly Func<string, string, bool, bool, bool> _replaceOne;
    /// <summary>
    /// Returns the number of replacements made. Zero is reported as no matches.
    /// </summary>
    private readonly Func<string, string, bool, bool, int> _replaceAll;
    /// <summary>
    /// Holds both replace buttons so Prepare can show or hide them together with the replacement
    /// field.
    /// </summary>
    private readonly Button[] _replaceButtons;

    public FindReplaceWindow(Func<string, bool, bool, bool, bool> findNext,
        Func<string, string, bool, bool, bool> replaceOne,
        Func<string, string, bool, bool, int> replaceAll)
    {
        _findNext = findNext; _replaceOne = replaceOne; _replaceAll = replaceAll;
        Title = "Suchen und Ersetzen";
        var root = new StackPanel { Width = 420 };
        _find = Field(root, "Suchen nach");
        _replacePanel = new StackPanel();
        _replace = Field(_replacePanel, "Ersetzen durch");
        root.Children.Add(_replacePanel);
        var opts = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
        _case = new CheckBox { Content = "Groß-/Kleinschreibung", Margin = new Thickness(0, 0, 16, 0) };
        _word = new CheckBox { Content = "Nur ganze Wörter" };
        opts.Children.Add(_case);
        opts.Children.Add(_word);
        root.Children.Add(opts);
        _status = new TextBlock { Margin = new Thickness(0, 10, 0, 0), MinHeight = 18 };
        _status.SetResourceReference(TextBlock.ForegroundProperty, "TextDim");
        root.Children.Add(_status);
        var buttons = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
        // Local helper. The primary button becomes the default button, so Enter triggers a forward
        // search.
        void Add(string text, Action a, bool primary = false)
        {
            var b = new Button { Content = text, Margin = new Thickness(6, 0, 0, 0), IsDefault = primary };
            if (primary) b.SetResourceReference(StyleProperty, "PrimaryButton");
            b.Click += (_, _) => a();
            buttons.Children.Add(b);
        }
        Add("Zurück", () => Find(false));
        Add("Weitersuchen", () => Find(true), primary: true);
        var replaceBtn = new Button { Content = "Ersetzen", Margin = new Thickness(6, 0, 0, 0) };
        replaceBtn.Click += (_, _) =>
        {
            // An empty search text does nothing, and the previous status message stays.
            if (_find.Text.Length == 0) return;
            var r = _replaceOne(_find.Text, _replace.Text, _case.IsChecked == true, _word.IsChecked == true);
            _status.Text = r ? "Ersetzt – nächster Treffer markiert." : "Kein weiterer Treffer.";
        };
        buttons.Children.Add(replaceBtn);
        var allBtn = new Button { Content = "Alle ersetzen", Margin = new Thickness(6, 0, 0, 0) };
        allBtn.Click += (_, _) =>
        {
            if (_find.Text.Length == 0) return;
            var n = _replaceAll(_find.Text, _replace.Text, _case.IsChecked == true, _word.IsChecked == true);
            _status.Text = n == 0 ? "Keine Treffer." : $"{n} Stelle(n) ersetzt.";
        };
        buttons.Children.Add(allBtn);
        var close = new Button { Content = "Schließen", Margin = new Thickness(6, 0, 0, 0) };
        close.Click += (_, _) => Close();
        buttons.Children.Add(close);
        root.Children.Add(buttons);
        Content = root;
        _replaceButtons = new[] { replaceBtn, allBtn };
        // The first opening starts with the search text focused and selected, so typing overwrites
        // it.
        Loaded += (_, _) => { _find.Focus(); _find.SelectAll(); };
    }

    /// <summary>Fensterzustand für anstehende Öffnen: Suchen zeigt keine Ersetzen-Felder und nimmt eine einzeilige Markierung als Suchtext.</summary>
    public void Prepare(bool replace, string initial)
    {
        _replacePanel.Visibility = replace ? Visibility.Visible : Visibility.Collapsed;
        // The buttons follow the panel, so the replace actions are never visible without the
        // replacement field.
        foreach (var b in _replaceButtons) b.Visibility = _replacePanel.Visibility;
        Title = replace ? "Suchen und Ersetzen" : "Suchen";
        // Only a non-empty selection without a line break replaces the search text. A selection
        // spanning two paragraphs keeps the previous search text.
        if (initial.Length > 0 && !initial.Contains('\n')) _find.Text = initial;
        _status.Text = "";
        _find.Focus();
        _find.SelectAll();
    }

    private void Find(bool forward)
    {
        if (_find.Text.Length == 0) return;
        bool hit = _findNext(_find.Text, _case.IsChecked == true, _word.IsChecked == true, forward);
        // A hit clears any earlier message from the status line.
        _status.Text = hit ? "" : "Keine weiteren Treffer – die Suche beginnt beim nächsten Mal von vorn.";
    }
}
