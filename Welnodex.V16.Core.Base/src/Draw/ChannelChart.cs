using System;
using System.Collections.Generic;
using NGraphics;
using Welnodex.V16.Core.Base.Draw.Helper;
using Welnodex.V16.Core.Interfaces.Common;
using Welnodex.V16.Core.Interfaces.Helper;

namespace Welnodex.V16.Core.Base.Draw
{
    /// <summary>
    ///     Chart with channels.
    /// </summary>
    public class ChannelChart : AChartCreator, IChart
    {
        /// <summary>
        ///     Minutes of day.
        /// </summary>
        private const int MINUTES_OF_DAY = 1440;

        /// <summary>
        ///     Right margin of the chart.
        /// </summary>
        private const int RIGHT_MARGIN = 5;

        /// <summary>
        ///     Top margin of the chart.
        /// </summary>
        private const int TOP_MARGIN = 5;

        /// <summary>
        ///     Horizontal line width.
        /// </summary>
        private const int HORIZONTAL_LINE_WIDTH = 2;

        /// <summary>
        ///     Font to use for axis channel.
        /// </summary>
        private readonly Font _fontAxisChannelLabel = ApplicationContext.Instance.IsPlatformWindows()
            ? new Font("Segoe UI", 12)
            : new Font("Segoe UI", 11);

        /// <summary>
        ///     Font to use for axis.
        /// </summary>
        private readonly Font _fontAxisLabel = new Font("Segoe UI", 12);
        
        /// <summary>
        ///     Pen black.
        /// </summary>
        private readonly Pen _penBlack = new Pen(Colors.Black, 1);

        /// <summary>
        ///     Bottom margin of the chart. Windows needs less space than iOS.
        /// </summary>
        private readonly int BOTTOM_MARGIN = ApplicationContext.Instance.IsPlatformWindows() ? 25 : 50;

        /// <summary>
        ///     Left margin of the chart.
        /// </summary>
        private readonly int LEFT_MARGIN = ApplicationContext.Instance.IsPlatformWindows() ? 40 : 67;

        /// <summary>
        ///     Brush to use for background.
        /// </summary>
        private SolidBrush _brushBackground = new SolidBrush(new Color("White"));

        /// <summary>
        ///     Brush to use for off.
        /// </summary>
        private SolidBrush _brushOff = new SolidBrush(new Color("#FF0004"));

        /// <summary>
        ///     Brush to use for on.
        /// </summary>
        private SolidBrush _brushOn = new SolidBrush(new Color("#00FF04"));

        /// <summary>
        ///     Brush to use for random.
        /// </summary>
        private SolidBrush _brushRandom = new SolidBrush(new Color("#D3D3D3"));

        /// <summary>
        ///     Canvas size.
        /// </summary>
        private Point _canvasSize;

        /// <summary>
        ///     Number of channels.
        /// </summary>
        private int _channelCount;

        /// <summary>
        ///     End channel.
        /// </summary>
        private int _endChannel = -1;

        /// <summary>
        ///     End minute.
        /// </summary>
        private int _endMinute = 1439;

        /// <summary>
        ///     Current day.
        /// </summary>
        private DateTime _day;

        /// <summary>
        ///     End date.
        /// </summary>
        private DateTime _endDate;

        /// <summary>
        ///     Flag if zoomed.
        /// </summary>
        private bool _isZoomed;

        /// <summary>
        ///     Amount of seconds per pixel.
        /// </summary>
        private double _secondsPerPixel;

        /// <summary>
        ///     Start date.
        /// </summary>
        private DateTime _startDate;

        /// <summary>
        ///     Switching map.
        /// </summary>
        private Dictionary<int, int[,]> _switchingMap;

        /// <summary>
        ///     Flag if seconds will be used.
        /// </summary>
        private bool _useSeconds;

        /// <summary>
        ///     Zoom end.
        /// </summary>
        private DateTime _zoomEnd;

