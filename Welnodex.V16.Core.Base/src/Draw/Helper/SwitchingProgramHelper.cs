/*
 * Works out which switching programs apply to one channel on a given date. The constructor sorts a
 * timer program's switching programs into three lookups: programs with fixed date ranges are
 * expanded into one entry per calendar day, programs with wildcard date ranges are kept by range,
 * and programs without any date range are split into one-command copies listed under every
 * weekday. ExtractRelevantSwitchingPrograms combines the exact-day entries, the weekday entries
 * and the wildcard ranges that cover the date. At each step it keeps only the programs that
 * address the channel and share the highest priority. FindPrevDate and FindNextDate turn recurring
 * start and end dates into concrete dates around the date asked for.
 */
using System;
using System.Collections.Generic;
using Welnodex.V16.Core.Interfaces.Common;

namespace Welnodex.V16.Core.Base.Draw.Helper
{
    /// <summary>
    /// Holds the lookups for one channel; they are filled once in the constructor and only read
    /// afterwards.
    /// </summary>
    public class SwitchingProgramHelper
    {
        /// <summary>
        /// Channel number that every lookup filters on; containsChannel compares it against each
        /// time command's channel list.
        /// </summary>
        private int _channel;
        
        /// <summary>
        /// For fixed date ranges, each calendar day maps to this channel's programs of the highest
        /// priority seen on that day, all of equal priority. Keys are the exact DateTime values
        /// stepped from StartDate, so lookups must match them, time of day included.
        /// </summary>
        private readonly Dictionary<DateTime, List<ISwitchingProgram>> _dateToSwitchingProgram =
            new Dictionary<DateTime, List<ISwitchingProgram>>();

        /// <summary>
        /// All seven weekdays get the same entries, since programs without date ranges are added to
        /// every day; no channel filtering is done here, that happens when merging.
        /// </summary>
        private readonly Dictionary<DayOfWeek, List<ISwitchingProgram>> _weeklySwitchingPrograms =
            new Dictionary<DayOfWeek, List<ISwitchingProgram>>();

        /// <summary>
        /// Wildcard ranges stay unresolved because their concrete dates depend on the date being
        /// asked about; each range maps to the one program that declared it.
        /// </summary>
        private readonly Dictionary<DateRange, ISwitchingProgram> _wildcardToSwitchingProgram =
            new Dictionary<DateRange, ISwitchingProgram>();

        private readonly DayOfWeek[] ALL_WEEK_DAYS =
        {
            DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday, DayOfWeek.Friday,
            DayOfWeek.Saturday, DayOfWeek.Sunday
        };

        /// <summary>
        /// Month lengths indexed by month minus one; LastDayInMonth picks the leap-year table so
        /// February has 29 days.
        /// </summary>
        private readonly int[] DAYS_OF_MONTH = {31, 28, 31, 30, 31, 30, 31, 31, 30, 31, 30, 31};
        private readonly int[] LEAP_DAYS_OF_MONTH = {31, 29, 31, 30, 31, 30, 31, 31, 30, 31, 30, 31};

