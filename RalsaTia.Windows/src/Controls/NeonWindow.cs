using System.Windows;

namespace RalsaTia.Controls;

/// <summary>
/// Grundfenster der Dialoge: Farben, Schrift und Innenabstand aus dem Design (Stil "NeonWindow");
/// es passt sich seinem Inhalt an und öffnet mittig über dem Besitzer.
/// </summary>
public class NeonWindow : Window
{
    public NeonWindow()
    {
        SetResourceReference(StyleProperty, "NeonWindow");
        SizeToContent = SizeToContent.WidthAndHeight;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
    }
}
