// Stand-in for the item controls of XAML Map Control (MapControl.WPF): MapItemsControl, MapItem
// and Pushpin.
using System.Windows;
using System.Windows.Controls;

namespace MapControl
{
    /// <summary>
    /// List of map items: each item gets a MapItem container, laid out by location on a MapPanel.
    /// </summary>
    public class MapItemsControl : ListBox
    {
        public MapItemsControl()
        {
            ItemsPanel = new ItemsPanelTemplate(new FrameworkElementFactory(typeof(MapPanel)));
        }

        protected override DependencyObject GetContainerForItemOverride()
        {
            return new MapItem();
        }

        protected override bool IsItemItsOwnContainerOverride(object item)
        {
            return item is MapItem;
        }
    }

    /// <summary>
    /// Container of one map item.
    /// </summary>
    public class MapItem : ListBoxItem
    {
    }

    /// <summary>
    /// The pin drawn for an item.
    /// </summary>
    public class Pushpin : ContentControl
    {
    }
}
