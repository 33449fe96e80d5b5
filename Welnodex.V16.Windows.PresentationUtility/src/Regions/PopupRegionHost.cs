using System.Windows;
using MahApps.Metro.SimpleChildWindow;
using Prism.Regions;
using Prism.Unity;

namespace Welnodex.V16.Windows.PresentationUtility.Regions
{
    /// <summary>
    /// Host of the "PopupRegion": a child window over the shell that opens with the view navigated
    /// into the region. When a view model closes the window (IsOpen = false), the view leaves the
    /// region, so the next navigation to it opens the window again.
    /// Usage in the shell: &lt;regions:PopupRegionHost prism:RegionManager.RegionName="PopupRegion" /&gt;
    /// </summary>
    public class PopupRegionHost : ChildWindow
    {
        protected override void OnContentChanged(object oldContent, object newContent)
        {
            base.OnContentChanged(oldContent, newContent);

            IsOpen = newContent != null;
        }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);

            if (e.Property == IsOpenProperty && !(bool)e.NewValue && Content != null)
            {
                // Removing the active view clears Content through the region.
                IRegionManager regionManager = ((PrismApplication)Application.Current).Container.Resolve<IRegionManager>();
                regionManager.Regions[RegionManager.GetRegionName(this)].Remove(Content);
            }
        }
    }
}
