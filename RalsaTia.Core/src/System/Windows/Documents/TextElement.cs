using System.Windows.Media;

namespace System.Windows.Documents
{
    /// <summary>
    /// The base of every document element. Parent and Owner are set by the collection the element
    /// sits in; font values and the foreground inherit down the Parent chain to the FlowDocument.
    /// </summary>
    public abstract class TextElement : DependencyObject
    {
        public static readonly DependencyProperty FontFamilyProperty =
            DependencyProperty.Register("FontFamily", typeof(FontFamily), null, true);

        public static readonly DependencyProperty FontSizeProperty =
            DependencyProperty.Register("FontSize", typeof(double), 12d, true);

        public static readonly DependencyProperty FontStyleProperty =
            DependencyProperty.Register("FontStyle", typeof(FontStyle), FontStyles.Normal, true);

        public static readonly DependencyProperty FontWeightProperty =
            DependencyProperty.Register("FontWeight", typeof(FontWeight), FontWeights.Normal, true);

        public static readonly DependencyProperty ForegroundProperty =
            DependencyProperty.Register("Foreground", typeof(Brush), Brushes.Black, true);

        public static readonly DependencyProperty BackgroundProperty =
            DependencyProperty.Register("Background", typeof(Brush), null, false);

        protected TextElement()
        {
        }

        /// <summary>
        /// The element owning the collection this one sits in; null while detached.
        /// </summary>
        public DependencyObject Parent { get; internal set; }

        /// <summary>
        /// The collection this element sits in; null while detached.
        /// </summary>
        internal ITextElementCollection Owner { get; set; }

        internal override DependencyObject InheritanceParent
        {
            get { return Parent; }
        }

        /// <summary>
        /// Paragraphs keep their style id here.
        /// </summary>
        public object Tag { get; set; }

        public FontFamily FontFamily
        {
            get { return Get<FontFamily>(FontFamilyProperty); }
            set { SetValue(FontFamilyProperty, value); }
        }

        public double FontSize
        {
            get { return Get<double>(FontSizeProperty); }
            set { SetValue(FontSizeProperty, value); }
        }

        public FontStyle FontStyle
        {
            get { return Get<FontStyle>(FontStyleProperty); }
            set { SetValue(FontStyleProperty, value); }
        }

        public FontWeight FontWeight
        {
            get { return Get<FontWeight>(FontWeightProperty); }
            set { SetValue(FontWeightProperty, value); }
        }

        public Brush Foreground
        {
            get { return Get<Brush>(ForegroundProperty); }
            set { SetValue(ForegroundProperty, value); }
        }

        public Brush Background
        {
            get { return Get<Brush>(BackgroundProperty); }
            set { SetValue(BackgroundProperty, value); }
        }

        /// <summary>
        /// A detached deep copy: the local values and Tag first, then the content, which each class
        /// copies in CopyContentTo.
        /// </summary>
        public TextElement Clone()
        {
            TextElement copy = CreateInstanceCore();
            copy.CopyValuesFrom(this);
            copy.Tag = Tag;
            CopyContentTo(copy);
            return copy;
        }

        /// <summary>
        /// Replaces this element's local values with the source's. Tag and plain properties such as
        /// KeepWithNext are not copied.
        /// </summary>
        public void CopyValuesFrom(TextElement source)
        {
            CopyLocalValues(source);
        }

        protected abstract TextElement CreateInstanceCore();

        protected virtual void CopyContentTo(TextElement target)
        {
        }
    }

    public abstract class Block : TextElement
    {
        public static readonly DependencyProperty MarginProperty =
            DependencyProperty.Register("Margin", typeof(Thickness), new Thickness(0d), false);

        public static readonly DependencyProperty PaddingProperty =
            DependencyProperty.Register("Padding", typeof(Thickness), new Thickness(0d), false);

        public static readonly DependencyProperty BorderBrushProperty =
            DependencyProperty.Register("BorderBrush", typeof(Brush), null, false);

        public static readonly DependencyProperty BorderThicknessProperty =
            DependencyProperty.Register("BorderThickness", typeof(Thickness), new Thickness(0d), false);

        public static readonly DependencyProperty TextAlignmentProperty =
            DependencyProperty.Register("TextAlignment", typeof(TextAlignment), TextAlignment.Left, true);

