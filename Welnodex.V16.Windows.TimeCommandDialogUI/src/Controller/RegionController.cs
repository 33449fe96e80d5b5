using Welnodex.V16.Windows.PresentationUtility.BaseClass;
using Welnodex.V16.Windows.PresentationUtility.Names;
using Welnodex.V16.Windows.TimeCommandDialogUI.Views;
using Prism.Regions;
using System;
using Unity;

namespace Welnodex.V16.Windows.TimeCommandDialogUI.Controller
{
    /// <summary>
    /// Erforderlich um manuell Regionen zu initialisieren 
    /// </summary>
    public class RegionController : RegionControllerBase
    {
        #region Member

        private readonly IUnityContainer _container;
        #endregion

        /// <summary>
        /// Konstruktor
        /// </summary>
        /// <param name="container">Unity.Services.IUnityContainer im der die Typen registriert werden sollen</param>
        /// <param name="regionManager">IRegionManager für die Regionen</param>
        public RegionController(IUnityContainer container, IRegionManager regionManager)
        {
            _container = container;
            // Sets the view URIs as a side effect, so they exist only once this controller has
            // been resolved.
            RegionManager = regionManager;           

            // Make ViewUri accessible from VM and Rest of Library
            ViewNames.TimeCommandViewUri = new Uri("/" + nameof(TimeCommandView), UriKind.Relative);
            ViewNames.MultipleTimeCommandViewUri = new Uri("/" + nameof(MultipleTimeCommandView), UriKind.Relative);

            // Views are registered under their class names, matching the URIs above, so navigation
            // by name can resolve them.
            _container.RegisterType<object, TimeCommandView>(nameof(TimeCommandView));
            _container.RegisterType<object, MultipleTimeCommandView>(nameof(MultipleTimeCommandView));
        }
    }
}
