/*
 * Empty view model that the timer overview view uses as its data context.
 */
namespace Welnodex.V16.Windows.TimerOverviewUI.ViewModels
{
    public class TimerOverviewViewModel
    {
        public TimerOverviewViewModel()
        {
        }
    }
}
