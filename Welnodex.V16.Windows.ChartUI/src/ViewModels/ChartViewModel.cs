/*
 * Backs one chart view: it resolves the named IChart, feeds it the selected timer's program and
 * settings, and renders it into a PNG-backed BitmapImage that is drawn again each time ChartImage
 * is read. Changes to year, week, day, channel, zoom or locale only raise a ChartImage
 * notification. The drawing happens in GeneratePng, which first builds a ChartParameter from the
 * required-parameter flags and the zoom window. Zoom and pan keep _zoomStart and _zoomEnd inside
 * the day-of-year and time-of-day bounds that SetMinMaxDate derives from the chosen period. Timer
 * changes that arrive while another tab is shown wait until the chart tab is selected again.
 */
using Welnodex.V16.Core.Interfaces.Common;
using Welnodex.V16.Core.Interfaces.Helper;
using Welnodex.V16.Core.Interfaces.Services;
using Welnodex.V16.Windows.ChartUI.Controller;
using Welnodex.V16.Windows.ChartUI.Helper;
using Welnodex.V16.Windows.PresentationUtility.BaseClass;
using Welnodex.V16.Windows.PresentationUtility.Events;
using Welnodex.V16.Windows.PresentationUtility.Localization;
using Welnodex.V16.Windows.PresentationUtility.Localization.Service;
using NGraphics;
using Prism.Commands;
using Prism.Events;
using Prism.Regions;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Unity;
using Rect = NGraphics.Rect;
using Size = NGraphics.Size;
using Point = System.Windows.Point;

namespace Welnodex.V16.Windows.ChartUI.ViewModels
{
    public class ChartViewModel : ViewModelBase, INavigationAware
    {
        #region Properties, Indexers

        private const int SECONDS_OF_DAY = 86400;
        private readonly string _chartName;
        private readonly IChart _chart;

        /// <summary>
        /// Store the channel (after validation) which should be printed
        /// </summary>
        private int _selectedChannelId;

        /// <summary>
        /// Returns the name the view model was built with, which is also the key of the resolved
        /// IChart registration.
        /// </summary>
        public string ViewName
        { get { return _chartName; } }

        /// <summary>
        /// Builds a new collection from the selected timer's channels on every read, so bindings
        /// get a fresh list after each Channels notification. It is null while no timer or no
        /// settings are selected, and empty when the settings hold no channel list.
        /// </summary>
        public ObservableCollection<string> Channels
        {
            get
            {
                if (_dataService.SelectedTimer?.TimerSettings != null)
                    return GenerateChannelNameList(_dataService.SelectedTimer.TimerSettings.Channels);
                else
                    return null;
            }
        }

        public int SelectedChannelId
        {
            get { return _selectedChannelId; }
            // A value of -1 leaves the stored channel unchanged, yet ChartImage is raised in both
            // cases, so the chart redraws with the channel stored last.
            set
            {
                if (value != -1)
                    _selectedChannelId = value;
                NotifyPropertyChanged(nameof(ChartImage));
            }
        }

        /// <summary>
        /// Exposes the process-wide list that Module fills at start-up, so all chart view models
        /// bind to the same entries.
        /// </summary>
        public ObservableCollection<Chart> ListOfCharts
        { get { return ChartList.Instance.ListOfCharts; } }

        private DateTime _year = DateTime.Now;
        private DateTime _week = DateTime.Now;
        private DateTime _day = DateTime.Now;

        public DateTime Year
        {
            get { return _year; }
            set
            {
                _year = value;
                NotifyPropertyChanged(nameof(Year));
                NotifyPropertyChanged("ChartImage");
            }
        }
        /// <summary>
        /// Any day may be stored here; PrepareChartParameter moves the field back to the timer's
        /// first day of week when the chart is drawn.
        /// </summary>
        public DateTime Week
        {
            get { return _week; }
            set
            {
                _week = value;
                NotifyPropertyChanged(nameof(Week));
                NotifyPropertyChanged("ChartImage");
            }
        }
        public DateTime Day
        {
            get { return _day; }
            set
            {
                _day = value;
                NotifyPropertyChanged(nameof(Day));
                NotifyPropertyChanged("ChartImage");
            }
        }

