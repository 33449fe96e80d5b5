/*
 * Turns mouse drags, wheel turns and button clicks over the chart image grid into zoom, pan and
 * timestamp readouts on a ChartViewModel. A press starts a drag only where the view model maps the
 * point to a real timestamp. Moves then either pan the chart in steps or grow a selection
 * rectangle that is clamped inside the chart margins and coloured by SizeValid. Release applies
 * the zoom if the box is valid and large enough, then hides the overlays and redraws. The handlers
 * share _mouseDown, _mouseDownPos and IsPanning, and all positions are relative to grdImageGrid,
 * with margins taken from the view model's ChartMargin.
 */
using Welnodex.V16.Core.Interfaces.Helper;
using Welnodex.V16.Windows.ChartUI.ViewModels;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Welnodex.V16.Windows.ChartUI.Views
{
    /// <summary>
    /// Interaction logic for ChartView.xaml
    /// </summary>
    public partial class ChartView : UserControl, INotifyPropertyChanged
    {
        #region Constructor

        public ChartView(ChartViewModel viewModel)
        {
            InitializeComponent();

            // The same instance backs DataContext and _model, and the handlers read it back
            // through DataContext, so replacing DataContext elsewhere would leave ViewName and the
            // combobox callback on the old model.
            DataContext = _model = viewModel;
            // The view model raises UpdateCombobox, and the combobox is then set to the entry of
            // Channels found with SelectedChannelId.
            _model.UpdateCombobox += delegate ()
            {
                comboBoxChannel.SelectedItem = _model.Channels[_model.SelectedChannelId]; 
            };

            // Update Bitmap when view loaded
            Loaded += (s, e) => viewModel.UpdateImage();
        }

        #endregion Constructor

        #region Variables/Contants

        /// <summary>
        /// The position label is shifted left and up from the clamped cursor point, and NotNegativ
        /// floors the result at 0. For example, a cursor at (80, 15) gives -22 and -7, which are
        /// both drawn at 0.
        /// </summary>
        private const int TEXT_OFFSET_X = -102;
        private const int TEXT_OFFSET_Y = -22;

        /// <summary>
        /// Added to the selection size while growing and subtracted again on release. For a press
        /// at X=100 and a clamped cursor at 150, the width is 52 and the end is 100 + 52 - 2 = 150.
        /// </summary>
        private const int DRAW_OFFSET = 2;
        /// <summary>
        /// The drag must exceed this many pixels, strictly, on each axis being zoomed. It is
        /// measured on the raw press and release points, not the clamped ones.
        /// </summary>
        private const int MIN_ZOOM_SIZE = 3;

        /// <summary>
        /// OnPanClick toggles this, and it decides whether a drag pans the chart or draws a zoom
        /// selection.
        /// </summary>
        public bool IsPanning { get; set; }

        /// <summary>
        /// Set only after a press that maps to a valid timestamp, and cleared on left or middle
        /// release.
        /// </summary>
        private bool _mouseDown; // Is the mouse down?
        /// <summary>
        /// In pan mode this is moved to the cursor after each pan step, so it holds the last pan
        /// anchor rather than the original press.
        /// </summary>
        private Point _mouseDownPos; // The point where the mouse button was clicked down

        public string ViewName
        {
            get { return _model.ViewName; }
        }

        private readonly ChartViewModel _model;
        /// <summary>
        /// Taken only in OnMouseMove.
        /// </summary>
        private readonly object _lock = new object();
        #endregion Variables/Contants

        #region Event Handlers

        /// <summary>
        /// Resizes the chart when the size is changed.
        /// </summary>
        private void OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            (DataContext as ChartViewModel).ChartHeight = (sender as Grid).ActualHeight;
            (DataContext as ChartViewModel).ChartWidth = (sender as Grid).ActualWidth;
            (DataContext as ChartViewModel).UpdateImage();
        }

        /// <summary>
        /// The mouse left button was pressed down. 
        /// Begin the mouse down process.
        /// </summary>
        private void OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Ignore second button
            if (e.ChangedButton == MouseButton.Right)
                return;

            // All handlers read positions against grdImageGrid, so the press, move and release
            // points share one coordinate space.
            _mouseDownPos = e.GetPosition(grdImageGrid);

            // Only move when dates are avaiable
            var timeStamps = (DataContext as ChartViewModel).GetDateTime(_mouseDownPos.X, _mouseDownPos.Y);
            // A year of 1 or less is read as no data under the cursor, since DateTime.MinValue has
            // year 1. Such a press starts no drag, no capture and no selection.
            if (timeStamps.Year <= 1)
                return;

            _mouseDown = true;
            // Capture keeps move and up events coming to the grid when the cursor leaves it, so
            // the drag can always finish.
            grdImageGrid.CaptureMouse();

            if (IsPanning)
            {
                // Panning shows no selection box or labels.
                HideElements();

                return;
            }

            // The box starts at zero size on the press point and OnMouseMove grows it.
            Canvas.SetLeft(selectionBox, _mouseDownPos.X);
            Canvas.SetTop(selectionBox, _mouseDownPos.Y);
            selectionBox.Width = 0;
            selectionBox.Height = 0;
            selectionBox.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// The mouse has moved position.
        /// If the mouse button is down then draw the selection rectangle.
        /// </summary>
        private void OnMouseMove(object sender, MouseEventArgs e)
        {
            lock (_lock)
            {
                var mousePos = e.GetPosition(grdImageGrid);
                if (_mouseDown)
                {
                    var zoomMode = (DataContext as ChartViewModel).ZoomMode;

                    if (IsPanning)
                    {
                        // Panning mode
                        Mouse.OverrideCursor = GetPanningCursor(zoomMode);
                        // A pan step fires only once the cursor is more than 20 pixels from the
                        // anchor on either axis. With an anchor at (100,100) and a cursor at
                        // (125,105), dx is 25, so the chart moves and the anchor becomes
                        // (125,105).
                        if (Math.Abs(_mouseDownPos.X - mousePos.X) > 20 || (Math.Abs(_mouseDownPos.Y - mousePos.Y) > 20))
                        {
                            MoveChart(_mouseDownPos, mousePos);
                            _mouseDownPos = mousePos;
                        }
                    }
                    else
                    {
                        // Any other zoom mode leaves the box as it is.
                        if (zoomMode == ZoomMode.Both)
                            GrowSelectionBoth(_mouseDownPos, mousePos);
                        else if (zoomMode == ZoomMode.xAxis)
                            GrowSelectionX(_mouseDownPos, mousePos);
                        else if (zoomMode == ZoomMode.yAxis)
                            GrowSelectionY(_mouseDownPos, mousePos);

                        // While selecting, startPosBorder follows the cursor with the timestamp
                        // under it.
                        ShowPosition(startPosBorder, mousePos);
                    }
                }
                else
                {
                    // Change cursor to hand when in panning mode
                    if (IsInChart(mousePos))
                    {
                        // Both branches show the hover label; only the cursor shape depends on the
                        // mode.
                        if (IsPanning)
                        {
                            Mouse.OverrideCursor = Cursors.Hand;
                            ShowPosition(curPosBorder, mousePos);
                        }
                        else
                        {
                            Mouse.OverrideCursor = null;
                            ShowPosition(curPosBorder, mousePos);
                        }
                    }
                    else
                    {
                        // Outside the plot area the cursor is reset and every overlay is hidden.
                        Mouse.OverrideCursor = null;
                        HideElements();
                    }
                }
            }
        }

        /// <summary>
        /// The mouse button has been released. 
        /// Stop drawing selection border and zoom to the selected area.
        /// </summary>
        private void OnMouseUp(object sender, MouseButtonEventArgs e)
        {
            // Right presses are ignored in OnMouseDown, so a right release only resets zoom and
            // never ends a drag.
            if (e.ChangedButton == MouseButton.Right)
            {
                // Reset Zoom
                (DataContext as ChartViewModel).IsZoomed = false;
            }
            else
            {
                // Zoom
                var mouseUpPos = e.GetPosition(grdImageGrid);
                if (_mouseDown)
                {
                    // The zoom is skipped when the grow methods painted the box with the error
                    // brush because SizeValid failed.
                    if (!IsPanning)
                        if (selectionBox.Fill != (SolidColorBrush)FindResource("ChartSelectionErrorColorBrush"))
                        {
                            Point selectionStart = new Point();
                            Point selectionEnd = new Point();
                            // The grow methods always put Canvas.Left/Top on the smaller corner,
                            // so the start is the top-left corner whatever the drag direction.
                            selectionStart.X = (double)(selectionBox.GetValue(Canvas.LeftProperty));
                            selectionStart.Y = (double)(selectionBox.GetValue(Canvas.TopProperty));

                            // DRAW_OFFSET is removed again, so the end lands on the clamped cursor
                            // position.
                            selectionEnd.X = selectionStart.X + selectionBox.ActualWidth - DRAW_OFFSET;
                            selectionEnd.Y = selectionStart.Y + selectionBox.ActualHeight - DRAW_OFFSET;

                            // Check if the zoom size is big enough
                            if (ZoomSizeCheck(_mouseDownPos, mouseUpPos))
                            {
                                (DataContext as ChartViewModel).SetZoom(selectionStart, selectionEnd);
                            }
                        }

                    // Ends both pan and selection drags and releases the capture taken in
                    // OnMouseDown.
                    _mouseDown = false;
                    grdImageGrid.ReleaseMouseCapture();
                }
                else
                {
                    // Read from Chart only
                    (DataContext as ChartViewModel).GetDateTime(mouseUpPos.X, mouseUpPos.Y);
                    (DataContext as ChartViewModel).GetChannel(mouseUpPos.X, mouseUpPos.Y);
                }
            }

            // This runs on every release: overlays are hidden, the image is redrawn and the cursor
            // override is cleared.
            HideElements();

            (DataContext as ChartViewModel).UpdateImage();

            // Resetting Cursor
            Mouse.OverrideCursor = null;
        }

        /// <summary>
        /// Handles the Mouse Wheel and does Zoom in or out.
        /// </summary>
        private void OnMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // A positive delta zooms in around the cursor. Zero or negative zooms out, passing
            // only the plot-area size.
            var mousePos = e.GetPosition(grdImageGrid);
            if (e.Delta > 0)
            {
                (DataContext as ChartViewModel).ZoomIn(mousePos, new Point(GetChartWidthWithoutMargin(), GetChartHeightWithoutMargin()));
            }
            else
            {
                (DataContext as ChartViewModel).ZoomOut(new Point(GetChartWidthWithoutMargin(), GetChartHeightWithoutMargin()));
            }
        }

        /// <summary>
        /// Change cursor
        /// </summary>
        private void OnMouseLeave(object sender, MouseEventArgs e)
        {
            // Only change the cursor when not panning.
            if(!_mouseDown)
                Mouse.OverrideCursor = null;
        }

        #endregion

        #region INotified Property

        /// <summary>
        /// OnPanClick raises this for IsPanning so bindings on this view pick up the mode change.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        protected void NotifyPropertyChanged(string propertyName)
        {
            // The handler is copied to a local first so an unsubscribe between the null check and
            // the call cannot null it.
            var handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion INotified Property

        #region Help Methodes

        /// <summary>
        /// Checks with the given area and properties if the zoom size is big enough.
        /// </summary>
        /// <param name="point"></param>
        /// <param name="mouseUpPos"></param>
        private bool ZoomSizeCheck(Point point, Point mouseUpPos)
        {
            // In Both mode both axes must exceed MIN_ZOOM_SIZE, and in the single-axis modes only
            // that axis counts. Any other mode returns false. A press at (100,100) released at
            // (103,150) in Both fails, because dx 3 is not > 3.
            var isBigEnough = false;
            var zoomMode = (DataContext as ChartViewModel).ZoomMode;

            if (zoomMode == ZoomMode.Both)
                isBigEnough = (Math.Abs(_mouseDownPos.X - mouseUpPos.X) > MIN_ZOOM_SIZE) && (Math.Abs(_mouseDownPos.Y - mouseUpPos.Y) > MIN_ZOOM_SIZE);
            if (zoomMode == ZoomMode.xAxis)
                isBigEnough = (Math.Abs(_mouseDownPos.X - mouseUpPos.X) > MIN_ZOOM_SIZE);
            if (zoomMode == ZoomMode.yAxis)
                isBigEnough = (Math.Abs(_mouseDownPos.Y - mouseUpPos.Y) > MIN_ZOOM_SIZE);

            return isBigEnough;
        }

        private bool IsInChart(Point mousePos)
        {
            var chartMargin = (DataContext as ChartViewModel).ChartMargin;

            // The bounds include the edges. With left margin 50, right margin 20 and a width of
            // 600, X passes from 50 to 580.
            var isInChart = !(mousePos.X < chartMargin.Left || mousePos.X > (grdImageGrid.ActualWidth - chartMargin.Right));
            if (mousePos.Y < chartMargin.Top || mousePos.Y > (grdImageGrid.ActualHeight - chartMargin.Bottom))
                isInChart = false;

            return isInChart;
        }

        // Grow Selection on both axis
        private void GrowSelectionBoth(Point point, Point mousePos)
        {
            var chartMargin = (DataContext as ChartViewModel).ChartMargin;
            // The cursor is clamped into the plot interior so the box never spills into the
            // margins.
            var minMaxXValue = MinMaxXValueX(mousePos.X);
            var minMaxYValue = MinMaxXValueY(mousePos.Y);

            // The box turns to the error brush unless the corners span at least 10 minutes of time
            // of day and at least 7 days.
            selectionBox.Fill = SizeValid(point, new Point(minMaxXValue, minMaxYValue), true) ? (SolidColorBrush)FindResource("SecondaryAccentColorBrush") : (SolidColorBrush)FindResource("ChartSelectionErrorColorBrush");

            // The box is placed from the smaller X to the larger, so dragging left or right gives
            // the same rectangle.
            if (_mouseDownPos.X < minMaxXValue)
            {
                Canvas.SetLeft(selectionBox, _mouseDownPos.X);
                selectionBox.Width = minMaxXValue - _mouseDownPos.X + DRAW_OFFSET;
            }
            else
            {
                Canvas.SetLeft(selectionBox, minMaxXValue);
                selectionBox.Width = _mouseDownPos.X - minMaxXValue + DRAW_OFFSET;
            }

            if (_mouseDownPos.Y < minMaxYValue)
            {
                Canvas.SetTop(selectionBox, _mouseDownPos.Y);
                selectionBox.Height = minMaxYValue - _mouseDownPos.Y + DRAW_OFFSET;
            }
            else
            {
                Canvas.SetTop(selectionBox, minMaxYValue);
                selectionBox.Height = _mouseDownPos.Y - minMaxYValue + DRAW_OFFSET;
            }
        }

        // Grow Selection on X axis aka timestamp
        private void GrowSelectionX(Point point, Point mousePos)
        {
            var chartMargin = (DataContext as ChartViewModel).ChartMargin;
            var minMaxXValue = MinMaxXValueX(mousePos.X);
            // useDays is false, so only the 10-minute rule applies on the time axis.
            selectionBox.Fill = SizeValid(point, new Point(minMaxXValue, mousePos.Y), false) ? (SolidColorBrush)FindResource("SecondaryAccentColorBrush") : (SolidColorBrush)FindResource("ChartSelectionErrorColorBrush");

            if (_mouseDownPos.X < minMaxXValue)
            {
                Canvas.SetLeft(selectionBox, _mouseDownPos.X);
                selectionBox.Width = minMaxXValue - _mouseDownPos.X + DRAW_OFFSET;
            }
            else
            {
                Canvas.SetLeft(selectionBox, minMaxXValue);
                selectionBox.Width = _mouseDownPos.X - minMaxXValue + DRAW_OFFSET;
            }

            // The box covers the full plot height, so only a time range is chosen.
            Canvas.SetTop(selectionBox, chartMargin.Top);
            selectionBox.Height = grdImageGrid.ActualHeight - chartMargin.Top - chartMargin.Bottom;
        }

        // Grow Selection on Y axis aka value
        private void GrowSelectionY(Point point, Point mousePos)
        {
            var chartMargin = (DataContext as ChartViewModel).ChartMargin;
            var minMaxXValue = MinMaxXValueY(mousePos.Y);

            // Validity is checked on the timestamps at the left and right plot edges, with the
            // press Y and the clamped cursor Y.
            selectionBox.Fill = SizeValid(new Point(MinMaxXValueX(chartMargin.Left), point.Y), new Point(MinMaxXValueX(grdImageGrid.ActualWidth), minMaxXValue), false) ? (SolidColorBrush)FindResource("SecondaryAccentColorBrush") : (SolidColorBrush)FindResource("ChartSelectionErrorColorBrush");

            if (_mouseDownPos.Y < minMaxXValue)
            {
                Canvas.SetTop(selectionBox, _mouseDownPos.Y);
                selectionBox.Height = minMaxXValue - _mouseDownPos.Y + DRAW_OFFSET;
            }
            else
            {
                Canvas.SetTop(selectionBox, minMaxXValue);
                selectionBox.Height = _mouseDownPos.Y - minMaxXValue + DRAW_OFFSET;
            }

            // The box covers the full plot width, so only a value range is chosen.
            Canvas.SetLeft(selectionBox, chartMargin.Left);
            selectionBox.Width = grdImageGrid.ActualWidth - chartMargin.Left - chartMargin.Right;
        }

        private bool SizeValid(Point point, Point mousePos, bool useDays)
        {
            var isValid = false;

            // Both corners are mapped to timestamps through the view model.
            var targetStampStart = (DataContext as ChartViewModel).GetDateTime(point.X, point.Y);
            var targetStampEnd = (DataContext as ChartViewModel).GetDateTime(mousePos.X, mousePos.Y);

            // Only time of day is compared, so two points at the same clock time on different days
            // give 0. For example, 08:00 and 08:05 give 300 s, which is below 600, so the size is
            // not valid.
            var diff = Math.Abs(targetStampStart.TimeOfDay.TotalSeconds - targetStampEnd.TimeOfDay.TotalSeconds);
            if (diff >= 10 * 60) // need at least 10 Minutes
                isValid = true;

            // Check wether we need days
            if (isValid && useDays)
            {
                // With useDays the full date span must also reach 7 days; otherwise the earlier
                // pass is undone.
                if (Math.Abs((targetStampStart - targetStampEnd).TotalDays) >= 7) // need at least 7 days
                    isValid = true;
                else
                    isValid = false;
            }

            return isValid;
        }

        private void MoveChart(Point startPoint, Point endPoint)
        {
            // endpoint is valid position 
            if (!IsInChart(endPoint))
            {
                // When the cursor has left the plot, the drag vector is kept but re-anchored at
                // GetCenterOfChart. For a start of (500,200), an end of (700,210) and a centre of
                // (265,165), led is (-200,-10) and the new end is (465,175).
                var led = new Point(startPoint.X - endPoint.X, startPoint.Y - endPoint.Y);
                startPoint = GetCenterOfChart();
                endPoint.X = startPoint.X - led.X;
                endPoint.Y = startPoint.Y - led.Y;
            }

            (DataContext as ChartViewModel).SetPan(endPoint, startPoint);
            (DataContext as ChartViewModel).UpdateImage();
        }

        /// <summary>
        /// Show the position in the left corner where the mouse button is 
        /// </summary>
        /// <param name="border"></param>
        /// <param name="point"></param>
        private void ShowPosition(Border border, Point point)
        {
            // The point is clamped into the plot interior before lookup, so the label always shows
            // a time inside the chart.
            var minMaxXValueX = MinMaxXValueX(point.X);
            var minMaxXValueY = MinMaxXValueY(point.Y);

            var curCursorTimestamp = (DataContext as ChartViewModel).GetDateTime(minMaxXValueX, minMaxXValueY);

            // Where no timestamp exists, the label is hidden rather than showing a year-1 date.
            if (curCursorTimestamp.Year > 1)
            {
                border.Visibility= Visibility.Visible;

                Canvas.SetLeft(border, NotNegativ(minMaxXValueX + TEXT_OFFSET_X));
                Canvas.SetTop(border, NotNegativ(minMaxXValueY + TEXT_OFFSET_Y));

                // ShowSeconds selects between two day.month.year formats, with or without seconds.
                if ((DataContext as ChartViewModel).ShowSeconds)
                    (border.Child as TextBlock).Text = curCursorTimestamp.ToString("dd.MM.yyyy - HH:mm:ss");
                else
                    (border.Child as TextBlock).Text = curCursorTimestamp.ToString("dd.MM.yyyy - HH:mm");
            }
            else
            {
                border.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Returns 0 for any value of 0 or less, and the value itself otherwise.
        /// </summary>
        private double NotNegativ(double value)
        {
            if (value <= 0)
                value = 0;
            return value;
        }

        private double MinMaxXValueX(double valueX)
        {
            var chartMargin = (DataContext as ChartViewModel).ChartMargin;

            // Clamps to [left+1, width-right-1]. With margins 50 and 20 and a width of 600, X=10
            // becomes 51 and X=590 becomes 579. If the margins exceed the width, the upper bound
            // wins because it is applied second.
            var minValueX = valueX < (chartMargin.Left + 1) ? (chartMargin.Left + 1) : valueX;
            minValueX = minValueX > (grdImageGrid.ActualWidth - chartMargin.Right - 1) ? (grdImageGrid.ActualWidth - chartMargin.Right - 1) : minValueX;

            return minValueX;
        }

        private double MinMaxXValueY(double valueY)
        {
            var chartMargin = (DataContext as ChartViewModel).ChartMargin;

            // This is the vertical form of MinMaxXValueX, using the top and bottom margins and
            // ActualHeight.
            var minValueX = valueY < (chartMargin.Top + 1) ? (chartMargin.Top + 1) : valueY;
            minValueX = minValueX > (grdImageGrid.ActualHeight - chartMargin.Bottom - 1) ? (grdImageGrid.ActualHeight - chartMargin.Bottom - 1) : minValueX;

            return minValueX;
        }

        private void HideElements()
        {
            // Collapsed removes the overlays from layout, not just from view.
            selectionBox.Visibility = Visibility.Collapsed;
            curPosBorder.Visibility = Visibility.Collapsed;
            startPosBorder.Visibility = Visibility.Collapsed;

        }

        private double GetChartWidthWithoutMargin()
        {
            var chartMargin = (DataContext as ChartViewModel).ChartMargin;
            // This plot-area size is what ZoomIn and ZoomOut receive from the wheel and the
            // buttons.
            return grdImageGrid.ActualWidth - chartMargin.Right - chartMargin.Left;
        }

        private double GetChartHeightWithoutMargin()
        {
            var chartMargin = (DataContext as ChartViewModel).ChartMargin;
            return grdImageGrid.ActualHeight - chartMargin.Top - chartMargin.Bottom;
        }

        private Point GetCenterOfChart()
        {
            // Half of the plot width and height, not offset by the left or top margin.
            var chartMargin = (DataContext as ChartViewModel).ChartMargin;
            var centerOfChartWithOutMargin = new Point() {
                X = (grdImageGrid.ActualWidth - chartMargin.Left - chartMargin.Right) / 2,
                Y = (grdImageGrid.ActualHeight - chartMargin.Top - chartMargin.Bottom) / 2,
            };
            return centerOfChartWithOutMargin;
        }

        private Cursor GetPanningCursor(ZoomMode zoomMode)
        {
            Cursor cursor;
            // Both gives SizeAll and xAxis gives SizeWE; any other mode falls through to SizeNS.
            if (zoomMode == ZoomMode.Both)
                cursor = Cursors.SizeAll;
            else if (zoomMode == ZoomMode.xAxis)
                cursor = Cursors.SizeWE;
            else
                cursor = Cursors.SizeNS;

            return cursor;
        }

        #endregion Help Methodes

        #region Button Click

        private void OnZoomInClick(object sender, RoutedEventArgs e)
        {
            (DataContext as ChartViewModel).ZoomIn(GetCenterOfChart(), new Point(GetChartWidthWithoutMargin(), GetChartHeightWithoutMargin()));
        }

        private void OnZoomOutClick(object sender, RoutedEventArgs e)
        {
            (DataContext as ChartViewModel).ZoomOut(new Point(GetChartWidthWithoutMargin(), GetChartHeightWithoutMargin()));
        }

        private void OnPanClick(object sender, RoutedEventArgs e)
        {
            // The next press in OnMouseDown and each move read the new mode; a drag already under
            // way switches behaviour mid-drag.
            IsPanning = !IsPanning;
            NotifyPropertyChanged("IsPanning"); // notify the button.
        }

        #endregion Button Click
    }
}
