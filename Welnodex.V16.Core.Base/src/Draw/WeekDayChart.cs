/*
 * Renders one channel's switching program over a week as a grid, with one row per day and the
 * minutes of the day across, and maps pointer positions back to a date and time. Draw first reads
 * the channel, week and optional zoom from the parameter data. It then narrows the minute range,
 * decides whether to sample by seconds, fetches a switching map from SwitchingMapCreator and draws
 * each row as runs of equal values. GetDateTime reads the scales and canvas size that Draw stores,
 * so hit testing only works after a Draw.
 */
using System;
using System.Collections.Generic;
using Welnodex.V16.Core.Base.Astro;
using Welnodex.V16.Core.Base.Draw.Helper;
using Welnodex.V16.Core.Interfaces.Common;
using Welnodex.V16.Core.Interfaces.Helper;
using NGraphics;

namespace Welnodex.V16.Core.Base.Draw
{
    public class WeekdayChart : AChartCreator, IChart
    {
        private const int MINUTES_OF_DAY = 1440;
        private const int RIGHT_MARGIN = 5;
        private const int TOP_MARGIN = 5;
        private const int HORIZONTAL_LINE_WIDTH = 2;

        public static string Name => "WeekdayChart";
        /// <summary>
        /// _startDay is readonly and never assigned, so this adds zero days to the week's start
        /// date.
        /// </summary>
        public DateTime StartDate => _startDate.Add(new TimeSpan(_startDay, 0, 0, 0));
        public int StartMinute { get; private set; }
        public double DaysPerPixel { get; private set; }
        public double MinutesPerPixel { get; private set; }
        public string ChartName => Name;
        public ZoomMode Zoom => ZoomMode.xAxis;
        public Margin ChartMargin { get; }

        /// <summary>
        /// Bottom and left margins are larger off Windows; ChartMargin and every coordinate
        /// calculation use these values.
        /// </summary>
        private readonly int BOTTOM_MARGIN = ApplicationContext.Instance.IsPlatformWindows() ? 25 : 50;
        private readonly int LEFT_MARGIN = ApplicationContext.Instance.IsPlatformWindows() ? 40 : 60;
        private int _endMinute = 1439;
        /// <summary>
        /// Switching values indexed as [time slot, day]; 0 is drawn as off, 1 as on, and any other
        /// value with the random brush.
        /// </summary>
        private int[,] _switchingMap;
        /// <summary>
        /// Inclusive last day row, giving seven rows from _startDay 0 to 6.
        /// </summary>
        private readonly int _endDay = 6;
        private int _channel;
        private readonly int _startDay;
        private DateTime _startDate;
        private double _secondsPerPixel;
        private NGraphics.Point _canvasSize;
        private DateTime _endDate;
        private bool _isZoomed;
        /// <summary>
        /// True when a zoom spanning less than three hours makes Draw work per second instead of
        /// per minute.
        /// </summary>
        private bool _useSeconds;
        private DateTime _zoomStart;
        private DateTime _zoomEnd;
        /// <summary>
        /// Default colors; ValidateParameter replaces these brushes with the configured chart
        /// colors on every successful validation.
        /// </summary>
        private SolidBrush _brushOn = new SolidBrush(new Color("#00FF04"));
        private SolidBrush _brushOff = new SolidBrush(new Color("#FF0004"));
        private SolidBrush _brushRandom = new SolidBrush(new Color("#D3D3D3"));
        private SolidBrush _brushBackground = new SolidBrush(new Color("White"));
        private readonly Font _fontAxisLabel = new Font("Segoe UI", 12);
        private readonly Font _fontAxisDateLabel = new Font("Segoe UI", 11);
        private readonly Pen _penBlack = new Pen(Colors.Black);
        public WeekdayChart()
        {
            _channel = -1;
            ChartMargin = new Margin { Top = TOP_MARGIN, Right = RIGHT_MARGIN, Bottom = BOTTOM_MARGIN, Left = LEFT_MARGIN };
            InitializeRequiredParameter();
        }

