/*
 * Code-behind for the add-gateway dialog: it binds NewLanGatewayViewModel, sets the localized
 * title once loaded, and makes a click on an unfocused masked text box select its whole contents.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Welnodex.V16.Windows.PresentationUtility.Helpers;
using Welnodex.V16.Windows.PresentationUtility.Localization.Service;
using Welnodex.V16.Windows.LanGatewayListUI.ViewModels;
using Xceed.Wpf.Toolkit;

namespace Welnodex.V16.Windows.LanGatewayListUI.Views
{
    /// <summary>
    /// Interaction logic for NewLanGatewayView.xaml
    /// </summary>
    public partial class NewLanGatewayView : UserControl
    {
        public string ViewName => PresentationUtility.Names.ViewNames.NewLanGatewayViewName;

        public NewLanGatewayView(NewLanGatewayViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
            this.Loaded += (s, e) =>
            {
                ChildWindowHelper.SetWindowTitle(this, ResourceManagerService.GetLocalizedString("MainResource", "addGateway"));
            };
        }

        private void MaskedTextBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            MaskedTextBox textbox = sender as MaskedTextBox;
            if (textbox != null)
            {
                // The first click on an unfocused box is marked handled and only gives focus, so
                // the caret placement of that click cannot undo the select-all done in
                // GotKeyboardFocus. Clicks while the box has focus pass through normally.
                if (!textbox.IsKeyboardFocusWithin)
                {
                    e.Handled = true;
                    textbox.Focus();
                }
            }
        }

        private void MaskedTextBox_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            MaskedTextBox textbox = sender as MaskedTextBox;
            if (textbox != null)
            {
                // Selecting everything on focus lets the user overwrite a masked value at once,
                // whether focus came from a mouse click or the keyboard.
                textbox.SelectAll();
            }
        }
    }
}
