/*
 * Keeps the ordered child lists of the document tree and the two links each child has to its
 * place: Owner, the collection holding it, and Parent, the element owning that collection. Add,
 * Insert, InsertAfter and InsertBefore first take the element out of whatever collection holds it,
 * through the non-generic ITextElementCollection so that collection's element type need not be
 * known, then place it and set both links. Remove, RemoveAt and Clear reset both links to null.
 * Sibling lookups such as NextBlock and NextRow use the same interface to reach a neighbour by
 * index.
 */
namespace System.Windows.Documents
{
    /// <summary>
    /// Lets an element's Owner, which is typed without T, remove the element or find its
    /// neighbours; each member answers false, -1 or null for an element or index it does not hold
    /// instead of throwing.
    /// </summary>
    internal interface ITextElementCollection
    {
        bool RemoveElement(TextElement item);
        int IndexOfElement(TextElement item);
        /// <summary>
        /// Index -1 (before the first element) or Count (after the last) gives null, which is how
        /// NextBlock, PreviousBlock, NextRow and PreviousRow end at the list's edges.
        /// </summary>
        TextElement? ElementAtOrNull(int index);
    }

    /// <summary>
    /// An ordered list of child elements. Adding sets the element's Owner to this collection and
    /// its Parent to the collection's owner; removing clears both. An element still held by another
    /// collection is taken out of it first, so Add and Insert move it.
    /// </summary>
    public abstract class TextElementCollection<T> : IEnumerable<T>, ITextElementCollection where T : TextElement
    {
        private readonly List<T> _items = new List<T>();

        internal TextElementCollection(DependencyObject parent)
        {
            Parent = parent;
        }

        /// <summary>
        /// The element owning this collection.
        /// </summary>
        internal DependencyObject Parent { get; }

        public int Count
        {
            get { return _items.Count; }
        }

        public T this[int index]
        {
            get { return _items[index]; }
        }

        public int IndexOf(T item)
        {
            return _items.IndexOf(item);
        }

        public void Add(T item)
        {
            // Detaching also covers an item already in this list: it is removed, then appended, so
            // Add moves it to the end and never lists it twice.
            Detach(item);
            _items.Add(item);
            Attach(item);
        }

        public void Insert(int index, T item)
        {
            // The index counts positions after the item has left its old place. For example,
            // Insert(2, a) on [a, b, c] removes a to give [b, c], then appends it as [b, c, a].
            Detach(item);
            _items.Insert(index, item);
            Attach(item);
        }

        public void InsertAfter(T previousSibling, T newItem)
        {
            // The sibling's index is read after the detach, so moving an item within this list
            // still lands it right behind the sibling. A sibling not in this list gives IndexOf
            // -1, and the item goes to the front.
            Detach(newItem);
            _items.Insert(_items.IndexOf(previousSibling) + 1, newItem);
            Attach(newItem);
        }

        public void InsertBefore(T nextSibling, T newItem)
        {
            Detach(newItem);
            _items.Insert(_items.IndexOf(nextSibling), newItem);
            Attach(newItem);
        }

        public bool Remove(T item)
        {
            // When the item is not in this list, its Owner and Parent stay as they were.
            if (!_items.Remove(item))
            {
                return false;
            }
            item.Owner = null;
            item.Parent = null;
            return true;
        }

        public void RemoveAt(int index)
        {
            Remove(_items[index]);
        }

        public void Clear()
        {
            // Every item's links are cleared before the list is emptied, so none still points at
            // this collection.
            foreach (T item in _items)
            {
                item.Owner = null;
                item.Parent = null;
            }
            _items.Clear();
        }

        public IEnumerator<T> GetEnumerator()
        {
            return _items.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        private static void Detach(T item)
        {
            if (item.Owner != null)
            {
                // The old owner may hold a different element type, so the removal goes through the
                // interface rather than this class.
                item.Owner.RemoveElement(item);
            }
        }

        private void Attach(T item)
        {
            item.Owner = this;
            item.Parent = Parent;
        }

        bool ITextElementCollection.RemoveElement(TextElement item)
        {
            return item is T element && Remove(element);
        }

        int ITextElementCollection.IndexOfElement(TextElement item)
        {
            return item is T element ? _items.IndexOf(element) : -1;
        }

        TextElement ITextElementCollection.ElementAtOrNull(int index)
        {
            return index >= 0 && index < _items.Count ? _items[index] : null;
        }
    }

    public sealed class BlockCollection : TextElementCollection<Block>
    {
        internal BlockCollection(DependencyObject owner) : base(owner)
        {
        }

        public Block FirstBlock
        {
            get { return Count > 0 ? this[0] : null; }
        }

        public Block LastBlock
        {
            get { return Count > 0 ? this[Count - 1] : null; }
        }
    }

    public sealed class InlineCollection : TextElementCollection<Inline>
    {
        internal InlineCollection(TextElement owner) : base(owner)
        {
        }

        /// <summary>
        /// The Paragraph or Span whose inlines these are.
        /// </summary>
        public TextElement OwnerElement
        {
            get { return (TextElement)Parent; }
        }
    }

    public sealed class ListItemCollection : TextElementCollection<ListItem>
    {
        internal ListItemCollection(List owner) : base(owner)
        {
        }

        public ListItem LastListItem
        {
            get { return Count > 0 ? this[Count - 1] : null; }
        }
    }

    public sealed class TableRowGroupCollection : TextElementCollection<TableRowGroup>
    {
        internal TableRowGroupCollection(Table owner) : base(owner)
        {
        }
    }

    public sealed class TableRowCollection : TextElementCollection<TableRow>
    {
        internal TableRowCollection(TableRowGroup owner) : base(owner)
        {
        }
    }

    public sealed class TableColumnCollection : TextElementCollection<TableColumn>
    {
        internal TableColumnCollection(Table owner) : base(owner)
        {
        }
    }

    public sealed class TableCellCollection : TextElementCollection<TableCell>
    {
        internal TableCellCollection(TableRow owner) : base(owner)
        {
        }
    }
}