        /// <summary>
        /// If validation fails (missing program, settings or parameter), nothing is drawn, not even
        /// the background.
        /// </summary>
        public override void Draw(ICanvas canvas, Rect rect)
        {
            _canvasSize = new NGraphics.Point(rect.Width, rect.Height);

            if (ValidateParameter())
            {
                Brush ColorBackground = Brushes.LightGray;

                if (_isZoomed)
                {
                    SetStartAndEndDate(_zoomStart, _zoomEnd);
                    UseSecondsOrNot();
                }
                else
                {
                    SetStartAndEndDate(_startDate, _endDate);
                    UseSecondsOrNot();
                }

                // This local variable shadows the field; GetSwitchingMap recalculates the map on
                // every Draw and also stores it in the field.
                int[,] _switchingMap = GetSwitchingMap();

                // Plot width divided by the number of visible minutes. Example: a 960 px plot over
                // the full day 0..1439 gives 960 / 1440 ≈ 0.667 px per minute, so MinutesPerPixel
                // is 1.5.
                double stepwidthMinute = (rect.Width - LEFT_MARGIN - RIGHT_MARGIN) / (double)(_endMinute - StartMinute + 1);
                double stepwidthDay = (rect.Height - TOP_MARGIN - BOTTOM_MARGIN) / (double)(_endDay - _startDay + 1);
                double stepwidthSecond = stepwidthMinute / 60.0;
                MinutesPerPixel = 1d / stepwidthMinute;
                DaysPerPixel = 1d / stepwidthDay;
                _secondsPerPixel = 1d / stepwidthSecond;

                CanvasEx.FillRectangle(canvas, 0, 0, rect.Width, rect.Height, ColorBackground);
                CanvasEx.FillRectangle(canvas, LEFT_MARGIN, TOP_MARGIN, rect.Width - LEFT_MARGIN - RIGHT_MARGIN, rect.Height - TOP_MARGIN - BOTTOM_MARGIN, _brushBackground);
                CanvasEx.DrawRectangle(canvas, LEFT_MARGIN, TOP_MARGIN, rect.Width - LEFT_MARGIN - RIGHT_MARGIN, rect.Height - TOP_MARGIN - BOTTOM_MARGIN, _penBlack);

                int graphicOffsetX = 5;
                int graphicOffsetY = ApplicationContext.Instance.IsPlatformWindows() ? 0 : -5;
                int textDateOffsetY = ApplicationContext.Instance.IsPlatformWindows() ? 15 : 30;
                string[] shortCutStrings = GetWeekDayShortCutStrings();

                // X of minute 0, shifted left by StartMinute so the first visible minute lands on
                // LEFT_MARGIN; when zoomed it lies left of the plot.
                double xPosition = LEFT_MARGIN - StartMinute * stepwidthMinute;
                for (int day = _startDay; day <= _endDay; day++)
                {
                    // LEFT_MARGIN equals xPosition + StartMinute * stepwidthMinute, so a leading
                    // run that matches the initial oldValue 0 starts at the right place.
                    double xposTemp = LEFT_MARGIN;
                    // Equals TOP_MARGIN + (row + 0.5) * row height, truncated, which is the
                    // vertical middle of the row. Example: a plot height of 350 with seven rows
                    // gives 50 px rows; day 0 gives 5 - 25 + 50 = 30, the center of 5..55.
                    double yPosition = (int)(TOP_MARGIN - (rect.Height - TOP_MARGIN - BOTTOM_MARGIN) / 2.0 / (_endDay - _startDay + 1) + (day - _startDay + 1) * (rect.Height - TOP_MARGIN - BOTTOM_MARGIN) / (double)(_endDay - _startDay + 1));
                    double tempWidth = 0;
                    int oldValue = 0;
                    // The row index is shifted by the timer's first day of week before picking the
                    // Sunday-first abbreviation.
                    string textDayOfWeek = shortCutStrings[GetDayOfWeekByIndex(day)];

                    CanvasEx.DrawText(canvas, textDayOfWeek, new Point(graphicOffsetX, yPosition + graphicOffsetY), _fontAxisLabel, Brushes.Black);
                    // Windows shows day and month; other platforms show only the day number.
                    string entryDate = ApplicationContext.Instance.IsPlatformWindows() ? GetDateByDay(day).ToString("dd.MM") : GetDateByDay(day).ToString("dd.");
                    CanvasEx.DrawText(canvas, entryDate, new Point(graphicOffsetX, yPosition + graphicOffsetY + textDateOffsetY), _fontAxisDateLabel, Brushes.Black);

                    // Baseline of the row: off runs hang below it and on and random runs sit above
                    // it, each a third of the row height.
                    CanvasEx.DrawLine(canvas, new Point(LEFT_MARGIN, yPosition), new Point(rect.Width - RIGHT_MARGIN, yPosition), _penBlack);

                    if (!_useSeconds)
                    {
                        // Run-length drawing: consecutive minutes with the same value grow
                        // tempWidth. A change flushes the finished run and starts a new one at the
                        // current minute, so one rectangle is drawn per run instead of per minute.
                        // This branch indexes the map by the absolute day.
                        for (int minute = StartMinute; minute <= _endMinute; minute++)
                        {
                            if (_switchingMap[minute, day] != oldValue)
                            {
                                // tempWidth is zero before the first change, so the initial empty
                                // placeholder run is never drawn.
                                if (tempWidth > 0)
                                {
                                    if (oldValue == 0)
                                    {
                                        CanvasEx.FillRectangle(canvas, xposTemp, yPosition, tempWidth, stepwidthDay / 3.0, _brushOff);
                                    }
                                    else
                                    {
                                        Brush color = (oldValue == 1) ? (Brush)_brushOn : _brushRandom;
                                        CanvasEx.FillRectangle(canvas, xposTemp, yPosition - stepwidthDay / 3.0, tempWidth, stepwidthDay / 3.0, color);
                                    }
                                }

                                xposTemp = xPosition + minute * stepwidthMinute;
                                tempWidth = stepwidthMinute;
                            }
                            else
                            {
                                tempWidth += stepwidthMinute;
                            }

                            oldValue = _switchingMap[minute, day];
                        }
                    }
                    else
                    {
                        // Seconds mode walks every entry of the map's first dimension and places
                        // entry n at LEFT_MARGIN + n * stepwidthSecond. It indexes days relative
                        // to _startDay, and the bounds checks skip days beyond the map's second
                        // dimension.
                        for (int second = 0; second < _switchingMap.GetLength(0); second++)
                        {
                            if ((day - _startDay) < _switchingMap.GetLength(1) && _switchingMap[second, day - _startDay] != oldValue)
                            {
                                if (tempWidth > 0)
                                {
                                    if (oldValue == 0)
                                    {
                                        CanvasEx.FillRectangle(canvas, xposTemp, yPosition, tempWidth, stepwidthDay / 3.0, _brushOff);
                                    }
                                    else
                                    {
                                        Brush color = (oldValue == 1) ? (Brush)_brushOn : _brushRandom;
                                        CanvasEx.FillRectangle(canvas, xposTemp, yPosition - stepwidthDay / 3.0, tempWidth, stepwidthDay / 3.0, color);
                                    }
                                }

                                xposTemp = LEFT_MARGIN + second * stepwidthSecond;
                                tempWidth = stepwidthSecond;
                            }
                            else if ((day - _startDay) < _switchingMap.GetLength(1))
                            {
                                tempWidth += stepwidthSecond;
                            }

                            if ((day - _startDay) < _switchingMap.GetLength(1))
                            {
                                oldValue = _switchingMap[second, day - _startDay];
                            }
                        }
                    }

                    // Flushes the row's last open run, which the loop never closes because no
                    // further change follows.
                    if (oldValue == 0)
                    {
                        CanvasEx.FillRectangle(canvas, xposTemp, yPosition, tempWidth, stepwidthDay / 3.0, _brushOff);
                    }
                    else
                    {
                        Brush color = (oldValue == 1) ? (Brush)_brushOn : _brushRandom;
                        CanvasEx.FillRectangle(canvas, xposTemp, yPosition - stepwidthDay / 3.0, tempWidth, stepwidthDay / 3.0, color);
                    }
                }

                // Offsets for the time labels under the plot; the values differ per platform to
                // match the larger margins.
                graphicOffsetX = ApplicationContext.Instance.IsPlatformWindows() ? -18 : -35;
                graphicOffsetY = ApplicationContext.Instance.IsPlatformWindows() ? -5 : -15;

                // Label interval in minutes, chosen by DrawChartHelper from the pixel width of one
                // minute.
                int maxLabelCount = DrawChartHelper.GetStep(stepwidthMinute);

                for (int minute = 0; minute < MINUTES_OF_DAY; minute++)
                {
                    if (minute % maxLabelCount == 0)
                    {
                        // Formats the minute as hours and minutes, so 90 becomes "01:30".
                        string text = (minute / 60).ToString().PadLeft(2, '0') + ":" + (minute % 60).ToString().PadLeft(2, '0');
                        int xPositionTemp = (int)(xPosition + minute * stepwidthMinute);

                        // Labels and grid lines are drawn only strictly inside the plot, which
                        // also drops minutes scrolled out by a zoom.
                        if (xPositionTemp > LEFT_MARGIN && xPositionTemp < rect.Width - RIGHT_MARGIN)
                        {
                            CanvasEx.DrawText(canvas, text, new Point(xPositionTemp + graphicOffsetX, rect.Height + graphicOffsetY), _fontAxisLabel, Brushes.Black);
                            CanvasEx.DrawLine(canvas, new Point(xPositionTemp, TOP_MARGIN), new Point(xPositionTemp, rect.Height - BOTTOM_MARGIN), _penBlack);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Converts a pointer position into the date and minute (or second) under it. Returns new
        /// DateTime(0) when the point lies outside the rows or the time range.
        /// </summary>
        public DateTime GetDateTime(double x, double y, NGraphics.Point sizeOfControl)
        {
            // An X of -1 means the coordinates are already in canvas units; otherwise they are
            // scaled from the control size to the size stored by the last Draw.
            if (sizeOfControl.X != -1)
            {
                x *= _canvasSize.X / sizeOfControl.X;
                y *= _canvasSize.Y / sizeOfControl.Y;
            }

            // Both additions use _startDay, which stays 0, so the date starts at the beginning of
            // the displayed week.
            DateTime date = _startDate.Date.Add(new TimeSpan(_startDay, 0, 0, 0));
            date = date.Add(new TimeSpan(_startDay, 0, 0, 0));
            int value = -1;
            if (y - TOP_MARGIN >= 0)
            {
                // Row under the pointer. Example: DaysPerPixel 1/50 and y = 130 give 125 / 50 =
                // 2.5, truncated to row 2, the third day.
                value = (int)((y - TOP_MARGIN) * DaysPerPixel);
            }
            if (value >= 0 && value <= _endDay - _startDay)
            {
                date = date.Add(new TimeSpan(value, 0, 0, 0));
            }
            else
            {
                return new DateTime(0);
            }

            // Horizontal offsets count from the first visible minute, so that minute is added
            // first.
            date = date.AddMinutes(StartMinute);
            value = -1;
            if (_useSeconds)
            {
                if (x - LEFT_MARGIN > 0)
                {
                    value = (int)((x - LEFT_MARGIN) * _secondsPerPixel);
                }
                // Allows (range + 1) * 60 seconds, one minute's worth past the last minute,
                // matching the width the row covers.
                if (value >= 0 && value <= (_endMinute - StartMinute + 1) * 60)
                {
                    date = date.AddSeconds(value);
                }
                else
                {
                    return new DateTime(0);
                }
            }
            else
            {
                // The comparison is strict, so a pointer exactly on the left edge yields new
                // DateTime(0).
                if (x - LEFT_MARGIN > 0)
                {
                    value = (int)((x - LEFT_MARGIN) * MinutesPerPixel);
                }
                if (value >= 0 && value <= _endMinute - StartMinute)
                {
                    date = date.AddMinutes(value);
                }
                else
                {
                    return new DateTime(0);
                }

            }
            return date;
        }

        public int GetChannel(double x, double y)
        {
            // Returns the chart's single channel; the position is not used.
            return _channel;
        }

        private DateTime GetDateByDay(int day)
        {
            DateTime date = _startDate;
            return date.AddDays(day);
        }

        private int GetDayOfWeekByIndex(int day)
        {
            // Example: FirstDayOfWeek 1 and row 0 give index 1, "Mo"; row 6 gives 7 % 7 = 0,
            // Sunday.
            return ((day + DataManager.Instance.SelectedTimer.TimerSettings.FirstDayOfWeek) % 7);
        }

        private string[] GetWeekDayShortCutStrings()
        {
            // German abbreviations only for the de-DE culture name, English otherwise; both arrays
            // start with Sunday at index 0.
            return ApplicationContext.Instance.Settings.Language.TextInfo.CultureName.Equals("de-DE") ? new[] {"So", "Mo", "Di", "Mi", "Do", "Fr", "Sa"} : new[] {"Su", "Mo", "Tu", "We", "Th", "Fr", "Sa"};
        }

        /// <summary>
        /// Picks seconds mode only for a zoom whose time-of-day span is under three hours; Duration
        /// makes the order of the ends irrelevant. Example: 10:00 to 12:30 is 2.5 h and switches to
        /// seconds. The stored map is cleared when entering or leaving seconds mode.
        /// </summary>
        private void UseSecondsOrNot()
        {
            if (_isZoomed)
            {
                if ((_zoomEnd.TimeOfDay - _zoomStart.TimeOfDay).Duration().TotalHours < 3)
                {
                    _switchingMap = null;
                    _useSeconds = true;
                    return;
                }
            }
            if (_useSeconds)
            {
                _switchingMap = null;
            }

            _useSeconds = false;
        }

        /// <summary>
        /// Recomputes the map on every call; seconds mode covers only the zoom window, and minute
        /// mode covers the whole week range.
        /// </summary>
        private int[,] GetSwitchingMap()
        {
            if (_useSeconds)
            {
                _switchingMap = SwitchingMapCreator.CalculateMap(_channel, TimerProgram, TimerSettings, _zoomStart, _zoomEnd, true);
            }
            else
            {
                _switchingMap = SwitchingMapCreator.CalculateMap(_channel, TimerProgram, TimerSettings, _startDate, _endDate, false);
            }
            return _switchingMap;
        }

        private void InitializeRequiredParameter()
        {
            RequiredParameter = new List<ChartParameterType>
            {
                ChartParameterType.Channel,
                ChartParameterType.Week
            };
        }

        /// <summary>
        /// Reads the chart parameters into fields and reports whether drawing can proceed. The Week
        /// entry must be handled before the zoom entries, because those borrow its start and end
        /// dates.
        /// </summary>
        private bool ValidateParameter()
        {
            bool ok = false;
            if (TimerProgram != null && TimerSettings != null && Parameter != null)
            {
                object value;
                if (Parameter.Data.TryGetValue(ChartParameterType.Channel, out value))
                {
                    int oldChannel = _channel;
                    _channel = (int)value;
                    // A changed channel clears the stored map; a changed week below does the same.
                    if (oldChannel != _channel)
                    {
                        _switchingMap = null;
                    }
                }

                if (Parameter.Data.TryGetValue(ChartParameterType.Week, out value))
                {
                    DateTime oldDate = _startDate;
                    _startDate = ((DateTime)value).Date;
                    // End of the range is seven days after the start at 23:59:59. Example: a start
                    // on day D gives day D+7 at 23:59:59.
                    _endDate = _startDate.AddDays(7).AddHours(23).AddMinutes(59).AddSeconds(59);
                    if (oldDate != _startDate)
                    {
                        _switchingMap = null;
                    }
                }

                if (Parameter.Data.TryGetValue(ChartParameterType.ZoomStart, out value))
                {
                    _zoomStart = (DateTime)value;
                    // Keeps only the time of the zoom start and moves it onto the week's first
                    // date; the zoom end is moved onto the range's end date the same way.
                    _zoomStart = new DateTime(_startDate.Year, _startDate.Month, _startDate.Day, _zoomStart.Hour, _zoomStart.Minute, _zoomStart.Second);

                    if (Parameter.Data.TryGetValue(ChartParameterType.ZoomEnd, out value))
                    {
                        _zoomEnd = (DateTime)value;
                        _zoomEnd = new DateTime(_endDate.Year, _endDate.Month, _endDate.Day, _zoomEnd.Hour, _zoomEnd.Minute, _zoomEnd.Second);
                        // Zoom becomes active only when both ends are present; a ZoomStart without
                        // a ZoomEnd leaves _isZoomed as it was.
                        _isZoomed = true;
                    }
                }
                else
                {
                    _isZoomed = false;
                }

                _brushOn = new SolidBrush(new Color(ApplicationContext.Instance.Settings.ChartColorOn));
                _brushOff = new SolidBrush(new Color(ApplicationContext.Instance.Settings.ChartColorOff));
                _brushRandom = new SolidBrush(new Color(ApplicationContext.Instance.Settings.ChartColorRandom));
                _brushBackground = new SolidBrush(new Color(ApplicationContext.Instance.Settings.ChartColorBackground));

                ok = true;
            }
            return ok;
        }

        /// <summary>
        /// Turns two times into an ordered, inclusive minute range clamped to 0..1439, ignoring
        /// seconds. Example: 14:30 and 09:15 give StartMinute 555 and _endMinute 870. Equal times
        /// give a one-minute range.
        /// </summary>
        private void SetStartAndEndDate(DateTime startDate, DateTime endDate)
        {
            int startTimeInMinutes = startDate.Hour * 60 + startDate.Minute;
            int endTimeInMinutes = endDate.Hour * 60 + endDate.Minute;
            if (endTimeInMinutes > startTimeInMinutes)
            {
                StartMinute = startTimeInMinutes;
                _endMinute = endTimeInMinutes;
            }
            else
            {
                StartMinute = endTimeInMinutes;
                _endMinute = startTimeInMinutes;
            }

            StartMinute = Math.Max(StartMinute, 0);
            _endMinute = Math.Min(_endMinute, MINUTES_OF_DAY - 1);
        }
    }
}
