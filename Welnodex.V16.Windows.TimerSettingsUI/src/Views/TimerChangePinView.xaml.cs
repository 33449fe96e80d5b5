/*
 * Code-behind for the PIN dialog. Once loaded, it sets the window title, shows the close button
 * and moves focus to a box chosen by the view model's mode flags. Its input handlers accept only
 * digits, whether typed or pasted. The confirm button is enabled only when each required PIN is
 * exactly four characters long. Return runs the button's command with the enclosing ChildWindow,
 * which the view model's handlers cast and close.
 */
using Welnodex.V16.Windows.TimerSettingsUI.ViewModels;
using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Welnodex.V16.Windows.PresentationUtility.Helpers;
using Welnodex.V16.Windows.PresentationUtility.Localization.Service;
using Welnodex.V16.Windows.PresentationUtility.Names;

namespace Welnodex.V16.Windows.TimerSettingsUI.Views
{
    /// <summary>
    /// Interaction logic for TimerChangePinView.xaml
    /// </summary>
    public partial class TimerChangePinView : UserControl
    {
        /// <summary>
        /// View name property.
        /// </summary>
        public string ViewName => ViewNames.TimerChangePinViewName;
        /// <summary>
        /// Model property.
        /// </summary>
        public TimerChangePinViewModel Model { get; }

        /// <summary>
        /// Default constructor.
        /// </summary>
        /// <param name="viewModel">View model parameter.</param>
        public TimerChangePinView(TimerChangePinViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
            Model = viewModel;
            Loaded += (s, e) =>
            {
                // Titles are checked in the order set, enter, change, and anything else falls to
                // the remove title. With no flag set, the dialog is therefore titled for removal.
                if (Model.SetPin)
                {
                    ChildWindowHelper.SetWindowTitle(this, ResourceManagerService.GetLocalizedString("MainResource", "setPin"));
                }
                else if (Model.EnterPin)
                {
                    ChildWindowHelper.SetWindowTitle(this, ResourceManagerService.GetLocalizedString("MainResource", "insertPin"));
                }
                else if (Model.ChangePin)
                {
                    ChildWindowHelper.SetWindowTitle(this, ResourceManagerService.GetLocalizedString("MainResource", "changePin"));
                }
                else
                {
                    ChildWindowHelper.SetWindowTitle(this, ResourceManagerService.GetLocalizedString("MainResource", "removePin"));
                }

                ChildWindowHelper.ShowCloseButton(this, true);

                // Change mode starts in the old-PIN box, and every other mode starts in the
                // new-PIN box.
                if (Model.ChangePin)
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
            // Setting Handled drops the typed text. Each composition is checked on its own, so "7"
            // is kept and "a" is dropped.
            e.Handled = !IsTextAllowed(e.Text);
        }

        private static bool IsTextAllowed(string text)
        {
            // The pattern matches exactly one digit. A pasted "1234" is therefore rejected as a
            // whole, even though every character in it is a digit.
            Regex regex = new Regex("^[0-9]$");
            regex.IsMatch(text);
            return regex.IsMatch(text);
        }

        private void TextBoxPasting(object sender, DataObjectPastingEventArgs e)
        {
            // Pastes that carry no string data are cancelled outright.
            if (e.DataObject.GetDataPresent(typeof(string)))
            {
                String text = (String)e.DataObject.GetData(typeof(string));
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
            if (Model.ChangePin)
            {
                // Exactly four characters are required in each box. In change mode, new "1234"
                // with old "12" keeps the button disabled.
                btnChangePin.IsEnabled = tbNewPin.Text.Length == 4 && tbOldPin.Text.Length == 4;
            }
            else
            {
                btnChangePin.IsEnabled = tbNewPin.Text.Length == 4;
            }
        }

        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            // Return does nothing while the button is disabled, so the keyboard path follows the
            // same length rule as a click.
            if (e.Key == Key.Return)
            {
                if (btnChangePin.IsEnabled)
                {
                    btnChangePin.Command?.Execute(UIHelper.TryFindParent<MahApps.Metro.SimpleChildWindow.ChildWindow>(this));
                }
            }
        }
    }
}
