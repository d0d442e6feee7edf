namespace System.Windows.Media
{
    /// <summary>
    /// A mutable sRGB colour; FromRgb gives an opaque one (A = 255).
    /// </summary>
    public struct Color
    {
        public byte A { get; private set; }

        public byte R { get; set; }

        public byte G { get; set; }

        public byte B { get; set; }

        /// <summary>
        /// Red, green and blue packed as 0xRRGGBB; alpha is left out.
        /// </summary>
        public uint Rgb
        {
            get { return (uint)(R << 16 | G << 8 | B); }
        }

        public static Color FromRgb(byte r, byte g, byte b)
        {
            return new Color { A = 255, R = r, G = g, B = b };
        }
    }

    public abstract class Brush : DependencyObject
    {
        /// <summary>
        /// Brushes here are never changed after creation, so freezing has nothing to do.
        /// </summary>
        public void Freeze()
        {
        }
    }

    /// <summary>
    /// Two brushes of the same colour are equal, so runs formatted alike compare alike.
    /// </summary>
    public sealed class SolidColorBrush : Brush
    {
        public SolidColorBrush(Color color)
        {
            Color = color;
        }

        public Color Color { get; }

        public override bool Equals(object obj)
        {
            return obj is SolidColorBrush other && other.Color.Equals(Color);
        }

        public override int GetHashCode()
        {
            return Color.GetHashCode();
        }
    }

    public static class Brushes
    {
        public static SolidColorBrush Black { get; } = new SolidColorBrush(Color.FromRgb(0, 0, 0));

        public static SolidColorBrush White { get; } = new SolidColorBrush(Color.FromRgb(255, 255, 255));
    }

    /// <summary>
    /// Source may be a comma-separated fallback list, e.g. "Carlito, Calibri, Arial".
    /// </summary>
    public class FontFamily
    {
        public FontFamily(string familyName)
        {
            Source = familyName;
        }

        public string Source { get; }

        public override bool Equals(object obj)
        {
            return obj is FontFamily other && other.Source == Source;
        }

        public override int GetHashCode()
        {
            return Source == null ? 0 : Source.GetHashCode();
        }

        public override string ToString()
        {
            return Source;
        }
    }

    public abstract class ImageSource
    {
    }
}

namespace System.Windows.Media.Imaging
{
    public abstract class BitmapSource : ImageSource
    {
    }

    public sealed class BitmapFrame : BitmapSource
    {
        private BitmapFrame(BitmapSource source)
        {
            Source = source;
        }

        internal BitmapSource Source { get; }

        public static BitmapFrame Create(BitmapSource source)
        {
            return new BitmapFrame(source);
        }
    }

    public sealed class PngBitmapEncoder
    {
        public List<BitmapFrame> Frames { get; } = new List<BitmapFrame>();

        /// <summary>
        /// This model keeps no pixels: an image's bytes stay in its Tag (FlowFactory.ImageData),
        /// and no bitmap source here carries pixel data, so there is nothing to encode.
        /// </summary>
        public void Save(Stream stream)
        {
            throw new NotSupportedException("Bitmap sources carry no pixel data in this document model.");
        }
    }
}

namespace System.Windows.Controls
{
    using System.Windows.Media;

    /// <summary>
    /// A picture in the document. Width and Height are NaN while unset; without a layout pass the
    /// actual size is the set size, or 0.
    /// </summary>
    public class Image : UIElement
    {
        public Stretch Stretch { get; set; } = Stretch.Uniform;

        public object Tag { get; set; }

        public double Width { get; set; } = double.NaN;

        public double Height { get; set; } = double.NaN;

        public double ActualWidth
        {
            get { return double.IsNaN(Width) ? 0d : Width; }
        }

        public double ActualHeight
        {
            get { return double.IsNaN(Height) ? 0d : Height; }
        }

        public ImageSource Source { get; set; }

        /// <summary>
        /// The copy shares the Tag (the image bytes, which are never changed in place) and the source.
        /// </summary>
        public Image CloneImage()
        {
            return new Image { Stretch = Stretch, Tag = Tag, Width = Width, Height = Height, Source = Source };
        }
    }
}
