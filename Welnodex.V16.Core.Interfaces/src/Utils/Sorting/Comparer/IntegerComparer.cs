namespace Welnodex.V16.Core.Interfaces.Utils.Sorting.Comparer
{
    using System.Collections.Generic;

    /// <summary>
    /// Sorts integers ascending
    /// </summary>
    public class IntegerComparer : IComparer<int>
    {
        /// <summary>
        /// Compares two integers
        /// </summary>
        public int Compare(int x, int y)
        {
            return x.CompareTo(y);
        }
    }
}
