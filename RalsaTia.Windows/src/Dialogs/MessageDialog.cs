using System.Windows;

namespace RalsaTia.Dialogs;

public enum DialogIcon { Info, Question, Warning, Error }

/// <summary>Meldung oder Frage über dem Besitzerfenster; Schließen ohne Wahl gibt weder Ja noch Nein.</summary>
public static class MessageDialog
{
    public static MessageBoxResult Show(Window owner, string title, string message,
        MessageBoxButton buttons = MessageBoxButton.OK, DialogIcon icon = DialogIcon.Info) =>
        MessageBox.Show(owner, message, title, buttons, icon switch
        {
            DialogIcon.Question => MessageBoxImage.Question,
            DialogIcon.Warning => MessageBoxImage.Warning,
            DialogIcon.Error => MessageBoxImage.Error,
            _ => MessageBoxImage.Information,
        });
}
