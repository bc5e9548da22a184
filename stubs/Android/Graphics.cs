// Stand-in for Xamarin.Android's Android.Graphics members that the app calls. The headless host has no
// screen: bitmaps know their size (read from the PNG header), text is measured at a fixed average
// glyph width, and drawing on a canvas has no effect.
using System;
using System.IO;

namespace Android.Graphics
{
    public struct Color
    {
        public Color(byte r, byte g, byte b, byte a)
        {
            R = r;
            G = g;
            B = b;
            A = a;
        }

        public byte R { get; }
        public byte G { get; }
        public byte B { get; }
        public byte A { get; }

        public static Color Blue { get { return new Color(0, 0, 255, 255); } }
        public static Color Red { get { return new Color(255, 0, 0, 255); } }
    }

    public struct AndroidBitmapInfo
    {
        public uint Width;
        public uint Height;
    }

    public class Bitmap : Java.Lang.Object
    {
        internal Bitmap(int width, int height)
        {
            Width = width;
            Height = height;
        }

        public int Width { get; }
        public int Height { get; }

        public static Bitmap CreateBitmap(Bitmap source, int x, int y, int width, int height, Matrix m, bool filter)
        {
            return new Bitmap(width, height);
        }
    }

    public static class BitmapExtensions
    {
        public static AndroidBitmapInfo GetBitmapInfo(this Bitmap bitmap)
        {
            return new AndroidBitmapInfo { Width = (uint)bitmap.Width, Height = (uint)bitmap.Height };
        }
    }

    public static class BitmapFactory
    {
        public class Options : Java.Lang.Object
        {
            public bool InJustDecodeBounds { get; set; }
            public int OutWidth { get; set; } = -1;
            public int OutHeight { get; set; } = -1;
        }

        /// <summary>
        /// Null when the file is missing or is not a PNG, as Android returns null for an image it
        /// cannot decode.
        /// </summary>
        public static Bitmap DecodeFile(string pathName)
        {
            Options opts = new Options();
            DecodeFile(pathName, opts);
            return opts.OutWidth < 0 ? null : new Bitmap(opts.OutWidth, opts.OutHeight);
        }

        public static Bitmap DecodeFile(string pathName, Options opts)
        {
            byte[] head = new byte[24];
            if (!File.Exists(pathName))
                return null;
            using (FileStream fs = File.OpenRead(pathName))
            {
                if (fs.Read(head, 0, 24) < 24 || head[1] != 'P' || head[2] != 'N' || head[3] != 'G')
                    return null;
            }
            // The IHDR chunk follows the 8-byte signature: width and height, big-endian.
            opts.OutWidth = (head[16] << 24) | (head[17] << 16) | (head[18] << 8) | head[19];
            opts.OutHeight = (head[20] << 24) | (head[21] << 16) | (head[22] << 8) | head[23];
            return opts.InJustDecodeBounds ? null : new Bitmap(opts.OutWidth, opts.OutHeight);
        }
    }

    public class Matrix : Java.Lang.Object
    {
        public float Rotation { get; private set; }

        public bool PostRotate(float degrees)
        {
            Rotation += degrees;
            return true;
        }
    }

    public class Typeface : Java.Lang.Object
    {
        public static Typeface DefaultBold { get; } = new Typeface();
    }

    public class Paint : Java.Lang.Object
    {
        public Color Color { get; set; }
        public float TextSize { get; set; } = 12;
        public Typeface Typeface { get; private set; }

        public Typeface SetTypeface(Typeface typeface)
        {
            Typeface = typeface;
            return typeface;
        }

        /// <summary>
        /// Bounds at an average glyph width of 0.6 and a cap height of 0.7 of the text size.
        /// </summary>
        public void GetTextBounds(string text, int start, int end, Rect bounds)
        {
            bounds.Left = 0;
            bounds.Top = -(int)Math.Round(TextSize * 0.7f);
            bounds.Right = (int)Math.Round((end - start) * TextSize * 0.6f);
            bounds.Bottom = 0;
        }
    }

    public class Rect : Java.Lang.Object
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;

        public int Width()
        {
            return Right - Left;
        }

        public int Height()
        {
            return Bottom - Top;
        }
    }

    public class RectF : Java.Lang.Object
    {
        public RectF(float left, float top, float right, float bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }

        public float Left;
        public float Top;
        public float Right;
        public float Bottom;

        public override string ToString()
        {
            return "RectF(" + Left + ", " + Top + ", " + Right + ", " + Bottom + ")";
        }
    }

    public class Canvas : Java.Lang.Object
    {
        public void DrawBitmap(Bitmap bitmap, Rect src, RectF dst, Paint paint)
        {
        }

        public void DrawText(string text, float x, float y, Paint paint)
        {
        }
    }
}

namespace Android.Graphics.Drawables
{
    /// <summary>
    /// Only imported by the app, never used.
    /// </summary>
    public class Drawable : Java.Lang.Object
    {
    }
}