        public SwitchingProgramHelper(ITimerProgram timerProgram, int channel)
        {
            _channel = channel;
            // All seven weekday lists must exist before the loop, since
            // ExtractRelevantSwitchingPrograms indexes them without checking.
            _weeklySwitchingPrograms[DayOfWeek.Monday] = new List<ISwitchingProgram>();
            _weeklySwitchingPrograms[DayOfWeek.Tuesday] = new List<ISwitchingProgram>();
            _weeklySwitchingPrograms[DayOfWeek.Wednesday] = new List<ISwitchingProgram>();
            _weeklySwitchingPrograms[DayOfWeek.Thursday] = new List<ISwitchingProgram>();
            _weeklySwitchingPrograms[DayOfWeek.Friday] = new List<ISwitchingProgram>();
            _weeklySwitchingPrograms[DayOfWeek.Saturday] = new List<ISwitchingProgram>();
            _weeklySwitchingPrograms[DayOfWeek.Sunday] = new List<ISwitchingProgram>();
            foreach (var switchingProgram in timerProgram.SwitchingPrograms)
                if (switchingProgram.DateRanges.Count > 0)
                {
                    foreach (var raw in switchingProgram.DateRanges)
                        if (raw.HasWildcard)
                        {
                            // Dictionary.Add throws ArgumentException if a range equal to an
                            // existing key is added again.
                            _wildcardToSwitchingProgram.Add(raw, switchingProgram);
                        }
                        else
                        {
                            // Steps one day at a time with both ends inclusive; a range whose
                            // EndDate is before its StartDate adds nothing.
                            for (var day = raw.StartDate; day <= raw.EndDate; day += new TimeSpan(1, 0, 0, 0))
                                if (_dateToSwitchingProgram.ContainsKey(day))
                                {
                                    // Each day's list holds programs of one priority, so its first
                                    // entry stands for all. A higher-priority program on this
                                    // channel replaces the list, an equal one joins it, a lower
                                    // one is dropped. Example: day holds A (priority 2); B (3)
                                    // gives [B]; C (3) then gives [B, C].
                                    if (containsChannel(switchingProgram, _channel) && switchingProgram.Priority >
                                        _dateToSwitchingProgram[day][0].Priority)
                                    {
                                        _dateToSwitchingProgram[day].Clear();
                                        _dateToSwitchingProgram[day].Add(switchingProgram);
                                    }
                                    else if (containsChannel(switchingProgram, _channel) && switchingProgram.Priority ==
                                             _dateToSwitchingProgram[day][0].Priority)
                                    {
                                        _dateToSwitchingProgram[day].Add(switchingProgram);
                                    }
                                }
                                else if (containsChannel(switchingProgram, _channel))
                                {
                                    // A day only gets a key once a program on this channel covers
                                    // it, so no stored list is empty.
                                    _dateToSwitchingProgram.Add(day, new List<ISwitchingProgram>());
                                    _dateToSwitchingProgram[day].Add(switchingProgram);
                                }
                        }
                }
                else
                {
                    // Each time command becomes its own program with the original name and
                    // priorities, added to every weekday. Three time commands thus give three
                    // entries per weekday, each checked against the channel separately later.
                    foreach (var timeCommand in switchingProgram.TimeCommands)
                    foreach (var weekDay in ALL_WEEK_DAYS)
                    {
                        var spec = new SwitchingProgram
                        {
                            Name = switchingProgram.Name,
                            Priority = switchingProgram.Priority,
                            PriorityCode = switchingProgram.PriorityCode,

                        };
                        spec.TimeCommands.Add(timeCommand.Clone(-1));
                        _weeklySwitchingPrograms[weekDay].Add(spec);
                    }
                }
        }

        /// <summary>
        /// True when any time command lists the channel; a program without time commands never
        /// matches. After a match the remaining commands are skipped.
        /// </summary>
        private bool containsChannel(ISwitchingProgram switchingProgram, int channel)
        {
            var retVal = false;
            foreach (var timeCommand in switchingProgram.TimeCommands)
            {
                if (retVal) continue;

                foreach (var kanal in timeCommand.Channels)
                    if (kanal == channel)
                    {
                        retVal = true;
                        break;
                    }
            }

            return retVal;
        }

        /// <summary>
        /// Exact-day entries are merged with the weekday entries first, then with the matching
        /// wildcard programs, so a date-specific program wins only by priority, not by being more
        /// specific. Example: exact day has A (priority 1), the weekday has B (priority 2): the
        /// result is [B].
        /// </summary>
        public List<ISwitchingProgram> ExtractRelevantSwitchingPrograms(DateTime date)
        {
            var thedaysList = new List<ISwitchingProgram>();

            if (_dateToSwitchingProgram.ContainsKey(date)) thedaysList.AddRange(_dateToSwitchingProgram[date]);
            thedaysList = MergeByPriority(thedaysList, _weeklySwitchingPrograms[date.DayOfWeek]);
            var wildcardPrograms = ExtractWildcardSwitchingPrograms(date);

            thedaysList = MergeByPriority(thedaysList, wildcardPrograms);
            return thedaysList;
        }

