using Avalonia;
using Avalonia.Media;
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
    /// <summary>The picture stands on the baseline: all of its height lies above it.</summary>
    public override double Baseline => _size.Height;

    /// <summary>Draws the decoded picture into its box; origin is the box's top left.</summary>
    public override void Draw(DrawingContext drawingContext, Point origin)
    {
        var image = _container.Child as System.Windows.Controls.Image;
        if (ImageCache.Get(image == null ? null : FlowFactory.GetImageData(image)) is { } bitmap)
            drawingContext.DrawImage(bitmap, new Rect(origin, _size));
    }
}
