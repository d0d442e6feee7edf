using System.Windows;
using System.Windows.Controls;

namespace RalsaTia.Dialogs;

/// <summary>Fragt einen Text ab; validate gibt einen Fehlertext oder null für gültige Eingaben.</summary>
public sealed class InputDialog : FormDialog
{
    private string? _result;

    private InputDialog(string title, string prompt, string initial, Func<string, string?> validate)
    {
        Title = title;
        var panel = new StackPanel { Width = 400 };
        var box = Field(panel, prompt, initial);
        panel.Children.Add(ErrorText);
        panel.Children.Add(Buttons("OK", () =>
        {
            if (validate(box.Text) is { } error)
            {
                ShowError(error);
                return;
            }
            _result = box.Text;
            Accept();
        }));
        Content = panel;
        Loaded += (_, _) => { box.Focus(); box.SelectAll(); };
    }

    /// <summary>The accepted text, or null when cancelled.</summary>
    public static string? Show(Window owner, string title, string prompt, string initial, Func<string, string?> validate)
    {
        var dialog = new InputDialog(title, prompt, initial, validate) { Owner = owner };
        return dialog.ShowDialog() == true ? dialog._result : null;
    }
}
