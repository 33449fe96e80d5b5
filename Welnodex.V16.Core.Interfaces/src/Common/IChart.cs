namespace Welnodex.V16.Core.Interfaces.Common
{
  using System;
  using System.Collections.Generic;
  using NGraphics;
  using Welnodex.V16.Core.Interfaces.Helper;

  /// <summary>
  /// A chart that draws the switching program of a timer on a canvas. Charts are registered by
  /// their name and resolved by it.
  /// </summary>
  public interface IChart
  {
    /// <summary>
    /// Parameters the chart needs before it can draw (channel, year, week, day...)
    /// </summary>
    List<ChartParameterType> RequiredParameter { get; set; }

    /// <summary>
    /// Timer program to draw
    /// </summary>
    ITimerProgram TimerProgram { get; set; }

    /// <summary>
    /// Settings of the timer (location, time zone, daylight saving time, channels)
    /// </summary>
    ITimerSettings TimerSettings { get; set; }

    /// <summary>
    /// Values of the parameters for the next Draw
    /// </summary>
    ChartParameter Parameter { get; set; }

    /// <summary>
    /// Axes the chart can be zoomed along
    /// </summary>
    ZoomMode Zoom { get; }

    /// <summary>
    /// Margin around the plot area
    /// </summary>
    Margin ChartMargin { get; }

    /// <summary>
    /// Name the chart is registered under
    /// </summary>
    string ChartName { get; }

    /// <summary>
    /// Draws the chart on the canvas
    /// </summary>
    /// <param name="canvas">Canvas to draw on</param>
    /// <param name="rect">Rect of the canvas</param>
    void Draw(ICanvas canvas, Rect rect);

    /// <summary>
    /// Date and time under a point of the chart, new DateTime(0) outside the plot
    /// </summary>
    /// <param name="x">X coordinate</param>
    /// <param name="y">Y coordinate</param>
    /// <param name="sizeOfControl">Size of the control, (-1, -1) if the point is in canvas units</param>
    DateTime GetDateTime(double x, double y, Point sizeOfControl);

    /// <summary>
    /// Channel under a point of the chart, -1 outside the channel rows
    /// </summary>
    /// <param name="x">X coordinate</param>
    /// <param name="y">Y coordinate</param>
    int GetChannel(double x, double y);
  }
}
