/*
 * Code-behind that turns mouse gestures and search results into a picked location. Double left
 * click zooms in and double right click zooms out. A left press, any movement and a release picks
 * the point under the cursor. Picking or a search result replaces the pins with one pin, sets the
 * view model's SelectedLocation and shows the coordinates in the label, and search also animates
 * the map to the result. The two flags are shared by the button and move handlers and are reset on
 * every left release.
 */
using System;
using System.Globalization;
using System.Windows.Controls;
using System.Windows.Input;
using Welnodex.V16.Windows.MapControlUI.Helper;
using Welnodex.V16.Windows.MapControlUI.ViewModels;
using Welnodex.V16.Windows.PresentationUtility.Names;
using MapControl;

namespace Welnodex.V16.Windows.MapControlUI.Views
{
    /// <summary>
    /// Interaction logic for MapControlView.xaml
    /// </summary>
    public partial class MapControlView
    {
        /// <summary>
        /// _hasMoved can only become true while _mouseDown is set.
        /// </summary>
        private bool _hasMoved, _mouseDown;

        /// <summary>
        /// Get the name of the view.
        /// </summary>
        public string ViewName => ViewNames.MapControlViewName;

        /// <summary>
        /// Create the view and set the view model as the DataContext.
        /// </summary>
        public MapControlView(MapControlViewModel viewModel)
        {
            InitializeComponent();

            DataContext = viewModel;

            // Two-second duration for animated moves such as the TargetCenter and TargetZoomLevel
            // changes made on search.
            map.AnimationDuration = new TimeSpan(0, 0, 2);
        }

        #region Event Mouse

        private void MapMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Zoom 5.0 gives Floor(6.5) = 6 and 5.6 gives Floor(7.1) = 7, so the map lands on a
            // whole level.
            if(e.ClickCount == 2)
                map.ZoomMap(e.GetPosition(map), Math.Floor(map.ZoomLevel + 1.5));
            _mouseDown = true;
        }

        private void MapMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // A click without movement, a double click included, leaves the selection unchanged.
            if (_hasMoved)
            {
                var location = map.ViewToLocation(e.GetPosition(map));
                (DataContext as MapControlViewModel).Pushpins.Clear();
                (DataContext as MapControlViewModel).SelectedLocation = location;
                lblSelectedLocation.Content = LocationToString(location);
                (DataContext as MapControlViewModel).Pushpins.Add(new MapPoint()
                {
                    Name = LocationToString(location),
                    Location = location
                });
            }
            // Reset on every release so the next press starts fresh.
            _hasMoved = false;
            _mouseDown = false;
        }

        private void MapMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Zoom 5.0 gives Ceiling(3.5) = 4 and 5.6 gives Ceiling(4.1) = 5.
            if (e.ClickCount == 2)
                map.ZoomMap(e.GetPosition(map), Math.Ceiling(map.ZoomLevel - 1.5));
        }

        private void MapMouseMove(object sender, MouseEventArgs e)
        {
            if(_mouseDown)
                _hasMoved = true;
        }

        private void MapItemMouseDown(object sender, MouseEventArgs e)
        {
            // The sender must be a ListBoxItem, or the cast throws. Marking the event handled
            // keeps it from reaching later handlers that ignore handled events.
            var item = (ListBoxItem)sender;
            item.IsSelected = !item.IsSelected;
            e.Handled = true;
        }

        private string LocationToString(Location location)
        {
            // Converts degrees to thousandths of an arc minute (60 minutes × 1000). For example,
            // -33.5 gives -2010000, shown as "S  33 30.000" (2010000 / 60000 = 33 degrees and
            // 30000 / 1000 = 30.000 minutes).
            int latm = (int)Math.Round(location.Latitude * 60000);
            // Longitude is normalised into the -180..180 range first, so E/W and the degree count
            // stay in range.
            int lonm = (int)Math.Round(Location.NormalizeLongitude(location.Longitude) * 60000);

            char ns = 'N';
            char ew = 'E';

            // The sign goes into the hemisphere letter, so the integer division and remainder work
            // on non-negative values.
            if (latm < 0)
            {
                latm = -latm;
                ns = 'S';
            }

            if (lonm < 0)
            {
                lonm = -lonm;
                ew = 'W';
            }

            // InvariantCulture keeps '.' as the decimal separator in the label and pin name
            // whatever the system locale.
            return string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "{0}  {1:00} {2:00.000} / {3} {4:000} {5:00.000}",
                ns, latm / 60000, (latm % 60000) / 1000d, ew, lonm / 60000, (lonm % 60000) / 1000d);
        }

        #endregion

        #region Event Search

        private void OnSearchControlNavigate(object sender, NavigateEventArgs e)
        {
            (DataContext as MapControlViewModel).Pushpins.Clear();
            // Pins are cleared before this check, so a null result leaves the map with no pin
            // while SelectedLocation keeps its earlier value.
            if (e.Result != null)
            {
                (DataContext as MapControlViewModel).SelectedLocation = e.Result.Location;
                lblSelectedLocation.Content = LocationToString(e.Result.Location);
                (DataContext as MapControlViewModel).Pushpins.Add(new MapPoint(){
                    Name = e.Result.Title,
                    Location = e.Result.Location
                });
                map.TargetCenter = e.Result.Location;
                map.TargetZoomLevel = 8;
            }
        }

        #endregion
    }
}
