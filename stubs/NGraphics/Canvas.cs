// Stand-in for NGraphics (portable 2D drawing): the canvas the program draws its charts on and
// saves as PNG, handed on to a SkiaSharp bitmap.
using System.IO;
using SkiaSharp;

namespace NGraphics
{
    public interface ICanvas
    {
        /// <summary>
        /// Fills the frame with the brush (if any), then outlines it with the pen (if any).
        /// </summary>
        void DrawRectangle(Rect frame, Pen pen = null, Brush brush = null);

        void DrawLine(Point start, Point end, Pen pen);

        /// <summary>
        /// Draws the text with its baseline starting at the point.
        /// </summary>
        void DrawText(string text, Point point, Font font, Brush brush);
    }

    public interface IImage
    {
        void SaveAsPng(Stream stream);
    }

    public interface IImageCanvas : ICanvas
    {
        IImage GetImage();
    }

    public class Platform
    {
        public IImageCanvas CreateImageCanvas(Size size)
        {
            return new SkiaImageCanvas(size);
        }
    }

    public static class Platforms
    {
        public static Platform Current { get; } = new Platform();
    }

    internal class SkiaImage : IImage
    {
        private readonly SKBitmap _bitmap;

        public SkiaImage(SKBitmap bitmap)
        {
            _bitmap = bitmap;
        }

        public void SaveAsPng(Stream stream)
        {
            using (SKData data = _bitmap.Encode(SKEncodedImageFormat.Png, 100))
            {
                data.SaveTo(stream);
            }
        }
    }

    internal class SkiaImageCanvas : IImageCanvas
    {
        private readonly SKBitmap _bitmap;
        private readonly SKCanvas _canvas;

        public SkiaImageCanvas(Size size)
        {
            _bitmap = new SKBitmap((int)System.Math.Ceiling(size.Width), (int)System.Math.Ceiling(size.Height));
            _canvas = new SKCanvas(_bitmap);
            _canvas.Clear(SKColors.Transparent);
        }

        public void DrawRectangle(Rect frame, Pen pen = null, Brush brush = null)
        {
            SKRect rect = SKRect.Create((float)frame.X, (float)frame.Y, (float)frame.Width, (float)frame.Height);
            // Only a SolidBrush fills the rectangle here; NGraphics also fills with its gradient
            // brushes, which this stub neither defines nor draws.
            if (brush is SolidBrush solid)
            {
                using (var paint = new SKPaint { Color = solid.Color.ToSKColor(), Style = SKPaintStyle.Fill })
                    _canvas.DrawRect(rect, paint);
            }
            if (pen != null)
            {
                using (SKPaint paint = StrokePaint(pen))
                    _canvas.DrawRect(rect, paint);
            }
        }

        public void DrawLine(Point start, Point end, Pen pen)
        {
            using (SKPaint paint = StrokePaint(pen))
                _canvas.DrawLine((float)start.X, (float)start.Y, (float)end.X, (float)end.Y, paint);
        }

        public void DrawText(string text, Point point, Font font, Brush brush)
        {
            var color = brush is SolidBrush solid ? solid.Color.ToSKColor() : SKColors.Black;
            using (var typeface = SKTypeface.FromFamilyName(font.Family))
            using (var skFont = new SKFont(typeface, (float)font.Size))
            using (var paint = new SKPaint { Color = color, IsAntialias = true })
                _canvas.DrawText(text, (float)point.X, (float)point.Y, skFont, paint);
        }

        public IImage GetImage()
        {
            _canvas.Flush();
            return new SkiaImage(_bitmap);
        }

        private static SKPaint StrokePaint(Pen pen)
        {
            return new SKPaint { Color = pen.Color.ToSKColor(), StrokeWidth = (float)pen.Width, Style = SKPaintStyle.Stroke };
        }
    }
}
