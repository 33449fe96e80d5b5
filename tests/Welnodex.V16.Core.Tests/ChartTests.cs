/*
 * Tests the chart drawing and the switching map behind it. Each chart test builds a one-program
 * timer through NewChart, draws it through DrawPng onto a PNG sized so one minute spans a whole
 * number of pixels, and compares pixel colours with the chart colours from the application
 * settings. The SwitchingMapCreator tests build programs with Program and Settings and read the
 * returned map as map[minute, day], where day 0 is the start date. The chart tests share state
 * through ApplicationContext.Instance and DataManager.Instance.
 */
using System;
using System.IO;
using System.Linq;
using NGraphics;
using SkiaSharp;
using Welnodex.V16.Core.Base;
using Welnodex.V16.Core.Base.Astro;
using Welnodex.V16.Core.Base.Draw;
using Welnodex.V16.Core.Base.Draw.Helper;
using Welnodex.V16.Core.Interfaces.Common;
using Welnodex.V16.Core.Interfaces.Enums;
using Welnodex.V16.Core.Interfaces.Helper;
using Welnodex.V16.Core.Interfaces.Utils;
using Xunit;

namespace Welnodex.V16.Core.Tests
{
    /// <summary>
    /// The charts drawn to PNG as the chart view does it, and the switching map they draw from.
    /// </summary>
    [Collection(TempFileSystem.Collection)]
    public class ChartTests
    {
        /// <summary>
        /// Minutes of the day: the test program switches on at ON (08:00) and off at OFF (12:00);
        /// INSIDE (10:13) falls between them and OUTSIDE (20:37) after the off command.
        /// </summary>
        private const int ON = 8 * 60, OFF = 12 * 60, INSIDE = 10 * 60 + 13, OUTSIDE = 20 * 60 + 37;

        /// <summary>
        /// xUnit makes a new instance for each test, so the application context is set up again
        /// with a fresh temporary file system before every test.
        /// </summary>
        public ChartTests()
        {
            ApplicationContext.Instance.Initialize(OEMVersion.Welnodex, new TempFileSystem());
        }

        #region Charts

        [Fact]
        public void YearChartIsOnColourInsideTheSwitchedOnTimeAndOffColourOutside()
        {
            var chart = NewChart(new YearChart(), 0);
            var parameter = new ChartParameter();
            parameter.Add(ChartParameterType.Channel, 0);
            parameter.Add(ChartParameterType.Year, new DateTime(2025, 1, 1));
            var margin = chart.ChartMargin;
            double dayHeight = 4;
            // The width gives one pixel per minute and the height four pixels per day over the 365
            // days of 2025.
            var png = DrawPng(chart, parameter, 1440 + margin.Left + margin.Right, 365 * dayHeight + margin.Top + margin.Bottom);

            // 10 June 2025 is day 161 of the year, so the row starts at Top + 160 * 4 and the
            // sample is taken 0.4 of a row lower, at Top + 641.6.
            double y = margin.Top + (new DateTime(2025, 6, 10).DayOfYear - 1 + 0.4) * dayHeight;
            Assert.Equal(Setting(x => x.ChartColorOn), png.GetPixel(X(margin, INSIDE, 1), (int)y));
            Assert.Equal(Setting(x => x.ChartColorOff), png.GetPixel(X(margin, OUTSIDE, 1), (int)y));
        }

        [Fact]
        public void ZoomedYearChartStartsOnTheFirstSelectedDay()
        {
            var chart = (YearChart)NewChart(new YearChart(), 0);
            var parameter = new ChartParameter();
            parameter.Add(ChartParameterType.Channel, 0);
            parameter.Add(ChartParameterType.Year, new DateTime(2025, 1, 1));
            parameter.Add(ChartParameterType.ZoomStart, new DateTime(2025, 3, 1));
            parameter.Add(ChartParameterType.ZoomEnd, new DateTime(2025, 5, 1, 23, 59, 0));
            DrawPng(chart, parameter, 800, 600);

            var margin = chart.ChartMargin;
            // Mapping pixels back to dates just inside the top and bottom edges must give the
            // zoom's first and last days, not 1 January and 31 December.
            Assert.Equal(new DateTime(2025, 3, 1), chart.GetDateTime(margin.Left + 1, margin.Top + 1, new Point(-1, -1)).Date);
            Assert.Equal(new DateTime(2025, 5, 1), chart.GetDateTime(margin.Left + 1, 600 - margin.Bottom - 1, new Point(-1, -1)).Date);
        }