        /// <summary>
        ///     Zoom start.
        /// </summary>
        private DateTime _zoomStart;

        /// <summary>
        ///     Initializes a new instance of the <see cref="ChannelChart" /> class.
        /// </summary>
        public ChannelChart()
        {
            _channelCount = 1;
            _day = DateTime.Now;

            ChartMargin = new Margin {Top = TOP_MARGIN, Right = RIGHT_MARGIN, Bottom = BOTTOM_MARGIN, Left = LEFT_MARGIN};
            InitializeRequiredParameter();
        }

        /// <summary>
        ///     Gets the name.
        /// </summary>
        public static string Name => "ChannelChart";

        /// <summary>
        ///     Gets the start index of the channel.
        /// </summary>
        /// Needed to be legacy compatibel with old apps.
        public int StartChannel { get; }

        /// <summary>
        ///     Gets the start minute.
        /// </summary>
        public int StartMinute { get; private set; }

        /// <summary>
        ///     Gets the amount of channels per pixel.
        /// </summary>
        public double ChannelsPerPixel { get; private set; }

        /// <summary>
        ///     Gets the amount of minutes per pixel.
        /// </summary>
        public double MinutesPerPixel { get; private set; }

        #region Properties

        /// <summary>
        ///     Gets the name of the chart.
        /// </summary>
        public string ChartName => Name;

        /// <summary>
        ///     Gets the used zoom mode.
        /// </summary>
        public ZoomMode Zoom => ZoomMode.xAxis;

        /// <summary>
        ///     Gets the chart margin.
        /// </summary>
        public Margin ChartMargin { get; }

        #endregion

