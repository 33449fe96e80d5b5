/*
 * Code-behind for the gateway settings view. It selects the time-zone entry whose name matches the
 * loaded settings. It validates the longitude, latitude and hour-counter text into separate flags
 * that are combined into the view model's SettingErrors. It also selects all text when a box gains
 * focus and fills in a default gateway name when the name box is left empty.
 */
using Welnodex.V16.Windows.LanGatewaySettingsUI.ViewModels;
using Welnodex.V16.Windows.PresentationUtility.Names;
using Welnodex.V16.Windows.PresentationUtility.Validation;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Welnodex.V16.Windows.LanGatewaySettingsUI.Views
{
    /// <summary>
    /// Interaction logic for LanGatewaySettingsView.xaml
    /// </summary>
    public partial class LanGatewaySettingsView : UserControl
    {
        #region Properties
        public string ViewName { get { return ViewNames.LanGatewaySettingsViewName; } }

        public LanGatewaySettingsViewModel Model { get; }
        #endregion

        public LanGatewaySettingsView(LanGatewaySettingsViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
            Model = viewModel;
        }

        private void TimeZoneComboBoxLoaded(object sender, RoutedEventArgs e)
        {
            if (Model.LanGatewaySettings != null)
            {
                // When no entry matches, FirstOrDefault returns null and IndexOf returns -1, which
                // leaves the combo box with no selection. When the settings are null, the box is
                // left untouched.
                cbxTimeZone.SelectedIndex = Model.TimeZones.IndexOf(Model.TimeZones.FirstOrDefault(x => x.Name.Equals(Model.LanGatewaySettings.TimeZone.Name)));
            }
        }

        /// <summary>
        /// These flags start false, so a field that has not been edited counts as valid until its
        /// first text change.
        /// </summary>
        private bool _longitudeError;
        private bool _latitudeError;
        private bool _hourCounterError;

        /// <summary>
        /// Each field keeps its own error flag, and SettingErrors stays set while any field is
        /// invalid. For example, a valid latitude edit does not clear an error left by an invalid
        /// longitude.
        /// </summary>
        private void ValidateLongitudeInput(object sender, TextChangedEventArgs e)
        {
            // A new validator is built on every text change, and the result depends only on the
            // current text of the sending box.
            LongitudeValidator validator = new LongitudeValidator();
            var textBox = sender as TextBox;
            var value = textBox.Text;
            var result = validator.Validate(value);
            _longitudeError = !result.IsValid;
            Model.SettingErrors = _longitudeError || _latitudeError || _hourCounterError;
        }

        /// <summary>
        /// Same scheme as longitude: only the latitude flag is updated here, and the other two keep
        /// their last values.
        /// </summary>
        private void ValidateLatitudeInput(object sender, TextChangedEventArgs e)
        {
            LatitudeValidator validator = new LatitudeValidator();
            var textBox = sender as TextBox;
            var value = textBox.Text;
            var result = validator.Validate(value);
            _latitudeError = !result.IsValid;
            Model.SettingErrors = _longitudeError || _latitudeError || _hourCounterError;
        }

        /// <summary>
        /// Same scheme again, for the hour-counter field.
        /// </summary>
        private void ValidateHourCounterInput(object sender, TextChangedEventArgs e)
        {
            HourCounterValidator validator = new HourCounterValidator();
            var textBox = sender as TextBox;
            var value = textBox.Text;
            var result = validator.Validate(value);
            _hourCounterError = !result.IsValid;
            Model.SettingErrors = _longitudeError || _latitudeError || _hourCounterError;
        }

        /// <summary>
        /// The first click into an unfocused box is swallowed and focus is set directly. This stops
        /// the default click handling from placing the caret and undoing the select-all done on
        /// focus; later clicks inside a focused box behave normally.
        /// </summary>
        private void TextBox_MouseDown(object sender, MouseButtonEventArgs e)
        {
            var textBox = sender as System.Windows.Controls.TextBox;
            if (textBox != null && !textBox.IsKeyboardFocusWithin)
            {
                e.Handled = true;
                textBox.Focus();
            }
        }

        private void TextBox_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            var textBox = sender as System.Windows.Controls.TextBox;
            if (textBox != null)
                textBox.SelectAll();
        }
        /// <summary>
        /// Applies only when the name box is left empty. Without a serial number a fixed default
        /// name is used. Otherwise the last four serial characters are appended to that name, so
        /// serial "AB123456" gives start 4 and the suffix "3456".
        /// </summary>
        private void TextBox_LGWName_LostFocus(object sender, RoutedEventArgs e)
        {
            if(string.IsNullOrEmpty(((TextBox)sender).Text))
            {
                if (string.IsNullOrEmpty(Model.SelectedLanGateway.SerialNumber))
                {
                    ((TextBox)sender).Text = "Talento LGW";
                }
                else
                {
                    var start = Model.SelectedLanGateway.SerialNumber.Length - 4;
                    var result = Model.SelectedLanGateway.SerialNumber.Substring(start);
                    ((TextBox)sender).Text = $"Talento LGW {result}";
                }
            }
        }

    }
}