        /// <summary>
        /// NaN means automatic line height.
        /// </summary>
        public static readonly DependencyProperty LineHeightProperty =
            DependencyProperty.Register("LineHeight", typeof(double), double.NaN, true);

        protected Block()
        {
        }

        public Thickness Margin
        {
            get { return Get<Thickness>(MarginProperty); }
            set { SetValue(MarginProperty, value); }
        }

        public Thickness Padding
        {
            get { return Get<Thickness>(PaddingProperty); }
            set { SetValue(PaddingProperty, value); }
        }

        public Brush BorderBrush
        {
            get { return Get<Brush>(BorderBrushProperty); }
            set { SetValue(BorderBrushProperty, value); }
        }

        public Thickness BorderThickness
        {
            get { return Get<Thickness>(BorderThicknessProperty); }
            set { SetValue(BorderThicknessProperty, value); }
        }

        public TextAlignment TextAlignment
        {
            get { return Get<TextAlignment>(TextAlignmentProperty); }
            set { SetValue(TextAlignmentProperty, value); }
        }

        public double LineHeight
        {
            get { return Get<double>(LineHeightProperty); }
            set { SetValue(LineHeightProperty, value); }
        }

        public bool BreakPageBefore { get; set; }

        /// <summary>
        /// This is null when the block is detached or sits in something other than a BlockCollection.
        /// </summary>
        public BlockCollection SiblingBlocks
        {
            get { return Owner as BlockCollection; }
        }

        /// <summary>
        /// This is null for the last block or a detached one.
        /// </summary>
        public Block NextBlock
        {
            get { return Owner == null ? null : Owner.ElementAtOrNull(Owner.IndexOfElement(this) + 1) as Block; }
        }

        public Block PreviousBlock
        {
            get { return Owner == null ? null : Owner.ElementAtOrNull(Owner.IndexOfElement(this) - 1) as Block; }
        }

        /// <summary>
        /// Block-level state kept outside the dependency properties.
        /// </summary>
        protected override void CopyContentTo(TextElement target)
        {
            ((Block)target).BreakPageBefore = BreakPageBefore;
        }
    }

    /// <summary>
    /// The root. Its font, colour and alignment values are the ones blocks and inlines inherit.
    /// </summary>
    public class FlowDocument : DependencyObject
    {
        public FlowDocument()
        {
            Blocks = new BlockCollection(this);
        }

        public BlockCollection Blocks { get; }

        public FontFamily FontFamily
        {
            get { return Get<FontFamily>(TextElement.FontFamilyProperty); }
            set { SetValue(TextElement.FontFamilyProperty, value); }
        }

        public double FontSize
        {
            get { return Get<double>(TextElement.FontSizeProperty); }
            set { SetValue(TextElement.FontSizeProperty, value); }
        }

        public Brush Foreground
        {
            get { return Get<Brush>(TextElement.ForegroundProperty); }
            set { SetValue(TextElement.ForegroundProperty, value); }
        }

        public Brush Background
        {
            get { return Get<Brush>(TextElement.BackgroundProperty); }
            set { SetValue(TextElement.BackgroundProperty, value); }
        }

        public TextAlignment TextAlignment
        {
            get { return Get<TextAlignment>(Block.TextAlignmentProperty); }
            set { SetValue(Block.TextAlignmentProperty, value); }
        }

        public Thickness PagePadding { get; set; }

        public LineStackingStrategy LineStackingStrategy { get; set; }

        /// <summary>
        /// A deep copy: the document's own values, then each block cloned.
        /// </summary>
        public FlowDocument Clone()
        {
            FlowDocument copy = new FlowDocument { PagePadding = PagePadding, LineStackingStrategy = LineStackingStrategy };
            copy.CopyLocalValues(this);
            foreach (Block block in Blocks)
            {
                copy.Blocks.Add((Block)block.Clone());
            }
            return copy;
        }
    }

    public static class TableRowNavigation
    {
        /// <summary>
        /// This is null for the last row of its group or a detached row.
        /// </summary>
        public static TableRow NextRow(this TableRow row)
        {
            return row.Owner == null ? null : row.Owner.ElementAtOrNull(row.Owner.IndexOfElement(row) + 1) as TableRow;
        }

        public static TableRow PreviousRow(this TableRow row)
        {
            return row.Owner == null ? null : row.Owner.ElementAtOrNull(row.Owner.IndexOfElement(row) - 1) as TableRow;
        }
    }
}
