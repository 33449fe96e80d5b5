// Stand-in for Prism.Regions.RegionManager (Prism.Wpf): the region registry, navigation by region
// name, and the RegionManager.RegionName attached property that makes a ContentControl a region
// host.
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Unity;

namespace Prism.Regions
{
    /// <summary>
    /// Maps region names to regions for navigation and for adding views, and each lookup throws
    /// KeyNotFoundException for an unknown name. Setting RegionName on a ContentControl builds a
    /// region whose active view becomes the host's Content. It registers that region, with a
    /// navigation service, on RegionManager.Current if one is set, and a newer registration under
    /// the same name replaces the older one.
    /// </summary>
    public interface IRegionManager
    {
        IRegionCollection Regions { get; }

        void AddToRegion(string regionName, object view);

        void RequestNavigate(string regionName, Uri source);

        void RequestNavigate(string regionName, Uri source, NavigationParameters navigationParameters);
    }

    public interface IRegionCollection
    {
        /// <summary>
        /// The region registered under the name; throws KeyNotFoundException when there is none.
        /// </summary>
        IRegion this[string regionName] { get; }

        bool ContainsRegionWithName(string regionName);
    }

    /// <summary>
    /// Holds the regions by name. A host whose RegionName is set registers its region at once
    /// (hosts in tab pages not shown yet still get theirs) and again whenever it loads, so the host
    /// loaded last owns the name.
    /// </summary>
    public class RegionManager : IRegionManager
    {
        public static readonly DependencyProperty RegionNameProperty = DependencyProperty.RegisterAttached(
            "RegionName", typeof(string), typeof(RegionManager), new PropertyMetadata(null, OnRegionNameChanged));

        private static readonly DependencyProperty HostedRegionProperty = DependencyProperty.RegisterAttached(
            "HostedRegion", typeof(Region), typeof(RegionManager), new PropertyMetadata(null));

        private readonly IUnityContainer _container;
        private readonly RegionCollection _regions = new RegionCollection();

        public RegionManager(IUnityContainer container)
        {
            _container = container;
        }

        /// <summary>
        /// The application's region manager, which region hosts register with (set by
        /// PrismApplication).
        /// </summary>
        internal static RegionManager Current { get; set; }

        public IRegionCollection Regions => _regions;

        public static string GetRegionName(DependencyObject regionTarget)
        {
            return (string)regionTarget.GetValue(RegionNameProperty);
        }

        public static void SetRegionName(DependencyObject regionTarget, string regionName)
        {
            regionTarget.SetValue(RegionNameProperty, regionName);
        }

        public void AddToRegion(string regionName, object view)
        {
            Regions[regionName].Add(view);
        }

        public void RequestNavigate(string regionName, Uri source)
        {
            RequestNavigate(regionName, source, null);
        }

        public void RequestNavigate(string regionName, Uri source, NavigationParameters navigationParameters)
        {
            Regions[regionName].NavigationService.RequestNavigate(source, navigationParameters);
        }

        internal void Register(Region region)
        {
            if (region.NavigationService == null)
                region.NavigationService = new RegionNavigationService(region, _container);
            _regions.Set(region);
        }

        private static void OnRegionNameChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue == null)
                return;
            // In this stub only a ContentControl can host a region and other hosts throw, whereas
            // Prism's region adapters also accept ItemsControl and Selector hosts.
            if (!(d is ContentControl host))
                throw new NotSupportedException($"A region host must be a ContentControl, not {d.GetType().Name}.");

            var region = new Region((string)e.NewValue);
            region.ActiveViewChanged += view => host.Content = view;
            host.SetValue(HostedRegionProperty, region);

            Current?.Register(region);
            host.Loaded += (s, a) =>
            {
                if (ReferenceEquals(host.GetValue(HostedRegionProperty), region))
                    Current?.Register(region);
            };
        }

        private class RegionCollection : IRegionCollection
        {
            private readonly Dictionary<string, Region> _regions = new Dictionary<string, Region>();

            public IRegion this[string regionName]
            {
                get
                {
                    lock (_regions)
                    {
                        if (!_regions.TryGetValue(regionName, out Region region))
                            throw new KeyNotFoundException($"The region manager does not contain the region {regionName}.");
                        return region;
                    }
                }
            }

            public bool ContainsRegionWithName(string regionName)
            {
                lock (_regions)
                {
                    return _regions.ContainsKey(regionName);
                }
            }

            internal void Set(Region region)
            {
                lock (_regions)
                {
                    _regions[region.Name] = region;
                }
            }
        }
    }
}
