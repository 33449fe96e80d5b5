// Stand-in for Prism.Regions.IRegion and the region navigation service (Prism.Wpf): a named
// place holding views, one of them active, navigated by view name.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Unity;

namespace Prism.Regions
{
    public interface IRegion
    {
        string Name { get; }

        /// <summary>
        /// The views added to the region (a copy, so callers may remove while they look).
        /// </summary>
        IEnumerable<object> Views { get; }

        IEnumerable<object> ActiveViews { get; }

        IRegionNavigationService NavigationService { get; }

        void Add(object view);

        void Remove(object view);

        void Activate(object view);
    }

    public interface IRegionNavigationService
    {
        IRegion Region { get; }

        void RequestNavigate(Uri target, NavigationParameters navigationParameters);
    }

    /// <summary>
    /// A region with at most one active view (the one its host shows). The first view added to a
    /// region without an active view becomes active.
    /// </summary>
    public class Region : IRegion
    {
        private readonly List<object> _views = new List<object>();
        private object _activeView;

        public Region(string name)
        {
            Name = name;
        }

        /// <summary>
        /// Raised with the new active view (null when the active view left the region).
        /// </summary>
        internal event Action<object> ActiveViewChanged;

        public string Name { get; }

        public IEnumerable<object> Views => _views.ToList();

        public IEnumerable<object> ActiveViews => _activeView == null ? Enumerable.Empty<object>() : new[] { _activeView };

        public IRegionNavigationService NavigationService { get; internal set; }

        public void Add(object view)
        {
            if (_views.Contains(view))
                throw new InvalidOperationException($"The view is already in the region {Name}.");
            _views.Add(view);
            if (_activeView == null)
                Activate(view);
        }

        public void Remove(object view)
        {
            _views.Remove(view);
            if (ReferenceEquals(_activeView, view))
                SetActiveView(null);
        }

        public void Activate(object view)
        {
            if (!_views.Contains(view))
                throw new ArgumentException($"The view is not in the region {Name}.", nameof(view));
            if (!ReferenceEquals(_activeView, view))
                SetActiveView(view);
        }

        private void SetActiveView(object view)
        {
            _activeView = view;
            ActiveViewChanged?.Invoke(view);
        }
    }

    /// <summary>
    /// Navigates a region to the view registered in the container as object under the URI's name
    /// (e.g. "/TimerListView" -> "TimerListView"). An existing view of that kind is reused when it
    /// (or its DataContext) says IsNavigationTarget; otherwise a new one is resolved and added.
    /// </summary>
    public class RegionNavigationService : IRegionNavigationService
    {
        private readonly IUnityContainer _container;

        public RegionNavigationService(IRegion region, IUnityContainer container)
        {
            Region = region;
            _container = container;
        }

        public IRegion Region { get; }

        public void RequestNavigate(Uri target, NavigationParameters navigationParameters)
        {
            string viewName = ViewNameOf(target);
            var context = new NavigationContext(this, target, navigationParameters);

            foreach (object activeView in Region.ActiveViews.ToList())
            {
                foreach (INavigationAware aware in NavigationAwareOf(activeView))
                    aware.OnNavigatedFrom(context);
            }

            object view = Region.Views.FirstOrDefault(v => IsViewOfName(v, viewName) && NavigationAwareOf(v).All(a => a.IsNavigationTarget(context)));
            if (view == null)
            {
                if (!_container.IsRegistered(typeof(object), viewName))
                    throw new InvalidOperationException($"No view is registered for navigation under the name {viewName}.");
                view = _container.Resolve<object>(viewName);
                Region.Add(view);
            }
            Region.Activate(view);

            foreach (INavigationAware aware in NavigationAwareOf(view))
                aware.OnNavigatedTo(context);
        }

        private static string ViewNameOf(Uri target)
        {
            string name = target.OriginalString;
            int query = name.IndexOf('?');
            if (query >= 0)
                name = name.Substring(0, query);
            return name.Trim('/');
        }

        private bool IsViewOfName(object view, string viewName)
        {
            Type viewType = view.GetType();
            if (viewType.Name == viewName || viewType.FullName == viewName)
                return true;
            return _container.Registrations.Any(r => r.RegisteredType == typeof(object) && r.Name == viewName && r.MappedToType == viewType);
        }

        /// <summary>
        /// The view and its DataContext, where they implement INavigationAware.
        /// </summary>
        private static IEnumerable<INavigationAware> NavigationAwareOf(object view)
        {
            if (view is INavigationAware viewAware)
                yield return viewAware;
            if (DataContextOf(view) is INavigationAware modelAware && !ReferenceEquals(modelAware, view))
                yield return modelAware;
        }

        private static object DataContextOf(object view)
        {
            return (view as FrameworkElement)?.DataContext;
        }
    }
}
