/*
 * Code-behind for the program list view. It only sets the injected TimerProgramDataViewModel as
 * DataContext and reports its view name; all behaviour lives in the view model and the XAML.
 */
using Welnodex.V16.Windows.PresentationUtility.Names;
using Welnodex.V16.Windows.TimerProgramDataUI.ViewModels;
using System.Windows.Controls;

namespace Welnodex.V16.Windows.TimerProgramDataUI.Views
{
    /// <summary>
    /// Interaction logic for TimerProgramDataView.xaml
    /// </summary>
    public partial class TimerProgramDataView : UserControl
    {
        public string ViewName => ViewNames.TimerProgramDataViewName;

        public TimerProgramDataView(TimerProgramDataViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }
    }
}
