/*
 * Code-behind for the timer overview user control, which receives its view model through
 * constructor injection.
 */
using System.Windows.Controls;
using Welnodex.V16.Windows.PresentationUtility.Names;
using Welnodex.V16.Windows.TimerOverviewUI.ViewModels;

namespace Welnodex.V16.Windows.TimerOverviewUI.Views
{
    public partial class TimerOverviewView : UserControl
    {
        public string ViewName => ViewNames.TimerOverviewViewName;

        public TimerOverviewView(TimerOverviewViewModel viewModel)
        {
            InitializeComponent();
            // Bindings declared in the XAML resolve against this injected view model.
            DataContext = viewModel;
        }
    }
}