        /// <summary>
        ///     Draws the chart in the NGraphics canvas.
        /// </summary>
        /// <param name="canvas">Canvas to draw on.</param>
        /// <param name="rect">Rect of the canvas.</param>
        public override void Draw(ICanvas canvas, Rect rect)
        {
            _canvasSize = new Point(rect.Width, rect.Height);
            if (!ValidateParameter())
                return;

            var brushBackgroundChart = Brushes.LightGray;
            _endChannel = _channelCount - 1;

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

            var switchingMap = GetSwitchingMap();
            var y = 5;

            // widthPixel and heightPixel are pixels per minute and per channel inside the plot
            // area, which is inset by LEFT_MARGIN on the left, 5 on the right, 5 on top and
            // BOTTOM_MARGIN at the bottom. Example on Windows: an 880 px wide canvas showing a
            // full day gives (880 - 40 - 5) / 1440, about 0.58 px per minute.
            var widthPixel = (rect.Width - LEFT_MARGIN - 5) / (_endMinute - StartMinute + 1);
            var heightPixel =
                (rect.Height - 5 - BOTTOM_MARGIN) / (_endChannel - StartChannel + 1);

            var widthPixelSeconds = widthPixel / 60.0;

            MinutesPerPixel = 1.0 / widthPixel;
            ChannelsPerPixel = 1.0 / heightPixel;
            _secondsPerPixel = 1 / widthPixelSeconds;

            canvas.FillRectangle(0, 0, rect.Width, rect.Height, brushBackgroundChart);
            canvas.FillRectangle(LEFT_MARGIN, 5, rect.Width - LEFT_MARGIN - 5, rect.Height - 5 - BOTTOM_MARGIN,
                _brushBackground);
            canvas.DrawRectangle(LEFT_MARGIN, 5, rect.Width - LEFT_MARGIN - 5, rect.Height - 5 - BOTTOM_MARGIN,
                _penBlack, default);

            // xStart is where minute 0 would fall, so minute m is drawn at xStart + m *
            // widthPixel. When zoomed it lies left of the plot, and StartMinute lands exactly on
            // LEFT_MARGIN.
            var xStart = LEFT_MARGIN - (StartMinute * widthPixel);

            // First loop. We draw the x axis and all areas.
            for (var channel = StartChannel; channel <= _endChannel; channel++)
            {
                // The baseline of each channel row sits half a row above the row's bottom edge. On
                // bars drawn from this line, on and random go upward and off goes downward, each a
                // third of the row high.
                var yPosition = (int) (y - (rect.Height - 5 - BOTTOM_MARGIN) / 2 / (_endChannel - StartChannel + 1) +
                                       (channel - StartChannel + 1) *
                                       (rect.Height - 5 - BOTTOM_MARGIN) / (_endChannel - StartChannel + 1));

                const int xOffsetChannel = 5;
                const int yOffsetChannel = 5;
                var channelName = ApplicationContext.Instance.IsPlatformWindows()
                    ? $"CH {channel + 1}"
                    : $"CH{channel + 1}";
                canvas.DrawText(channelName, new Point(xOffsetChannel, yPosition + yOffsetChannel),
                    _fontAxisChannelLabel,
                    Brushes.Black);

                canvas.DrawLine(new Point(LEFT_MARGIN, yPosition), new Point(rect.Width - 5, yPosition),
                    _penBlack);

                double marginToDraw = LEFT_MARGIN;
                double lengthToDraw = 0;
                var stateToDraw = 0;
                if (!_useSeconds)
                    for (var minute = StartMinute; minute <= _endMinute; minute++)
                    {
                        // Run-length drawing: a bar is filled only when the state changes.
                        // stateToDraw starts at 0, so a leading off run is drawn as one bar once
                        // the first change is seen.
                        if (switchingMap[channel][minute, 0] != stateToDraw)
                        {
                            if (lengthToDraw > 0)
                            {
                                if (stateToDraw == 0)
                                {
                                    // Channel is off.
                                    canvas.FillRectangle(marginToDraw, yPosition, lengthToDraw, heightPixel / 3,
                                        _brushOff);
                                }
                                else
                                {
                                    // Channel is on or random.
                                    var brush = stateToDraw == 1 ? _brushOn : _brushRandom;
                                    canvas.FillRectangle(marginToDraw, yPosition - heightPixel / 3, lengthToDraw,
                                        heightPixel / 3, brush);
                                }
                            }

                            // The new run starts at the pixel of the minute whose state differs
                            // from the previous one.
                            marginToDraw = xStart + minute * widthPixel;
                            lengthToDraw = widthPixel;
                        }
                        else
                        {
                            lengthToDraw += widthPixel;
                        }

                        stateToDraw = switchingMap[channel][minute, 0];
                    }
                else
                    for (var index = 0; index < switchingMap[channel].GetLength(0); index++)
                    {
                        if (switchingMap[channel][index, 0] != stateToDraw)
                        {
                            if (lengthToDraw > 0)
                            {
                                if (stateToDraw == 0)
                                {
                                    // Channel is off.
                                    canvas.FillRectangle(marginToDraw, yPosition, lengthToDraw, heightPixel / 3,
                                        _brushOff);
                                }
                                else
                                {
                                    // Channel is on or random.
                                    var brush = stateToDraw == 1 ? _brushOn : _brushRandom;
                                    canvas.FillRectangle(marginToDraw, yPosition - heightPixel / 3, lengthToDraw,
                                        heightPixel / 3, brush);
                                }
                            }

                            // widthPixelSeconds is widthPixel / 60, so one index is one second.
                            // Example: 0.58 px per minute gives about 0.0097 px per second.
                            marginToDraw = LEFT_MARGIN + index * widthPixelSeconds;
                            lengthToDraw = widthPixelSeconds;
                        }
                        else
                        {
                            lengthToDraw += widthPixelSeconds;
                        }

                        stateToDraw = switchingMap[channel][index, 0];
                    }

                // Flushes the last run, which the loop never draws because no state change follows
                // it. This also draws a single off bar for a channel whose states are all 0.
                if (stateToDraw == 0)
                {
                    // Channel is off.
                    canvas.FillRectangle(marginToDraw, yPosition, lengthToDraw, heightPixel / 3, _brushOff);
                }
                else
                {
                    // Channel is on or random.
                    var brush = stateToDraw == 1 ? _brushOn : _brushRandom;

                    canvas.FillRectangle(marginToDraw, yPosition - heightPixel / 3, lengthToDraw, heightPixel / 3,
                        brush);
                }

                // skip name if it is default CH name
                if (ApplicationContext.Instance.IsPlatformWindows())
                {
                    // Only on Windows is a user-given channel name drawn inside the plot. A name
                    // that, with spaces removed, equals the default "CHn" is skipped because the
                    // left label already shows it.
                    var label = TimerSettings.Channels[channel].Name;
                    if (!label.Replace(" ", string.Empty).Equals($"CH{channel + 1}"))
                        canvas.DrawText(label, new Point(LEFT_MARGIN + 3, yPosition), _fontAxisLabel,
                            Brushes.Black);
                }
            }

            const int yOffsetAxis = 5;
            var xOffset = ApplicationContext.Instance.IsPlatformWindows() ? -18 : -35;
            var yOffset = ApplicationContext.Instance.IsPlatformWindows() ? -5 : -15;
            // The grid step in minutes depends on how many pixels one minute takes, so labels do
            // not overlap when zoomed out.
            var step = DrawChartHelper.GetStep(widthPixel);

            // Second loop for x axis. Needed to draw above the already drawn states.
            for (var minute = 0; minute < MINUTES_OF_DAY; minute++)
                if (minute % step == 0)
                {
                    var textAxis = (minute / 60).ToString().PadLeft(2, '0') + ":" +
                                   (minute % 60).ToString().PadLeft(2, '0');
                    var xPosition = (int) (xStart + minute * widthPixel);

                    if (xPosition > LEFT_MARGIN && xPosition < rect.Width - 5)
                    {
                        canvas.DrawText(textAxis, new Point(xPosition + xOffset, rect.Height + yOffset), _fontAxisLabel, Brushes.Black);
                        canvas.DrawLine(new Point(xPosition, yOffsetAxis), new Point(xPosition, rect.Height - BOTTOM_MARGIN),
                            _penBlack);
                    }
                }
        }