        /// <summary>
        /// Set by PrepareChartParameter while zoomed, without a change notification, so readers see
        /// the value from the last draw.
        /// </summary>
        public bool ShowSeconds { get; set; }
        /// <summary>
        /// Size the chart is rendered at; while either is zero or less, GeneratePng returns null
        /// and ChartImage is null.
        /// </summary>
        public double ChartWidth { get; set; }
        public double ChartHeight { get; set; }
        public Margin ChartMargin
        {
            get { return _chart.ChartMargin; }
        }

        /// <summary>
        /// Renders the chart anew on every read, so each ChartImage notification costs one full
        /// draw and PNG encoding.
        /// </summary>
        public BitmapImage ChartImage
        { get { return GenerateImage(); } }

        public ICommand ShowChartCommand
        {
            get { return _showChartCommand ?? (_showChartCommand = new DelegateCommand<object>(ShowChart)); }
        }
        public ICommand PrintChartCommand
        {
            get { return _printChartCommand ?? (_printChartCommand = new DelegateCommand<object>(PrintChart)); }
        }

        public bool IsZoomed { get; set; }
        public ZoomMode ZoomMode { get; }
        /// <summary>
        /// These flags mirror the chart's RequiredParameter list and decide which entries
        /// PrepareChartParameter adds.
        /// </summary>
        public bool IsChannelRequired { get; set; }
        public bool IsYearRequired { get; set; }
        public bool IsWeekRequired { get; set; }
        public bool IsDayRequired { get; set; }
        public bool IsDateRangeRequired { get; set; }
        #endregion

        #region Events
        public delegate void UpdateComboboxEvent();
        /// <summary>
        /// Raised at the end of UpdateProperties, after Channels and ChartImage have been notified,
        /// so handlers see the new channel list.
        /// </summary>
        public event UpdateComboboxEvent UpdateCombobox;
        #endregion

        #region Fields
        private readonly IUnityContainer _container;
        private readonly IDataService _dataService;

        // mode of the tab selection
        private bool _isTabSelected = false;
        // if content has changed, update on new selection
        private bool _contentChanged = false;

        /// <summary>
        /// Period bounds from SetMinMaxDate that limit zooming and panning; they keep their default
        /// until the first draw with a period flag set.
        /// </summary>
        private DateTime _minDate;
        private DateTime _maxDate;
        /// <summary>
        /// Current zoom window. A value in year 1, the DateTime default, means no window is set
        /// yet, which ZoomIn checks before narrowing.
        /// </summary>
        private DateTime _zoomStart;
        private DateTime _zoomEnd;

        private ICommand _showChartCommand;
        private ICommand _printChartCommand;

        #endregion

        #region Ctor
        /// <summary>
        /// chartName picks the named IChart registration, with "YearChart" as the default. If no
        /// timer is selected yet, the chart gets its program and settings later from
        /// UpdateProperties.
        /// </summary>
        public ChartViewModel(IUnityContainer container, IDataService dataService, IEventAggregator eventAggregator, string chartName = "YearChart")
        {
            _container = container;
            _dataService = dataService;
            _chartName = chartName;

            _chart = _container.Resolve<IChart>(_chartName); // set the start-chart to year-chart (only public constructor)
            
            if (_dataService.SelectedTimer != null)
            {
                _chart.TimerSettings = _dataService.SelectedTimer.TimerSettings;
                _chart.TimerProgram = _dataService.SelectedTimer.TimerProgram;
            }

            // The flags must be set before the first draw, since PrepareChartParameter reads them
            // to build each parameter set.
            AnalyzeChartParameter(_chart.RequiredParameter);
            ZoomMode = _chart.Zoom;

            IsZoomed = false;
            ShowSeconds = false;

            // Timer changes, language changes and tab switches each lead to a redraw; timer
            // changes are deferred while the chart tab is hidden.
            _dataService.PropertyChanged += OnDataServicePropertyChanged;
            ResourceManagerService.LanguageChanged += OnLocaleChanged;

            eventAggregator.GetEvent<TabSelectionChangedEvent>().Subscribe(OnTabSelectionChanged);
        }

        #endregion

        #region Public Methods
        /// <summary>
        /// Only raises the notification; the redraw happens when a binding reads ChartImage.
        /// </summary>
        internal void UpdateImage()
        { NotifyPropertyChanged(nameof(ChartImage)); }

        #endregion

        #region Private Methods