        [Fact]
        public void WeekdayChartIsOnColourInsideTheSwitchedOnTimeAndOffColourOutside()
        {
            var chart = NewChart(new WeekdayChart(), 0);
            var parameter = new ChartParameter();
            parameter.Add(ChartParameterType.Channel, 0);
            parameter.Add(ChartParameterType.Week, new DateTime(2025, 6, 9));
            var margin = chart.ChartMargin;
            double rowHeight = 60;
            // Seven rows of 60 pixels, one per day of the week starting Monday 9 June 2025.
            var png = DrawPng(chart, parameter, 1440 + margin.Left + margin.Right, 7 * rowHeight + margin.Top + margin.Bottom);

            // Third row (Wednesday): on bars sit above the day line, off bars below it.
            int line = (int)(margin.Top - rowHeight / 2 + 3 * rowHeight);
            // line is Top + 150, the middle of the third 60-pixel row.
            AssertRow(png, margin, 1, line, rowHeight);
        }

        [Fact]
        public void ChannelChartIsOnColourInsideTheSwitchedOnTimeAndOffColourOutside()
        {
            var chart = NewChart(new ChannelChart(), 1);
            var parameter = new ChartParameter();
            parameter.Add(ChartParameterType.Day, new DateTime(2025, 6, 11));
            var margin = chart.ChartMargin;
            double rowHeight = 60;
            // Two pixels per minute and one 60-pixel row for each of the two channels.
            var png = DrawPng(chart, parameter, 2 * 1440 + margin.Left + margin.Right, 2 * rowHeight + margin.Top + margin.Bottom);

            // Second channel row carries the program; the first has no command and stays off.
            int line = (int)(margin.Top - rowHeight / 2 + 2 * rowHeight);
            // line is Top + 90, the middle of the second row.
            AssertRow(png, margin, 2, line, rowHeight);
            // Ten pixels below the first row's middle (Top + 40), where that row's off bar is
            // drawn, the colour must be the off colour even inside 08:00 to 12:00, because channel
            // 0 has no command.
            Assert.Equal(Setting(x => x.ChartColorOff), png.GetPixel(X(margin, INSIDE, 2), (int)(line - rowHeight + rowHeight / 6)));
            // X gives a pixel half a minute into 10:13, so mapping it back must yield exactly
            // 10:13 on the charted day.
            Assert.Equal(new DateTime(2025, 6, 11, 10, 13, 0), chart.GetDateTime(X(margin, INSIDE, 2), line, new NGraphics.Point(-1, -1)));
        }

        #endregion

        #region SwitchingMapCreator

        [Fact]
        public void WildcardDateRangeRecursEveryYear()
        {
            var program = Program(2, (CommandType.On, ON), (CommandType.Off, OFF));
            program.DateRanges.SortedAdd(new DateRange { StartDate = new DateTime(2020, 12, 24), EndDate = new DateTime(2020, 12, 26), StartYearIsWildcard = true, EndYearIsWildcard = true });
            var timerProgram = new TimerProgram();
            timerProgram.SwitchingPrograms.Add(program);

            // The years in the range are ignored, so 24 to 26 December 2020 also covers those days
            // of 2025; the five columns run from 23 to 27 December.
            var map = SwitchingMapCreator.CalculateMap(0, timerProgram, Settings(), new DateTime(2025, 12, 23), new DateTime(2025, 12, 27, 23, 59, 59));

            Assert.Equal(new[] { 0, 1, 1, 1, 0 }, Enumerable.Range(0, 5).Select(day => map[INSIDE, day]));
        }

        [Fact]
        public void DateProgramOfHigherPriorityReplacesTheWeeklyProgramOnItsDays()
        {
            var weekly = Program(0, (CommandType.On, ON), (CommandType.Off, OFF));
            var holiday = Program(1, (CommandType.On, 14 * 60), (CommandType.Off, 16 * 60));
            holiday.DateRanges.SortedAdd(new DateRange { StartDate = new DateTime(2025, 6, 11), EndDate = new DateTime(2025, 6, 11) });
            var timerProgram = new TimerProgram();
            timerProgram.SwitchingPrograms.Add(weekly);
            timerProgram.SwitchingPrograms.Add(holiday);

            var map = SwitchingMapCreator.CalculateMap(0, timerProgram, Settings(), new DateTime(2025, 6, 10), new DateTime(2025, 6, 11, 23, 59, 59));

            // On 10 June only the weekly program applies: on at 10:13, off at 15:00.
            Assert.Equal((1, 0), (map[INSIDE, 0], map[15 * 60, 0]));
            // On 11 June the holiday program replaces the weekly one: off at 10:13, on at 15:00.
            Assert.Equal((0, 1), (map[INSIDE, 1], map[15 * 60, 1]));
        }

