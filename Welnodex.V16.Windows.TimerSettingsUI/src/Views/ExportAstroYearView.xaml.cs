/*
 * Binds the export-year view model as data context. Once the view has loaded, it sets the
 * enclosing child window's title to the localized "exportAstro" text from MainResource.
 */
using Welnodex.V16.Windows.TimerSettingsUI.ViewModels;
using System.CodeDom.Compiler;
using System.Windows;
using System.Windows.Controls;
using Welnodex.V16.Windows.PresentationUtility.Helpers;
using Welnodex.V16.Windows.PresentationUtility.Localization.Service;
using Welnodex.V16.Windows.PresentationUtility.Names;

namespace Welnodex.V16.Windows.TimerSettingsUI.Views
{
    /// <summary>
    /// Interaction logic for ExportAstroYearView.xaml
    /// </summary>
    public partial class ExportAstroYearView : UserControl
    {
        /// <summary>
        /// View name property.
        /// </summary>
        public string ViewName => ViewNames.ExportAstroYearViewName;

        /// <summary>
        /// Default constructor.
        /// </summary>
        /// <param name="viewModel">View model parameter.</param>
        public ExportAstroYearView(ExportAstroYearViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
            // The title is set in the Loaded handler rather than directly in the constructor, so
            // it is applied only after the control has loaded.
            Loaded += (s, e) =>
            {
                ChildWindowHelper.SetWindowTitle(this, ResourceManagerService.GetLocalizedString("MainResource", "exportAstro"));
            };
        }
    }
}