        /// <summary>
        ///     Gets the Date and time of the clicked point.
        /// </summary>
        /// <param name="x">X coordinate.</param>
        /// <param name="y">Y coordinate.</param>
        /// <param name="sizeOfControl">Total size of the control.</param>
        /// <returns>Date and time or 0 if no time was found.</returns>
        public DateTime GetDateTime(double x, double y, Point sizeOfControl)
        {
            // A control width of -1 means the coordinates are already in canvas units. Otherwise
            // they are scaled from control size to the size used in the last Draw call.
            if (Math.Abs(sizeOfControl.X - -1) > 0.0000001)
            {
                x = x * (_canvasSize.X / sizeOfControl.X);
                y = y * (_canvasSize.Y / sizeOfControl.Y);
            }

            // The result is built on the drawn day.
            var dayDate = _startDate.Date;

            // Correction for 5
            const int yOffset = 5;
            var relY = -1;
            if (y - yOffset >= 0)
                relY = (int) ((y - yOffset) * ChannelsPerPixel);

            // A point above or below the channel rows gives DateTime(0), with Ticks == 0, as the
            // "no time" marker. Callers must test for that value, not for null.
            if (relY < 0 || relY > _endChannel - StartChannel)
                return new DateTime(0);

            dayDate = dayDate.AddMinutes(StartMinute);

            var relX = -1;

            if (_useSeconds)
            {
                if (x - LEFT_MARGIN > 0)
                    relX = (int) ((x - LEFT_MARGIN) * _secondsPerPixel);

                // The upper bound is the zoom span in seconds, inclusive, so a click on the right
                // edge can give one second past the last minute.
                if (relX >= 0 && relX <= (_endMinute - StartMinute + 1) * 60)
                    dayDate = dayDate.AddSeconds(relX);
                else
                    return new DateTime(0);
            }
            else
            {
                if (x - LEFT_MARGIN > 0)
                    relX = (int) ((x - LEFT_MARGIN) * MinutesPerPixel);

                // relX is minutes from StartMinute. Example: x = LEFT_MARGIN + 58 with 0.58 px per
                // minute gives 100 minutes after StartMinute.
                if (relX >= 0 && relX <= _endMinute - StartMinute)
                    dayDate = dayDate.AddMinutes(relX);
                else
                    return new DateTime(0);
            }

            return dayDate;
        }

