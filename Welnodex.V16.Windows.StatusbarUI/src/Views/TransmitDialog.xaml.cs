/*
 * Builds the transmit view and binds it to the given view model; once loaded, it hands the model
 * its enclosing ChildWindow and sets a localized title.
 */
using Welnodex.V16.Windows.PresentationUtility.Helpers;
using Welnodex.V16.Windows.PresentationUtility.Localization.Service;
using Welnodex.V16.Windows.PresentationUtility.Names;
using Welnodex.V16.Windows.StatusbarUI.ViewModels;
using MahApps.Metro.SimpleChildWindow;
using System.Windows;
using System.Windows.Controls;

namespace Welnodex.V16.Windows.StatusbarUI.Views
{
	/// <summary>
	/// Interaction logic for TransmitDialogView.xaml
	/// </summary>
	public partial class TransmitDialogView : UserControl
    {
        public string ViewName { get { return ViewNames.TransmitDialogViewName; } }

        public TransmitDialogView(TransmitDialogViewModel model)
        {
            this.InitializeComponent();
            this.DataContext = model;

            // The parent lookup and title are deferred to Loaded because the control has no parent
            // in the visual tree while the constructor runs.
            this.Loaded += (s, e) =>
            {
                model.Window = this.TryFindParent<ChildWindow>();

                this.SetWindowTitle(ResourceManagerService.GetLocalizedString("MainResource", "transmit"));
            };
        }
    }
}