        /// <summary>
        /// Converts the channels of the timer to a list of names for the combobox
        /// </summary>
        /// <returns></returns>
        private ObservableCollection<string> GenerateChannelNameList(ObservableCollection<IChannel> channels)
        {
            var result = new ObservableCollection<string>();
            if (channels == null)
                return result;

            foreach (var channel in channels)
            {
                result.Add(channel.Name);
            }
            return result;
        }

        private BitmapImage GenerateImage()
        {
            BitmapImage image = null;
            // With no stream (no size or no timer program yet), the image stays null rather than
            // becoming an empty bitmap.
            Stream stream = GeneratePng();
            if (stream != null)
            {
                image = new BitmapImage();
                image.BeginInit();
                image.StreamSource = stream;
                image.EndInit();
            }
            return image;
        }

        /// <summary>
        /// Draws the chart at ChartWidth x ChartHeight and returns it as PNG, read from the start.
        /// </summary>
        internal Stream GeneratePng()
        {
            Stream stream = null;
            // Both sizes must be positive and a timer program must be present; otherwise null is
            // returned and the chart is left untouched.
            if (ChartWidth > 0 && ChartHeight > 0)
            {
                if (_dataService.SelectedTimer?.TimerProgram != null)
                {
                    var canvas = Platforms.Current.CreateImageCanvas(new Size(ChartWidth, ChartHeight));
                    var parameter = PrepareChartParameter();

                    // Fresh parameters are built and assigned on each draw, so any change to
                    // period, channel or zoom since the last draw is carried over.
                    _chart.Parameter = parameter;
                    _chart.Draw(canvas, new Rect(new Size(ChartWidth, ChartHeight)));

                    stream = new MemoryStream();
                    canvas.GetImage().SaveAsPng(stream);
                    // Rewinds the stream so the reader starts at the PNG header instead of the end
                    // of the written data.
                    stream.Position = 0;
                }
            }
            return stream;
        }

        /// <summary>
        /// collect all necessary chart parameters to plot the switch history
        /// </summary>
        private ChartParameter PrepareChartParameter()
        {
            // One entry is added per required flag, and SetMinMaxDate runs after each period
            // entry. Because SetMinMaxDate checks every flag itself, the bounds come from the last
            // applicable period, e.g. Day over Week.
            var parameter = new ChartParameter();

            if (IsChannelRequired)
            {
                parameter.Add(ChartParameterType.Channel, _selectedChannelId);
            }

            if (IsYearRequired)
            {
                parameter.Add(ChartParameterType.Year, _year);
                SetMinMaxDate();
            }

            if (IsWeekRequired)
            {
                // Find First Day Of Week
                while ((int)_week.DayOfWeek != _dataService.SelectedTimer.TimerSettings.FirstDayOfWeek)
                    _week = _week.AddDays(-1);

                // The loop above moves _week back one day at a time until its DayOfWeek number
                // equals the timer's FirstDayOfWeek. For example, a Thursday with FirstDayOfWeek 1
                // (Monday) goes back three days. The field changes without a Week notification,
                // and the loop ends only for a value from 0 to 6.
                parameter.Add(ChartParameterType.Week, _week);
                SetMinMaxDate();
            }

            if (IsDayRequired)
            {
                parameter.Add(ChartParameterType.Day, _day);
                SetMinMaxDate();
            }

            if (IsZoomed)
            {
                parameter.Add(ChartParameterType.ZoomStart, _zoomStart);
                parameter.Add(ChartParameterType.ZoomEnd, _zoomEnd);
                // Only the hour parts are compared and days are ignored: 10:30 to 11:50 gives 1
                // and shows seconds, while 10:59 to 12:01 gives 2 and does not.
                ShowSeconds = (_zoomEnd.TimeOfDay.Hours - _zoomStart.TimeOfDay.Hours <= 1);
            }
            else
            {
                // Without zoom, the window goes back to the year-1 default, so the next ZoomIn
                // starts again from the visible area.
                _zoomStart = new DateTime();
                _zoomEnd = new DateTime();
            }

            return parameter;
        }

        private void AnalyzeChartParameter(List<ChartParameterType> requiredParameter)
        {
            // Each flag is true when the list contains that type; an empty list clears all flags,
            // and duplicates have no effect.
            IsChannelRequired = requiredParameter.Contains(ChartParameterType.Channel);
            IsYearRequired = requiredParameter.Contains(ChartParameterType.Year);
            IsWeekRequired = requiredParameter.Contains(ChartParameterType.Week);
            IsDayRequired = requiredParameter.Contains(ChartParameterType.Day);
            IsDateRangeRequired = requiredParameter.Contains(ChartParameterType.DateRange);
        }

