// Stand-in for Prism.Regions navigation types (Prism.Wpf): navigation parameters, the context
// handed to INavigationAware.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Prism.Regions
{
    /// <summary>
    /// Implemented by a view or its view model (DataContext) to take part in region navigation.
    /// </summary>
    public interface INavigationAware
    {
        /// <summary>
        /// Called after the view became the region's active view.
        /// </summary>
        void OnNavigatedTo(NavigationContext navigationContext);

        /// <summary>
        /// True when this existing view is to be reused for the navigation request.
        /// </summary>
        bool IsNavigationTarget(NavigationContext navigationContext);

        /// <summary>
        /// Called on the region's active view before the region navigates elsewhere.
        /// </summary>
        void OnNavigatedFrom(NavigationContext navigationContext);
    }

    /// <summary>
    /// Key/value pairs passed with a navigation request, in the order they were added.
    /// </summary>
    public class NavigationParameters : IEnumerable<KeyValuePair<string, object>>
    {
        private readonly List<KeyValuePair<string, object>> _entries = new List<KeyValuePair<string, object>>();

        public void Add(string key, object value)
        {
            _entries.Add(new KeyValuePair<string, object>(key, value));
        }

        /// <summary>
        /// The value added under the key, or null when there is none.
        /// </summary>
        public object this[string key]
        {
            get { return _entries.FirstOrDefault(e => e.Key == key).Value; }
        }

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator()
        {
            return _entries.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// The parameters as a query string ("?key=value&amp;..."), or "" when there are none.
        /// </summary>
        public override string ToString()
        {
            if (_entries.Count == 0)
                return string.Empty;
            return "?" + string.Join("&", _entries.Select(e => Uri.EscapeDataString(e.Key) + "=" + Uri.EscapeDataString(e.Value?.ToString() ?? string.Empty)));
        }
    }

    /// <summary>
    /// What a navigation request asks for: the target URI and its parameters.
    /// </summary>
    public class NavigationContext
    {
        public NavigationContext(IRegionNavigationService navigationService, Uri uri, NavigationParameters parameters)
        {
            NavigationService = navigationService;
            Uri = uri;
            Parameters = parameters ?? new NavigationParameters();
        }

        public IRegionNavigationService NavigationService { get; }

        public Uri Uri { get; }

        public NavigationParameters Parameters { get; }
    }
}
