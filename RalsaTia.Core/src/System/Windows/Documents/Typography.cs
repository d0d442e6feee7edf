/*
 * Provides the capitals setting as an attached property that any DependencyObject can carry
 * through GetCapitals and SetCapitals.
 */
namespace System.Windows.Documents
{
    public static class Typography
    {
        public static readonly DependencyProperty CapitalsProperty =
            DependencyProperty.Register("Capitals", typeof(FontCapitals), FontCapitals.Normal, true);

        public static FontCapitals GetCapitals(DependencyObject element)
        {
            object value = element.GetValue(CapitalsProperty);
            // Falls back to FontCapitals.Normal whenever the stored value is not a FontCapitals.
            return value is FontCapitals capitals ? capitals : FontCapitals.Normal;
        }

        public static void SetCapitals(DependencyObject element, FontCapitals value)
        {
            element.SetValue(CapitalsProperty, value);
        }
    }
}