        #region Event Listener
        /// <summary>
        /// Listener for locale changed
        /// </summary>
        private void OnLocaleChanged(object sender, LanguageChangedEventArgs e)
        {
            UpdateImage();
        }

        /// <summary>
        /// Listener for PropertyChanged Event of the dataservice
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnDataServicePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only a SelectedTimer change counts. While the chart tab is hidden it is just
            // recorded and applied when the tab is selected again, which spares redraws of a
            // hidden chart.
            if (e.PropertyName == "SelectedTimer")
            {
                if (_isTabSelected)
                    UpdateProperties();
                else // mark event for the reaction while tab is selecting
                    _contentChanged = true;
            }
        }

        /// <summary>
        /// Handling the reaction on the tab selection
        /// </summary>
        /// <param name="param"></param>
        private void OnTabSelectionChanged(string param)
        {
            // Any tab name other than "ChartTab" counts as leaving the chart tab. A pending timer
            // change is applied on selection and then cleared.
            if (param.Equals("ChartTab"))
            {
                _isTabSelected = true;
                if (_contentChanged)
                {
                    UpdateProperties();
                    _contentChanged = false;
                }
            }
            else
            {
                _isTabSelected = false;
            }
        }

        /// <summary>
        /// Updates properties for the bindings (channels, image)
        /// </summary>
        private void UpdateProperties()
        {
            if (_dataService.SelectedTimer != null)
            {
                // The chart's data is replaced before the notifications, so the redraw they
                // trigger already uses the new timer. With no timer selected, the old data stays
                // and nothing is raised.
                _chart.TimerProgram = _dataService.SelectedTimer.TimerProgram;
                _chart.TimerSettings = _dataService.SelectedTimer.TimerSettings;

                NotifyPropertyChanged(nameof(Channels));
                NotifyPropertyChanged(nameof(ChartImage));

                UpdateCombobox?.Invoke();
            }
        }
        #endregion

        #region Private Helper
        /// <summary>
        /// sets extrem dates fo the drawning range
        /// </summary>
        private void SetMinMaxDate()
        {
            // If several flags are set, the later block wins. Only the month, day and time of the
            // bounds are used later (via DayOfYear and TimeOfDay), hence the fixed year of the
            // year bound.
            if (IsYearRequired)
            {
                _minDate = new DateTime(1900, 1, 1, 0, 0, 0);
                _maxDate = new DateTime(Year.Year, 12, 31, 23, 59, 59);
            }
            if (IsWeekRequired)
            {
                // The week bounds span from midnight of the first weekday to 23:59:59 seven days
                // later, eight calendar days in all.
                _minDate = new DateTime(_week.Year, _week.Month, _week.Day, 0, 0, 0);
                DateTime week = _week.AddDays(7);
                _maxDate = new DateTime(week.Year, week.Month, week.Day, 23, 59, 59);
            }
            if (IsDayRequired)
            {
                _minDate = new DateTime(_day.Year, _day.Month, _day.Day, 0, 0, 0);
                DateTime day = _day.AddDays(1);
                _maxDate = new DateTime(day.Year, day.Month, day.Day, 23, 59, 59);
            }
        }
        #endregion
        #endregion

        #region Zoom & Pan
        /// <summary>
        /// Unlike SetPan, this does not check for year-1 results, and it triggers no redraw. A
        /// year-1 bound makes the next ZoomIn restart from the visible area.
        /// </summary>
        internal void SetZoom(Point start, Point end)
        {
            IsZoomed = true;
            _zoomStart = GetDateTime(start.X, start.Y);
            _zoomEnd = GetDateTime(end.X, end.Y);
        }

