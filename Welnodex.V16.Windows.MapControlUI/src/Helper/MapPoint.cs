using MapControl;

namespace Welnodex.V16.Windows.MapControlUI.Helper
{
    /// <summary>
    /// A pin on the map: its label and where it stands.
    /// </summary>
    public class MapPoint
    {
        public string Name { get; set; }
        public Location Location { get; set; }
    }
}