        /// <summary>
        ///     Gets the channel name of the clicked point. If no channel was found -1 is returned.
        /// </summary>
        /// <param name="x">X coordinate.</param>
        /// <param name="y">Y coordinate.</param>
        /// <returns>Channel name or 0 if no channel was found.</returns>
        public int GetChannel(double x, double y)
        {
            // Returns the zero-based row from the top, offset from StartChannel, or -1 when the
            // point lies outside the channel rows.
            var channel = 0;

            // Correction for 5
            const int yOffset = 5;
            var relY = -1;
            if (y - yOffset >= 0)
                relY = (int) ((y - yOffset) * ChannelsPerPixel);

            if (relY >= 0 && relY <= _endChannel - StartChannel)
                channel += relY;
            else
                channel = -1;

            return channel;
        }

        #region Helper

        /// <summary>
        ///     Use seconds or not.
        /// </summary>
        private void UseSecondsOrNot()
        {
            // The switching map must be rebuilt whenever its resolution changes, because seconds
            // maps and minutes maps have different lengths and index meanings.
            if (_isZoomed)
                if ((_zoomEnd.TimeOfDay - _zoomStart.TimeOfDay).TotalHours < 3)
                {
                    // We use seconds if the zoom is 3 hours or less. We need to invalidate the switching cache.
                    _switchingMap = null;
                    _useSeconds = true;
                    return;
                }

            // If we don't use the seconds anymore we need to invalidate the switching cache.
            if (_useSeconds)
                _switchingMap = null;

            _useSeconds = false;
        }

        /// <summary>
        ///     Gets the switching map. Returns the cached one if possible to speed up the drawing
        /// </summary>
        /// <returns>Switching map.</returns>
        private Dictionary<int, int[,]> GetSwitchingMap()
        {
            if (_useSeconds)
            {
                // The map is rebuilt on every draw, whatever the invalidation above does, so the
                // cache field only holds the map of the last draw.
                _switchingMap = new Dictionary<int, int[,]>();
                // Keys run from StartChannel to _endChannel. Draw indexes the map by the same
                // channel values, so both ranges must stay the same.
                for (var channel = StartChannel; channel <= _endChannel; channel++)
                    _switchingMap[channel] =
                        SwitchingMapCreator.CalculateMap(channel, TimerProgram, TimerSettings, _zoomStart, _zoomEnd,
                            _useSeconds);
            }
            else
            {
                _switchingMap = new Dictionary<int, int[,]>();
                for (var channel = StartChannel; channel <= _endChannel; channel++)
                    _switchingMap[channel] =
                        SwitchingMapCreator.CalculateMap(channel, TimerProgram, TimerSettings, _startDate, _endDate,
                            _useSeconds);
            }

            return _switchingMap;
        }

        /// <summary>
        ///     Initializes the required and optional parameter.
        ///     All types that don't have a default value need to be set in here. Only the date is required.
        /// </summary>
        private void InitializeRequiredParameter()
        {
            RequiredParameter = new List<ChartParameterType>
            {
                ChartParameterType.Day
            };
        }

