/*
 * Declares enumerations in the System.Windows and System.Windows.Media namespaces for layout and
 * text formatting. HtmlWriter reads TextAlignment, BaselineAlignment, TextDecorationLocation and
 * TextMarkerStyle when it maps paragraphs, runs and lists to HTML.
 */
using System.Windows.Documents;

namespace System.Windows
{
    public enum TextAlignment { Left, Right, Center, Justify }
    public enum HorizontalAlignment { Left, Center, Right, Stretch }
    public enum FlowDirection { LeftToRight, RightToLeft }
    public enum BaselineAlignment { Top, Center, Bottom, Baseline, TextTop, TextBottom, Subscript, Superscript }
    public enum FontCapitals { Normal, AllSmallCaps, SmallCaps, AllPetiteCaps, PetiteCaps, Unicase, Titling }
    public enum GridUnitType { Auto, Pixel, Star }
    public enum LineStackingStrategy { BlockLineHeight, MaxHeight }
    public enum TextDecorationLocation { Underline, OverLine, Strikethrough, Baseline }
    /// <summary>
    /// HtmlWriter turns LowerRoman to Decimal into ordered lists and every other value into bullet
    /// lists.
    /// </summary>
    public enum TextMarkerStyle { None, Disc, Circle, Square, Box, LowerRoman, UpperRoman, LowerLatin, UpperLatin, Decimal }
}

namespace System.Windows.Media
{
    public enum Stretch { None, Fill, Uniform, UniformToFill }
}
