using System;
using Prism.Regions;
using Unity;
using Welnodex.V16.Windows.PresentationUtility.BaseClass;
using Welnodex.V16.Windows.PresentationUtility.Names;
using Welnodex.V16.Windows.Printing.Views;

namespace Welnodex.V16.Windows.Printing.Controler
{
    /// <summary>
    /// Makes the print preview a navigation target of "PopupRegion"; RemoveView takes it out again.
    /// </summary>
    public class RegionController : RegionControllerBase
    {
        private readonly IUnityContainer _container;

        public RegionController(IUnityContainer container, IRegionManager regionManager)
        {
            _container = container;
            RegionManager = regionManager;

            // Registered under the name the URI ends with, so navigation by that URI resolves the
            // view.
            ViewNames.PrintPreviewViewUri = new Uri("/" + ViewNames.PrintPreviewViewName, UriKind.Relative);
            _container.RegisterType<object, PrintPreviewView>(ViewNames.PrintPreviewViewName);
        }
    }
}
