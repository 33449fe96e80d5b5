/*
 * Code-behind for the timer program view. It binds the injected view model and builds the region
 * controller's views on the first Loaded event only. It also turns tab selection into a
 * TabSelectionChangedEvent carrying a tab name, so other modules learn which tab is showing. The
 * view model's OnNavigatedTo also calls InitializeViews when a timer is selected, so the two paths
 * both reach the controller.
 */
using Welnodex.V16.Windows.PresentationUtility.Events;
using Welnodex.V16.Windows.PresentationUtility.Names;
using Welnodex.V16.Windows.TimerProgramUI.Controller;
using Welnodex.V16.Windows.TimerProgramUI.ViewModels;
using MahApps.Metro.Controls;
using Prism.Events;
using System.Windows;
using System.Windows.Controls;
using Unity;

namespace Welnodex.V16.Windows.TimerProgramUI.Views
{
    public partial class TimerProgramView : UserControl
    {
        IEventAggregator _eventAggregator;
        /// <summary>
        /// Guard flag read and set by the Loaded handler; it only ever goes from false to true.
        /// </summary>
        bool _viewsInitialized;
        public string ViewName => ViewNames.TimerProgramViewName;

        public TimerProgramView(TimerProgramViewModel viewModel,
                               IUnityContainer container,
                               IEventAggregator eventAggregator)
        {
            _eventAggregator = eventAggregator;            
            InitializeComponent();
            // Set after InitializeComponent, so bindings declared in the XAML resolve against the
            // view model.
            DataContext = viewModel;
            // Views are set up on the first Loaded only; Loaded fires again each time the control
            // re-enters the visual tree.
            Loaded += (s, e) =>
            {
                if (_viewsInitialized) return;
                _viewsInitialized = true;
                RegionController regionController = container.Resolve<RegionController>();
                regionController.InitializeViews();
            };
        }

        private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            MetroAnimatedTabControl FrontSelector = sender as MetroAnimatedTabControl;
            // Index 0 maps to ProgramTab, 1 to ChartTab and 2 to SettingsTab. Any other index,
            // including -1 when nothing is selected, publishes nothing.
            switch (FrontSelector.SelectedIndex)
            {
                case 0:
                    {
                        // Subscribers get only the tab's name string, not the tab item or its
                        // index.
                        _eventAggregator.GetEvent<TabSelectionChangedEvent>().Publish("ProgramTab");
                        break;
                    }
                case 1:
                    {
                        _eventAggregator.GetEvent<TabSelectionChangedEvent>().Publish("ChartTab");
                        break;
                    }
                case 2:
                    {
                        _eventAggregator.GetEvent<TabSelectionChangedEvent>().Publish("SettingsTab");
                        break;
                    }
            }
        }        
    }
}
