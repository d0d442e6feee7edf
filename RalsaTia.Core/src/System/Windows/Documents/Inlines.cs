/*
 * Provides the inline elements of the flow-document tree: text runs, line breaks, hosted UI
 * elements, and spans that nest further inlines. Bold, italic, underline and hyperlink are spans
 * that preset formatting or carry a link target. Inline adds text decorations and baseline
 * alignment as dependency properties, and it finds its neighbours through the InlineCollection
 * that owns it. Each type returns an empty instance of itself from CreateInstanceCore.
 * CopyContentTo fills that instance with the element's text, its link data or clones of its
 * children.
 */
namespace System.Windows.Documents
{
    public abstract class Inline : TextElement
    {
        /// <summary>
        /// Defaults to null, so the getter returns null until decorations are set.
        /// </summary>
        public static readonly DependencyProperty TextDecorationsProperty =
            DependencyProperty.Register("TextDecorations", typeof(TextDecorationCollection), null, false);

        public static readonly DependencyProperty BaselineAlignmentProperty =
            DependencyProperty.Register("BaselineAlignment", typeof(BaselineAlignment),
                                        System.Windows.BaselineAlignment.Baseline, false);

        protected Inline()
        {
        }

        public TextDecorationCollection TextDecorations
        {
            // The as-cast turns an unset or foreign value into null instead of throwing.
            get { return GetValue(TextDecorationsProperty) as TextDecorationCollection; }
            set { SetValue(TextDecorationsProperty, value); }
        }

        public BaselineAlignment BaselineAlignment
        {
            get { return this.Get<BaselineAlignment>(BaselineAlignmentProperty); }
            set { SetValue(BaselineAlignmentProperty, value); }
        }

        /// <summary>
        /// Null while the inline is in no InlineCollection.
        /// </summary>
        public InlineCollection SiblingInlines
        {
            get { return Owner as InlineCollection; }
        }

        public Inline NextInline
        {
            get
            {
                InlineCollection siblings = SiblingInlines;
                if (siblings == null)
                {
                    return null;
                }
                // IndexOf gives -1 for an inline that is not found, which makes the result null,
                // just as for the last inline.
                int index = siblings.IndexOf(this);
                return index >= 0 && index + 1 < siblings.Count ? siblings[index + 1] : null;
            }
        }

        public Inline PreviousInline
        {
            get
            {
                InlineCollection siblings = SiblingInlines;
                if (siblings == null)
                {
                    return null;
                }
                int index = siblings.IndexOf(this);
                return index > 0 ? siblings[index - 1] : null;
            }
        }
    }

    public sealed class Run : Inline
    {
        public Run()
        {
        }

        public Run(string text)
        {
            // A null argument becomes an empty string, but assigning Text directly stores null as
            // given.
            Text = text ?? "";
        }

        public string Text { get; set; } = "";

        protected override TextElement CreateInstanceCore()
        {
            return new Run();
        }

        protected override void CopyContentTo(TextElement target)
        {
            ((Run)target).Text = Text;
        }
    }

    public class Span : Inline
    {
        public Span()
        {
            Inlines = new InlineCollection(this);
        }

        /// <summary>
        /// Chains to this() so that Inlines exists before the child is added.
        /// </summary>
        public Span(Inline childInline) : this()
        {
            Inlines.Add(childInline);
        }

        public InlineCollection Inlines { get; }

        protected override TextElement CreateInstanceCore()
        {
            return new Span();
        }

        /// <summary>
        /// Bold, Italic and Underline inherit this method. Their preset formatting comes from the
        /// constructor that CreateInstanceCore runs on the new instance.
        /// </summary>
        protected override void CopyContentTo(TextElement target)
        {
            Span copy = (Span)target;
            foreach (Inline inline in Inlines)
            {
                copy.Inlines.Add((Inline)inline.Clone());
            }
        }
    }

    public sealed class Bold : Span
    {
        public Bold()
        {
            FontWeight = FontWeights.Bold;
        }

        public Bold(Inline childInline) : this()
        {
            Inlines.Add(childInline);
        }

        protected override TextElement CreateInstanceCore()
        {
            return new Bold();
        }
    }

    public sealed class Italic : Span
    {
        public Italic()
        {
            FontStyle = FontStyles.Italic;
        }

        public Italic(Inline childInline) : this()
        {
            Inlines.Add(childInline);
        }

        protected override TextElement CreateInstanceCore()
        {
            return new Italic();
        }
    }

    public sealed class Underline : Span
    {
        public Underline()
        {
            // The type name is qualified because, inside Inline, the simple name TextDecorations
            // binds to the property of that name.
            TextDecorations = System.Windows.TextDecorations.Underline;
        }

        public Underline(Inline childInline) : this()
        {
            Inlines.Add(childInline);
        }

        protected override TextElement CreateInstanceCore()
        {
            return new Underline();
        }
    }

    public sealed class Hyperlink : Span
    {
        public Hyperlink()
        {
        }

        public Hyperlink(Inline childInline) : this()
        {
            Inlines.Add(childInline);
        }

        public Uri NavigateUri { get; set; }

        public string TargetName { get; set; }

        protected override TextElement CreateInstanceCore()
        {
            return new Hyperlink();
        }

        protected override void CopyContentTo(TextElement target)
        {
            // The base call clones the child inlines through Span; the link fields are then
            // copied, with the Uri copied by reference.
            base.CopyContentTo(target);
            Hyperlink copy = (Hyperlink)target;
            copy.NavigateUri = NavigateUri;
            copy.TargetName = TargetName;
        }
    }

    public sealed class LineBreak : Inline
    {
        public LineBreak()
        {
        }

        protected override TextElement CreateInstanceCore()
        {
            return new LineBreak();
        }
    }

    public sealed class InlineUIContainer : Inline
    {
        public InlineUIContainer()
        {
        }

        public InlineUIContainer(UIElement child)
        {
            Child = child;
        }

        public UIElement Child { get; set; }

        protected override TextElement CreateInstanceCore()
        {
            return new InlineUIContainer();
        }

        protected override void CopyContentTo(TextElement target)
        {
            InlineUIContainer copy = (InlineUIContainer)target;
            System.Windows.Controls.Image image = Child as System.Windows.Controls.Image;
            // Same rule as BlockUIContainer: images get their own copy through CloneImage, and any
            // other child is shared by reference.
            copy.Child = image != null ? image.CloneImage() : Child;
        }
    }
}
