/*
 * Code-behind for the PIN dialog. On load it takes the window title from the view model's mode
 * flags and places focus on the right box. It accepts only digit input, enables the action button
 * once the required boxes each hold exactly four characters, and lets Return run the same command
 * as the button, with the hosting ChildWindow as parameter.
 */
using Welnodex.V16.Windows.LanGatewaySettingsUI.ViewModels;
using Welnodex.V16.Windows.MessageService.Messaging;
using Welnodex.V16.Windows.PresentationUtility.Events;
using Welnodex.V16.Windows.PresentationUtility.Names;
using System;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Welnodex.V16.Windows.PresentationUtility.Helpers;

namespace Welnodex.V16.Windows.LanGatewaySettingsUI.Views
{
    /// <summary>
    /// Interaction logic for LanChangePinView.xaml
    /// </summary>
    public partial class LanChangePinView : UserControl
    {
        #region Properties
        public string ViewName { get { return ViewNames.LanChangePinViewName; } }

        public LanChangePinViewModel Model { get; }
        #endregion

        public LanChangePinView(LanChangePinViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
            Model = viewModel;
            Loaded += (s, e) =>
            {
                // The flags are checked in the order set, enter, change; when none is set, the
                // remove title is used, and if several are true the first one wins.
                if (Model.SetPin)
                {
                    this.SetWindowTitle(PresentationUtility.Localization.Service.ResourceManagerService.GetLocalizedString("MainResource", "setPin"));
                }
                else if (Model.EnterPin)
                {
                    this.SetWindowTitle(PresentationUtility.Localization.Service.ResourceManagerService.GetLocalizedString("MainResource", "insertPin"));
                }
                else if (Model.ChangePin)
                {
                    this.SetWindowTitle(PresentationUtility.Localization.Service.ResourceManagerService.GetLocalizedString("MainResource", "changePin"));
                }
                else
                {
                    this.SetWindowTitle(PresentationUtility.Localization.Service.ResourceManagerService.GetLocalizedString("MainResource", "removePin"));
                }

                // The old-PIN box gets focus only in change mode when no stored old PIN was filled
                // in beforehand.
                if (Model.ChangePin && string.IsNullOrEmpty(Model.OldPin))
                {
                    tbOldPin.Focus();
                }
                else
                {
                    tbNewPin.Focus();
                }
            };
        }

        private void OnPreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            e.Handled = !IsTextAllowed(e.Text);
        }

        /// <summary>
        /// The pattern matches exactly one digit, so each typed character is checked on its own. A
        /// pasted "7" passes, while a pasted "1234" fails and that paste is cancelled.
        /// </summary>
        private static bool IsTextAllowed(string text)
        {
            Regex regex = new Regex("^[0-9]$");
            regex.IsMatch(text);
            return regex.IsMatch(text);
        }

        private void TextBoxPasting(object sender, DataObjectPastingEventArgs e)
        {
            // Clipboard data that has no string form is always refused.
            if (e.DataObject.GetDataPresent(typeof(String)))
            {
                String text = (String)e.DataObject.GetData(typeof(String));
                if (!IsTextAllowed(text))
                {
                    e.CancelCommand();
                }
            }
            else
            {
                e.CancelCommand();
            }
        }

        private void OnTextChanged(object sender, TextChangedEventArgs e)
        {
            // In set, enter and remove modes only the new-PIN box counts. Otherwise both boxes
            // need four characters, so old "123" with new "5678" keeps the button disabled, and a
            // fifth character disables it again.
            if (Model.SetPin || Model.EnterPin || Model.RemovePin)
            {
                btnChangePin.IsEnabled = tbNewPin.Text.Length == 4;
                return;
            }

            btnChangePin.IsEnabled = tbOldPin.Text.Length == 4 && tbNewPin.Text.Length == 4;
        }

        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            // Return acts only while the button is enabled. It passes the ChildWindow found up the
            // visual tree, which the view model's commands cast in order to close the dialog.
            if (e.Key == Key.Return && btnChangePin.IsEnabled)
            {
                btnChangePin.Command?.Execute(this.TryFindParent<MahApps.Metro.SimpleChildWindow.ChildWindow>());
            }
        }
    }
}