        [Fact]
        public void OffWinsOverTheOnCommandsOfTheSameMinute()
        {
            // Three commands at 08:00 with the off one in the middle, then on again at 09:00.
            var program = Program(0, (CommandType.On, ON), (CommandType.Off, ON), (CommandType.On, ON), (CommandType.On, 9 * 60), (CommandType.Off, OFF));
            var timerProgram = new TimerProgram();
            timerProgram.SwitchingPrograms.Add(program);

            var map = SwitchingMapCreator.CalculateMap(0, timerProgram, Settings(), new DateTime(2025, 6, 10), new DateTime(2025, 6, 10, 23, 59, 59));

            // One minute after 08:00 the output must be off, even though an on command follows the
            // off command within that minute; the separate on command at 09:00 turns it on.
            Assert.Equal((0, 1), (map[ON + 1, 0], map[9 * 60 + 1, 0]));
        }

        [Fact]
        public void SunsetCommandMovesOneHourLaterWhenDaylightSavingTimeStarts()
        {
            var program = Program(0, (CommandType.On, 0), (CommandType.Off, 23 * 60));
            // The first command becomes a sunset command, so its Time of 00:00 no longer gives the
            // switching time.
            program.TimeCommands[0].TimeType = TimeType.Sunset;
            var timerProgram = new TimerProgram();
            timerProgram.SwitchingPrograms.Add(program);
            var settings = Settings();
            // Daylight saving time starts on 30 March, the second of the two mapped days.
            settings.DaylightSavingTime = new DaylightSavingTime { Mode = DaylightSavingTimeMode.AutoEurope };
            // AstroHelper gets the standard-time zone, so its sunsets carry no daylight saving
            // shift; the expected value on 30 March adds the 60 minutes.
            var astro = new AstroHelper(settings.Gps, settings.TimeZone);

            // 30 March 2025 is the last Sunday of March.
            var map = SwitchingMapCreator.CalculateMap(0, timerProgram, settings, new DateTime(2025, 3, 29), new DateTime(2025, 3, 30, 23, 59, 59));

            Assert.Equal(astro.CalculateSunset(new DateTime(2025, 3, 29)), FirstOnMinute(map, 0));
            Assert.Equal(astro.CalculateSunset(new DateTime(2025, 3, 30)) + 60, FirstOnMinute(map, 1));
        }

        [Fact]
        public void AstroCorrectedMorningCommandSwitchesOnlyWhileTheSunIsDown()
        {
            // On at 06:00 only if the sun rises later; off at sunrise.
            var program = Program(0, (CommandType.On, 6 * 60), (CommandType.Off, 0));
            // The on command is tied to sunrise: it switches on at 06:00 only on days when the sun
            // rises after 06:00.
            program.TimeCommands[0].AstroCorrection = 1;
            program.TimeCommands[1].TimeType = TimeType.Sunrise;
            var timerProgram = new TimerProgram();
            timerProgram.SwitchingPrograms.Add(program);
            var settings = Settings();
            settings.IsAstroActive = true;
            var astro = new AstroHelper(settings.Gps, settings.TimeZone);

            var winter = SwitchingMapCreator.CalculateMap(0, timerProgram, settings, new DateTime(2025, 12, 21), new DateTime(2025, 12, 21, 23, 59, 59));
            var summer = SwitchingMapCreator.CalculateMap(0, timerProgram, settings, new DateTime(2025, 6, 21), new DateTime(2025, 6, 21, 23, 59, 59));

            int sunrise = astro.CalculateSunrise(new DateTime(2025, 12, 21));
            // In winter the output turns on at 06:00 (off at 05:59) and stays on until the minute
            // before sunrise.
            Assert.Equal((0, 1, 1, 0), (winter[6 * 60 - 1, 0], winter[6 * 60, 0], winter[sunrise - 1, 0], winter[sunrise, 0]));
            // In June the sun rises before 06:00, so the 06:00 command never takes effect and the
            // output never turns on.
            Assert.Equal(-1, FirstOnMinute(summer, 0));
        }

        #endregion

        #region Helper

        /// <summary>
        /// Builds a program whose commands run on all seven weekdays and switch channel 0, in the
        /// given order; the name depends only on the priority.
        /// </summary>
        private static SwitchingProgram Program(int priority, params (CommandType type, int minute)[] commands)
        {
            var program = new SwitchingProgram { Name = "P" + priority, Priority = priority };
            foreach (var (type, minute) in commands)
            {
                var command = new TimeCommand { Type = type, Time = TimeSpan.FromMinutes(minute) };
                foreach (DayOfWeek day in Enum.GetValues(typeof(DayOfWeek)))
                    command.WeekDays.Add(day);
                command.Channels.SortedAdd(0);
                program.TimeCommands.Add(command);
            }
            return program;
        }

