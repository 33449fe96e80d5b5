/*
 * Builds the holiday list for one country, or one country and region, from two semicolon-separated
 * files in the holiday directory, one with fixed-date holidays and one with floating ones. The
 * constructor fills a shared list, tagging each entry 1 for fixed or 2 for floating and dropping
 * duplicates through IsInList. GetHolidays then returns one kind, sorted. GetCountries scans the
 * fixed file for country and region keys, and GetRegions reads the regions that this scan
 * collected.
 */
using Welnodex.V16.Core.Base.Utils;
using Welnodex.V16.Core.Interfaces.Common;
using Welnodex.V16.Core.Interfaces.Utils.Sorting.Comparer;
using System;
using System.Collections.Generic;
using System.IO;

namespace Welnodex.V16.Core.Base {
    public class HolidaysForCountry {
        /// <summary>
        /// Holds the entry being parsed, which IsInList compares against the entries already in the
        /// list.
        /// </summary>
        private readonly HolidayCalculation _holy;
        private readonly List<IHolidayCalculation> _holydays = new List<IHolidayCalculation>();
        /// <summary>
        /// Maps a country to its regions; only GetCountries fills it.
        /// </summary>
        private readonly Dictionary<string, List<string>> _regions = new Dictionary<string, List<string>>();
        private readonly List<string> _countries = new List<string>();
        /// <summary>
        /// Holds every raw key already seen, so rerunning GetCountries adds no duplicates.
        /// </summary>
        private readonly List<string> _countryEntries = new List<string>();
        private string countryName;

        public HolidaysForCountry() {
        }
        /// <summary>
        /// A null country leaves the list empty, so GetHolidays then returns nothing.
        /// </summary>
        public HolidaysForCountry(int year, string country, string region) {
            if (country is null) return;
            string cnt = country;
            // The lookup key joins country and region with '#', e.g. "DE" and "BY" give "DE#BY".
            if (!String.IsNullOrEmpty(region)) cnt += "#" + region;
            var filePathFloating = Path.Combine(ApplicationContext.Instance.FileSystem.HolidayFileDirectory, "Holidays_floating.csv");
            var filePathFixed = Path.Combine(ApplicationContext.Instance.FileSystem.HolidayFileDirectory, "Holidays_fixed.csv");
            var csvFile = ApplicationContext.Instance.FileSystem.LoadFile(filePathFloating);
            var csvFileFixed = ApplicationContext.Instance.FileSystem.LoadFile(filePathFixed) 
                                               ;
            // Splitting on both '\n' and '\r' turns each CRLF into an empty entry, which the loops
            // skip.
            var lines_fixed = csvFileFixed.Trim(' ').Split("\n\r".ToCharArray());
            var lines = csvFile.Trim(' ').Split("\n\r".ToCharArray());
            string csvLine = "";
            // Starts at 1 to skip the header row; fields are day;month;key;name.
            for (int i = 1; i < lines_fixed.Length; i++) {
                _holy = new HolidayCalculation();
                csvLine = lines_fixed[i];
                if (csvLine == string.Empty) continue;
                string[] wordArray = csvLine.Split(';');
                if (wordArray[0].Length <= 0 || wordArray[1].Length <= 0) continue;               
                // Checks whether the lookup key contains the line's key, so a country-only key
                // such as "DE" also matches "DE#BY". Lines containing "//" are skipped.
                if (cnt.Contains(wordArray[2]) && !csvLine.Contains("//")) {
                    _holy.Name = wordArray[3];
                    _holy.Day = Convert.ToInt32(wordArray[0]);
                    _holy.Month = Convert.ToInt32(wordArray[1]);
                    _holy.Year = year;
                    _holy.FixedFlag = 1;
                    if (!IsInList()) _holydays.Add(_holy);
                }
                for (int j = 1; j < lines.Length; j++) {
                    // Checks the other way round: the floating line must contain the full lookup
                    // key. This scan sits inside the fixed-line loop, and IsInList keeps each date
                    // from being added more than once.
                    if (!(lines[j].Contains(cnt) && !lines[j].Contains("//"))) continue;
                    _holy = new HolidayCalculation(lines[j], year);
                    if (!IsInList()) {
                        _holy.FixedFlag = 2;
                        _holydays.Add(_holy);
                    }
                }
            }
            countryName = cnt;
        }
        
        /// <summary>
        /// Passing true returns fixed entries (flag 1) and false returns floating ones (flag 2),
        /// ordered by HolydayDateRangeComparer.
        /// </summary>
        public List<IHolidayCalculation> GetHolidays(bool fixedFlag) {
            List<IHolidayCalculation> holidaysSorted = new List<IHolidayCalculation>();

            if (_holydays != null)
            foreach (HolidayCalculation hol in _holydays) {
                if (fixedFlag) {
                    if (hol.FixedFlag == 1) holidaysSorted.Add(hol);
                }
                else if (hol.FixedFlag == 2) holidaysSorted.Add(hol);
                        
            }
            var comparer = new HolydayDateRangeComparer();
            holidaysSorted.Sort(comparer);
            return holidaysSorted;
        }
        /// <summary>
        /// Treats two entries as duplicates when day, month and flag all match; the name is
        /// ignored.
        /// </summary>
        private bool IsInList() {
            foreach (HolidayCalculation hol in _holydays) 
                if (hol.Day == _holy.Day && hol.Month == _holy.Month && hol.FixedFlag == _holy.FixedFlag) 
                    return (true);
            return (false); 
        }
        
        /// <summary>
        /// Reads only the fixed file. A key such as "DE#BY" adds "DE" to the countries and "BY"
        /// under "DE" in the region map.
        /// </summary>
        public List<string> GetCountries() {
            char [] split_char = {'#'};
            var filePathFixed = Path.Combine(ApplicationContext.Instance.FileSystem.HolidayFileDirectory, "Holidays_fixed.csv");
            var csvFileFixed = ApplicationContext.Instance.FileSystem.LoadFile(filePathFixed);
            var lines_fixed = csvFileFixed.Trim(' ').Split("\n\r".ToCharArray());
            string csvLine = "";
            for (int i = 1; i < lines_fixed.Length; i++) {
                csvLine = lines_fixed[i];
                if (csvLine == string.Empty) continue;
                string[] wordArray = csvLine.Split(';');
                if (csvLine.Contains("//") || _countryEntries.Contains(wordArray[2])) continue;
                _countryEntries.Add(wordArray[2]);
                string[] cnt = wordArray[2].Split(split_char);
                if (!_countries.Contains(cnt[0])) _countries.Add(cnt[0]);
                if (cnt.Length > 1) {
                    string country = cnt[0];
                    string region = cnt[1];
                    List<string> regions = new List<string>();
                    if (_regions.ContainsKey(country))
                        _regions.TryGetValue(country, out regions);
                    else
                        _regions.Add(country, regions);
                    if (!regions.Contains(region)) regions.Add(region);
                }
            }
            // Returns the instance's own list, not a copy.
            return _countries;
        }
        /// <summary>
        /// Gives an empty list until GetCountries has run, and for a null or unknown country.
        /// </summary>
        public List<string> GetRegions(string country) {
            List<string> regions = new List<string>();
            bool found = false;
            if (country != null) found = _regions.TryGetValue(country, out regions);
            if (!found) return new List<string>();
            return regions;
        }
    }
}