        /// <summary>
        ///     Validates the required and optional parameter.
        /// </summary>
        /// <returns>Flag if the parameter are valid.</returns>
        private bool ValidateParameter()
        {
            var isValid = false;

            if (TimerProgram != null)
            {
                // TimerSettings is dereferenced here after only TimerProgram was checked for null.
                // With no channel list, one channel is assumed.
                _channelCount = TimerSettings.Channels?.Count ?? 1;

                if (Parameter.Data.TryGetValue(ChartParameterType.Day, out var dateTime))
                {
                    var oldStartDate = _startDate;

                    // Only the calendar day is kept. _endDate is the last second of that day,
                    // 23:59:59.
                    _startDate = ((DateTime) dateTime).Date;
                    _endDate = _startDate.AddHours(23).AddMinutes(59).AddSeconds(59);

                    // We need to invalidate the switching cache
                    if (oldStartDate != _startDate)
                        _switchingMap = null;
                }

                if (Parameter.Data.TryGetValue(ChartParameterType.ZoomStart, out dateTime))
                {
                    _zoomStart = (DateTime) dateTime;
                    // Zoom times keep only their clock time and are moved onto the chart day, so a
                    // zoom taken on another date still maps onto this day.
                    _zoomStart = new DateTime(_startDate.Year, _startDate.Month, _startDate.Day, _zoomStart.Hour,
                        _zoomStart.Minute, _zoomStart.Second);


                    if (Parameter.Data.TryGetValue(ChartParameterType.ZoomEnd, out dateTime))
                    {
                        _zoomEnd = (DateTime) dateTime;
                        _zoomEnd = new DateTime(_endDate.Year, _endDate.Month, _endDate.Day, _zoomEnd.Hour,
                            _zoomEnd.Minute,
                            _zoomEnd.Second);
                        // Zoom is on only when both a start and an end are given. A start without
                        // an end leaves _isZoomed unchanged from the previous call.
                        _isZoomed = true;
                    }
                }
                else
                {
                    _isZoomed = false;
                }

                // The brushes are rebuilt from the settings on every valid draw, so the colours
                // given at construction are used only until the first draw.
                _brushOn = new SolidBrush(new Color(ApplicationContext.Instance.Settings.ChartColorOn));
                _brushOff = new SolidBrush(new Color(ApplicationContext.Instance.Settings.ChartColorOff));
                _brushRandom = new SolidBrush(new Color(ApplicationContext.Instance.Settings.ChartColorRandom));
                _brushBackground =
                    new SolidBrush(new Color(ApplicationContext.Instance.Settings.ChartColorBackground));

                isValid = true;
            }

            return isValid;
        }

        /// <summary>
        ///     Sets the start and end date.
        /// </summary>
        /// <param name="startDate">Start date and time.</param>
        /// <param name="endDate">End date and time.</param>
        private void SetStartAndEndDate(DateTime startDate, DateTime endDate)
        {
            // Seconds are dropped, so the range is whole minutes from 0 to 1439. Example: 08:15:30
            // becomes 495.
            var totalStartMinutes = 60 * startDate.Hour + startDate.Minute;
            var totalEndMinutes = 60 * endDate.Hour + endDate.Minute;

            // Swapped times are reordered so StartMinute <= _endMinute. Equal times fall to the
            // else branch and give a one-minute range.
            if (totalEndMinutes > totalStartMinutes)
            {
                StartMinute = totalStartMinutes;
                _endMinute = totalEndMinutes;
            }
            else
            {
                StartMinute = totalEndMinutes;
                _endMinute = totalStartMinutes;
            }

            StartMinute = Math.Max(StartMinute, 0);
            _endMinute = Math.Min(_endMinute, 1439);
        }

        #endregion

        #region Explicit Private Interface members

        List<ChartParameterType> IChart.RequiredParameter
        {
            get => RequiredParameter;
            set => RequiredParameter = value;
        }

        ITimerProgram IChart.TimerProgram
        {
            get => TimerProgram;
            set => TimerProgram = value;
        }

        ITimerSettings IChart.TimerSettings
        {
            get => TimerSettings;
            set => TimerSettings = value;
        }

        ChartParameter IChart.Parameter
        {
            get => Parameter;
            set => Parameter = value;
        }

        #endregion
    }
}