        private static TimerSettings Settings()
        {
            // Two channels, numbered 0 and 1, a time zone 60 minutes from UTC and no daylight
            // saving unless a test sets it.
            var settings = new TimerSettings
            {
                Gps = new GeoPoint(13.40, 52.52),
                TimeZone = new Base.TimeZone().TimeZoneByOffset(60),
                DaylightSavingTime = new DaylightSavingTime { Mode = DaylightSavingTimeMode.None }
            };
            settings.TimerChannels.Add(new Channel(0));
            settings.TimerChannels.Add(new Channel(1));
            settings.UpdateChannels();
            return settings;
        }

        /// <summary>
        /// A chart over a timer whose program switches the given channel on 08:00 to 12:00 daily.
        /// </summary>
        private static IChart NewChart(IChart chart, int channel)
        {
            var program = Program(0, (CommandType.On, ON), (CommandType.Off, OFF));
            foreach (var command in program.TimeCommands)
            {
                command.Channels.Clear();
                command.Channels.SortedAdd(channel);
            }
            // The same timer is set as the selected timer of the shared DataManager and handed to
            // the chart, so both hold the same program and settings.
            var timer = new Timer("Chart") { TimerProgram = new TimerProgram(), TimerSettings = Settings() };
            timer.TimerProgram.SwitchingPrograms.Add(program);
            DataManager.Instance.SelectedTimer = timer;
            chart.TimerProgram = timer.TimerProgram;
            chart.TimerSettings = timer.TimerSettings;
            return chart;
        }

        /// <summary>
        /// Draws the chart the way the chart view does and reads the PNG back.
        /// </summary>
        private static SKBitmap DrawPng(IChart chart, ChartParameter parameter, double width, double height)
        {
            var canvas = Platforms.Current.CreateImageCanvas(new Size(width, height));
            chart.Parameter = parameter;
            chart.Draw(canvas, new Rect(new Size(width, height)));
            var stream = new MemoryStream();
            canvas.GetImage().SaveAsPng(stream);
            // The position goes back to the start so the decoder reads the PNG just written
            // instead of reaching the end of the stream.
            stream.Position = 0;
            return SKBitmap.Decode(stream);
        }

        /// <summary>
        /// With 60-pixel rows, samples are taken 10 pixels above and below the row's middle line:
        /// the on bar must be above it inside the on period, the off bar below it outside that
        /// period, and neither colour may be on the other side.
        /// </summary>
        private static void AssertRow(SKBitmap png, Margin margin, double pixelPerMinute, int line, double rowHeight)
        {
            int above = (int)(line - rowHeight / 6), below = (int)(line + rowHeight / 6);
            Assert.Equal(Setting(x => x.ChartColorOn), png.GetPixel(X(margin, INSIDE, pixelPerMinute), above));
            Assert.Equal(Setting(x => x.ChartColorOff), png.GetPixel(X(margin, OUTSIDE, pixelPerMinute), below));
            Assert.NotEqual(Setting(x => x.ChartColorOff), png.GetPixel(X(margin, INSIDE, pixelPerMinute), below));
            Assert.NotEqual(Setting(x => x.ChartColorOn), png.GetPixel(X(margin, OUTSIDE, pixelPerMinute), above));
        }

        /// <summary>
        /// Takes the pixel column at the middle of the minute, e.g. minute 613 at one pixel per
        /// minute gives (int)(Left + 613.5).
        /// </summary>
        private static int X(Margin margin, int minute, double pixelPerMinute) => (int)(margin.Left + (minute + 0.5) * pixelPerMinute);

        /// <summary>
        /// Reads a colour string from the application settings and parses it so it can be compared
        /// with a PNG pixel.
        /// </summary>
        private static SKColor Setting(Func<IApplicationSettings, string> color) => SKColor.Parse(color(ApplicationContext.Instance.Settings));

        /// <summary>
        /// Gives the first minute of that day whose map value is 1, or -1 when the output is never
        /// on that day.
        /// </summary>
        private static int FirstOnMinute(int[,] map, int day) =>
            Enumerable.Range(0, map.GetLength(0)).Where(minute => map[minute, day] == 1).DefaultIfEmpty(-1).First();

        #endregion
    }
}