        internal void SetPan(Point start, Point end)
        {
            // Panning has an effect only while zoomed; if either point gives a year-1 date, the
            // whole drag is ignored.
            if (IsZoomed)
            {
                DateTime panStart = _chart.GetDateTime(start.X, start.Y, new NGraphics.Point(-1, -1));
                DateTime panEnd = _chart.GetDateTime(end.X, end.Y, new NGraphics.Point(-1, -1));
                if (panStart.Year != 1 && panEnd.Year != 1)
                {
                    // Days and seconds are measured separately from the drag's start and end
                    // dates. For example, from day 100 at 10:00:00 to day 97 at 09:59:30 gives -3
                    // days and -30 seconds.
                    int deltaDays = panEnd.DayOfYear - panStart.DayOfYear;

                    // double to int conversion is okay because of just computing to full seconds
                    int deltaSeconds = Convert.ToInt32(panEnd.TimeOfDay.TotalSeconds - panStart.TimeOfDay.TotalSeconds);

                    // handle day changes
                    if ((deltaDays < 0 && _zoomStart.DayOfYear > _minDate.DayOfYear)
                        || (deltaDays > 0 && _zoomEnd.DayOfYear < _maxDate.DayOfYear))
                    {
                        // Both bounds move by the same number of days, each clamped by AddDays to
                        // day 1 and _maxDate's day. The shift is skipped once the leading bound
                        // sits at its limit.
                        _zoomStart = AddDays(_zoomStart, deltaDays);
                        _zoomEnd = AddDays(_zoomEnd, deltaDays);
                    }

                    // handle second changes
                    if ((deltaSeconds < 0 && _zoomStart.TimeOfDay.TotalSeconds > _minDate.TimeOfDay.TotalSeconds)
                        || (deltaSeconds > 0 && _zoomEnd.TimeOfDay.TotalSeconds < _maxDate.TimeOfDay.TotalSeconds))
                    {
                        // The time of day moves the same way, clamped by AddSeconds to midnight
                        // and _maxDate's time of day.
                        _zoomStart = AddSeconds(_zoomStart, deltaSeconds);
                        _zoomEnd = AddSeconds(_zoomEnd, deltaSeconds);
                    }
                }
            }
        }

        internal DateTime GetDateTime(double x, double y)
        {
            return _chart.GetDateTime(x, y, new NGraphics.Point(-1, -1));
        }

        #endregion

        #region Commands

        internal int GetChannel(double x, double y)
        {
            return _chart.GetChannel(x, y);
        }

        /// <summary>
        /// Narrows the window to 90 percent around center; maxPoint serves as the plot size
        /// measured from the margins.
        /// </summary>
        internal void ZoomIn(Point center, Point maxPoint)
        {
            IsZoomed = true;

            // Without a window yet, the current view is read from the plot's corners, one pixel
            // inside on each side.
            if (_zoomStart.Year == 1 || _zoomEnd.Year == 1)
            {
                _zoomStart = _chart.GetDateTime(ChartMargin.Left + 1, ChartMargin.Top + 1, new NGraphics.Point(-1, -1));
                _zoomEnd = _chart.GetDateTime(ChartMargin.Left + maxPoint.X - 1, ChartMargin.Top + maxPoint.Y - 1, new NGraphics.Point(-1, -1));
            }
            double newMaxPointX = maxPoint.X * 0.9f;
            double newMaxPointY = maxPoint.Y * 0.9f;

            // consider scaling at margins
            double zoomPointX = (center.X - ChartMargin.Left) / maxPoint.X * (maxPoint.X - newMaxPointX);
            double zoomPointY = (center.Y - ChartMargin.Top) / maxPoint.Y * (maxPoint.Y - newMaxPointY);
            // The shrunk box is offset in proportion to the cursor's position, so the point under
            // the cursor keeps its place. For example, with width 500, left margin 50 and center.X
            // 300, the new width is 450 and the offset is 250/500*50 = 25, so the box spans x 75
            // to 525.
            zoomPointX += ChartMargin.Left;
            zoomPointY += ChartMargin.Top;

            DateTime zoomStart = _chart.GetDateTime(zoomPointX, zoomPointY, new NGraphics.Point(-1, -1));
            DateTime zoomEnd = _chart.GetDateTime(zoomPointX + newMaxPointX, zoomPointY + newMaxPointY, new NGraphics.Point(-1, -1));
            if (zoomStart.Year != 1 && zoomEnd.Year != 1)
            {
                double totalDays = (zoomEnd - zoomStart).TotalDays;
                // Date bounds narrow only while the box still spans at least seven days, moving
                // each end in by the measured gap but at least one day.
                if (totalDays >= 7)
                {
                    _zoomStart = AddDays(_zoomStart, Math.Max((int)(zoomStart - _zoomStart).TotalDays, 1));
                    _zoomEnd = AddDays(_zoomEnd, -Math.Max((int)(_zoomEnd - zoomEnd).TotalDays, 1));
                }

                double totalSeconds = zoomEnd.TimeOfDay.TotalSeconds - zoomStart.TimeOfDay.TotalSeconds;
                // Time bounds narrow only while the box's time-of-day span is at least ten
                // minutes, moving each end in by at least 60 seconds.
                if (totalSeconds >= 10 * 60)
                {
                    _zoomStart = AddSeconds(_zoomStart, Math.Max(Convert.ToInt32(zoomStart.TimeOfDay.TotalSeconds - _zoomStart.TimeOfDay.TotalSeconds), 60));
                    _zoomEnd = AddSeconds(_zoomEnd, -Math.Max(Convert.ToInt32(_zoomEnd.TimeOfDay.TotalSeconds - zoomEnd.TimeOfDay.TotalSeconds), 60));
                }
            }
            UpdateImage();
        }

