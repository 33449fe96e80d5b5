using System.Linq;
using Prism.Regions;

namespace Welnodex.V16.Windows.PresentationUtility.BaseClass
{
    /// <summary>
    /// Base of the modules' region controllers: holds the region manager and removes views by the
    /// name they publish in their ViewName property.
    /// </summary>
    public abstract class RegionControllerBase
    {
        public IRegionManager RegionManager { get; set; }

        /// <summary>
        /// Removes every view of the region whose ViewName equals viewName, so the next navigation
        /// builds a new view. A region that does not exist (yet) is left alone.
        /// </summary>
        public void RemoveView(string regionName, string viewName)
        {
            if (RegionManager == null || !RegionManager.Regions.ContainsRegionWithName(regionName))
                return;

            IRegion region = RegionManager.Regions[regionName];
            foreach (object view in region.Views.Where(x => GetViewName(x) == viewName).ToList())
            {
                region.Remove(view);
            }
        }

        private static string GetViewName(object view)
        {
            return view?.GetType().GetProperty("ViewName")?.GetValue(view) as string;
        }
    }
}