        /// <summary>
        /// Collects the programs of wildcard ranges covering the date, keeping only those on this
        /// channel that share the highest priority found.
        /// </summary>
        private List<ISwitchingProgram> ExtractWildcardSwitchingPrograms(DateTime date)
        {
            var wildcardList = new List<ISwitchingProgram>();

            foreach (var range in _wildcardToSwitchingProgram.Keys)
                if (DateFitsIntoRange(date, range))
                {
                    if (wildcardList.Count > 0)
                    {
                        if (containsChannel(_wildcardToSwitchingProgram[range], _channel) &&
                            _wildcardToSwitchingProgram[range].Priority > wildcardList[0].Priority)
                        {
                            wildcardList.Clear();
                            wildcardList.Add(_wildcardToSwitchingProgram[range]);
                        }
                        else if (containsChannel(_wildcardToSwitchingProgram[range], _channel) &&
                                 _wildcardToSwitchingProgram[range].Priority == wildcardList[0].Priority)
                        {
                            wildcardList.Add(_wildcardToSwitchingProgram[range]);
                        }
                    }
                    else if (containsChannel(_wildcardToSwitchingProgram[range], _channel))
                    {
                        wildcardList.Add(_wildcardToSwitchingProgram[range]);
                    }
                }

            return wildcardList;
        }

        /// <summary>
        /// A date fits when it lies between the latest start occurrence on or before it and the
        /// first end occurrence on or after that start. Example: yearly range 1 Dec to 31 Jan, date
        /// 15 Jan 2024: start 1 Dec 2023, end 31 Jan 2024, so it fits; 15 Feb 2024 gets the same
        /// pair and does not.
        /// </summary>
        private bool DateFitsIntoRange(DateTime date, DateRange range)
        {
            var retVal = false;

            var dateStart = FindPrevDate(range.StartDate, range.StartMonthIsWildcard, range.StartYearIsWildcard, date);

            // No start occurrence on or before the date means the range has not begun, so the date
            // cannot fit.
            if (dateStart != null)
            {
                var dateEnd = FindNextDate(range.EndDate, range.EndMonthIsWildcard, range.EndYearIsWildcard,
                    dateStart.Value);

                if (dateEnd != null)
                    retVal = dateStart.Value.CompareTo(date) <= 0 && dateEnd.Value.CompareTo(date) >= 0;
            }

            return retVal;
        }