        /// <summary>
        /// Widens the window by about five percent of the visible span on each side, never past day
        /// 1, _maxDate's day, midnight or _maxDate's time of day.
        /// </summary>
        internal void ZoomOut(Point maxPoint)
        {
            bool setZoomStart = false;
            bool setZoomEnd = false;

            DateTime zoomStart = _chart.GetDateTime(ChartMargin.Left + 1, ChartMargin.Top + 1, new NGraphics.Point(-1, -1));
            DateTime zoomEnd = _chart.GetDateTime(ChartMargin.Left + maxPoint.X - 1, ChartMargin.Top + maxPoint.Y - 1, new NGraphics.Point(-1, -1));

            if (zoomStart.Year != 1 && zoomEnd.Year != 1)
            {
                double totalDays = (zoomEnd - zoomStart).TotalDays;
                // Each side gets five percent of the visible days, at least one. For example, 100
                // days visible gives (110 - 100) / 2 = 5 days.
                int maxDays = Math.Max(Convert.ToInt32((totalDays * 1.1f - totalDays) / 2), 1);

                if (_zoomStart.DayOfYear != 1)
                {
                    // The earlier of the stored start and the visible start is widened; a start
                    // already on day 1 stays where it is.
                    if (_zoomStart.DayOfYear < zoomStart.DayOfYear)
                        zoomStart = _zoomStart;

                    zoomStart = AddDays(zoomStart, -maxDays);
                    setZoomStart = true;
                }

                if (_zoomEnd.DayOfYear != _maxDate.DayOfYear)
                {
                    if (_zoomEnd.DayOfYear > zoomEnd.DayOfYear)
                        zoomEnd = _zoomEnd;

                    zoomEnd = AddDays(zoomEnd, maxDays);
                    setZoomEnd = true;
                }

                double totalSeconds = zoomEnd.TimeOfDay.TotalSeconds - zoomStart.TimeOfDay.TotalSeconds;
                // The time step has no minimum, so a time-of-day span under about ten seconds
                // gives a step of 0.
                int maxSeconds = Convert.ToInt32((totalSeconds * 1.1f - totalSeconds) / 2);

                if (_zoomStart.TimeOfDay.TotalSeconds != 0)
                {
                    zoomStart = AddSeconds(zoomStart, -maxSeconds);
                    setZoomStart = true;
                }
                if (_zoomEnd.TimeOfDay.TotalSeconds != _maxDate.TimeOfDay.TotalSeconds)
                {
                    zoomEnd = AddSeconds(zoomEnd, maxSeconds);
                    setZoomEnd = true;
                }

                // Only bounds that were widened are written back, so a side at its limit keeps its
                // old value.
                if (setZoomStart)
                    _zoomStart = zoomStart;
                if (setZoomEnd)
                    _zoomEnd = zoomEnd;
            }
            UpdateImage();
        }

        private DateTime AddDays(DateTime date, int days)
        {
            // Positive shifts stop at _maxDate's day of year and negative ones at day 1. For
            // example, day 360 + 10 with max day 365 moves 5 days, and day 3 - 5 moves back to day
            // 1.
            if (days > 0)
                date = date.AddDays(date.DayOfYear + days >= _maxDate.DayOfYear ? _maxDate.DayOfYear - date.DayOfYear : days);
            else
                date = date.AddDays(date.DayOfYear - Math.Abs(days) <= 0 ? -(date.DayOfYear - 1) : days);

            return date;
        }

