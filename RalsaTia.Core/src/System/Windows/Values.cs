namespace System.Windows
{
    /// <summary>
    /// Components may be NaN (unset). Equality is by value, NaN equal to NaN.
    /// </summary>
    public readonly record struct Thickness(double Left, double Top, double Right, double Bottom)
    {
        public Thickness(double uniformLength) : this(uniformLength, uniformLength, uniformLength, uniformLength)
        {
        }
    }

    /// <summary>
    /// A column width: Auto, or an absolute width in pixels.
    /// </summary>
    public readonly struct GridLength
    {
        private readonly GridUnitType _unitType;

        public GridLength(double pixels) : this(pixels, GridUnitType.Pixel)
        {
        }

        private GridLength(double value, GridUnitType unitType)
        {
            Value = value;
            _unitType = unitType;
        }

        public static GridLength Auto
        {
            get { return new GridLength(1d, GridUnitType.Auto); }
        }

        public bool IsAbsolute
        {
            get { return _unitType == GridUnitType.Pixel; }
        }

        public double Value { get; }
    }

    public class UIElement
    {
    }

    /// <summary>
    /// The OpenType weight (400 normal, 600 semi-bold, 700 bold); compares and orders by it.
    /// </summary>
    public readonly record struct FontWeight
    {
        internal FontWeight(int weight)
        {
            Weight = weight;
        }

        private int Weight { get; }

        public static bool operator <(FontWeight left, FontWeight right) => left.Weight < right.Weight;
        public static bool operator >(FontWeight left, FontWeight right) => left.Weight > right.Weight;
        public static bool operator <=(FontWeight left, FontWeight right) => left.Weight <= right.Weight;
        public static bool operator >=(FontWeight left, FontWeight right) => left.Weight >= right.Weight;
    }

    public static class FontWeights
    {
        public static FontWeight Normal { get; } = new FontWeight(400);
        public static FontWeight SemiBold { get; } = new FontWeight(600);
        public static FontWeight Bold { get; } = new FontWeight(700);
    }

    public readonly record struct FontStyle
    {
        internal FontStyle(int style)
        {
            Style = style;
        }

        private int Style { get; }
    }

    public static class FontStyles
    {
        public static FontStyle Normal { get; } = new FontStyle(0);
        public static FontStyle Oblique { get; } = new FontStyle(1);
        public static FontStyle Italic { get; } = new FontStyle(2);
    }

    public class TextDecoration
    {
        public TextDecoration()
        {
        }

        public TextDecoration(TextDecorationLocation location)
        {
            Location = location;
        }

        public TextDecorationLocation Location { get; set; }
    }

    public class TextDecorationCollection : IEnumerable<TextDecoration>
    {
        private readonly List<TextDecoration> _items = new List<TextDecoration>();

        public int Count
        {
            get { return _items.Count; }
        }

        public void Add(TextDecoration decoration)
        {
            _items.Add(decoration);
        }

        public int RemoveAll(Predicate<TextDecoration> match)
        {
            return _items.RemoveAll(match);
        }

        /// <summary>
        /// A deep copy: the copy holds its own decorations.
        /// </summary>
        public TextDecorationCollection Clone()
        {
            TextDecorationCollection copy = new TextDecorationCollection();
            foreach (TextDecoration decoration in _items)
            {
                copy.Add(new TextDecoration(decoration.Location));
            }
            return copy;
        }

        public IEnumerator<TextDecoration> GetEnumerator()
        {
            return _items.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// Each property returns one shared collection; code that changes decorations clones first.
    /// </summary>
    public static class TextDecorations
    {
        public static TextDecorationCollection Underline { get; } = new TextDecorationCollection { new TextDecoration(TextDecorationLocation.Underline) };

        public static TextDecorationCollection Strikethrough { get; } = new TextDecorationCollection { new TextDecoration(TextDecorationLocation.Strikethrough) };
    }
}
