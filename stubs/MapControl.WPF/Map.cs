// Stand-in for the map controls of XAML Map Control (MapControl.WPF): MapPanel, Map and
// MapTileLayer. The map keeps its view (center, zoom level) in Web Mercator with 256 pixel tiles
// and places its children by location; no tiles are fetched or drawn.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MapControl
{
    /// <summary>
    /// Panel that places each child with a MapPanel.Location at that location's point on the
    /// enclosing map (centered on it); children without a location fill the panel.
    /// </summary>
    public class MapPanel : Panel
    {
        public static readonly DependencyProperty LocationProperty = DependencyProperty.RegisterAttached(
            "Location", typeof(Location), typeof(MapPanel),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsParentArrange));

        public static Location GetLocation(UIElement element)
        {
            return (Location)element.GetValue(LocationProperty);
        }

        public static void SetLocation(UIElement element, Location value)
        {
            element.SetValue(LocationProperty, value);
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            foreach (UIElement child in InternalChildren)
                child.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            return new Size(double.IsInfinity(availableSize.Width) ? 0d : availableSize.Width,
                double.IsInfinity(availableSize.Height) ? 0d : availableSize.Height);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            Map map = this as Map ?? FindMap(this);
            foreach (UIElement child in InternalChildren)
            {
                Location location = GetLocation(child);
                if (location == null || map == null)
                {
                    child.Arrange(new Rect(finalSize));
                    continue;
                }
                Point point = map.TranslatePoint(map.LocationToView(location), this);
                child.Arrange(new Rect(point.X - child.DesiredSize.Width / 2d, point.Y - child.DesiredSize.Height / 2d,
                    child.DesiredSize.Width, child.DesiredSize.Height));
            }
            return finalSize;
        }

        private static Map FindMap(DependencyObject element)
        {
            DependencyObject parent = VisualTreeHelper.GetParent(element);
            while (parent != null && !(parent is Map))
                parent = VisualTreeHelper.GetParent(parent);
            return (Map)parent;
        }

        /// <summary>
        /// Re-places the located children of every MapPanel below the element after the map view
        /// changed.
        /// </summary>
        internal static void InvalidateDescendants(DependencyObject element)
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(element); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(element, i);
                (child as MapPanel)?.InvalidateArrange();
                InvalidateDescendants(child);
            }
        }
    }

    /// <summary>
    /// The map: a view of the world at Center and ZoomLevel (256 * 2^ZoomLevel pixels around).
    /// </summary>
    public class Map : MapPanel
    {
        private const double TileSize = 256d;

        public static readonly DependencyProperty CenterProperty = DependencyProperty.Register(
            nameof(Center), typeof(Location), typeof(Map),
            new FrameworkPropertyMetadata(new Location(0d, 0d), FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnViewChanged));

        public static readonly DependencyProperty ZoomLevelProperty = DependencyProperty.Register(
            nameof(ZoomLevel), typeof(double), typeof(Map),
            new FrameworkPropertyMetadata(1d, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnViewChanged, CoerceZoomLevel));

        public static readonly DependencyProperty MapLayerProperty = DependencyProperty.Register(
            nameof(MapLayer), typeof(UIElement), typeof(Map), new PropertyMetadata(null));

        public Location Center
        {
            get { return (Location)GetValue(CenterProperty); }
            set { SetValue(CenterProperty, value); }
        }

        /// <summary>
        /// Zoom level, kept within 1 and 19.
        /// </summary>
        public double ZoomLevel
        {
            get { return (double)GetValue(ZoomLevelProperty); }
            set { SetValue(ZoomLevelProperty, value); }
        }

        /// <summary>
        /// Where the map moves to; the stand-in moves at once.
        /// </summary>
        public Location TargetCenter
        {
            get { return Center; }
            set { Center = value; }
        }

        /// <summary>
        /// The zoom level the map goes to; the stand-in zooms at once.
        /// </summary>
        public double TargetZoomLevel
        {
            get { return ZoomLevel; }
            set { ZoomLevel = value; }
        }

        /// <summary>
        /// Length of the real library's view animations; the stand-in does not animate.
        /// </summary>
        public TimeSpan AnimationDuration { get; set; }

        /// <summary>
        /// The tile layer the map would draw; no tiles are fetched.
        /// </summary>
        public UIElement MapLayer
        {
            get { return (UIElement)GetValue(MapLayerProperty); }
            set { SetValue(MapLayerProperty, value); }
        }

        /// <summary>
        /// Sets the zoom level and moves the center so that the location under the view point
        /// stays under it.
        /// </summary>
        public void ZoomMap(Point viewPoint, double zoomLevel)
        {
            Point world = ViewToWorld(viewPoint);
            double scale = Math.Pow(2d, (double)CoerceZoomLevel(this, zoomLevel) - ZoomLevel);
            Point newCenter = new Point(world.X * scale - (viewPoint.X - ActualWidth / 2d), world.Y * scale - (viewPoint.Y - ActualHeight / 2d));
            ZoomLevel = zoomLevel;
            Center = WorldToLocation(newCenter);
        }

        /// <summary>
        /// The location shown at a point of the view.
        /// </summary>
        public Location ViewToLocation(Point viewPoint)
        {
            return WorldToLocation(ViewToWorld(viewPoint));
        }

        /// <summary>
        /// The point of the view where a location is shown.
        /// </summary>
        internal Point LocationToView(Location location)
        {
            Point world = LocationToWorld(location);
            Point center = LocationToWorld(Center);
            return new Point(world.X - center.X + ActualWidth / 2d, world.Y - center.Y + ActualHeight / 2d);
        }

        private Point ViewToWorld(Point viewPoint)
        {
            Point center = LocationToWorld(Center);
            return new Point(center.X + viewPoint.X - ActualWidth / 2d, center.Y + viewPoint.Y - ActualHeight / 2d);
        }

        private double WorldSize => TileSize * Math.Pow(2d, ZoomLevel);

        private Point LocationToWorld(Location location)
        {
            double latitude = Math.Max(-85.0511, Math.Min(85.0511, location.Latitude)) * Math.PI / 180d;
            double x = (location.Longitude + 180d) / 360d * WorldSize;
            double y = (0.5 - Math.Log(Math.Tan(Math.PI / 4d + latitude / 2d)) / (2d * Math.PI)) * WorldSize;
            return new Point(x, y);
        }

        private Location WorldToLocation(Point world)
        {
            double longitude = world.X / WorldSize * 360d - 180d;
            double latitude = Math.Atan(Math.Sinh(Math.PI * (1d - 2d * world.Y / WorldSize))) * 180d / Math.PI;
            return new Location(latitude, longitude);
        }

        private static object CoerceZoomLevel(DependencyObject d, object value)
        {
            return Math.Max(1d, Math.Min(19d, (double)value));
        }

        private static void OnViewChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var map = (Map)d;
            map.InvalidateArrange();
            InvalidateDescendants(map);
        }
    }

    /// <summary>
    /// A map's tile layer; the stand-in holds no tiles.
    /// </summary>
    public class MapTileLayer : Panel
    {
        /// <summary>
        /// The OpenStreetMap layer (a new layer on each use).
        /// </summary>
        public static MapTileLayer OpenStreetMapTileLayer => new MapTileLayer();
    }
}
