using System;
using System.Collections.ObjectModel;
using Welnodex.V16.Core.Interfaces.Common;
using Welnodex.V16.Core.Interfaces.Utils.Sorting;
using System.Collections.Generic;

namespace Welnodex.V16.Core.Base
{
    /// <summary>
    /// A named set of time commands; with date ranges it is a year (holiday) program, without
    /// them a week program.
    /// </summary>
    public class SwitchingProgram : ISwitchingProgram
    {
        #region Member fields
        /// <summary>
        /// Keeps the date ranges in the order of their start dates.
        /// </summary>
        private static readonly IComparer<DateRange> DateRangeComparer = Comparer<DateRange>.Create((x, y) => x.StartDate.CompareTo(y.StartDate));
        #endregion

        #region Constructor
        public SwitchingProgram()
        {
            Id = Guid.NewGuid();
            TimeCommands = new ObservableCollection<ITimeCommand>();
            DateRanges = new SortedObservableCollection<DateRange>(DateRangeComparer);
        }
        #endregion

        #region Properties
        public Guid Id { get; private set; }

        public string Name { get; set; }

        public ObservableCollection<ITimeCommand> TimeCommands { get; set; }

        public bool YearProgramType { get; set; }

        public SortedObservableCollection<DateRange> DateRanges { get; set; }

        public int Priority { get; set; }

        public PriorityId PriorityCode { get; set; }

        /// <summary>
        /// Memory packages the program takes on the timer: one for its header, one per date range
        /// and one per time command (the packages TimerProgramAnalyzer counts).
        /// </summary>
        public int UsedMemory
        {
            get { return 1 + DateRanges.Count + TimeCommands.Count; }
        }

        public bool AreTimeRangesExpanded { get; set; }

        public bool AreTimeCommandsExpanded { get; set; }

        public bool IsExpanded { get; set; }

        public bool WithDate
        {
            get { return DateRanges.Count > 0; }
        }
        #endregion

        #region Methods
        /// <summary>
        /// Same Id and cloned commands (same Ids too), so the clone can be edited and saved back
        /// over the original. A channelCount above 0 drops the channels from that number up, and
        /// the commands left without a channel.
        /// </summary>
        public ISwitchingProgram Clone(int channelCount = -1)
        {
            var switchingProgram = CopyWithoutCommands();
            switchingProgram.Id = Id;

            foreach (var timeCommand in TimeCommands)
            {
                var clone = timeCommand.Clone(channelCount);
                if (channelCount <= 0 || timeCommand.Channels.Count == 0 || clone.Channels.Count > 0)
                {
                    switchingProgram.TimeCommands.Add(clone);
                }
            }

            return switchingProgram;
        }

        /// <summary>
        /// A copy with new Ids for the program and each of its commands.
        /// </summary>
        public ISwitchingProgram CopyAsNewObject()
        {
            var switchingProgram = CopyWithoutCommands();

            foreach (var timeCommand in TimeCommands)
            {
                switchingProgram.TimeCommands.Add(timeCommand.Copy());
            }

            return switchingProgram;
        }

        private SwitchingProgram CopyWithoutCommands()
        {
            var switchingProgram = new SwitchingProgram
            {
                Name = Name,
                YearProgramType = YearProgramType,
                Priority = Priority,
                PriorityCode = PriorityCode,
                AreTimeRangesExpanded = AreTimeRangesExpanded,
                AreTimeCommandsExpanded = AreTimeCommandsExpanded,
                IsExpanded = IsExpanded
            };

            foreach (var dateRange in DateRanges)
            {
                switchingProgram.DateRanges.SortedAdd(dateRange.Copy());
            }

            return switchingProgram;
        }
        #endregion
    }
}
