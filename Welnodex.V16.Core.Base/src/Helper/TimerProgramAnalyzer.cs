/*
 * Counts the packages a timer program needs: one per switching program plus one per date range and
 * time command in it.
 */
using Welnodex.V16.Core.Interfaces.Common;

namespace Welnodex.V16.Core.Base.Helper
{
    public static class TimerProgramAnalyzer
    {
        public static int GetPackageCount(ITimerProgram timerProgram)
        {
            var counter = 0;

            foreach (var scheduler in timerProgram.SwitchingPrograms)
            {
                // Example: programs with 3 ranges and 4 commands and with 0 ranges and 1 command
                // give 2+3+4+1 = 10.
                counter++;

                foreach (var dateRange in scheduler.DateRanges)
                    counter++;

                foreach (var timeCommand in scheduler.TimeCommands)
                    counter++;

            }

            return counter;
        }
    }
}
