using NGraphics;

namespace Welnodex.V16.Core.Base.Draw.Helper
{
    /// <summary>
    ///     Drawing calls on a canvas by coordinates.
    /// </summary>
    public static class CanvasEx
    {
        /// <summary>
        ///     Fills a rectangle with the brush.
        /// </summary>
        public static void FillRectangle(this ICanvas canvas, double x, double y, double width, double height, Brush brush)
        {
            canvas.DrawRectangle(new Rect(x, y, width, height), null, brush);
        }

        /// <summary>
        ///     Outlines a rectangle with the pen and fills it with the brush, if one is given.
        /// </summary>
        public static void DrawRectangle(this ICanvas canvas, double x, double y, double width, double height, Pen pen, Brush brush = null)
        {
            canvas.DrawRectangle(new Rect(x, y, width, height), pen, brush);
        }

        /// <summary>
        ///     Draws a text with its baseline starting at the point.
        /// </summary>
        public static void DrawText(this ICanvas canvas, string text, Point point, Font font, Brush brush)
        {
            canvas.DrawText(text, point, font, brush);
        }

        /// <summary>
        ///     Draws a line.
        /// </summary>
        public static void DrawLine(this ICanvas canvas, Point start, Point end, Pen pen)
        {
            canvas.DrawLine(start, end, pen);
        }
    }
}
