using System;
using MapControl;

namespace Welnodex.V16.Windows.MapControlUI.Helper
{
    /// <summary>
    /// A place found by a map search.
    /// </summary>
    public class SearchResult
    {
        public string Title { get; set; }
        public Location Location { get; set; }
    }

    /// <summary>
    /// Data of a map search's navigate event: the place to go to, or null when nothing was found.
    /// </summary>
    public class NavigateEventArgs : EventArgs
    {
        public NavigateEventArgs(SearchResult result)
        {
            Result = result;
        }

        public SearchResult Result { get; }
    }
}
