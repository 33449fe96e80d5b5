using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Welnodex.V16.Core.Interfaces.Common;
using Welnodex.V16.Core.Interfaces.Utils.Sorting;
using Welnodex.V16.Core.Interfaces.Utils.Sorting.Comparer;

namespace Welnodex.V16.Core.Base
{
    /// <summary>
    /// One switching command of a switching program: what to do (Type), when (TimeType, Time,
    /// Offset), for how long (Duration, Pause), on which weekdays and channels.
    /// </summary>
    public class TimeCommand : ITimeCommand
    {
        #region Constructor
        public TimeCommand()
        {
            Id = Guid.NewGuid();
            Channels = new SortedObservableCollection<int>(new IntegerComparer());
            WeekDays = new ObservableCollection<DayOfWeek>();
        }
        #endregion

        #region Properties
        public Guid Id { get; private set; }

        public CommandType Type { get; set; }

        public TimeType TimeType { get; set; }

        public TimeSpan Time { get; set; }

        public TimeSpan Duration { get; set; }

        public TimeSpan Pause { get; set; }

        public int Offset { get; set; }

        public int AstroCorrection { get; set; }

        public SortedObservableCollection<int> Channels { get; set; }

        public ObservableCollection<DayOfWeek> WeekDays { get; set; }

        /// <summary>
        /// What the command type uses besides its switching time: every command has a time,
        /// weekdays and channels; on and off can be shifted by an astro offset, an impulse lasts a
        /// duration and a cycle alternates duration and pause.
        /// </summary>
        public List<CommandParameter> Parameters
        {
            get
            {
                var parameters = new List<CommandParameter> { CommandParameter.Time, CommandParameter.Weekdays, CommandParameter.Channels };
                switch (Type)
                {
                    case CommandType.On:
                    case CommandType.Off:
                        parameters.Add(CommandParameter.Offset);
                        break;
                    case CommandType.Impulse:
                        parameters.Add(CommandParameter.Duration);
                        break;
                    case CommandType.Cycle:
                        parameters.Add(CommandParameter.Duration);
                        parameters.Add(CommandParameter.Pause);
                        break;
                }
                return parameters;
            }
        }
        #endregion

        #region Methods
        public bool HasParameter(CommandParameter parameter)
        {
            return Parameters.Contains(parameter);
        }

        /// <summary>
        /// Resets the command to the given type at 00:00 on every weekday for the first channel;
        /// an impulse lasts one second, a cycle switches one minute on and one minute off.
        /// </summary>
        public void LoadTemplateByCommandType(CommandType type)
        {
            Type = type;
            TimeType = TimeType.Time;
            Time = TimeSpan.Zero;
            Offset = 0;
            AstroCorrection = 0;
            Duration = type == CommandType.Impulse ? TimeSpan.FromSeconds(1) : type == CommandType.Cycle ? TimeSpan.FromMinutes(1) : TimeSpan.Zero;
            Pause = type == CommandType.Cycle ? TimeSpan.FromMinutes(1) : TimeSpan.Zero;
            WeekDays = new ObservableCollection<DayOfWeek>(Enum.GetValues(typeof(DayOfWeek)).Cast<DayOfWeek>());
            Channels = new SortedObservableCollection<int>(new IntegerComparer());
            Channels.SortedAdd(0);
        }

        /// <summary>
        /// Same Id, so the clone can stand in for the original (the dialogs edit clones and find
        /// the original by Id). A channelCount above 0 drops channels from that number up.
        /// </summary>
        public ITimeCommand Clone(int channelCount = -1)
        {
            var timeCommand = (TimeCommand)Copy();
            timeCommand.Id = Id;

            if (channelCount > 0)
            {
                foreach (var channel in timeCommand.Channels.Where(x => x >= channelCount).ToList())
                {
                    timeCommand.Channels.Remove(channel);
                }
            }

            return timeCommand;
        }

        /// <summary>
        /// A copy with a new Id, to be added as a further command.
        /// </summary>
        public ITimeCommand Copy()
        {
            var timeCommand = new TimeCommand
            {
                Type = Type,
                TimeType = TimeType,
                Time = Time,
                Duration = Duration,
                Pause = Pause,
                Offset = Offset,
                AstroCorrection = AstroCorrection,
                WeekDays = new ObservableCollection<DayOfWeek>(WeekDays)
            };

            foreach (var channel in Channels)
            {
                timeCommand.Channels.SortedAdd(channel);
            }

            return timeCommand;
        }
        #endregion
    }
}
