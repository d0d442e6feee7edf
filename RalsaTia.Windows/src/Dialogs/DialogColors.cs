/*
 * Looks up a theme brush on an element by resource key and casts it to Brush.
 */
using System.Windows;
using System.Windows.Media;

namespace RalsaTia.Dialogs;

/// <summary>Zugriff auf die dynamischen Theme-Farbressourcen.</summary>
internal static class DialogColors
{
    public static Brush Res(FrameworkElement e, string key) => (Brush)e.FindResource(key);
}
