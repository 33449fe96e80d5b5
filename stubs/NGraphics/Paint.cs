// Stand-in for NGraphics (portable 2D drawing): colours, brushes, pens and fonts the program
// calls; colours are parsed by SkiaSharp.
using System;
using System.Reflection;
using SkiaSharp;

namespace NGraphics
{
    public struct Color
    {
        public byte R;
        public byte G;
        public byte B;
        public byte A;

        public Color(byte r, byte g, byte b, byte a = 255)
        {
            R = r;
            G = g;
            B = b;
            A = a;
        }

        /// <summary>
        /// A colour from "#RRGGBB" (or "#AARRGGBB") or from a colour name such as "White".
        /// </summary>
        public Color(string colorString)
        {
            if (!SKColor.TryParse(colorString, out SKColor color))
            {
                FieldInfo named = typeof(SKColors).GetField(colorString ?? string.Empty,
                    BindingFlags.Public | BindingFlags.Static | BindingFlags.IgnoreCase);
                if (named == null)
                    throw new ArgumentException("Unknown color: " + colorString, nameof(colorString));
                color = (SKColor)named.GetValue(null);
            }
            R = color.Red;
            G = color.Green;
            B = color.Blue;
            A = color.Alpha;
        }

        internal SKColor ToSKColor() => new SKColor(R, G, B, A);
    }

    public static class Colors
    {
        public static readonly Color Black = new Color(0, 0, 0);
    }

    public abstract class Brush
    {
    }

    public class SolidBrush : Brush
    {
        public Color Color { get; set; }

        public SolidBrush(Color color)
        {
            Color = color;
        }
    }

    public static class Brushes
    {
        public static SolidBrush Black => new SolidBrush(Colors.Black);
        public static SolidBrush LightGray => new SolidBrush(new Color("LightGray"));
    }

    public class Pen
    {
        public Color Color { get; set; }
        public double Width { get; set; }

        public Pen(Color color, double width = 1)
        {
            Color = color;
            Width = width;
        }
    }

    public class Font
    {
        public string Family { get; set; }
        public double Size { get; set; }

        public Font(string family, double size)
        {
            Family = family;
            Size = size;
        }
    }
}