        /// <summary>
        /// Returns the latest occurrence of the range's start on or before the reference date, or
        /// null when there is none; the flags mark whether month and year recur.
        /// </summary>
        private DateTime? FindPrevDate(DateTime dateWildCardStart, bool monthIsWildcardStart, bool yearIsWildcardStart,
            DateTime referenceDate)
        {
            DateTime? sunRise = null;

            if (monthIsWildcardStart)
            {
                var newDay = dateWildCardStart.Day;

                // Starting at the reference month, steps back a month at a time until the day is
                // not after the reference. Example: day 10, reference 5 Jan 2024: 10 Jan 2024 is
                // later, so it wraps to December 2023 and returns 10 Dec 2023.
                if (yearIsWildcardStart)
                {
                    var lastDay = newDay;
                    var newMonth = referenceDate.Month;
                    var newYear = referenceDate.Year;
                    // A day beyond the month's length is reduced to its last day, so day 31 in
                    // April becomes 30.
                    if (!DayInMonth(lastDay, newMonth, newYear)) lastDay = LastDayInMonth(newMonth, newYear);
                    while (referenceDate.CompareTo(new DateTime(newYear, newMonth, lastDay)) < 0)
                    {
                        newMonth--;
                        if (newMonth < 1)
                        {
                            newMonth = 12;
                            newYear--;
                        }

                        if (!DayInMonth(lastDay, newMonth, newYear)) lastDay = LastDayInMonth(newMonth, newYear);
                    }

                    sunRise = new DateTime(newYear, newMonth, lastDay);
                }
                else
                {
                    // Only the month recurs. A start year before the reference year resolves to
                    // December of that year, its last possible month; a later start year leaves
                    // the result null.
                    if (dateWildCardStart.Year < referenceDate.Year)
                    {
                        sunRise = new DateTime(dateWildCardStart.Year, 12, newDay);
                    }
                    else if (dateWildCardStart.Year == referenceDate.Year)
                    {
                        // Same year: months are tried from the reference month backwards; null if
                        // even January's occurrence lies after the reference.
                        for (var month = referenceDate.Month; month >= 1; month--)
                        {
                            var lastDay = newDay;
                            if (!DayInMonth(lastDay, month, dateWildCardStart.Year))
                                lastDay = LastDayInMonth(month, dateWildCardStart.Year);
                            if (referenceDate.CompareTo(new DateTime(dateWildCardStart.Year, month, lastDay)) >= 0)
                            {
                                sunRise = new DateTime(dateWildCardStart.Year, month, lastDay);
                                break;
                            }
                        }
                    }
                }
            }
            else if (yearIsWildcardStart)
            {
                if (dateWildCardStart.Month == 2 && dateWildCardStart.Day == 29)
                {
                    // A recurring 29 February start is only the latest occurrence if the reference
                    // year is a leap year and the reference date has already reached 29 February.
                    // Otherwise the search goes back to the nearest earlier leap year.
                    if ((referenceDate.Month > 2 || (referenceDate.Month == 2 && referenceDate.Day == 29)) &&
                        DateTime.IsLeapYear(referenceDate.Year))
                        sunRise = new DateTime(referenceDate.Year, 2, 29);
                    else
                    {
                        // Counts down to the nearest earlier leap year; from a reference in 2023
                        // it stops at 2020.
                        var year = referenceDate.Year - 1;
                        for (; !DateTime.IsLeapYear(year); year--)
                        {
                        }

                        sunRise = new DateTime(year, 2, 29);
                    }
                }
                else
                {
                    // This year's occurrence if already reached, otherwise last year's. Example:
                    // start 1 Mar, reference 15 Jan 2024 gives 1 Mar 2023.
                    var dateTemp = new DateTime(referenceDate.Year, dateWildCardStart.Month, dateWildCardStart.Day);
                    if (referenceDate.CompareTo(dateTemp) >= 0)
                        sunRise = dateTemp;
                    else
                        sunRise = new DateTime(referenceDate.Year - 1, dateWildCardStart.Month, dateWildCardStart.Day);
                }
            }
            else
            {
                // No wildcard: the start date itself, or null if it is still ahead of the
                // reference.
                if (referenceDate.CompareTo(dateWildCardStart) >= 0)
                    sunRise = dateWildCardStart;
            }

            return sunRise;
        }

