namespace Welnodex.V16.Core.Interfaces.Utils.Sorting
{
    using System.Collections.Generic;
    using System.Collections.ObjectModel;

    /// <summary>
    /// Observable collection that keeps the items added by SortedAdd in the order of a comparer
    /// </summary>
    public class SortedObservableCollection<T> : ObservableCollection<T>
    {
        private readonly IComparer<T> _comparer;

        /// <summary>
        /// Creates an empty collection sorted by the comparer
        /// </summary>
        public SortedObservableCollection(IComparer<T> comparer)
        {
            _comparer = comparer;
        }

        /// <summary>
        /// Creates a collection of the items, sorted by the comparer
        /// </summary>
        public SortedObservableCollection(IEnumerable<T> items, IComparer<T> comparer) : this(comparer)
        {
            foreach (var item in items)
            {
                SortedAdd(item);
            }
        }

        /// <summary>
        /// Inserts the item behind all items that are not greater than it
        /// </summary>
        public void SortedAdd(T item)
        {
            var index = 0;
            while (index < Count && _comparer.Compare(this[index], item) <= 0)
            {
                index++;
            }

            InsertItem(index, item);
        }
    }
}
