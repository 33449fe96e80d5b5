/*
 * Builds a switching map for one timer channel: a grid with one row per minute or per second of a
 * daily time window and one column per day, holding 0 for off, 1 for on and 2 inside a
 * random-switching window. CalculateMap first finds the relay state at the start of the range by
 * replaying the last command of the most recent of the seven preceding days that has any. It then
 * turns each day's commands into switch times and directions and paints the grid from them.
 * Per-day command lists come from CreateListOfCommandsPerDay, which filters programs by weekday
 * and channel, applies astro corrections and resolves sunrise, sunset, daylight-saving and random
 * offsets to a time of day. All helpers read static fields that the two public entry points set
 * first, so every call shares that state.
 */
using Welnodex.V16.Core.Interfaces.Common;
using Welnodex.V16.Core.Interfaces.Utils;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Welnodex.V16.Core.Base.Draw.Helper
{
    public class SwitchingMapCreator
    {
        private const int MINUTES_OF_DAY = 1440;
        /// <summary>
        /// Seconds in a day; also serves as the time of the next event once a day has no commands
        /// left in the switch-time loop.
        /// </summary>
        private const int SECONDS_OF_DAY = 86400;
        /// <summary>
        /// DateTime and TimeSpan tick counts: 10,000,000 per second and 864,000,000,000 per day, so
        /// Ticks % TICKS_PER_DAY / TICKS_PER_SECOND gives the second of the day.
        /// </summary>
        private const long TICKS_PER_SECOND = 10000000;
        private const long TICKS_PER_DAY = 864000000000;
        /// <summary>
        /// Set at the start of CalculateMap and of the public CreateListOfCommandsPerDay and read
        /// by the private helpers and by IsDaylightSavingDate without a rule argument, so those
        /// depend on a public entry point having run first; each new call replaces the values for
        /// all later readers.
        /// </summary>
        private static ITimerProgram _timerProgram;
        private static ITimerSettings _timerSettings;
        private static Astro.AstroHelper _astroHelper;
        private static SwitchingProgramHelper _switchingProgramHelper;
        private static int _channel;

        /// <summary>
        /// States used while simulating a day: On and Off are steady, CycleOn and CycleOff are the
        /// two phases of a cycle command, Impulse is a pulse still running, and RandomModeOn and
        /// RandomModeOff mark the time between a random command's start and its switch. Only On,
        /// Off and the two random modes are ever added to the switch lists, and the grid paints
        /// them as 1, 0 and 2.
        /// </summary>
        private enum RelaisState
        {
            Off,
            On,
            RandomModeOn,
            RandomModeOff,
            CycleOn,
            CycleOff,
            Impulse
        }

        /// <summary>
        /// Returns map[row, day], where day counts from startDate's date and row counts minutes, or
        /// seconds with useSeconds, from startDate's time of day up to and including endDate's
        /// minute. The same daily window is painted for every day, and the relay state carries from
        /// one day's last switch into the next day.
        /// </summary>
        public static int[,] CalculateMap(int channel, ITimerProgram timerProgram, ITimerSettings settings, DateTime startDate, DateTime endDate, bool useSeconds = false)
        {
            _channel = channel;
            _timerProgram = timerProgram;
            _timerSettings = settings;
            _astroHelper = new Astro.AstroHelper(settings.Gps, settings.TimeZone);
            _switchingProgramHelper = new SwitchingProgramHelper(timerProgram, _channel);

            // Timer lengths in seconds that the event loop carries from one day into the next; the
            // look-back below can seed them.
            int onTime = 0;
            int impulseTime = 0;
            int cycleInitTime = 0;
            int cycleTimeOn = 0;
            int cycleTimeOff = 0;
            // Whole days between the two instants plus one, with the fraction truncated: 06:00 on
            // one day to 18:30 two days later gives 2 + 1 = 3 columns.
            int days = (int)(endDate - startDate).TotalDays + 1;

            RelaisState startState = RelaisState.Off;

            // Walks the seven days before startDate from oldest to newest; each day with a
            // non-empty command list overwrites startState, so the most recent such day decides.
            // With no commands on all seven days the relay starts Off.
            for (int i = 7; i >= 1; i--)
            {
                DateTime prevDate = startDate.Date - new TimeSpan(i, 0, 0, 0);
                // Start and end are the same midnight, so the result holds exactly one day's list.
                List<ITimeCommand>[] prevCommands = CreateListOfCommandsPerDay(new DateTime(prevDate.Year, prevDate.Month, prevDate.Day), new DateTime(prevDate.Year, prevDate.Month, prevDate.Day));

                if (prevCommands[0].Count > 0)
                {
                    // Lists are sorted by Time, so this is that day's latest command.
                    var lastCommand = prevCommands[0][prevCommands[0].Count - 1];

                    switch (lastCommand.Type)
                    {
                        case CommandType.Off:
                        case CommandType.RandomOff:
                            startState = RelaisState.Off;
                            break;

                        case CommandType.On:
                        case CommandType.RandomOn:
                            startState = RelaisState.On;
                            break;

                        case CommandType.Impulse:
                            // The pulse is still running at startDate's midnight when command time
                            // plus duration reaches or passes it; the remainder becomes
                            // impulseTime in seconds.
                            if (startDate.Date <= (prevDate + lastCommand.Time + lastCommand.Duration))
                            {
                                startState = RelaisState.Impulse;
                                TimeSpan ts = (prevDate + lastCommand.Time + lastCommand.Duration) - startDate.Date;
                                // Only hours, minutes and seconds of the remainder are summed, so
                                // whole days in it are not counted.
                                impulseTime = (ts.Hours * 3600) + (ts.Minutes * 60) + ts.Seconds;
                            }
                            else
                            {
                                startState = RelaisState.Off;
                            }
                            break;

                        case CommandType.Cycle:
                            // Cycle on and off lengths in seconds, from the command's Duration and
                            // Pause.
                            cycleTimeOn = (lastCommand.Duration.Hours * 3600) + (lastCommand.Duration.Minutes * 60) + lastCommand.Duration.Seconds;
                            cycleTimeOff = (lastCommand.Pause.Hours * 3600) + (lastCommand.Pause.Minutes * 60) + lastCommand.Pause.Seconds;
                            TimeSpan diff = startDate.Date - prevDate - lastCommand.Time;
                            // Elapsed seconds from the cycle's start to midnight, modulo one
                            // on-plus-off period, give the position in the current period;
                            // diff.Seconds is not added. Example: on 600 s, off 300 s, started
                            // 23:50 the day before: diff is 10 minutes, 600 % 900 = 600, which is
                            // not below 600, so the relay is in CycleOff with 900 - 600 = 300 s
                            // left.
                            int diffPos = ((diff.Days * SECONDS_OF_DAY) + (diff.Hours * 3600) + (diff.Minutes * 60)) % (cycleTimeOn + cycleTimeOff);
                            if (diffPos < cycleTimeOn)
                            {
                                startState = RelaisState.CycleOn;
                                cycleInitTime = cycleTimeOn - diffPos;
                            }
                            else
                            {
                                startState = RelaisState.CycleOff;
                                cycleInitTime = cycleTimeOn + cycleTimeOff - diffPos;
                            }

                            break;
                    }
                }
            }
            // Kept so the painting pass can restart from the state at the start of the range after
            // the simulation below has changed startState.
            RelaisState startDirection = startState;

            List<ITimeCommand>[] commandsPerDay = CreateListOfCommandsPerDay(startDate, endDate);

            // Parallel lists per day: switchTimes holds seconds after midnight and switchDirection
            // the state entered at each of them.
            List<int>[] switchTimes = new List<int>[days];
            List<RelaisState>[] switchDirection = new List<RelaisState>[days];
            for (int day = 0; day < days; day++)
            {
                switchTimes[day] = new List<int>();
                switchDirection[day] = new List<RelaisState>();
                int last = 0;
                int current = 0;
                // Event loop over one day: last is the second of the previous event and current
                // the index of the next command. Each pass either inserts the expiry of a running
                // timer that falls strictly before the next command, or takes the next command, or
                // midnight when none is left; the loop ends once last reaches 86,400.
                do
                {
                    int next = SECONDS_OF_DAY;
                    if (current < commandsPerDay[day].Count)
                        next = commandsPerDay[day][current].Time.Hours * 3600 + commandsPerDay[day][current].Time.Minutes * 60 + commandsPerDay[day][current].Time.Seconds;

                    // The strict < means a timer expiring exactly at a command's time is not
                    // recorded and the command is processed instead. Each cycle expiry switches to
                    // the other phase and loads that phase's length.
                    if (startState == RelaisState.CycleOn && last + cycleInitTime < next)
                    {
                        switchTimes[day].Add(last + cycleInitTime);
                        switchDirection[day].Add(RelaisState.Off);
                        last += cycleInitTime;
                        cycleInitTime = cycleTimeOff;
                        startState = RelaisState.CycleOff;
                    }
                    else if (startState == RelaisState.CycleOff && last + cycleInitTime < next)
                    {
                        switchTimes[day].Add(last + cycleInitTime);
                        switchDirection[day].Add(RelaisState.On);
                        last += cycleInitTime;
                        cycleInitTime = cycleTimeOn;
                        startState = RelaisState.CycleOn;
                    }
                    else if (startState == RelaisState.Impulse && last + impulseTime < next)
                    {
                        switchTimes[day].Add(last + impulseTime);
                        switchDirection[day].Add(RelaisState.Off);
                        last += impulseTime;
                        startState = RelaisState.Off;
                    }
                    else if (startState == RelaisState.RandomModeOn && last + onTime < next)
                    {
                        switchTimes[day].Add(last + onTime);
                        switchDirection[day].Add(RelaisState.On);
                        last += onTime;
                        startState = RelaisState.On;
                    }
                    else if (startState == RelaisState.RandomModeOff && last + onTime < next)
                    {
                        switchTimes[day].Add(last + onTime);
                        switchDirection[day].Add(RelaisState.Off);
                        last += onTime;
                        startState = RelaisState.Off;
                    }
                    else
                    {
                        if (current < commandsPerDay[day].Count)
                        {
                            // The command's own time is recorded; for random commands the recorded
                            // state is the random mode, and the steady state follows onTime later.
                            switchTimes[day].Add(next);
                            switch (commandsPerDay[day][current].Type)
                            {
                                case CommandType.On:
                                    switchDirection[day].Add(RelaisState.On);
                                    startState = RelaisState.On;
                                    break;

                                case CommandType.Off:
                                    switchDirection[day].Add(RelaisState.Off);
                                    startState = RelaisState.Off;
                                    break;

                                case CommandType.Cycle:
                                    switchDirection[day].Add(RelaisState.On);
                                    startState = RelaisState.CycleOn;
                                    cycleTimeOn = commandsPerDay[day][current].Duration.Hours * 3600 + commandsPerDay[day][current].Duration.Minutes * 60 + commandsPerDay[day][current].Duration.Seconds;
                                    cycleTimeOff = commandsPerDay[day][current].Pause.Hours * 3600 + commandsPerDay[day][current].Pause.Minutes * 60 + commandsPerDay[day][current].Pause.Seconds;
                                    // A new cycle begins in its on phase for the full on time.
                                    cycleInitTime = cycleTimeOn;
                                    break;

                                case CommandType.Impulse:
                                    switchDirection[day].Add(RelaisState.On);
                                    startState = RelaisState.Impulse;
                                    impulseTime = commandsPerDay[day][current].Duration.Hours * 3600 + commandsPerDay[day][current].Duration.Minutes * 60 + commandsPerDay[day][current].Duration.Seconds;
                                    break;

                                case CommandType.RandomOn:
                                    switchDirection[day].Add(RelaisState.RandomModeOn);
                                    startState = RelaisState.RandomModeOn;
                                    // Offset is in minutes, so onTime is the window length in
                                    // seconds, starting at the command's resolved time;
                                    // ExtractBasicControlInformation has already turned a negative
                                    // offset into a start time plus a positive window.
                                    onTime = commandsPerDay[day][current].Offset * 60;
                                    break;

                                case CommandType.RandomOff:
                                    switchDirection[day].Add(RelaisState.RandomModeOff);
                                    startState = RelaisState.RandomModeOff;
                                    onTime = commandsPerDay[day][current].Offset * 60;
                                    break;
                            }
                            current++;
                        }

                        // Once no commands are left, the time from the last event to midnight is
                        // subtracted from any running timer so it continues into the next day.
                        // Example: a cycle in its on phase with 600 s left at second 86,000 does
                        // not fit (86,600 is not below 86,400), so 400 s are subtracted and the
                        // next day starts with 200 s left at second 0.
                        if (next == SECONDS_OF_DAY)
                        {
                            if ((startState == RelaisState.CycleOn) || (startState == RelaisState.CycleOff))
                            {
                                cycleInitTime -= SECONDS_OF_DAY - last;
                            }
                            if ((startState == RelaisState.Impulse))
                            {
                                impulseTime -= SECONDS_OF_DAY - last;
                            }
                            if (startState == RelaisState.RandomModeOn || startState == RelaisState.RandomModeOff)
                            {
                                onTime -= SECONDS_OF_DAY - last;
                            }
                        }

                        // After the midnight pass this ends the loop; after a command it becomes
                        // the base from which the new timer counts.
                        last = next;
                    }
                } while (last < SECONDS_OF_DAY);
                // Resolves switches that share one second before the day is painted.
                CheckOnOffRule(switchTimes[day], switchDirection[day]);
            }
            days = (int)(endDate - startDate).TotalDays + 1;
            // The daily window in minutes: firstTimeMin is startDate's minute of the day and
            // lastTimeMin the number of minutes up to and including endDate's minute, e.g. 06:00
            // to 18:30 gives 360 and 1110 - 360 + 1 = 751. Seconds inside the start and end
            // minutes are ignored.
            int firstTimeMin = startDate.Hour * 60 + startDate.Minute;
            int lastTimeMin = endDate.Hour * 60 + endDate.Minute - firstTimeMin + 1;
            int firstTimeSec = firstTimeMin * 60;
            int lastTimeSec = lastTimeMin * 60;
            // Rows are the minutes or seconds of the window and columns the days; cells not
            // written stay 0. The window requires endDate's time of day not to lie more than a
            // minute before startDate's, or the size turns negative and array creation throws.
            int[,] map = new int[useSeconds ? lastTimeSec : lastTimeMin, days];
            // Timed start states have no grid value, so they are collapsed: a cycle's phase
            // becomes On or Off and a running impulse becomes On, while the random modes stay and
            // paint as 2.
            startState = startDirection;
            if (startState == RelaisState.CycleOn)
            {
                startState = RelaisState.On;
            }
            if (startState == RelaisState.CycleOff)
            {
                startState = RelaisState.Off;
            }
            if (startState == RelaisState.Impulse)
            {
                startState = RelaisState.On;
            }

            for (int day = 0; day < days; day++)
            {
                int currentIndex = 0;
                // Applies, without painting, every switch at or before the window start so the
                // first row shows the state in force then; on later days startState already holds
                // the previous day's final state.
                for (; switchTimes[day].Count > currentIndex && switchTimes[day][currentIndex] <= firstTimeSec; currentIndex++)
                {
                    startState = switchDirection[day][currentIndex];
                }
                if (useSeconds)
                {
                    for (int seconds = 0; seconds < lastTimeSec; seconds++)
                    {
                        // In second mode at most one switch is applied per row.
                        if (currentIndex < switchTimes[day].Count && switchTimes[day][currentIndex] <= firstTimeSec + seconds)
                        {
                            startState = switchDirection[day][currentIndex];
                            currentIndex++;
                        }
                        switch (startState)
                        {
                            case RelaisState.On:
                                map[seconds, day] = 1;
                                break;
                            case RelaisState.Off:
                                map[seconds, day] = 0;
                                break;
                            case RelaisState.RandomModeOn:
                            case RelaisState.RandomModeOff:
                                map[seconds, day] = 2;
                                break;
                        }
                    }
                }
                else
                {
                    for (int minute = 0; minute < lastTimeMin; minute++)
                    {
                        // Records whether any switch applied for this row turned the relay On.
                        RelaisState tmpStartState = RelaisState.Off;

                        // Applies every switch up to this row's start second, so a row takes the
                        // switches after the previous row's start up to and including its own.
                        while (currentIndex < switchTimes[day].Count && switchTimes[day][currentIndex] <= firstTimeSec + minute * 60)
                        {
                            startState = switchDirection[day][currentIndex];
                            currentIndex++;
                            if (startState == RelaisState.On)
                                tmpStartState = RelaisState.On;
                        }

                        RelaisState state = startState;
                        // A row that ends Off but saw an On is painted On, so pulses shorter than
                        // a minute stay visible. Example: with the window starting at 08:00, an
                        // impulse from 08:00:10 to 08:00:30 gives On then Off for row 1 (boundary
                        // 08:01:00), which is painted 1.
                        if (startState == RelaisState.Off && tmpStartState == RelaisState.On)
                            state = RelaisState.On;

                        switch (state)
                        {
                            case RelaisState.On:
                                map[minute, day] = 1;
                                break;
                            case RelaisState.Off:
                                map[minute, day] = 0;
                                break;
                            case RelaisState.RandomModeOn:
                            case RelaisState.RandomModeOff:
                                map[minute, day] = 2;
                                break;
                        }
                    }
                }
                // Consumes the switches after the window so startState holds the day's final state
                // when the next day begins.
                while (currentIndex < switchDirection[day].Count)
                {
                    startState = switchDirection[day][currentIndex];
                    currentIndex++;
                }
            }

            return map;
        }
        /// <summary>
        /// Sets the shared static state for this channel, program and settings, then returns the
        /// per-day command lists; a channel of -1 matches commands on every channel.
        /// </summary>
        public static List<ITimeCommand>[] CreateListOfCommandsPerDay(int channel, ITimerProgram timerProgram, ITimerSettings settings, DateTime startDate, DateTime endDate)
        {
            _channel = channel;
            _timerProgram = timerProgram;
            _timerSettings = settings;
            _astroHelper = new Astro.AstroHelper(settings.Gps, settings.TimeZone);
            _switchingProgramHelper = new SwitchingProgramHelper(timerProgram, _channel);

            return CreateListOfCommandsPerDay(startDate, endDate);
        }

        /// <summary>
        /// Among switches sharing the same second, keeps only the first Off or RandomModeOff entry
        /// and drops the rest, so an off wins over a simultaneous on; a group with no such entry is
        /// left whole. Changes both lists in place.
        /// </summary>
        private static void CheckOnOffRule(List<int> switchTimes, List<RelaisState> switchDirection)
        {
            List<int> removeStates = new List<int>();
            for (int i = 0; i < switchTimes.Count; i++)
            {
                int upperEnd = i + 1;
                // upperEnd stops at the first later time, so entries i to upperEnd - 1 share
                // switchTimes[i]; this relies on times not decreasing along the list.
                for (; upperEnd < switchTimes.Count; upperEnd++)
                {
                    if (switchTimes[i] < switchTimes[upperEnd])
                        break;
                }
                if (upperEnd > i + 1)
                {
                    // there are more than one state
                    bool somethingFound = false;
                    // Index of the entry kept from the group.
                    int afterOff = -1;
                    for (int k = i; k < upperEnd; k++)
                    {
                        if (switchDirection[k] == RelaisState.Off ||
                            switchDirection[k] == RelaisState.RandomModeOff ||
                            switchDirection[k] == RelaisState.CycleOff)
                        {
                            somethingFound = true;
                            afterOff = k;
                            break;
                        }
                    }
                    if (somethingFound)
                    {
                        for (int k = i; k < upperEnd; k++)
                        {
                            if (k != afterOff)
                                removeStates.Add(k);
                        }
                    }
                    // Jumps past the group; the loop's i++ then lands on upperEnd.
                    i = upperEnd - 1;
                }
            }
            // Removes from the highest index down so earlier indices stay valid; removeStates is
            // ascending because groups are visited in order.
            for (int i = removeStates.Count - 1; i >= 0; i--)
            {
                switchTimes.RemoveAt(removeStates[i]);
                switchDirection.RemoveAt(removeStates[i]);
            }

        }

        /// <summary>
        /// One list per day from startDate on, each holding that day's commands resolved to a time
        /// of day and sorted by it; depends on the static fields set by a public entry point.
        /// </summary>
        private static List<ITimeCommand>[] CreateListOfCommandsPerDay(DateTime startDate, DateTime endDate)
        {
            int numberOfDays = (int)(endDate - startDate).TotalDays + 1;
            List<ITimeCommand>[] timeCommands = new List<ITimeCommand>[numberOfDays];

            DateTime actualDate = startDate;
            for (int i = 0; i < numberOfDays; i++)
            {
                // actualDate keeps startDate's time of day on every step, since only whole days
                // are added.
                List<ISwitchingProgram> switchingPrograms = _switchingProgramHelper.ExtractRelevantSwitchingPrograms(actualDate);
                List<ITimeCommand> todayTimeCommands = new List<ITimeCommand>();
                foreach (var timerProgram in switchingPrograms)
                {
                    foreach (var timeCommand in timerProgram.TimeCommands)
                    {
                        // A command counts for the day when its WeekDays contain the day of week
                        // and, unless _channel is -1, its Channels contain _channel; a null
                        // WeekDays excludes it.
                        if (timeCommand.WeekDays != null && timeCommand.WeekDays.Contains(actualDate.DayOfWeek))
                        {
                            bool matchesChannel = (_channel == -1);
                            if (!matchesChannel)
                            {
                                foreach (int timeCommandChannel in timeCommand.Channels)
                                {
                                    if (timeCommandChannel == _channel)
                                    {
                                        matchesChannel = true;
                                        break;
                                    }
                                }
                            }
                            if (matchesChannel)
                                todayTimeCommands.Add(timeCommand);
                        }
                    }
                }
                // Astro correction runs on the raw commands, before offsets are resolved, and may
                // remove some of them.
                if (_timerSettings.IsAstroActive)
                    CheckAstroCorrection(todayTimeCommands, actualDate);
                timeCommands[i] = new List<ITimeCommand>();
                foreach (var toDayTimeCommand in todayTimeCommands)
                {
                    // Each command becomes one resolved command from
                    // ExtractBasicControlInformation.
                    timeCommands[i].AddRange(ExtractBasicControlInformation(toDayTimeCommand, actualDate));
                }
                // A random command of the next day whose negative offset starts its window before
                // midnight yields a command near the end of this day; it is added after the astro
                // filter and gets no daylight-saving shift.
                ITimeCommand prevOverMidnimgTimeCommand = CheckRandomOverMidnight(actualDate.AddDays(1));
                if (prevOverMidnimgTimeCommand != null)
                    timeCommands[i].Add(prevOverMidnimgTimeCommand);
                // OrderBy is stable, so commands with equal times keep their insertion order,
                // which the event loop and CheckOnOffRule then see.
                timeCommands[i] = new List<ITimeCommand>(timeCommands[i].OrderBy((c) => c.Time));
                actualDate = actualDate.AddDays(1);
            }
            return timeCommands;
        }

        /// <summary>
        /// Filters one day's commands in place. The first pass checks fixed-time On/Off commands
        /// with AstroCorrection 1 or 2 against the day's sunrise commands, the second those with 3
        /// or 4 against sunset commands, and the last pass drops any command whose time plus offset
        /// falls outside the day. Astro times are CalculateSunrise or CalculateSunset minutes plus
        /// the command's Offset plus 60 during daylight saving.
        /// </summary>
        private static void CheckAstroCorrection(List<ITimeCommand> commands, DateTime date)
        {
            for (int i = 0; i < commands.Count; i++)
            {
                if (commands[i].Type == CommandType.On || commands[i].Type == CommandType.Off)
                {
                    if (commands[i].TimeType == TimeType.Time)
                    {
                        if (commands[i].AstroCorrection == 1 || commands[i].AstroCorrection == 2)
                        {
                            ITimeCommand currentCommand = commands[i];
                            // Second of the day of the fixed time.
                            long commandTimeOfDay = currentCommand.Time.Ticks % TICKS_PER_DAY / TICKS_PER_SECOND;
                            List<ITimeCommand> astroSunriseCommands = new List<ITimeCommand>();
                            // Starts at 86,400 and falls to the earliest sunrise command time.
                            // With no sunrise command it stays 86,400, so a correction-1 command
                            // is kept and a correction-2 command is removed.
                            long sunriseTimeOfDay = TICKS_PER_DAY / TICKS_PER_SECOND;
                            for (int j = 0; j < commands.Count; j++)
                            {
                                if (commands[j].Type == CommandType.On || commands[j].Type == CommandType.Off)
                                {
                                    if (commands[j].TimeType == TimeType.Sunrise)
                                    {
                                        astroSunriseCommands.Add(commands[j]);
                                        int midOffset = commands[j].Offset;
                                        if (IsDaylightSavingDate(date))
                                            midOffset += 60;
                                        TimeSpan astroTime = new TimeSpan(0, _astroHelper.CalculateSunrise(date) + midOffset, 0);
                                        long compTimeOfDay = astroTime.Ticks % TICKS_PER_DAY / TICKS_PER_SECOND;
                                        if (sunriseTimeOfDay > compTimeOfDay)
                                        {
                                            sunriseTimeOfDay = compTimeOfDay;
                                        }
                                    }
                                }
                            }
                            // When the earliest sunrise is at or before the fixed time, the fixed
                            // command is removed together with every sunrise command at or before
                            // it; later sunrise commands stay. RemoveCommand moves i back so the
                            // outer loop does not skip an entry.
                            if (currentCommand.AstroCorrection == 1 && sunriseTimeOfDay <= commandTimeOfDay)
                            {
                                RemoveCommand(commands, currentCommand, ref i);
                                foreach (var timeCommand in astroSunriseCommands)
                                {
                                    int midOffset = timeCommand.Offset;
                                    if (IsDaylightSavingDate(date))
                                        midOffset += 60;
                                    TimeSpan astroTime = new TimeSpan(0, _astroHelper.CalculateSunrise(date) + midOffset, 0);
                                    if (astroTime.Ticks % TICKS_PER_DAY / TICKS_PER_SECOND <= commandTimeOfDay)
                                        RemoveCommand(commands, timeCommand, ref i);
                                }
                            }
                            // Mirror case: a fixed time at or before the earliest sunrise removes
                            // the fixed command and every sunrise command at or after it.
                            if (currentCommand.AstroCorrection == 2 && commandTimeOfDay <= sunriseTimeOfDay)
                            {
                                RemoveCommand(commands, currentCommand, ref i);
                                foreach (var timeCommand in astroSunriseCommands)
                                {
                                    int midOffset = timeCommand.Offset;
                                    if (IsDaylightSavingDate(date))
                                        midOffset += 60;
                                    TimeSpan astroTime = new TimeSpan(0, _astroHelper.CalculateSunrise(date) + midOffset, 0);
                                    long compTimeOfDay = astroTime.Ticks % TICKS_PER_DAY / TICKS_PER_SECOND;
                                    if (commandTimeOfDay <= compTimeOfDay)
                                        RemoveCommand(commands, timeCommand, ref i);
                                }
                            }
                        }
                    }
                }
            }
            for (int i = 0; i < commands.Count; i++)
            {
                if (commands[i].Type == CommandType.On || commands[i].Type == CommandType.Off)
                {
                    if (commands[i].TimeType == TimeType.Time)
                    {
                        if (commands[i].AstroCorrection == 3 || commands[i].AstroCorrection == 4)
                        {
                            ITimeCommand currentCommand = commands[i];
                            long commandTimeOfDay = currentCommand.Time.Ticks % TICKS_PER_DAY / TICKS_PER_SECOND;
                            List<ITimeCommand> astroSunsetCommands = new List<ITimeCommand>();
                            // Starts at 0 and rises to the latest sunset command time. With no
                            // sunset command a correction-3 command is always removed and a
                            // correction-4 command only when it lies exactly at midnight.
                            long sunsetTimeOfDay = 0;
                            for (int j = 0; j < commands.Count; j++)
                            {
                                if (commands[j].Type == CommandType.On || commands[j].Type == CommandType.Off)
                                {
                                    if (commands[j].TimeType == TimeType.Sunset)
                                    {
                                        astroSunsetCommands.Add(commands[j]);
                                        int midOffset = commands[j].Offset;
                                        if (IsDaylightSavingDate(date))
                                            midOffset += 60;
                                        TimeSpan astroTime = new TimeSpan(0, _astroHelper.CalculateSunset(date) + midOffset, 0);
                                        long compTimeOfDay = astroTime.Ticks % TICKS_PER_DAY / TICKS_PER_SECOND;
                                        if (sunsetTimeOfDay < compTimeOfDay)
                                        {
                                            sunsetTimeOfDay = compTimeOfDay;
                                        }
                                    }
                                }
                            }
                            // When the latest sunset is at or before the fixed time, the fixed
                            // command goes together with the sunset commands at or before it.
                            if (currentCommand.AstroCorrection == 3 && sunsetTimeOfDay <= commandTimeOfDay)
                            {
                                RemoveCommand(commands, currentCommand, ref i);
                                foreach (var timeCommand in astroSunsetCommands)
                                {
                                    int midOffset = timeCommand.Offset;
                                    if (IsDaylightSavingDate(date))
                                        midOffset += 60;
                                    TimeSpan astroTime = new TimeSpan(0, _astroHelper.CalculateSunset(date) + midOffset, 0);
                                    if (astroTime.Ticks % TICKS_PER_DAY / TICKS_PER_SECOND <= commandTimeOfDay)
                                        RemoveCommand(commands, timeCommand, ref i);
                                }
                            }
                            // When the fixed time is at or before the latest sunset, the fixed
                            // command goes together with the sunset commands at or after it.
                            if (currentCommand.AstroCorrection == 4 && commandTimeOfDay <= sunsetTimeOfDay)
                            {
                                RemoveCommand(commands, currentCommand, ref i);
                                foreach (var timeCommand in astroSunsetCommands)
                                {
                                    int midOffset = timeCommand.Offset;
                                    if (IsDaylightSavingDate(date))
                                        midOffset += 60;
                                    TimeSpan astroTime = new TimeSpan(0, _astroHelper.CalculateSunset(date) + midOffset, 0);
                                    long compTimeOfDay = astroTime.Ticks % TICKS_PER_DAY / TICKS_PER_SECOND;
                                    if (commandTimeOfDay <= compTimeOfDay)
                                        RemoveCommand(commands, timeCommand, ref i);
                                }
                            }
                        }
                    }
                }
            }
            // Range check over the remaining commands of any type; astro times here include the
            // daylight-saving hour, and the offset is added below.
            List<ITimeCommand> commandsToRemove = new List<ITimeCommand>();
            foreach (var item in commands)
            {
                long time;
                if (item.TimeType == TimeType.Sunrise)
                {
                    TimeSpan astroTime = new TimeSpan(0, _astroHelper.CalculateSunrise(date) + (IsDaylightSavingDate(date) ? 60 : 0), 0);
                    time = astroTime.Ticks % TICKS_PER_DAY / TICKS_PER_SECOND;
                }
                else if (item.TimeType == TimeType.Sunset)
                {
                    TimeSpan astroTime = new TimeSpan(0, _astroHelper.CalculateSunset(date) + (IsDaylightSavingDate(date) ? 60 : 0), 0);
                    time = astroTime.Ticks % TICKS_PER_DAY / TICKS_PER_SECOND;
                }
                else
                {
                    time = item.Time.Ticks % TICKS_PER_DAY / TICKS_PER_SECOND;
                }
                int offset = 0;
                // Offset minutes are added for Off commands and for sunrise or sunset commands;
                // other fixed-time commands are checked at their plain time.
                if (item.Type == CommandType.Off)
                {
                    offset = item.Offset;
                }
                else if (item.TimeType == TimeType.Sunrise || item.TimeType == TimeType.Sunset)
                {
                    offset = item.Offset;
                }
                time += offset * 60;
                // A result before midnight or at or after the next midnight drops the command for
                // this day. Example: a fixed Off at 23:50 with Offset 20 gives 85,800 + 1,200 =
                // 87,000, so it is removed.
                if (time >= SECONDS_OF_DAY || time < 0)
                {
                    commandsToRemove.Add(item);
                }
            }
            foreach (var item in commandsToRemove)
            {
                commands.Remove(item);
            }
        }

        /// <summary>
        /// Removes the command from the list and moves the loop index back when the removed entry
        /// sat at or before it, so the next entry is not skipped.
        /// </summary>
        private static void RemoveCommand(List<ITimeCommand> commands, ITimeCommand command, ref int index)
        {
            int position = commands.IndexOf(command);
            // A command not found leaves both the list and index unchanged.
            if (position < 0)
                return;
            commands.RemoveAt(position);
            if (position <= index)
                index--;
        }

        /// <summary>
        /// Scans the random commands of the given day, the day after the one being built, and
        /// returns at most one command for the evening before: the one whose window reaches
        /// furthest back over midnight, placed that many minutes before midnight with Offset set to
        /// those minutes. Returns null when none qualifies.
        /// </summary>
        private static ITimeCommand CheckRandomOverMidnight(DateTime actualDate)
        {
            ITimeCommand prevCommand = null;
            List<ISwitchingProgram> switchingPrograms = _switchingProgramHelper.ExtractRelevantSwitchingPrograms(actualDate);
            foreach (var timerProgram in switchingPrograms)
            {
                foreach (var timeCommand in timerProgram.TimeCommands)
                {
                    if (timeCommand.Type == CommandType.RandomOn || timeCommand.Type == CommandType.RandomOff)
                    {
                        if (timeCommand.TimeType == TimeType.Time)
                        {
                            if (timeCommand.Offset < 0)
                            {
                                long timeOfDay = timeCommand.Time.Ticks % TICKS_PER_DAY;
                                // Only fixed-time random commands whose negative offset is longer
                                // than their time after midnight qualify.
                                if (timeOfDay / TICKS_PER_SECOND < (timeCommand.Offset * -60))
                                {
                                    // Minutes of the window that lie before midnight. Example:
                                    // RandomOn at 00:10 with Offset -30: 600 s is below 1,800 s,
                                    // so prevTime = (1,800 - 600) / 60 = 20 and the returned
                                    // command sits at 23:40 with Offset 20. The event loop enters
                                    // RandomModeOn at 23:40 and carries the 20-minute window to
                                    // midnight, where the next day's command clamped to 00:00
                                    // takes over.
                                    int prevTime = (int)((timeCommand.Offset * -60) - (timeOfDay / TICKS_PER_SECOND)) / 60;
                                    // Keeps the candidate reaching furthest before midnight; this
                                    // comparison runs before the weekday and channel checks, but
                                    // prevCommand changes only when those pass.
                                    if (prevCommand == null || prevCommand.Offset < prevTime)
                                    {
                                        if (timeCommand.WeekDays != null && timeCommand.WeekDays.Contains(actualDate.DayOfWeek))
                                        {
                                            bool matchesChannel = (_channel == -1);
                                            if (!matchesChannel)
                                            {
                                                foreach (int timeCommandChannel in timeCommand.Channels)
                                                {
                                                    if (timeCommandChannel == _channel)
                                                    {
                                                        matchesChannel = true;
                                                        break;
                                                    }
                                                }
                                            }
                                            if (matchesChannel)
                                            {
                                                prevCommand = timeCommand.Clone(-1);
                                                // Full-day ticks minus prevTime minutes gives a time
                                                // prevTime minutes before midnight.
                                                prevCommand.Time = new TimeSpan(TICKS_PER_DAY - prevTime * 60 * TICKS_PER_SECOND);
                                                prevCommand.Offset = prevTime;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return prevCommand;
        }

        /// <summary>
        /// Returns a list with one resolved command built on the object from Clone(-1): random
        /// commands get their offset window turned into a start time plus a positive Offset, and
        /// sunrise or sunset commands get a time of day from the astro helper plus their offset and
        /// the daylight-saving hour. Other fixed-time commands keep their own time with no
        /// daylight-saving shift.
        /// </summary>
        private static List<ITimeCommand> ExtractBasicControlInformation(ITimeCommand timeCommand, DateTime date)
        {
            List<ITimeCommand> basicCommands = new List<ITimeCommand>();
            ITimeCommand command = timeCommand.Clone(-1);
            int midOffsetMin = timeCommand.Offset;
            if (timeCommand.Type == CommandType.RandomOff || timeCommand.Type == CommandType.RandomOn)
            {
                if (midOffsetMin < 0)
                {
                    // A negative random offset describes a window ending at the command's time;
                    // the result carries its length as a positive Offset.
                    command.Offset = -midOffsetMin;
                    if (timeCommand.TimeType == TimeType.Time)
                    {
                        long timeOfDay = command.Time.Ticks % TICKS_PER_DAY;
                        // When the window would start before midnight, the command starts at
                        // midnight and its Offset shrinks to the minutes since midnight; the part
                        // before midnight comes from CheckRandomOverMidnight on the previous day.
                        if (timeOfDay / TICKS_PER_SECOND < command.Offset * 60)
                        {
                            // Subtracting the time-of-day ticks leaves only the whole-day part of
                            // Time.
                            command.Time = new TimeSpan(command.Time.Ticks - timeOfDay);
                            command.Offset = (int)(timeOfDay / TICKS_PER_SECOND) / 60;
                        }
                        else
                        {
                            // Otherwise the start moves earlier by the window, e.g. 18:00 with
                            // Offset -30 becomes 17:30 with Offset 30, so the switch itself still
                            // falls at 18:00.
                            command.Time += new TimeSpan(0, midOffsetMin, 0);
                        }
                    }
                }
                else
                {
                    // A positive random offset keeps the start time and the window after it;
                    // zeroing midOffsetMin keeps the offset from moving an astro time.
                    midOffsetMin = 0;
                }
            }
            // midOffsetMin is read only by the two astro branches below, so the daylight-saving
            // hour moves only sunrise and sunset times.
            if (IsDaylightSavingDate(date))
                midOffsetMin += 60;
            if (timeCommand.TimeType == TimeType.Sunrise)
            {
                // CalculateSunrise's result is taken as minutes of the day.
                command.Time = new TimeSpan(0, _astroHelper.CalculateSunrise(date) + midOffsetMin, 0);
            }
            if (timeCommand.TimeType == TimeType.Sunset)
            {
                command.Time = new TimeSpan(0, _astroHelper.CalculateSunset(date) + midOffsetMin, 0);
            }
            basicCommands.Add(command);

            return basicCommands;
        }

        /// <summary>
        /// True when the date lies in the daylight-saving period of the given or configured rule.
        /// When start falls after end, the period wraps the year end and the test becomes
        /// start-or-before-end. Start and end are worked out for the given rule on every call.
        /// </summary>
        public static bool IsDaylightSavingDate(DateTime date, DaylightSavingTime daylightSavingTime = null)
        {
            // Without a rule argument the settings from the last public entry call are used.
            daylightSavingTime = daylightSavingTime ?? _timerSettings.DaylightSavingTime;
            bool isDaylightSavingDate = false;
            if (daylightSavingTime.Mode != DaylightSavingTimeMode.None)
            {
                DateTime daylightSavingTimeStart = GetDaylightSavingTimeStart(daylightSavingTime, date.Year);
                DateTime daylightSavingTimeEnd = GetDaylightSavingTimeEnd(daylightSavingTime, date.Year);
                // Start and end are midnights, so the start day lies inside and the end day
                // outside; a date with a time of day on the start day also counts as inside.
                if (daylightSavingTimeStart.CompareTo(daylightSavingTimeEnd) <= 0)
                {
                    isDaylightSavingDate = (daylightSavingTimeStart.CompareTo(date) <= 0) && (daylightSavingTimeEnd.CompareTo(date) > 0);
                }
                else
                {
                    isDaylightSavingDate = (daylightSavingTimeStart.CompareTo(date) <= 0) || (daylightSavingTimeEnd.CompareTo(date) > 0);
                }
            }
            return isDaylightSavingDate;
        }
        /// <summary>
        /// Start day of the period in the given year; a mode not handled below falls back to the
        /// 1st of March.
        /// </summary>
        private static DateTime GetDaylightSavingTimeStart(DaylightSavingTime daylightSavingTime, int year)
        {
            int day = 1;
            int month = 3;

            switch (daylightSavingTime.Mode)
            {
                case DaylightSavingTimeMode.AutoEurope:
                    // The Sunday on or before the 31st of March, so the month's last Sunday.
                    day = GetPrevSunday(new DateTime(year, 3, 31)).Day;
                    break;
                case DaylightSavingTimeMode.AutoUSA:
                    // The Sunday on or after the 8th of March, so the month's second Sunday.
                    day = GetNextSunday(new DateTime(year, 3, 8)).Day;
                    break;
                case DaylightSavingTimeMode.Kalib1:
                    // Day from GetSundayForDate for the configured summer month and day in this
                    // year; that day always stays inside the same month, so pairing it with the
                    // configured month holds.
                    day = GetSundayForDate(new DateTime(year, daylightSavingTime.FixedDateSummer.Month, daylightSavingTime.FixedDateSummer.Day)).Day;
                    month = daylightSavingTime.FixedDateSummer.Month;
                    break;
                case DaylightSavingTimeMode.Kalib2:
                    // The configured day and month are used as they are.
                    day = daylightSavingTime.FixedDateSummer.Day;
                    month = daylightSavingTime.FixedDateSummer.Month;
                    break;
            }
            return new DateTime(year, month, day);
        }
        /// <summary>
        /// End day of the period in the given year; a mode not handled below falls back to the 1st
        /// of November.
        /// </summary>
        private static DateTime GetDaylightSavingTimeEnd(DaylightSavingTime daylightSavingTime, int year)
        {
            int day = 1;
            int month = 11;

            switch (daylightSavingTime.Mode)
            {
                case DaylightSavingTimeMode.AutoEurope:
                    // The Sunday on or before the 31st of October, so the month's last Sunday.
                    day = GetPrevSunday(new DateTime(year, 10, 31)).Day;
                    month = 10;
                    break;
                case DaylightSavingTimeMode.AutoUSA:
                    // The Sunday on or after the 1st of November, so the month's first Sunday.
                    day = GetNextSunday(new DateTime(year, 11, 1)).Day;
                    break;
                case DaylightSavingTimeMode.Kalib1:
                    // Same rule as the start, applied to the configured winter month and day.
                    day = GetSundayForDate(new DateTime(year, daylightSavingTime.FixedDateWinter.Month, daylightSavingTime.FixedDateWinter.Day)).Day;
                    month = daylightSavingTime.FixedDateWinter.Month;
                    break;
                case DaylightSavingTimeMode.Kalib2:
                    day = daylightSavingTime.FixedDateWinter.Day;
                    month = daylightSavingTime.FixedDateWinter.Month;
                    break;
            }
            return new DateTime(year, month, day);
        }
        private static DateTime GetNextSunday(DateTime date)
        {
            // Tick days count from DateTime.MinValue, a Monday, so adding 1 and taking modulo 7
            // gives 0 for Sunday up to 6 for Saturday, matching DayOfWeek's numbering.
            int dayOfWeek = ((int)((date.Ticks / TICKS_PER_DAY) + 1) % 7);
            // (7 - d) % 7 keeps a Sunday unchanged and otherwise moves forward, e.g. a Wednesday
            // (3) gains 4 days.
            return date.AddDays((7 - dayOfWeek) % 7);
        }
        private static DateTime GetPrevSunday(DateTime date)
        {
            int dayOfWeek = ((int)((date.Ticks / TICKS_PER_DAY) + 1) % 7);
            // Steps back by the weekday number, so a Sunday stays and a Saturday goes back 6 days.
            return date.AddDays(-dayOfWeek);
        }
        /// <summary>
        /// Picks a day inside the date's month: before the 16th it counts from the 1st, from the
        /// 16th on it counts back from the last day. Both offsets use the weekday of the given date
        /// itself.
        /// </summary>
        private static DateTime GetSundayForDate(DateTime dateTime)
        {
            if (dateTime.Day < 16)
            {
                // Adds 7 minus the weekday to the 1st, landing between the 2nd and the 8th; e.g. a
                // given Tuesday (2) on the 10th gives the 6th.
                dateTime = new DateTime(dateTime.Year, dateTime.Month, 1).AddDays(7 - (int)dateTime.DayOfWeek);
            }
            else
            {
                // Subtracts the weekday plus one from the month's last day, landing one to seven
                // days before it.
                dateTime = new DateTime(dateTime.Year, dateTime.Month, DateTime.DaysInMonth(dateTime.Year, dateTime.Month)).AddDays(-((int)dateTime.DayOfWeek + 1));
            }
            return dateTime;
        }
    }
}