        /// <summary>
        /// Returns the earliest occurrence of the range's end on or after the reference date, or
        /// null when there is none; DateFitsIntoRange passes the resolved start as the reference,
        /// anchoring the end to that start.
        /// </summary>
        private DateTime? FindNextDate(DateTime dateWildCardEnd, bool monthIsWildcardEnd, bool yearIsWildcardEnd,
            DateTime referenceDate)
        {
            DateTime? sunSet = null;

            if (monthIsWildcardEnd)
            {
                var newDay = dateWildCardEnd.Day;

                // Steps forward a month at a time from the reference month until the day is not
                // before the reference, wrapping from December into January of the next year.
                if (yearIsWildcardEnd)
                {
                    var lastDay = newDay;
                    var newMonth = referenceDate.Month;
                    var newYear = referenceDate.Year;
                    if (!DayInMonth(lastDay, newMonth, newYear)) lastDay = LastDayInMonth(newMonth, newYear);
                    while (referenceDate.CompareTo(new DateTime(newYear, newMonth, lastDay)) > 0)
                    {
                        newMonth++;
                        if (newMonth > 12)
                        {
                            newMonth = 1;
                            newYear++;
                        }

                        if (!DayInMonth(lastDay, newMonth, newYear)) lastDay = LastDayInMonth(newMonth, newYear);
                    }

                    sunSet = new DateTime(newYear, newMonth, lastDay);
                }
                else
                {
                    // Only the month recurs. An end year after the reference year resolves to
                    // January of that year, its earliest month; an earlier end year leaves the
                    // result null.
                    if (dateWildCardEnd.Year > referenceDate.Year)
                    {
                        sunSet = new DateTime(dateWildCardEnd.Year, 1, newDay);
                    }
                    else if (dateWildCardEnd.Year == referenceDate.Year)
                    {
                        // Same year: months are tried forwards; null if December's occurrence
                        // already lies before the reference.
                        for (var month = referenceDate.Month; month <= 12; month++)
                        {
                            var lastDay = newDay;
                            if (!DayInMonth(lastDay, month, dateWildCardEnd.Year))
                                lastDay = LastDayInMonth(month, dateWildCardEnd.Year);
                            if (referenceDate.CompareTo(new DateTime(dateWildCardEnd.Year, month, lastDay)) <= 0)
                            {
                                sunSet = new DateTime(dateWildCardEnd.Year, month, lastDay);
                                break;
                            }
                        }
                    }
                }
            }
            else if (yearIsWildcardEnd)
            {
                if (dateWildCardEnd.Month == 2 && dateWildCardEnd.Day == 29)
                {
                    // 29 February ends in the reference year only if that year is a leap year and
                    // February has not passed; otherwise the next leap year is used, so a
                    // reference in 2025 gives 2028.
                    if (referenceDate.Month <= 2 && DateTime.IsLeapYear(referenceDate.Year))
                        sunSet = new DateTime(referenceDate.Year, 2, 29);
                    else
                    {
                        var year = referenceDate.Year + 1;
                        for (; !DateTime.IsLeapYear(year); year++)
                        {
                        }

                        sunSet = new DateTime(year, 2, 29);
                    }
                }
                else
                {
                    // This year's occurrence unless already passed, then next year's.
                    var dateTemp = new DateTime(referenceDate.Year, dateWildCardEnd.Month, dateWildCardEnd.Day);
                    if (referenceDate.CompareTo(dateTemp) <= 0)
                        sunSet = dateTemp;
                    else
                        sunSet = new DateTime(referenceDate.Year + 1, dateWildCardEnd.Month, dateWildCardEnd.Day);
                }
            }
            else
            {
                // No wildcard: the fixed end date, or null if it lies before the reference.
                if (referenceDate.CompareTo(dateWildCardEnd) <= 0)
                    sunSet = dateWildCardEnd;
            }

            return sunSet;
        }

        /// <summary>
        /// Month must be 1 to 12; any other value throws IndexOutOfRangeException from the table
        /// lookup.
        /// </summary>
        private int LastDayInMonth(int month, int year)
        {
            return DateTime.IsLeapYear(year) ? LEAP_DAYS_OF_MONTH[month - 1] : DAYS_OF_MONTH[month - 1];
        }

        private bool DayInMonth(int day, int month, int year)
        {
            return LastDayInMonth(month, year) >= day;
        }

        /// <summary>
        /// Returns the programs from both lists that address the channel and share the highest
        /// priority among them, list1's before list2's. Example: list1 [A priority 2] and list2 [B
        /// priority 2, C priority 1] give [A, B]; a list2 entry with priority 3 would replace both.
        /// </summary>
        private List<ISwitchingProgram> MergeByPriority(List<ISwitchingProgram> list1, List<ISwitchingProgram> list2)
        {
            var retList = new List<ISwitchingProgram>();

            foreach (var spec in list1)
            {
                if (retList.Count > 0)
                {
                    if (containsChannel(spec, _channel) && spec.Priority > retList[0].Priority)
                    {
                        retList.Clear();
                        retList.Add(spec);
                    }
                    else if (containsChannel(spec, _channel) && spec.Priority == retList[0].Priority)
                    {
                        retList.Add(spec);
                    }
                }
                else if (containsChannel(spec, _channel))
                {
                    retList.Add(spec);
                }
            }

            foreach (var spec in list2)
            {
                if (retList.Count > 0)
                {
                    if (containsChannel(spec, _channel) && spec.Priority > retList[0].Priority)
                    {
                        retList.Clear();
                        retList.Add(spec);
                    }
                    else if (containsChannel(spec, _channel) && spec.Priority == retList[0].Priority)
                    {
                        retList.Add(spec);
                    }
                }
                else if (containsChannel(spec, _channel))
                {
                    retList.Add(spec);
                }
            }

            var removeList = new List<ISwitchingProgram>();
            foreach (var spec in list2)
                if (spec.TimeCommands.Count == 0)
                    removeList.Add(spec);
            foreach (var spec in removeList)
                retList.Remove(spec);

            return retList;
        }
    }
}
