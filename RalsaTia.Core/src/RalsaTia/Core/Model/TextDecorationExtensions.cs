namespace System.Windows
{
    /// <summary>
    /// Serves both builds: written only against members real WPF has too.
    /// </summary>
    public static class TextDecorationExtensions
    {
        /// <summary>
        /// True when the collection holds a decoration at the given location.
        /// </summary>
        public static bool Has(this TextDecorationCollection decorations, TextDecorationLocation location)
        {
            foreach (TextDecoration decoration in decorations)
            {
                if (decoration.Location == location)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
