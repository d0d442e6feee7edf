using Avalonia;
using Avalonia.Media.TextFormatting;
using RalsaTia.Core.Model;

namespace RalsaTia.App.Editor;

/// <summary>
/// Platzhalter einer Bild-Inline (InlineUIContainer) im Layout der Text-Darstellung: reserviert
/// den Platz des Bildes, bei Bedarf proportional auf die maximale Breite verkleinert.
/// </summary>
public sealed class ImageTextRun : DrawableTextRun
{
    private readonly System.Windows.Documents.InlineUIContainer _container;
    private readonly Size _size;

    public ImageTextRun(System.Windows.Documents.InlineUIContainer container, double maxWidth,
        TextRunProperties props)
    {
        _container = container;
        Properties = props;
        var image = container.Child as System.Windows.Controls.Image;
        // Without an Image child or a measured size, a 100 x 75 placeholder box is reserved.
        double w = image != null && image.ActualWidth > 0 ? image.ActualWidth : 100;
        double h = image != null && image.ActualHeight > 0 ? image.ActualHeight : 75;
        // Scaling keeps the aspect ratio: 800 x 600 in a 400 wide column becomes 400 x 300. A
        // maximum of 20 or less leaves the size unchanged.
        if (maxWidth > 20 && w > maxWidth)
        {
            h = h * maxWidth / w;
            w = maxWidth;
        }
        _size = new Size(w, h);
    }

    public System.Windows.Documents.InlineUIContainer Container => _container;
    /// <summary>
    /// The image counts as exactly one text position.
    /// </summary>
    public override int Length => 1;
    public override TextRunProperties Properties { get; }
    public override Size Size => _size;
}
