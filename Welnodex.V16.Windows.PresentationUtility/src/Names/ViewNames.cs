using System;

namespace Welnodex.V16.Windows.PresentationUtility.Names
{
    /// <summary>
    /// Names and navigation URIs of the views. A view is registered in the container under its class
    /// name, so each name equals that class name and each URI is "/" followed by it. The modules set
    /// the URIs of their own views again when their region controller is created.
    /// </summary>
    public static class ViewNames
    {
        #region View Names

        /// <summary>
        /// Each value must equal the class name of its view, since that is the key the view is
        /// registered under; renaming a view class means changing its value here too.
        /// </summary>
        public const string ApplyTemplateViewName = "ApplyTemplateView";
        public const string AwsLoginViewName = "AwsLoginView";
        public const string EditGroupViewName = "EditGroupView";
        public const string ExportAstroYearViewName = "ExportAstroYearView";
        public const string FirmwareUpdateViewName = "FirmwareUpdateView";
        public const string GroupViewName = "GroupView";
        public const string LanChangePinViewName = "LanChangePinView";
        public const string LanFirmwareUpdateViewName = "LanFirmwareUpdateView";
        public const string LanGatewayDataViewName = "LanGatewayDataView";
        public const string LanGatewayListViewName = "LanGatewayListView";
        public const string LanGatewaySettingsViewName = "LanGatewaySettingsView";
        public const string MapControlViewName = "MapControlView";
        public const string NewLanGatewayViewName = "NewLanGatewayView";
        public const string NewTimerTemplateViewName = "NewTimerTemplateView";
        public const string PinViewName = "PinView";
        public const string PrintPreviewViewName = "PrintPreviewView";
        public const string SettingsViewName = "SettingsView";
        public const string SwitchingProgramDateViewName = "SwitchingProgramDateView";
        public const string SwitchingProgramNameViewName = "SwitchingProgramNameView";
        public const string TemplateChannelCountViewName = "TemplateChannelCountView";
        public const string TimeCommandViewName = "TimeCommandView";
        public const string TimerChangePinViewName = "TimerChangePinView";
        public const string TimerControlViewName = "TimerControlView";
        public const string TimerListViewName = "TimerListView";
        public const string TimerOverviewViewName = "TimerOverviewView";
        public const string TimerProgramDataViewName = "TimerProgramDataView";
        public const string TimerProgramViewName = "TimerProgramView";
        public const string TimerSettingsViewName = "TimerSettingsView";
        public const string TransmitDialogViewName = "TransmitDialogView";
        /// <summary>
        /// The constant's name is shorter than the view's class name; the value, not the constant's
        /// name, has to match the registered class.
        /// </summary>
        public const string MultiTimeCommandViewName = "MultipleTimeCommandView";

        /// <summary>
        /// Relative path of the map view, without the leading "/".
        /// </summary>
        public const string MapControlViewUriString = MapControlViewName;

        #endregion

        #region View Uris

        /// <summary>
        /// The text after "/" is the name the view is registered under, as in the constants above.
        /// These are settable properties rather than constants because the modules assign their own
        /// URIs again.
        /// </summary>
        public static Uri ApplyTemplateViewUri { get; set; } = new Uri("/ApplyTemplateView", UriKind.Relative);
        public static Uri AwsLoginViewUri { get; set; } = new Uri("/AwsLoginView", UriKind.Relative);
        /// <summary>
        /// ChartView, LanGatewayStatusbarView and StatusbarView have a URI here but no name
        /// constant.
        /// </summary>
        public static Uri ChartViewUri { get; set; } = new Uri("/ChartView", UriKind.Relative);
        public static Uri EditGroupViewUri { get; set; } = new Uri("/EditGroupView", UriKind.Relative);
        public static Uri ExportAstroYearViewUri { get; set; } = new Uri("/ExportAstroYearView", UriKind.Relative);
        public static Uri FirmwareUpdateViewUri { get; set; } = new Uri("/FirmwareUpdateView", UriKind.Relative);
        public static Uri GroupViewUri { get; set; } = new Uri("/GroupView", UriKind.Relative);
        public static Uri LanChangePinViewUri { get; set; } = new Uri("/LanChangePinView", UriKind.Relative);
        public static Uri LanFirmwareUpdateViewUri { get; set; } = new Uri("/LanFirmwareUpdateView", UriKind.Relative);
        public static Uri LanGatewayDataViewUri { get; set; } = new Uri("/LanGatewayDataView", UriKind.Relative);
        public static Uri LanGatewayListViewUri { get; set; } = new Uri("/LanGatewayListView", UriKind.Relative);
        public static Uri LanGatewaySettingsViewUri { get; set; } = new Uri("/LanGatewaySettingsView", UriKind.Relative);
        public static Uri LanGatewayStatusbarViewUri { get; set; } = new Uri("/LanGatewayStatusbarView", UriKind.Relative);
        /// <summary>
        /// Keep this in step with MapControlViewUriString, which is the same path without the
        /// leading "/".
        /// </summary>
        public static Uri MapControlViewUri { get; set; } = new Uri("/MapControlView", UriKind.Relative);
        /// <summary>
        /// Matches the value of MultiTimeCommandViewName, not the name of that constant.
        /// </summary>
        public static Uri MultipleTimeCommandViewUri { get; set; } = new Uri("/MultipleTimeCommandView", UriKind.Relative);
        public static Uri NewLanGatewayViewUri { get; set; } = new Uri("/NewLanGatewayView", UriKind.Relative);
        public static Uri NewTimerTemplateViewUri { get; set; } = new Uri("/NewTimerTemplateView", UriKind.Relative);
        public static Uri PinViewUri { get; set; } = new Uri("/PinView", UriKind.Relative);
        public static Uri PrintPreviewViewUri { get; set; } = new Uri("/PrintPreviewView", UriKind.Relative);
        public static Uri SettingsViewUri { get; set; } = new Uri("/SettingsView", UriKind.Relative);
        public static Uri StatusbarViewUri { get; set; } = new Uri("/StatusbarView", UriKind.Relative);
        public static Uri SwitchingProgramDateViewUri { get; set; } = new Uri("/SwitchingProgramDateView", UriKind.Relative);
        public static Uri SwitchingProgramNameViewUri { get; set; } = new Uri("/SwitchingProgramNameView", UriKind.Relative);
        public static Uri TemplateChannelCountViewUri { get; set; } = new Uri("/TemplateChannelCountView", UriKind.Relative);
        public static Uri TimeCommandViewUri { get; set; } = new Uri("/TimeCommandView", UriKind.Relative);
        public static Uri TimerChangePinViewUri { get; set; } = new Uri("/TimerChangePinView", UriKind.Relative);
        public static Uri TimerControlViewUri { get; set; } = new Uri("/TimerControlView", UriKind.Relative);
        public static Uri TimerListViewUri { get; set; } = new Uri("/TimerListView", UriKind.Relative);
        public static Uri TimerOverviewViewUri { get; set; } = new Uri("/TimerOverviewView", UriKind.Relative);
        public static Uri TimerProgramDataViewUri { get; set; } = new Uri("/TimerProgramDataView", UriKind.Relative);
        public static Uri TimerProgramViewUri { get; set; } = new Uri("/TimerProgramView", UriKind.Relative);
        public static Uri TimerSettingsViewUri { get; set; } = new Uri("/TimerSettingsView", UriKind.Relative);
        public static Uri TransmitDialogViewUri { get; set; } = new Uri("/TransmitDialogView", UriKind.Relative);

        #endregion
    }
}
