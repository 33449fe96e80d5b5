/*
 * Code-behind for the timer settings page. It checks longitude, latitude and hour-counter text on
 * every change, publishes the combined result as SettingErrors, and saves the timer on lost focus
 * only while that flag is clear. When the time zone combo box loads, it selects the timer's zone
 * by name. It also forwards channel-state buttons to the view model's command. An emptied timer
 * name is refilled with a default built from the timer type and serial number.
 */
using Welnodex.V16.Windows.TimerSettingsUI.ViewModels;
using System;
using System.CodeDom.Compiler;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Welnodex.V16.Core.Interfaces.Common;
using Welnodex.V16.Windows.PresentationUtility.Helpers;
using Welnodex.V16.Windows.PresentationUtility.Names;

namespace Welnodex.V16.Windows.TimerSettingsUI.Views
{
    /// <summary>
    /// Interaction logic for TimerSettingsView.xaml
    /// </summary>
    public partial class TimerSettingsView : UserControl
    {
        /// <summary>
        /// View name property.
        /// </summary>
        public string ViewName => ViewNames.TimerSettingsViewName;
        /// <summary>
        /// Model property.
        /// </summary>
        public TimerSettingsViewModel Model { get; }

        /// <summary>
        /// Default constructor.
        /// </summary>
        /// <param name="viewModel">View model parameter.</param>
        public TimerSettingsView(TimerSettingsViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
            Model = viewModel;
        }

        private void TimeZoneComboBoxLoaded(object sender, RoutedEventArgs e)
        {
            // Without settings the combo keeps its current selection. Otherwise the selected zone
            // is the first one whose Name equals the settings' zone name. If none matches,
            // FirstOrDefault returns null and IndexOf searches for null.
            if (Model.TimerSettings != null)
            {
                cbxTimeZone.SelectedIndex = Model.TimeZones.IndexOf(Model.TimeZones.FirstOrDefault(x => x.Name.Equals(Model.TimerSettings.TimeZone.Name)));
            }
        }

        /// <summary>
        /// One flag per validated field, kept between edits. They start false, so a field that was
        /// never edited counts as valid.
        /// </summary>
        private bool _longitudeError;
        private bool _latitudeError;
        private bool _hourCounterError;

        private void ValidateLongitudeInput(object sender, TextChangedEventArgs e)
        {
            // A new validator is created on each change, so the result depends only on the current
            // text of the box.
            var validator = new PresentationUtility.Validation.LongitudeValidator();
            var input = (sender as TextBox).Text;
            // Each field keeps its own error flag, and SettingErrors stays set while any field is
            // invalid, so a valid edit in another field does not clear an invalid entry.
            _longitudeError = !validator.Validate(input).IsValid;
            Model.SettingErrors = _longitudeError || _latitudeError || _hourCounterError;
        }

        private void ValidateLatitudeInput(object sender, TextChangedEventArgs e)
        {
            var validator = new PresentationUtility.Validation.LatitudeValidator();
            var input = (sender as TextBox).Text;
            // Same pattern as longitude, using latitude rules and its own flag.
            _latitudeError = !validator.Validate(input).IsValid;
            Model.SettingErrors = _longitudeError || _latitudeError || _hourCounterError;
        }

        private void ValidateHourCounterInput(object sender, TextChangedEventArgs e)
        {
            var validator = new PresentationUtility.Validation.HourCounterValidator();
            var input = (sender as TextBox).Text;
            // Same pattern again for the hour counter, so all three fields feed one combined flag.
            _hourCounterError = !validator.Validate(input).IsValid;
            Model.SettingErrors = _longitudeError || _latitudeError || _hourCounterError;
        }

        private void SaveSettingsOnLostFocus(object sender, RoutedEventArgs e)
        {
            if (Model != null)
            {
                // The save is skipped while any field is invalid, so invalid values are not
                // written until they are corrected.
                if (!Model.SettingErrors)
                {
                    Model.SaveTimer();
                }
            }
        }

        /// <summary>
        /// Hands the channel of the row and the state in the button's Tag to ChannelStateCommand,
        /// which takes them as one object array.
        /// </summary>
        private void ChannelStateClick(object sender, RoutedEventArgs e)
        {
            var button = (Button)sender;
            // The sender's DataContext must be an IChannel, because the cast supplies its
            // ChannelIdWithOffset.
            Model.ChannelStateCommand.Execute(new object[] { ((IChannel)button.DataContext).ChannelIdWithOffset, button.Tag });
        }

        private void TextBox_TimerName_LostFocus(object sender, RoutedEventArgs e)
        {
            // Only an empty name is replaced. The default is a fixed prefix plus the timer type
            // name, followed by a space and the serial's last four characters when a serial number
            // exists.
            if (string.IsNullOrEmpty(((TextBox)sender).Text))
            {
                if (string.IsNullOrEmpty(Model.SelectedTimer.SerialNumber))
                {
                    ((TextBox)sender).Text = "Talento" + Model.SelectedTimer.TimerProperties.TimerTypeName;
                }
                else
                {
                    // A serial "0012345678" has length 10, so index is 6 and the suffix is "5678".
                    int index = Model.SelectedTimer.SerialNumber.Length - 4;
                    string substr = Model.SelectedTimer.SerialNumber.Substring(index);
                    ((TextBox)sender).Text = "Talento" + Model.SelectedTimer.TimerProperties.TimerTypeName + " " + substr;
                }
            }
        }
    }
}
