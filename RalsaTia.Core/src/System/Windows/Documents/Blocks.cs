/*
 * Provides the block-level elements of the flow-document tree: paragraphs holding inlines,
 * sections and list items holding blocks, lists holding list items, and a container for a single
 * UI element. Each child collection is created in the constructor with the element itself as
 * owner. Copying is split between two methods. CreateInstanceCore returns an empty element of the
 * same type. CopyContentTo copies the element's own settings and adds a clone of every child to
 * the target, so the copy and the source hold separate child objects.
 */
namespace System.Windows.Documents
{
    public sealed class Paragraph : Block
    {
        public static readonly DependencyProperty TextIndentProperty =
            DependencyProperty.Register("TextIndent", typeof(double), 0d, false);

        /// <summary>
        /// DefaultValueFor returns this for MarginProperty; every other property falls back to the
        /// base default. Table reuses the same value.
        /// </summary>
        internal static readonly Thickness DefaultMargin = new Thickness(0d, 0d, 0d, 10.666666666666666);

        public Paragraph()
        {
            Inlines = new InlineCollection(this);
        }

        /// <summary>
        /// Chains to the parameterless constructor first so that Inlines exists before the inline
        /// is added.
        /// </summary>
        public Paragraph(Inline inline) : this()
        {
            Inlines.Add(inline);
        }

        public InlineCollection Inlines { get; }

        public double TextIndent
        {
            get { return this.Get<double>(TextIndentProperty); }
            set { SetValue(TextIndentProperty, value); }
        }

        /// <summary>
        /// KeepWithNext and KeepTogether are plain properties, not dependency properties, so
        /// CopyContentTo has to copy them by hand.
        /// </summary>
        public bool KeepWithNext { get; set; }

        public bool KeepTogether { get; set; }

        protected internal override object DefaultValueFor(DependencyProperty dp)
        {
            if (dp != Block.MarginProperty)
            {
                return base.DefaultValueFor(dp);
            }
            return DefaultMargin;
        }

        protected override TextElement CreateInstanceCore()
        {
            return new Paragraph();
        }

        protected override void CopyContentTo(TextElement target)
        {
            base.CopyContentTo(target);
            // The cast assumes the target was made by CreateInstanceCore, and it throws
            // InvalidCastException for any other element type.
            Paragraph copy = (Paragraph)target;
            copy.KeepWithNext = KeepWithNext;
            copy.KeepTogether = KeepTogether;
            // Each inline is cloned, so the copy gets its own inline objects.
            foreach (Inline inline in Inlines)
            {
                copy.Inlines.Add((Inline)inline.Clone());
            }
        }
    }

    public sealed class Section : Block
    {
        public Section()
        {
            Blocks = new BlockCollection(this);
        }

        public Section(Block block) : this()
        {
            Blocks.Add(block);
        }

        public BlockCollection Blocks { get; }

        protected override TextElement CreateInstanceCore()
        {
            return new Section();
        }

        protected override void CopyContentTo(TextElement target)
        {
            base.CopyContentTo(target);
            Section copy = (Section)target;
            foreach (Block block in Blocks)
            {
                copy.Blocks.Add((Block)block.Clone());
            }
        }
    }

    public sealed class List : Block
    {
        /// <summary>
        /// DefaultValueFor returns this left indent for PaddingProperty.
        /// </summary>
        internal static readonly Thickness DefaultPadding = new Thickness(24d, 0d, 0d, 0d);

        public List()
        {
            ListItems = new ListItemCollection(this);
        }

        public List(ListItem item) : this()
        {
            ListItems.Add(item);
        }

        /// <summary>
        /// The marker settings are plain properties, so CopyContentTo copies them explicitly.
        /// </summary>
        public TextMarkerStyle MarkerStyle { get; set; } = TextMarkerStyle.Disc;

        public int StartIndex { get; set; } = 1;

        public double MarkerOffset { get; set; } = double.NaN;

        public ListItemCollection ListItems { get; }

        protected internal override object DefaultValueFor(DependencyProperty dp)
        {
            if (dp != Block.PaddingProperty)
            {
                return base.DefaultValueFor(dp);
            }
            return DefaultPadding;
        }

        protected override TextElement CreateInstanceCore()
        {
            return new List();
        }

        protected override void CopyContentTo(TextElement target)
        {
            base.CopyContentTo(target);
            List copy = (List)target;
            copy.MarkerStyle = MarkerStyle;
            copy.StartIndex = StartIndex;
            copy.MarkerOffset = MarkerOffset;
            foreach (ListItem item in ListItems)
            {
                copy.ListItems.Add((ListItem)item.Clone());
            }
        }
    }

    public sealed class ListItem : TextElement
    {
        public ListItem()
        {
            Blocks = new BlockCollection(this);
        }

        public ListItem(Paragraph paragraph) : this()
        {
            Blocks.Add(paragraph);
        }

        public BlockCollection Blocks { get; }

        public List List
        {
            // Null when the item has no parent or its parent is not a List.
            get { return Parent as List; }
        }

        public ListItemCollection SiblingListItems
        {
            // Null while the item is in no ListItemCollection.
            get { return Owner as ListItemCollection; }
        }

        public ListItem NextListItem
        {
            get
            {
                ListItemCollection siblings = SiblingListItems;
                if (siblings == null)
                {
                    return null;
                }
                // IndexOf returns -1 when the item is absent, which yields null here; the last
                // item also yields null.
                int index = siblings.IndexOf(this);
                return index >= 0 && index + 1 < siblings.Count ? siblings[index + 1] : null;
            }
        }

        public ListItem PreviousListItem
        {
            get
            {
                ListItemCollection siblings = SiblingListItems;
                if (siblings == null)
                {
                    return null;
                }
                int index = siblings.IndexOf(this);
                return index > 0 ? siblings[index - 1] : null;
            }
        }

        /// <summary>
        /// ListItem is not a Block, yet it stores its margin and alignment under Block's property
        /// keys.
        /// </summary>
        public Thickness Margin
        {
            get { return this.Get<Thickness>(Block.MarginProperty); }
            set { SetValue(Block.MarginProperty, value); }
        }

        public TextAlignment TextAlignment
        {
            get { return this.Get<TextAlignment>(Block.TextAlignmentProperty); }
            set { SetValue(Block.TextAlignmentProperty, value); }
        }

        protected override TextElement CreateInstanceCore()
        {
            return new ListItem();
        }

        protected override void CopyContentTo(TextElement target)
        {
            ListItem copy = (ListItem)target;
            foreach (Block block in Blocks)
            {
                copy.Blocks.Add((Block)block.Clone());
            }
        }
    }

    public sealed class BlockUIContainer : Block
    {
        public BlockUIContainer()
        {
        }

        public BlockUIContainer(UIElement child)
        {
            Child = child;
        }

        public UIElement Child { get; set; }

        protected override TextElement CreateInstanceCore()
        {
            return new BlockUIContainer();
        }

        protected override void CopyContentTo(TextElement target)
        {
            base.CopyContentTo(target);
            BlockUIContainer copy = (BlockUIContainer)target;
            // Images are duplicated through CloneImage; any other child is assigned by reference,
            // so the source and the copy then share it.
            System.Windows.Controls.Image image = Child as System.Windows.Controls.Image;
            copy.Child = image != null ? image.CloneImage() : Child;
        }
    }
}
