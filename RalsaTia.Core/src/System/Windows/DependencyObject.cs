namespace System.Windows
{
    /// <summary>
    /// A property key. Keys compare by reference; the inherits flag makes GetValue walk up the
    /// parent chain when the element has no local value.
    /// </summary>
    public sealed class DependencyProperty
    {
        /// <summary>
        /// ReadLocalValue returns this when nothing is set locally. SetValue with it clears the value.
        /// </summary>
        public static readonly object UnsetValue = new object();

        private DependencyProperty(string name, object defaultValue, bool inherits)
        {
            Name = name;
            DefaultValue = defaultValue;
            Inherits = inherits;
        }

        internal string Name { get; }

        internal object DefaultValue { get; }

        internal bool Inherits { get; }

        public static DependencyProperty Register(string name, Type propertyType, object defaultValue, bool inherits)
        {
            return new DependencyProperty(name, defaultValue, inherits);
        }

        public override string ToString()
        {
            return Name;
        }
    }

    /// <summary>
    /// Holds local values. The effective value is the local one, else (for an inherited property)
    /// the parent's effective value, else DefaultValueFor.
    /// </summary>
    public class DependencyObject
    {
        private readonly Dictionary<DependencyProperty, object> _values = new Dictionary<DependencyProperty, object>();

        /// <summary>
        /// The element inherited values come from; null at the root.
        /// </summary>
        internal virtual DependencyObject InheritanceParent
        {
            get { return null; }
        }

        public object GetValue(DependencyProperty dp)
        {
            if (_values.TryGetValue(dp, out object value))
            {
                return value;
            }
            DependencyObject parent = dp.Inherits ? InheritanceParent : null;
            return parent != null ? parent.GetValue(dp) : DefaultValueFor(dp);
        }

        /// <summary>
        /// The effective value as a T; a stored value of another type (null, say) gives the default.
        /// </summary>
        internal T Get<T>(DependencyProperty dp)
        {
            if (GetValue(dp) is T value)
            {
                return value;
            }
            return DefaultValueFor(dp) is T fallback ? fallback : default(T);
        }

        public void SetValue(DependencyProperty dp, object value)
        {
            if (value == DependencyProperty.UnsetValue)
            {
                _values.Remove(dp);
                return;
            }
            _values[dp] = value;
        }

        public void ClearValue(DependencyProperty dp)
        {
            _values.Remove(dp);
        }

        public object ReadLocalValue(DependencyProperty dp)
        {
            return _values.TryGetValue(dp, out object value) ? value : DependencyProperty.UnsetValue;
        }

        public bool HasLocalValue(DependencyProperty dp)
        {
            return _values.ContainsKey(dp);
        }

        /// <summary>
        /// The registered default. Subclasses replace it per property (Paragraph's margin).
        /// </summary>
        protected internal virtual object DefaultValueFor(DependencyProperty dp)
        {
            return dp.DefaultValue;
        }

        /// <summary>
        /// Replaces this object's local values with the source's. Decoration collections are
        /// cloned, so the two never share one; other values are immutable and shared.
        /// </summary>
        internal void CopyLocalValues(DependencyObject source)
        {
            _values.Clear();
            foreach (KeyValuePair<DependencyProperty, object> entry in source._values)
            {
                TextDecorationCollection decorations = entry.Value as TextDecorationCollection;
                _values[entry.Key] = decorations != null ? decorations.Clone() : entry.Value;
            }
        }
    }
}
