/*
 * Gives implementing views a settable integer SortIndex property.
 */
namespace Welnodex.V16.Windows.ChartUI.Helper
{
    public interface ISortableView
    {
        int SortIndex { get; set; }
    }
}
