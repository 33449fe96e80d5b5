/*
 * Holds a timer's switching programs and derives counts, memory use and an astro flag from them on
 * every read. Clone builds a new instance with each switching program cloned, so the copy shares
 * no program objects with the source.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Welnodex.V16.Core.Interfaces.Common;

namespace Welnodex.V16.Core.Base
{
    public class TimerProgram : ITimerProgram
    {
        public TimerProgram()
        {
            SwitchingPrograms = new ObservableCollection<ISwitchingProgram>();

        }

        public ObservableCollection<ISwitchingProgram> SwitchingPrograms { get; set; }

        /// <summary>
        /// channelCount is passed unchanged to every switching program's Clone;
        /// Timer.ApplyTimerTemplate supplies the settings' channel count, and other callers use the
        /// default -1. HasChanged is not carried over, so a clone starts with it false.
        /// </summary>
        public ITimerProgram Clone(int channelCount = -1)
        {
            ITimerProgram timerProgram = new TimerProgram();
            foreach (var swp in SwitchingPrograms)
            {
                timerProgram.SwitchingPrograms.Add(swp.Clone(channelCount));
            }
            return timerProgram;
        }

        /// <summary>
        /// Programs without date ranges and those with at least one split the list, so this count
        /// and SwitchingProgramsWithDate always sum to TotalSwitchingPrograms. For example, 5
        /// programs with 2 dated give 3 and 2.
        /// </summary>
        public int SwitchingProgramsWithoutDate
        {
            get { return SwitchingPrograms.Count(x => x.DateRanges.Count == 0); }
        }

        public int SwitchingProgramsWithDate
        {
            get { return SwitchingPrograms.Count(x => x.DateRanges.Count > 0); }
        }

        public int TotalSwitchingPrograms { get { return SwitchingPrograms.Count; } }

        /// <summary>
        /// Sums each program's UsedMemory and gives 0 for an empty list.
        /// </summary>
        public int UsedMemory
        {
            get
            {
                int counter = 0;
                foreach (ISwitchingProgram switchingProgram in SwitchingPrograms)
                {
                    counter += switchingProgram.UsedMemory;
                }
                return counter;
            }
        }

        /// <summary>
        /// True if any time command in any program has a TimeType other than Time. The break
        /// leaves only the inner loop, but the result is unaffected.
        /// </summary>
        public bool HasAstroEntries
        {
            get
            {
                bool temp = false;
                foreach (ISwitchingProgram switchingProgram in SwitchingPrograms)
                {
                    foreach (ITimeCommand timeOffset in switchingProgram.TimeCommands)
                    {
                        if (!timeOffset.TimeType.Equals(TimeType.Time))
                        {
                            temp = true;
                            break;
                        }
                    }
                }
                return temp;
            }
        }

        public bool HasChanged { get; set; }
    }
}
