/*
 * Code-behind for the single time command editor. Weekday, channel and astro correction selections
 * are mirrored into private fields as the user changes them. ListsToViewModel copies those fields
 * into the view model when a button fires. In the other direction, the Loaded handler, and any
 * PropertyChanged for Weekdays or Channels, reselect the list boxes from the view model. Command
 * type and time type selections decide which parameter grids are visible, and the grid selects
 * each command added to its bound collection. In both directions a channel value is a list box
 * index.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Welnodex.V16.Core.Interfaces.Common;
using Welnodex.V16.Core.Interfaces.Utils.Sorting;
using Welnodex.V16.Core.Interfaces.Utils.Sorting.Comparer;
using Welnodex.V16.Windows.PresentationUtility.Helpers;
using Welnodex.V16.Windows.PresentationUtility.Localization.Service;
using Welnodex.V16.Windows.PresentationUtility.Names;
using Welnodex.V16.Windows.TimeCommandDialogUI.Helper;
using Welnodex.V16.Windows.TimeCommandDialogUI.ViewModels;
using Unity;

namespace Welnodex.V16.Windows.TimeCommandDialogUI.Views
{
    /// <summary>
    /// Interaction logic for TimeCommandView.xaml
    /// </summary>
    public partial class TimeCommandView
    {
        private readonly IUnityContainer _container;
        private readonly TimeCommandViewModel _viewModel;

        /// <summary>
        /// Null until WeekdaySelectionChanged first runs, which makes ListsToViewModel keep the
        /// view model's list.
        /// </summary>
        private ObservableCollection<DayOfWeek> _selectedWeekdays;
        /// <summary>
        /// Holds list box indices kept in order by IntegerComparer, not the items themselves.
        /// </summary>
        private SortedObservableCollection<int> _selectedChannels;

        /// <summary>
        /// The combo box index, starting at 0, so an untouched combo box writes 0 to the view
        /// model.
        /// </summary>
        private int _selectedAstroCorrection;

        private readonly SelectionHelper _selectionHelper;

        public string ViewName => ViewNames.TimeCommandViewName;

        public TimeCommandView(IUnityContainer container, TimeCommandViewModel viewModel)
        {
            _container = container;
            _viewModel = viewModel;
            // Reads FirstDayOfWeek from the selected timer, so SelectedTimer must be set before
            // this view is built.
            _selectionHelper = new SelectionHelper(_viewModel.SelectedTimer.TimerSettings.FirstDayOfWeek);

            InitializeComponent();

            DataContext = viewModel;

            Loaded += (s, e) =>
            {
                ChildWindowHelper.SetWindowTitle(this, ResourceManagerService.GetLocalizedString("MainResource", "timeCommand"));

                // Selections are restored only when a command is being edited. The grid row is
                // matched by Id rather than by reference.
                if (viewModel.TimeCommand != null)
                {
                    _selectionHelper.HandleWeekdaySelection(lbxWeekdays, new System.Collections.Generic.List<DayOfWeek>(viewModel.Weekdays), false);
                    SelectChannels(viewModel.Channels);

                    dgdTimeCommands.SelectedItem = dgdTimeCommands.Items.Cast<ITimeCommand>().FirstOrDefault(x => x.Id.Equals(viewModel.TimeCommand.Id));
                }
            };
            // Any later replacement of Weekdays or Channels in the view model reselects both list
            // boxes.
            viewModel.PropertyChanged += OnPropertyChanged;
        }

        /// <summary>
        /// A channel value is treated as a list box index, so channel n selects the item at
        /// position n. Values outside the item range select nothing. The previous command's
        /// selection is cleared first.
        /// </summary>
        private void SelectChannels(ObservableCollection<int> list)
        {
            // A null list leaves the current channel selection untouched.
            if (list != null)
            {
                lbxChannels.SelectedItems.Clear();
                foreach (var channel in list)
                {
                    for (var i = 0; i < lbxChannels.Items.Count; i++)
                    {
                        if (i == channel)
                            lbxChannels.SelectedItems.Add(lbxChannels.Items[i]);
                    }
                }
            }
        }

        private void SetVisabilityByCommandParameter(Grid grid, ITimeCommand timeCommand, CommandParameter param)
        {
            // Whether a grid shows depends only on which parameters the command reports through
            // HasParameter.
            grid.Visibility = timeCommand.HasParameter(param) ? Visibility.Visible : Visibility.Collapsed;
        }
        
        #region Event
        
        private void CommandTypeChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count > 0)
            {
                // A fresh command is resolved only to ask which parameters the chosen type has; it
                // is not stored anywhere.
                ITimeCommand timeCommand = _container.Resolve<ITimeCommand>();
                timeCommand.Type = (CommandType) e.AddedItems[0];

                SetVisabilityByCommandParameter(grdTimeType, timeCommand, CommandParameter.Time);
                SetVisabilityByCommandParameter(grdTime, timeCommand, CommandParameter.Time);
                SetVisabilityByCommandParameter(grdOffset, timeCommand, CommandParameter.Offset);
                SetVisabilityByCommandParameter(grdDuration, timeCommand, CommandParameter.Duration);
                SetVisabilityByCommandParameter(grdPause, timeCommand, CommandParameter.Pause);
                SetVisabilityByCommandParameter(grdWeekDays, timeCommand, CommandParameter.Weekdays);
                SetVisabilityByCommandParameter(grdChannels, timeCommand, CommandParameter.Channels);

                // For types other than Dim and DisplayTimerData, a Sunrise or Sunset time type
                // overrides the parameter rule. It hides the time grid and shows the offset grid.
                // With no time type selected, the value reads as enum 0.
                if (timeCommand.Type != CommandType.Dim && 
                    timeCommand.Type != CommandType.DisplayTimerData)
                {
                    TimeType commandType = (TimeType) ((TimeType?) lbxTimeType.SelectedItem ?? 0);
                    if (commandType == TimeType.Sunrise || commandType == TimeType.Sunset)
                    {
                        grdTime.Visibility = Visibility.Collapsed;
                        grdOffset.Visibility = Visibility.Visible;
                    }
                }
            }
        }

        private void TimeTypeSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A cleared selection leaves the grids as they are.
            if (e.AddedItems.Count == 0)
                return;

            // Any other time type, such as Sunrise, hides the time and offset grids and shows the
            // astro offset grid, whatever the command type.
            if ((TimeType) e.AddedItems[0] == TimeType.Time)
            {
                grdTime.Visibility = Visibility.Visible;

                // For Dim and DisplayTimerData, a fixed time leaves both offset grids as they
                // were. When no command type is selected, it is read as the enum value 0.
                CommandType commandType = (CommandType) ((CommandType?) lbxCommandType.SelectedItem ?? 0);
                if (commandType != CommandType.Dim && commandType != CommandType.DisplayTimerData)
                {
                    grdOffset.Visibility = Visibility.Collapsed;
                    grdAstroOffset.Visibility = Visibility.Collapsed;
                }
            }
            else
            {
                grdTime.Visibility = Visibility.Collapsed;
                grdOffset.Visibility = Visibility.Collapsed;
                grdAstroOffset.Visibility = Visibility.Visible;
            }
        }

        private void WeekdaySelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var listBox = (ListBox) sender;

            // Rebuilt on every change in SelectedItems order. With nothing selected the field
            // becomes an empty list, not null, so ListsToViewModel then clears the view model's
            // weekdays.
            var selectedCollection = new ObservableCollection<DayOfWeek>();
            if (listBox.SelectedItems.Count > 0)
            {
                foreach (object selectedItem in listBox.SelectedItems)
                {
                    selectedCollection.Add((DayOfWeek) selectedItem);
                }
            }

            _selectedWeekdays = selectedCollection;

            // Keeps the all-days, workdays and weekend buttons in step with the new selection.
            _selectionHelper.UpdateDayButtonState(btnAllWeekDays, btnWorkdays, btnWeekend, new System.Collections.Generic.List<DayOfWeek>(selectedCollection));
        }

        private void ChannelsSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var listBox = (ListBox) sender;

            _selectedChannels = new SortedObservableCollection<int>(new IntegerComparer());
            if (listBox.SelectedItems.Count > 0)
            {
                foreach (object selectedItem in listBox.SelectedItems)
                {
                    // Stores the item's position, the reverse of SelectChannels. Example:
                    // selecting the fourth item stores 3.
                    _selectedChannels.SortedAdd(listBox.Items.IndexOf(selectedItem));
                }
            }
        }
        
        private void AstroCorrectionSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var comboBox = (ComboBox) sender;

            if (comboBox.SelectedItem != null)
            {
                // The index is stored, and clearing the selection keeps the previous value.
                _selectedAstroCorrection = comboBox.SelectedIndex;
            }
        }

        /// <summary>
        /// All three buttons copy the locally tracked selections into the view model before their
        /// other handling. The values are whatever the last selection events stored; a list no
        /// selection event has stored yet keeps the view model's.
        /// </summary>
        private void ListsToViewModel(object sender, RoutedEventArgs e)
        {
            _viewModel.Weekdays = _selectedWeekdays ?? _viewModel.Weekdays;
            _viewModel.Channels = _selectedChannels ?? _viewModel.Channels;
            // Unlike the lists, the astro correction has no fallback and is always overwritten.
            _viewModel.AstroCorrection = _selectedAstroCorrection;
        }

        private void SelectAllDays(object sender, RoutedEventArgs e)
        {
            _selectionHelper.HandleAllWeekdaySelection(lbxWeekdays, true);
        }

        private void SelectWeekend(object sender, RoutedEventArgs e)
        {
            _selectionHelper.HandleWeekendSelection(lbxWeekdays, true);
        }

        private void SelectWorkdays(object sender, RoutedEventArgs e)
        {
            _selectionHelper.HandleWorkdaySelection(lbxWeekdays, true);
        }

        private void DataGridOnLoaded(object sender, RoutedEventArgs e)
        {
            var dataGrid = sender as DataGrid;

            // Added commands are auto-selected only when ItemsSource is an ObservableCollection of
            // ITimeCommand.
            if (dataGrid?.ItemsSource is ObservableCollection<ITimeCommand> collection)
            {
                collection.CollectionChanged += OnTimeCommandCollectionChanged;
            }
        }

        private void DataGridPreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // The outer scroll viewer moves by a third of the wheel delta, so a 120-unit notch
            // scrolls 40 units. Subtracting makes wheel-up scroll toward the top.
            sviScrollViewer.ScrollToVerticalOffset(sviScrollViewer.VerticalOffset - (e.Delta / 3.0));
        }

        private void OnTimeCommandCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Only adds react, and only the first new item is scrolled to and selected.
            if (e.Action == NotifyCollectionChangedAction.Add)
            {
                dgdTimeCommands.ScrollIntoView(e.NewItems[0]);
                dgdTimeCommands.SelectedItem = e.NewItems[0];
            }
        }

        private void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // A change to either property reselects both list boxes from the sender's current
            // values.
            if (e.PropertyName.Equals("Weekdays") || e.PropertyName.Equals("Channels"))
            {
                if (sender is TimeCommandViewModel m)
                {
                    _selectionHelper.HandleWeekdaySelection(lbxWeekdays,  new System.Collections.Generic.List<DayOfWeek>(m.Weekdays), false);
                    SelectChannels(m.Channels);
                }
            }
        }

        private void OnTimePickerLostFocus(object sender, RoutedEventArgs e)
        {
            // The raw picker text is handed over on focus loss.
            _viewModel.ValidatingTime = tprTime.Text;
        }
        #endregion
    }
}
