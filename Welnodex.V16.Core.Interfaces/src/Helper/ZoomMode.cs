namespace Welnodex.V16.Core.Interfaces.Helper
{
  /// <summary>
  /// Zoom mode: xAxis, yAxis, both
  /// </summary>
  public enum ZoomMode
  {
    /// <summary>
    /// Axes a chart can be zoomed along.
    /// </summary>
    None,
    xAxis,
    yAxis,
    Both
  }
}
