/*
 * Rebuilds a timer program from a queue of read packages by grouping them into switching programs
 * keyed by package number. ProcessTimerProgramPackageQueue runs twice: the first pass consumes the
 * whole queue, and the second gets only the packages the first could not place. If any package is
 * still unplaced after that, the count is logged as an error and null is returned; otherwise the
 * collected switching programs become the program's list.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Welnodex.V16.Core.Base.Connection.Timer.BluetoothLE;
using Welnodex.V16.Core.Interfaces.Common;
using Welnodex.V16.Core.Interfaces.Utils.Logging;
using Welnodex.V16.Core.Interfaces.Utils.Connection.Protocols;

namespace Welnodex.V16.Core.Base.Connection.Timer.Helper
{
    public static class QueueParser
    {
        public static ITimerProgram TimerProgramFromQueue(Queue<ContentBufferReadPackage> packageQueue)
        {
            ITimerProgram loadedProgram = new TimerProgram();
            var switchingPrograms = new Dictionary<int, ISwitchingProgram>();
            // Every header is added during the first pass, so in the second pass a date range or
            // time command that arrived before its header finds it and is placed.
            var problemQueue =
                ProcessTimerProgramPackageQueue(ProcessTimerProgramPackageQueue(packageQueue, switchingPrograms),
                    switchingPrograms);
            if (problemQueue.Count == 0)
            {
                var lSwitchingPrograms = new ObservableCollection<ISwitchingProgram>();
                // Switching programs are listed in the dictionary's enumeration order, not sorted
                // by package number.
                foreach (var switchingProgram in switchingPrograms)
                {
                    lSwitchingPrograms.Add(switchingProgram.Value);
                }
                loadedProgram.SwitchingPrograms = lSwitchingPrograms;
            }
            else
            {
                Logger.Write(Interfaces.Common.Level.Error,
                    $"There {(problemQueue.Count != 1 ? "were" : "was")} {problemQueue.Count} package{(problemQueue.Count != 1 ? "s" : "")} which could not be assigned to a switching program");
                loadedProgram = null;
            }
            return loadedProgram;
        }

        private static Queue<ContentBufferReadPackage> ProcessTimerProgramPackageQueue(
            Queue<ContentBufferReadPackage> packageQueue,
            Dictionary<int, ISwitchingProgram> switchingProgramDictionary)
        {
            var problemQueue = new Queue<ContentBufferReadPackage>();
            while (packageQueue.Count > 0)
            {
                var package = packageQueue.Dequeue();
                var number = package.PackageNumber;
                var data = package.Content;
                var type = package.Type;

                // Packages without content are discarded without being logged or counted as
                // problems.
                if (data != null)
                {
                    // Once a number is known, a second header with that number, or a package of
                    // any other type, is dropped silently, since neither branch below matches it.
                    if (switchingProgramDictionary.ContainsKey(number))
                    {
                        if (type == AConnectionProtocol.DateRangeType)
                        {
                            Logger.Write(Interfaces.Common.Level.Dev, $"Adding date range {data}");
                            switchingProgramDictionary[number].DateRanges.Add(data as DateRange);
                        }
                        else if (type == AConnectionProtocol.TimeCommandType)
                        {
                            Logger.Write(Interfaces.Common.Level.Dev, $"Adding time command {data}");
                            switchingProgramDictionary[number].TimeCommands.Add(data as ITimeCommand);
                        }
                    }
                    else if (type == AConnectionProtocol.ProgramHeaderType)
                    {
                        Logger.Write(Interfaces.Common.Level.Dev, $"Adding switching program {data}");
                        switchingProgramDictionary.Add(number, data as ISwitchingProgram);
                    }
                    else
                    {
                        // A date range or time command whose header has not been seen yet lands
                        // here; if it is still here after the second pass, the whole load fails.
                        Logger.Write(Interfaces.Common.Level.Warning, $"Unknown switching program {data}");
                        problemQueue.Enqueue(package);
                    }
                }
            }

            return problemQueue;
        }
    }
}
