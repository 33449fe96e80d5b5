using Prism.Events;

namespace Welnodex.V16.Windows.PresentationUtility.Events
{
    /// <summary>
    /// Carries the name of the tab selected in the timer program view ("ProgramTab", "ChartTab",
    /// "SettingsTab").
    /// </summary>
    public class TabSelectionChangedEvent : PubSubEvent<string>
    {
    }
}
