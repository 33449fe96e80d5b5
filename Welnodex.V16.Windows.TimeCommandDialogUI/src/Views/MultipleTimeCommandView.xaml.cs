/*
 * Lets the user edit several time commands at once. On load, weekdays and channels that every
 * command shares are selected in two list boxes. Values that only some commands share are flagged
 * instead by checking the item's template checkbox, which serves as the "gray" mark. The
 * selection-change handlers copy the current selection into private collections and clear the gray
 * mark from selected items, so an item ends up either selected or gray. The Save click hands both
 * selections and the remaining gray items to the view model, and the weekday shortcut buttons
 * delegate to a SelectionHelper built with the timer's first day of week.
 */
using Welnodex.V16.Windows.TimeCommandDialogUI.Helper;
using Welnodex.V16.Windows.TimeCommandDialogUI.ViewModels;
using Welnodex.V16.Windows.PresentationUtility.Helpers;
using Welnodex.V16.Windows.PresentationUtility.Localization.Service;
using Welnodex.V16.Windows.PresentationUtility.Names;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Welnodex.V16.Windows.TimeCommandDialogUI.Views
{
    /// <summary>
    /// Interaktionslogik für MultipleTimeCommandView.xaml
    /// </summary>
    public partial class MultipleTimeCommandView : UserControl
    {
        public string ViewName { get; } = ViewNames.MultiTimeCommandViewName;
        /// <summary>
        /// Replaced by a fresh snapshot of the list box on every weekday selection change, and read
        /// only on save.
        /// </summary>
        private ObservableCollection<DayOfWeek> _selectedWeekdays = new ObservableCollection<DayOfWeek>();
        /// <summary>
        /// Holds positions in lbxChannels.Items, not channel IDs, because ChannelsSelectionChanged
        /// stores IndexOf results.
        /// </summary>
        private ObservableCollection<int> _selectedChannels = new ObservableCollection<int>();

        private readonly MultipleTimeCommandViewModel _viewModel;
        
        private readonly SelectionHelper _selectionHelper;
        public MultipleTimeCommandView(MultipleTimeCommandViewModel viewModel)
        {
            _viewModel = viewModel;
            // The helper needs the first day of week, so SelectedTimer and its TimerSettings must
            // already be set when the view is constructed.
            _selectionHelper = new SelectionHelper(_viewModel.SelectedTimer.TimerSettings.FirstDayOfWeek);
            InitializeComponent();
            DataContext = viewModel;

            // Selection is applied once the control has loaded, so the list boxes exist with their
            // items. Fully shared and partly shared values never overlap, so clearing gray marks
            // from selected items cannot remove a mark set for a partly shared value.
            Loaded += (s, e) =>
            {
                this.SetWindowTitle(ResourceManagerService.GetLocalizedString("MainResource", "changeTimeCommands"));
        
                if (viewModel.TimeCommands != null)
                {
                    _selectionHelper.HandleWeekdaySelection(lbxWeekdays, GetWeekdayAllShare(viewModel.TimeCommands), false);
                    SelectChannels(GetChannelsAllShare(viewModel.TimeCommands));
                }
            };

            // Gray marking waits for each list box's own Loaded event, because it needs generated
            // item containers to find the checkboxes.
            lbxWeekdays.Loaded += (s, e) => { MarkWeekdaysGray(GetWeekdaySomeShare(viewModel.TimeCommands)); };
            lbxChannels.Loaded += (s, e) => { MarkChannelsGray(GetChannelsSomeShare(viewModel.TimeCommands)); };
        }

        /// <summary>
        /// Each value is used directly as an index into lbxChannels.Items, matching the positions
        /// stored by ChannelsSelectionChanged. A value outside the item range makes the indexer
        /// throw ArgumentOutOfRangeException, and a null list is ignored.
        /// </summary>
        private void SelectChannels(List<int> list)
        {
            if (list != null)
            {
                foreach (var channelIdWithOffset in list)
                {
                    lbxChannels.SelectedItems.Add(lbxChannels.Items[channelIdWithOffset]);
                }    
            }
        }

        /// <summary>
        /// Checks the template checkbox of each weekday item contained in list. It only sets marks
        /// and never clears them, and it does nothing while containers are not yet generated.
        /// </summary>
        private void MarkWeekdaysGray(List<DayOfWeek> list)
        {
            // in order to find the checkboxes in the ListBoxes, everything needs to be rendered so 
            // ItemContainerGenerator.Status has to return GeneratorStatus.ContainersGenerated

            if (lbxWeekdays.ItemContainerGenerator.Status == System.Windows.Controls.Primitives.GeneratorStatus.ContainersGenerated)
            {
                foreach (var item in lbxWeekdays.Items)
                {
                    if (list.Contains((DayOfWeek)item))
                    {
                        GetCheckBox(lbxWeekdays, item).IsChecked = true;
                    }
                }    
            }
        }

        /// <summary>
        /// Items are matched by their ChannelIdWithOffset, whereas SelectChannels treats its values
        /// as item positions.
        /// </summary>
        private void MarkChannelsGray(List<int> list)
        {
            // in order to find the checkboxes in the ListBoxes, everything needs to be rendered so 
            // ItemContainerGenerator.Status has to return GeneratorStatus.ContainersGenerated

            if (lbxChannels.ItemContainerGenerator.Status == System.Windows.Controls.Primitives.GeneratorStatus.ContainersGenerated && list != null)
            {
                foreach (var item in lbxChannels.Items)
                {
                    if (list.Contains(((Core.Interfaces.Common.IChannel)item).ChannelIdWithOffset))
                    {
                        GetCheckBox(lbxChannels, item).IsChecked = true;
                    }
                }    
            }
        }

        /// <summary>
        /// Runs after each selection change and unchecks the gray mark of every selected item, so
        /// choosing a partly shared value turns it into a fully applied one. Deselecting the item
        /// later does not bring the mark back.
        /// </summary>
        private void ResetMarkedListBoxItems(ListBox listBox)
        {
            // in order to find the checkboxes in the ListBoxes, everything needs to be rendered so 
            // ItemContainerGenerator.Status has to return GeneratorStatus.ContainersGenerated
            if (listBox.ItemContainerGenerator.Status == System.Windows.Controls.Primitives.GeneratorStatus.ContainersGenerated)
            {
                foreach (var item in listBox.SelectedItems)
                {
                    GetCheckBox(listBox, item).IsChecked = false;
                }
            }
        }

        /// <summary>
        /// Finds the generated ListBoxItem for the data item, then looks up the CheckBox named
        /// cbxBox inside its control template. It returns null when no container exists for the
        /// item.
        /// </summary>
        private CheckBox GetCheckBox(ListBox listBox, object item)
        {
            var listBoxItem = listBox.ItemContainerGenerator.ContainerFromItem(item) as ListBoxItem;
            return listBoxItem?.Template.FindName("cbxBox", listBoxItem) as CheckBox;
        }

        #region Listbox re-selection
        /// <summary>
        /// With the example below the result is [3,7], and an empty timeCommandList gives an empty
        /// list. Counts are occurrences, not commands, so a channel listed twice in one command
        /// counts twice.
        /// </summary>
        private List<int> GetChannelsAllShare(List<Core.Interfaces.Common.ITimeCommand> timeCommandList)
        {
            /*
             * Example:
             * List a : [1,3,5,7,9]
             * List b : [3,7]
             * List c : [3,7,9]
             *
             * Combined list : [1,3,3,3,5,7,7,7,9,9];
             * Group by using the channel as key
             *
             * Groups contain the following lists :
             * Group 1 : [1]
             * Group 3 : [3,3,3]
             * Group 5 : [5]
             * Group 7 : [7,7,7]
             * Group 9 : [9,9]
             *
             * Filter the groups with a count equal to the list count
             * 
             * return the key (channel) of the filtered groups
             */

            return timeCommandList
                .SelectMany(timeCommand => timeCommand.Channels)
                .GroupBy(channel => channel)
                .Where(g => g.Count() == timeCommandList.Count)
                .Select(g => g.Key).ToList();
        }

        /// <summary>
        /// With the same example the result is [1,5,9]. Every group has at least one element, so
        /// the count comparison alone decides which channels are kept.
        /// </summary>
        private List<int> GetChannelsSomeShare(List<Core.Interfaces.Common.ITimeCommand> timeCommandList)
        {
            /*
             * Example:
             * List a : [1,3,5,7,9]
             * List b : [3,7]
             * List c : [3,7,9]
             *
             * Combined list : [1,3,3,3,5,7,7,7,9,9];
             * Group by using the channel as key
             *
             * Groups contain the following lists :
             * Group 1 : [1]
             * Group 3 : [3,3,3]
             * Group 5 : [5]
             * Group 7 : [7,7,7]
             * Group 9 : [9,9]
             *
             * Filter the groups that are not empty (these are the grey items)
             * And where the count is not equal to the list count (as these cannot be grey)
             * 
             * return the key (channel) of the filtered groups
             */

            return timeCommandList
                .SelectMany(timeCommand => timeCommand.Channels)
                .GroupBy(channel => channel)
                .Where(g => g.Any() && g.Count() != timeCommandList.Count)
                .Select(g => g.Key).ToList();
        }

        /// <summary>
        /// Applies the same grouping as GetChannelsAllShare to weekdays. For example, commands with
        /// [Monday, Tuesday] and [Tuesday, Wednesday] give [Tuesday].
        /// </summary>
        private List<DayOfWeek> GetWeekdayAllShare(List<Core.Interfaces.Common.ITimeCommand> timeCommandList)
        {
            return timeCommandList
                .SelectMany(timeCommand => timeCommand.WeekDays)
                .GroupBy(day => day)
                .Where(g => g.Count() == timeCommandList.Count)
                .Select(g => g.Key).ToList();
        }

        /// <summary>
        /// Returns weekdays found in at least one command but not in all of them. The same two
        /// commands give [Monday, Wednesday].
        /// </summary>
        private List<DayOfWeek> GetWeekdaySomeShare(List<Core.Interfaces.Common.ITimeCommand> timeCommandList)
        {
            return timeCommandList
                .SelectMany(timeCommand => timeCommand.WeekDays)
                .GroupBy(day => day)
                .Where(g => g.Any() && g.Count() != timeCommandList.Count)
                .Select(g => g.Key).ToList();
        }
        #endregion

        /// <summary>
        /// Reads the gray marks back from the checkboxes at save time. Unlike _selectedChannels, it
        /// returns ChannelIdWithOffset values rather than positions.
        /// </summary>
        private List<int> GetGrayChannels()
        {
            var grayList = new List<int>();
            foreach (var item in lbxChannels.Items)
            {
                var checkbox = GetCheckBox(lbxChannels, item);

                if (checkbox.IsChecked == true)
                    grayList.Add(((Core.Interfaces.Common.IChannel) item).ChannelIdWithOffset);
            }

            return grayList;
        }

        /// <summary>
        /// Reads the gray weekday marks from the checkboxes in item order at save time.
        /// </summary>
        private List<DayOfWeek> GetGrayWeekdays()
        {
            var grayList = new List<DayOfWeek>();
            foreach (var item in lbxWeekdays.Items)
            {
                var checkbox = GetCheckBox(lbxWeekdays, item);

                if (checkbox.IsChecked == true)
                    grayList.Add((DayOfWeek) item);
            }

            return grayList;
        }

        #region ChangeHandler
        /// <summary>
        /// Rebuilds the selection from SelectedItems instead of applying the added and removed
        /// items in e. The helper then updates the all-days, workday and weekend buttons from the
        /// new list, and gray marks are cleared afterwards.
        /// </summary>
        void WeekdaySelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var listBox = (ListBox)sender;
            ObservableCollection<DayOfWeek> selectedItems = new ObservableCollection<DayOfWeek>();
            if (listBox.SelectedItems.Count > 0)
            {
                foreach (var selectedItem in listBox.SelectedItems)
                {
                    selectedItems.Add((DayOfWeek)selectedItem);
                }
            }
            _selectedWeekdays = selectedItems;
            _selectionHelper.UpdateDayButtonState(btnAllWeekDays, btnWorkdays, btnWeekend, _selectedWeekdays.ToList());
            ResetMarkedListBoxItems(listBox);
        }

        /// <summary>
        /// Stores each selected item's position in Items. For example, selecting the first and
        /// third channels stores [0,2].
        /// </summary>
        void ChannelsSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var listBox = (ListBox) sender;
            ObservableCollection<int> selectedItems = new ObservableCollection<int>();
            if (listBox.SelectedItems.Count > 0)
            {
                foreach (var selectedItem in listBox.SelectedItems)
                {
                    selectedItems.Add(listBox.Items.IndexOf(selectedItem));
                }
            }
            _selectedChannels = selectedItems;
            ResetMarkedListBoxItems(listBox);
        }
        #endregion

        /// <summary>
        /// Copies the latest snapshots into the view model, so if no selection change has happened
        /// since construction, both lists are empty. The gray lists are read fresh from the
        /// checkboxes on each click.
        /// </summary>
        void SaveButtonClick(object sender, RoutedEventArgs e)
        {
            _viewModel.Weekdays = _selectedWeekdays.ToList();
            _viewModel.Channels = _selectedChannels.ToList();

            _viewModel.GrayWeekdays = GetGrayWeekdays();
            _viewModel.GrayChannels = GetGrayChannels();
        }

        /// <summary>
        /// Each shortcut button passes lbxWeekdays to the matching SelectionHelper method, which
        /// does the selecting.
        /// </summary>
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
    }
}