        private DateTime AddSeconds(DateTime date, int seconds)
        {
            // Positive shifts stop at _maxDate's time of day and negative ones at midnight. For
            // example, 86000 s + 600 with a max of 86399 s moves 399 s, and 30 s - 60 moves to 0.
            if (seconds > 0)
                date = date.AddSeconds(seconds + date.TimeOfDay.TotalSeconds >= _maxDate.TimeOfDay.TotalSeconds ? _maxDate.TimeOfDay.TotalSeconds - date.TimeOfDay.TotalSeconds : seconds);
            else
                date = date.AddSeconds(Math.Abs(seconds) >= date.TimeOfDay.TotalSeconds ? -date.TimeOfDay.TotalSeconds : seconds);

            return date;
        }

        internal ITimeCommand FindNearbyTimeCommand(DateTime dt, int channel)
        {
            return null;
        }

        /// <summary>
        /// Keeps only the programs of the highest priority seen that apply on actualDate. A program
        /// without date ranges always applies. A program with ranges applies for each range whose
        /// start, after filling a wildcard month or year from actualDate, lies on or before that
        /// date. A higher priority clears the earlier matches.
        /// </summary>
        private List<ISwitchingProgram> ExtractRelevantSwitchingPrograms(DateTime actualDate)
        {
            int maxPriority = 0;
            List<ISwitchingProgram> result = new List<ISwitchingProgram>();

            foreach (ISwitchingProgram switchingProgram in _dataService.SelectedTimer.TimerProgram.SwitchingPrograms)
            {
                if (switchingProgram.Priority < maxPriority)
                    continue;

                if (switchingProgram.DateRanges.Count == 0)
                {
                    if (switchingProgram.Priority > maxPriority)
                    {
                        maxPriority = switchingProgram.Priority;
                        result.Clear();
                    }
                    result.Add(switchingProgram);
                }
                else
                {
                    foreach (DateRange range in switchingProgram.DateRanges)
                    {
                        DateTime minRange = range.StartDate;
                        DateTime maxRange = range.EndDate;

                        if (range.StartMonthIsWildcard)
                            minRange = new DateTime(minRange.Year, actualDate.Month, minRange.Day);
                        if (range.StartYearIsWildcard)
                            minRange = new DateTime(actualDate.Year, minRange.Month, minRange.Day);
                        if (range.EndMonthIsWildcard)
                            maxRange = new DateTime(maxRange.Year, actualDate.Month, maxRange.Day);
                        if (range.EndYearIsWildcard)
                            maxRange = new DateTime(actualDate.Year, maxRange.Month, maxRange.Day);

                        if (minRange.CompareTo(actualDate) <= 0)
                        {
                            if (switchingProgram.Priority > maxPriority)
                            {
                                maxPriority = switchingProgram.Priority;
                                result.Clear();
                            }
                            // A program is added once for each matching range, so it can appear
                            // more than once.
                            result.Add(switchingProgram);
                        }
                    }
                }
            }
            return result;
        }
        #endregion

        #region Print and Save Chart
        /// <summary>
        /// Decide which Chart (Year, Week, Day) should be displayed
        /// </summary>
        /// <param name="arg"></param>
        private void ShowChart(object arg)
        {
            // A non-string argument becomes null and is passed on as is; the controller is
            // resolved anew on each call.
            var name = arg as string;

            _container.Resolve<RegionController>().ShowChartOnRegion(name);
        }

        /// <summary>
        /// Call new view to print the chart
        /// </summary>
        /// <param name="obj"></param>
        private void PrintChart(object obj)
        {
            // Parameters are built here for the preview, and reading ChartImage renders the chart
            // once more from a new parameter set.
            var parameter = PrepareChartParameter();
            _container.Resolve<RegionController>().NavigateToPrintPreviewView(ChartImage, parameter);
        }

        #endregion

        #region Unused methods
        #region INavigationAware
        public void OnNavigatedTo(NavigationContext navigationContext) { }
        /// <summary>
        /// Returning true lets Prism reuse this instance for navigation to its view; the other two
        /// callbacks do nothing.
        /// </summary>
        public bool IsNavigationTarget(NavigationContext navigationContext)
        { return true; }
        public void OnNavigatedFrom(NavigationContext navigationContext) { }
        #endregion
        #endregion
    }
}
