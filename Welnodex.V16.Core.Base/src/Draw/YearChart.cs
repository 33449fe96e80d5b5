/*
 * Renders one channel's switching program for a whole year as a grid, with one row per day and
 * minutes across, and marks each day's sunrise and sunset. It also maps pointer positions back to
 * a date and minute. Draw reads the channel, year and optional zoom, sets the visible day and
 * minute window and computes the year's switching map. It then draws each visible row's non-off
 * runs over an off-colored plot. GetDateTime reverses the same scales, so it depends on the
 * DaysPerPixel, MinutesPerPixel and canvas size written by the last Draw.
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
    public class YearChart : AChartCreator, IChart
    {
        private const int RIGHT_MARGIN = 5;
        private const int TOP_MARGIN = 5;
        /// <summary>
        /// Upper bound for day rows; Draw lowers it when the map has fewer columns.
        /// </summary>
        private const int DAYS_IN_YEAR = 365;
        private const int MINUTES_OF_DAY = 1440;

        public static string Name => "YearChart";

        public double DaysPerPixel { get; private set; }
        public double MinutesPerPixel { get; private set; }
        public string ChartName => Name;
        public ZoomMode Zoom => ZoomMode.Both;
        public Margin ChartMargin { get; }

        /// <summary>
        /// Margins depend on the platform; Android gets the widest left margin.
        /// </summary>
        private readonly int BOTTOM_MARGIN = ApplicationContext.Instance.IsPlatformWindows()
            ? 25
            : OperatingSystem.IsAndroid() ? 50 : 35;

        private readonly int LEFT_MARGIN = ApplicationContext.Instance.IsPlatformWindows()
            ? 45
            : OperatingSystem.IsAndroid() ? 100 : 40;

        /// <summary>
        /// Inclusive day-row and minute windows; Draw resets them to the full year and day unless a
        /// zoom is active.
        /// </summary>
        private int _endDay = DAYS_IN_YEAR;
        private int _endMinute = 1439;
        private Point _canvasSize;
        private int _channel;
        private bool _isZoomed;
        private int _startDay;
        private int _startMinute;
        /// <summary>
        /// Only the Year part is used; it holds the current date until a Year parameter arrives.
        /// </summary>
        private DateTime _year;
        private DateTime _zoomEnd;
        private DateTime _zoomStart;
        /// <summary>
        /// Default colors; ValidateParameter replaces all four brushes with the configured chart
        /// colors on every call.
        /// </summary>
        private SolidBrush _brushAstro = new SolidBrush(new Color("Black"));
        private SolidBrush _brushOn = new SolidBrush(new Color("#00FF04"));
        private SolidBrush _brushOff = new SolidBrush(new Color("#FF0004"));
        private SolidBrush _brushRandom = new SolidBrush(new Color("#D3D3D3"));
        private readonly Font _fontAxisLabel = new Font("Segoe UI", 12);
        private readonly Pen _penBlack = new Pen(Colors.Black);
        public YearChart()
        {
            _channel = -1;
            _year = DateTime.Now;
            ChartMargin = new Margin { Top = TOP_MARGIN, Right = RIGHT_MARGIN, Bottom = BOTTOM_MARGIN, Left = LEFT_MARGIN };
            InitializeRequiredParameter();
        }

        public override void Draw(ICanvas canvas, Rect rect)
        {

            _canvasSize = new Point(rect.Width, rect.Height);

            if (ValidateParameter())
            {
                Brush ColorBackground = Brushes.LightGray;

                // Zoom sets both the visible day rows and the visible minutes; without zoom the
                // full range is restored on each draw.
                if (_isZoomed)
                {
                    SetStartAndEndDate(_zoomStart, _zoomEnd);
                }
                else
                {
                    _startDay = 0;
                    _endDay = DAYS_IN_YEAR;
                    _startMinute = 0;
                    _endMinute = 1439;
                }

                // The map always covers the whole selected year regardless of zoom, with days
                // indexed from 0 at January 1.
                int[,] _switchingMap = SwitchingMapCreator.CalculateMap(_channel, TimerProgram, TimerSettings
                    , new DateTime(_year.Year, 1, 1)
                    , new DateTime(_year.Year, 12, 31, 23, 59, 59)
                    , false);

                int LENGTH_OF_YEAR = _switchingMap.GetLength(1);

                // Clamps the last row to the map's last column, so a map with 365 columns ends at
                // index 364 instead of 365.
                if (_endDay > LENGTH_OF_YEAR - 1)
                {
                    _endDay = LENGTH_OF_YEAR - 1;
                }

                CanvasEx.FillRectangle(canvas, 0, 0, rect.Width, rect.Height, ColorBackground);
                // The plot is filled with the off color, so only on and random runs need to be
                // drawn afterwards.
                CanvasEx.FillRectangle(canvas, LEFT_MARGIN, TOP_MARGIN, rect.Width - LEFT_MARGIN - RIGHT_MARGIN, rect.Height - TOP_MARGIN - BOTTOM_MARGIN, _brushOff);
                CanvasEx.DrawRectangle(canvas, LEFT_MARGIN, TOP_MARGIN, rect.Width - LEFT_MARGIN - RIGHT_MARGIN, rect.Height - TOP_MARGIN - BOTTOM_MARGIN, _penBlack);

                double stepwidthMinute = (rect.Width - LEFT_MARGIN - RIGHT_MARGIN) / (double)(_endMinute - _startMinute + 1);
                double stepwidthDay = (rect.Height - TOP_MARGIN - BOTTOM_MARGIN) / (double)(_endDay - _startDay + 1);

                DaysPerPixel = 1d / stepwidthDay;
                MinutesPerPixel = 1d / stepwidthMinute;

                // X of minute 0, shifted left so _startMinute lands on LEFT_MARGIN; the time
                // labels use it.
                double xPositionStart = LEFT_MARGIN - _startMinute * stepwidthMinute;
                AstroHelper astroHelper = new AstroHelper(TimerSettings.Gps, TimerSettings.TimeZone);

                // Label density follows row height: above 30 px every day, above 10 every fifth
                // day, above 3 every tenth day, otherwise only a month number on the 15th.
                // Example: 365 rows in 700 px are about 1.9 px each, so only month labels appear.
                int stepLabelText = 30;
                if (stepwidthDay > 30)
                {
                    stepLabelText = 1;
                }
                else if (stepwidthDay > 10)
                {
                    stepLabelText = 5;
                }
                else if (stepwidthDay > 3)
                {
                    stepLabelText = 10;
                }

                for (int day = _startDay; day <= _endDay; day++)
                {
                    double xposTemp = LEFT_MARGIN;
                    // Rows stack from the top; each fill below is one pixel shorter than the row,
                    // leaving a separator.
                    double yPosition = TOP_MARGIN + (day - _startDay) * stepwidthDay;
                    double tempWidth = 0;

                    int oldValue = 0;
                    DateTime _dateTime = new DateTime(_year.Year, 1, 1).AddDays(day);
                    // Sunrise and sunset are compared with minute indices below, so they are used
                    // as minutes of the day.
                    int sunrise = astroHelper.CalculateSunrise(_dateTime, TimerSettings.DaylightSavingTime);
                    int sunset = astroHelper.CalculateSunset(_dateTime, TimerSettings.DaylightSavingTime);

                    // A line at the top of each month's first row separates the months.
                    if (_dateTime.Day == 1)
                    {
                        CanvasEx.DrawLine(canvas, new Point(LEFT_MARGIN, yPosition), new Point(rect.Width - RIGHT_MARGIN, yPosition), _penBlack);
                    }

                    int graphicOffsetX = 5;
                    int graphicOffsetY = 10;

                    if (stepLabelText >= 30)
                    {
                        if (_dateTime.Day == 15)
                        {
                            CanvasEx.DrawText(canvas, _dateTime.Month.ToString().PadLeft(2, '0'), new Point(graphicOffsetX, yPosition + graphicOffsetY), _fontAxisLabel, Brushes.Black);
                        }
                    }
                    else if (_dateTime.Day % stepLabelText == 0)
                    {
                        // Example: with stepLabelText 5, days 5, 10, … 30 get labels such as
                        // "03-05".
                        CanvasEx.DrawText(canvas, _dateTime.Month.ToString().PadLeft(2, '0') + "-" + _dateTime.Day.ToString().PadLeft(2, '0'), new Point(graphicOffsetX, yPosition + graphicOffsetY), _fontAxisLabel, Brushes.Black);
                    }

                    double sunrisePosition = 0;
                    double sunsetPosition = 0;

                    // Uses the same run-length scheme as the weekly chart, but only runs with a
                    // non-zero value are drawn, because off is already the background.
                    for (int minute = _startMinute; minute <= _endMinute; minute++)
                    {
                        if (_switchingMap[minute, day] != oldValue)
                        {
                            // tempWidth > 0 skips the empty initial run, and oldValue != 0 skips
                            // off runs.
                            if (tempWidth > 0 && oldValue != 0)
                            {
                                Brush color = (oldValue == 1) ? (Brush)_brushOn : _brushRandom;
                                // Height is one pixel less than the row, but at least 1 px when
                                // rows are very thin.
                                CanvasEx.FillRectangle(canvas, xposTemp, yPosition, tempWidth, Math.Max(stepwidthDay - 1, 1), color);
                            }

                            xposTemp = LEFT_MARGIN + (minute - _startMinute) * stepwidthMinute;
                            tempWidth = stepwidthMinute;
                        }
                        else
                        {
                            tempWidth += stepwidthMinute;
                        }

                        oldValue = _switchingMap[minute, day];

                        // Sunrise and sunset positions are recorded only when they fall inside the
                        // visible minute window; otherwise they stay 0.
                        if (minute == sunrise)
                        {
                            sunrisePosition = LEFT_MARGIN + (minute - _startMinute) * stepwidthMinute;
                        }
                        if (minute == sunset)
                        {
                            sunsetPosition = LEFT_MARGIN + (minute - _startMinute) * stepwidthMinute;
                        }
                    }

                    // Closes the row's last run, which no later change would flush.
                    if (oldValue != 0)
                    {
                        Brush colorDay = (oldValue == 1) ? (Brush)_brushOn : _brushRandom;
                        CanvasEx.FillRectangle(canvas, xposTemp, yPosition, tempWidth, Math.Max(stepwidthDay - 1, 1), colorDay);
                    }

                    // Zero means the event was outside the window; a found position is never zero
                    // because it is at least LEFT_MARGIN.
                    if (sunrisePosition != 0)
                    {
                        CanvasEx.FillRectangle(canvas, sunrisePosition, yPosition, 2, Math.Max(stepwidthDay - 1, 1), _brushAstro);
                    }

                    if (sunsetPosition != 0)
                    {
                        CanvasEx.FillRectangle(canvas, sunsetPosition, yPosition, 2, Math.Max(stepwidthDay - 1, 1), _brushAstro);
                    }
                }

                int graphicOffsetTopX = ApplicationContext.Instance.IsPlatformWindows() ? -18 : -35;
                int graphicOffsetTopY = ApplicationContext.Instance.IsPlatformWindows() ? -5 : -15;

                // Time labels follow the DrawChartHelper step in minutes, use HH:mm text and
                // appear only at positions strictly inside the plot.
                int maxLabelCount = DrawChartHelper.GetStep(stepwidthMinute);
                for (int minute = 0; minute < MINUTES_OF_DAY; minute++)
                {
                    if (minute % maxLabelCount == 0)
                    {
                        string text = (minute / 60).ToString().PadLeft(2, '0') + ":" + (minute % 60).ToString().PadLeft(2, '0');
                        int xPositionTemp = (int)(xPositionStart + minute * stepwidthMinute);

                        if (xPositionTemp > LEFT_MARGIN && xPositionTemp < rect.Width - RIGHT_MARGIN)
                        {
                            CanvasEx.DrawText(canvas, text, new Point(xPositionTemp + graphicOffsetTopX, rect.Height + graphicOffsetTopY), _fontAxisLabel, Brushes.Black);
                            CanvasEx.DrawLine(canvas, new Point(xPositionTemp, TOP_MARGIN), new Point(xPositionTemp, rect.Height - BOTTOM_MARGIN), _penBlack);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Converts a pointer position into the day and minute under it, counting from January 1
        /// plus the visible window's first day and minute. Returns new DateTime(0) outside the rows
        /// or minutes.
        /// </summary>
        public DateTime GetDateTime(double x, double y, Point sizeOfControl)
        {
            // An X of -1 means canvas coordinates; otherwise the position is scaled from the
            // control size to the size stored by Draw.
            if (sizeOfControl.X != -1)
            {
                x *= _canvasSize.X / sizeOfControl.X;
                y *= _canvasSize.Y / sizeOfControl.Y;
            }

            var date = new DateTime(_year.Year, 1, 1);
            date = date.Add(new TimeSpan(_startDay, 0, 0, 0));

            int value = -1;
            if (y - TOP_MARGIN >= 0)
            {
                // Example: DaysPerPixel 0.5 and y = 45 give 40 * 0.5 = 20 rows below _startDay.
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

            date = date.AddMinutes(_startMinute);
            value = -1;
            // The comparison is strict, so a pointer exactly on the left edge returns new
            // DateTime(0).
            if (x - LEFT_MARGIN > 0)
            {
                value = (int)((x - LEFT_MARGIN) * MinutesPerPixel);
            }

            if (value >= 0 && value <= _endMinute - _startMinute)
            {
                date = date.AddMinutes(value);
            }
            else
            {
                return new DateTime(0);
            }

            return date;
        }

        public int GetChannel(double x, double y)
        {
            return _channel;
        }

        private void InitializeRequiredParameter()
        {
            RequiredParameter = new List<ChartParameterType>
            {
                ChartParameterType.Channel,
                ChartParameterType.Year
            };
        }

        /// <summary>
        /// Reads the channel, year and zoom into fields and reports whether drawing can proceed;
        /// zoom dates are kept exactly as given.
        /// </summary>
        private bool ValidateParameter()
        {
            bool ok = false;
            if (TimerProgram != null && TimerSettings != null && Parameter != null)
            {
                object value;
                if (Parameter.Data.TryGetValue(ChartParameterType.Channel, out value))
                {
                    _channel = (int)value;
                }

                if (Parameter.Data.TryGetValue(ChartParameterType.Year, out value))
                {
                    _year = (DateTime)value;
                }

                if (Parameter.Data.TryGetValue(ChartParameterType.ZoomStart, out value))
                {
                    _zoomStart = (DateTime)value;
                    if (Parameter.Data.TryGetValue(ChartParameterType.ZoomEnd, out value))
                    {
                        _zoomEnd = (DateTime)value;
                        // Zoom needs both ends; a ZoomStart without a ZoomEnd keeps the previous
                        // _isZoomed.
                        _isZoomed = true;
                    }
                }
                else
                {
                    _isZoomed = false;
                }

                ok = true;
            }
            // The brushes are refreshed even when validation fails.
            _brushOn = new SolidBrush(new Color(ApplicationContext.Instance.Settings.ChartColorOn));
            _brushOff = new SolidBrush(new Color(ApplicationContext.Instance.Settings.ChartColorOff));
            _brushRandom = new SolidBrush(new Color(ApplicationContext.Instance.Settings.ChartColorRandom));
            _brushAstro = new SolidBrush(new Color(ApplicationContext.Instance.Settings.ChartColorAstro));
            return ok;
        }

        /// <summary>
        /// Orders two dates into an inclusive day-row range clamped to 0..365 and an inclusive
        /// minute range clamped to 0..1439, ignoring the year and seconds. Example: a start of 1
        /// March 08:00 and an end of 10 February 06:30 in a non-leap year give days 40..59 and
        /// minutes 390..480.
        /// </summary>
        private void SetStartAndEndDate(DateTime startDate, DateTime endDate)
        {
            // DayOfYear is 1-based, while row indices count from 0 at January 1.
            int startDayInYear = startDate.DayOfYear - 1;
            int endDayInYear = endDate.DayOfYear - 1;

            if (endDayInYear > startDayInYear)
            {
                _startDay = startDayInYear;
                _endDay = endDayInYear;
            }
            else
            {
                _startDay = endDayInYear;
                _endDay = startDayInYear;
            }

            _startDay = Math.Max(_startDay, 0);
            _endDay = Math.Min(_endDay, DAYS_IN_YEAR);

            int startTimeInMinutes = startDate.Hour * 60 + startDate.Minute;
            int endTimeInMinutes = endDate.Hour * 60 + endDate.Minute;
            if (endTimeInMinutes > startTimeInMinutes)
            {
                _startMinute = startTimeInMinutes;
                _endMinute = endTimeInMinutes;
            }
            else
            {
                _startMinute = endTimeInMinutes;
                _endMinute = startTimeInMinutes;
            }

            _startMinute = Math.Max(_startMinute, 0);
            _endMinute = Math.Min(_endMinute, MINUTES_OF_DAY - 1);
        }
    }
}
