// Replacement of the Xfinium.Pdf members that src/ calls, handing on to PdfSharpCore.
// This is not the real (commercial) Xfinium.Pdf library: only the called members exist.
// Coordinates are points, origin top-left, y down; pages are Letter (612 x 792).
using System;
using System.Collections.Generic;
using System.IO;
using PdfSharpCore;
using PdfSharpCore.Drawing;
using PdfSharpCore.Fonts;
using Xfinium.Pdf.Graphics;
using Xfinium.Pdf.Graphics.FormattedContent;
using SharpPdfDocument = PdfSharpCore.Pdf.PdfDocument;
using SharpPdfPage = PdfSharpCore.Pdf.PdfPage;

namespace Xfinium.Pdf
{
    public class PdfFixedDocument
    {
        internal readonly SharpPdfDocument Inner;

        public PdfFixedDocument()
        {
            // The font resolver must be in place before PdfSharpCore's first document or font.
            PdfFontSupport.EnsureResolver();
            Inner = new SharpPdfDocument();
            Pages = new PdfPageCollection(this);
        }

        public PdfPageCollection Pages { get; private set; }

        public void Save(string path)
        {
            for (int i = 0; i < Pages.Count; i++)
            {
                Pages[i].Graphics.CompressAndClose();
            }
            Inner.Save(path);
        }
    }

    public class PdfPageCollection
    {
        private readonly PdfFixedDocument document;
        private readonly List<PdfPage> pages = new List<PdfPage>();

        internal PdfPageCollection(PdfFixedDocument document)
        {
            this.document = document;
        }

        public int Count => pages.Count;

        public PdfPage this[int index] => pages[index];

        public PdfPage Add()
        {
            SharpPdfPage inner = document.Inner.AddPage();
            inner.Size = PageSize.Letter;
            PdfPage page = new PdfPage(inner);
            pages.Add(page);
            return page;
        }
    }

    public class PdfPage
    {
        internal readonly SharpPdfPage Inner;
        private int rotation;

        internal PdfPage(SharpPdfPage inner)
        {
            Inner = inner;
            Graphics = new PdfGraphics(this);
        }

        /// <summary>Drawing surface; the PdfSharpCore XGraphics behind it is made on first use.</summary>
        public PdfGraphics Graphics { get; private set; }

        public double Width => Inner.Width.Point;

        public double Height => Inner.Height.Point;

        /// <summary>90 or 270 turn the page to landscape (Width and Height swap). Set it before drawing.</summary>
        public int Rotation
        {
            get { return rotation; }
            set
            {
                rotation = value;
                Inner.Orientation = (value % 180 != 0) ? PageOrientation.Landscape : PageOrientation.Portrait;
            }
        }
    }
}

namespace Xfinium.Pdf.Graphics
{
    /// <summary>
    /// Xfinium's own face enumeration also names other standard faces, such as Courier; this stub
    /// has only Helvetica and TimesRoman.
    /// </summary>
    public enum PdfStandardFontFace
    {
        Helvetica,
        TimesRoman
    }

    public enum PdfStringHorizontalAlign
    {
        Left,
        Center,
        Right
    }

    public enum PdfStringVerticalAlign
    {
        Top,
        Middle,
        Bottom
    }

    public enum PdfFlipDirection
    {
        None,
        HorizontalAndVertical
    }

    public class PdfRgbColor
    {
        internal readonly XColor Inner;

        private PdfRgbColor(byte r, byte g, byte b)
        {
            Inner = XColor.FromArgb(r, g, b);
        }

        public static PdfRgbColor Black => new PdfRgbColor(0, 0, 0);
        public static PdfRgbColor White => new PdfRgbColor(255, 255, 255);
        public static PdfRgbColor Red => new PdfRgbColor(255, 0, 0);
        public static PdfRgbColor LightYellow => new PdfRgbColor(255, 255, 224);
        public static PdfRgbColor LightCyan => new PdfRgbColor(224, 255, 255);
    }

    public class PdfBrush
    {
        /// <summary>A black brush.</summary>
        public PdfBrush()
        {
            Color = PdfRgbColor.Black;
        }

        public PdfBrush(PdfRgbColor color)
        {
            Color = color;
        }

        public PdfRgbColor Color { get; set; }

        internal XBrush ToXBrush()
        {
            return new XSolidBrush(Color.Inner);
        }
    }

    public class PdfPen
    {
        internal readonly PdfRgbColor Color;
        internal readonly double Width;

        public PdfPen(PdfRgbColor color, double width)
        {
            Color = color;
            Width = width;
        }
    }

    /// <summary>A mutable font description; the XFont is looked up when text is measured or drawn.</summary>
    public abstract class PdfFont
    {
        public double Size { get; set; }
        public bool Bold { get; set; }
        public bool Italic { get; set; }
        public bool Underline { get; set; }

        internal abstract string FamilyName { get; }

        internal XFont ToXFont()
        {
            XFontStyle style = (Bold ? XFontStyle.Bold : 0) | (Italic ? XFontStyle.Italic : 0) |
                (Underline ? XFontStyle.Underline : 0);
            return PdfFontSupport.GetFont(FamilyName, Size, style);
        }
    }

    public class PdfStandardFont : PdfFont
    {
        private readonly PdfStandardFontFace face;

        public PdfStandardFont(PdfStandardFontFace face, double size)
        {
            this.face = face;
            Size = size;
        }

        /// <summary>A snapshot copy: later changes to either font do not affect the other.</summary>
        public PdfStandardFont(PdfStandardFont other)
        {
            face = other.face;
            Size = other.Size;
            Bold = other.Bold;
            Italic = other.Italic;
            Underline = other.Underline;
        }

        internal override string FamilyName => face == PdfStandardFontFace.TimesRoman ? "Times" : "Helvetica";
    }

    public class PdfStringAppearanceOptions
    {
        public PdfFont Font { get; set; }

        /// <summary>Text cannot be stroked here: when set, its colour fills the text instead of black.</summary>
        public PdfPen Pen { get; set; }
    }

    public class PdfStringLayoutOptions
    {
        public PdfStringHorizontalAlign HorizontalAlign { get; set; }
        public PdfStringVerticalAlign VerticalAlign { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        /// <summary>With Width or Height above 0, text wraps inside the box X..X+Width, Y..Y+Height.</summary>
        public double Width { get; set; }
        public double Height { get; set; }
    }

    public class PdfPngImage
    {
        internal readonly XImage Inner;

        public PdfPngImage(string path)
        {
            Inner = XImage.FromFile(path);
        }

        /// <summary>Size in pixels.</summary>
        public int Width => Inner.PixelWidth;

        public int Height => Inner.PixelHeight;
    }

    public class PdfGraphics
    {
        private readonly Xfinium.Pdf.PdfPage page;
        private XGraphics gfx;
        private bool closedOnce;

        internal PdfGraphics(Xfinium.Pdf.PdfPage page)
        {
            this.page = page;
        }

        internal XGraphics G
        {
            get
            {
                if (gfx == null)
                {
                    gfx = closedOnce
                        ? XGraphics.FromPdfPage(page.Inner, XGraphicsPdfPageOptions.Append)
                        : XGraphics.FromPdfPage(page.Inner);
                }
                return gfx;
            }
        }

        /// <summary>Writes the page content; drawing afterwards appends to it.</summary>
        public void CompressAndClose()
        {
            if (gfx != null)
            {
                gfx.Dispose();
                gfx = null;
                closedOnce = true;
            }
        }

        public void DrawLine(PdfPen pen, double x1, double y1, double x2, double y2)
        {
            G.DrawLine(new XPen(pen.Color.Inner, pen.Width), x1, y1, x2, y2);
        }

        public void DrawRectangle(PdfBrush brush, double x, double y, double width, double height)
        {
            G.DrawRectangle(brush.ToXBrush(), x, y, width, height);
        }

        public void DrawImage(PdfPngImage image, double x, double y, double width, double height)
        {
            G.DrawImage(image.Inner, x, y, width, height);
        }

        /// <summary>Only rotation 0 is supported; HorizontalAndVertical mirrors the image inside its box.</summary>
        public void DrawImage(PdfPngImage image, double x, double y, double width, double height,
            double rotation, PdfFlipDirection flip)
        {
            // Xfinium turns the image by the given angle; this stub throws NotSupportedException
            // for any angle other than 0.
            if (rotation != 0)
            {
                throw new NotSupportedException("This Xfinium.Pdf replacement draws images with rotation 0 only.");
            }
            if (flip != PdfFlipDirection.HorizontalAndVertical)
            {
                DrawImage(image, x, y, width, height);
                return;
            }
            XGraphicsState state = G.Save();
            G.TranslateTransform(x + width, y + height);
            G.ScaleTransform(-1, -1);
            G.DrawImage(image.Inner, 0, 0, width, height);
            G.Restore(state);
        }

        /// <summary>(x, y) is the top-left corner of the text.</summary>
        public void DrawString(string text, PdfFont font, PdfBrush brush, double x, double y)
        {
            if (string.IsNullOrEmpty(text))
            {
                return;
            }
            XFont xf = font.ToXFont();
            G.DrawString(text, xf, brush.ToXBrush(), x, y + PdfFontSupport.Ascent(xf));
        }

        /// <summary>
        /// Anchors the text at (X, Y) by the alignments; with slo.Width or slo.Height above 0 the
        /// text is wrapped and aligned inside that box, and lines below the box are not drawn.
        /// </summary>
        public void DrawString(string text, PdfStringAppearanceOptions sao, PdfStringLayoutOptions slo)
        {
            if (string.IsNullOrEmpty(text))
            {
                return;
            }
            PdfBrush brush = sao.Pen != null ? new PdfBrush(sao.Pen.Color) : new PdfBrush();
            if (slo.Width > 0 || slo.Height > 0)
            {
                DrawBoxedString(text, sao.Font, brush, slo);
                return;
            }
            XFont xf = sao.Font.ToXFont();
            double width = PdfFontSupport.Measure(text, xf);
            double x = slo.X;
            if (slo.HorizontalAlign == PdfStringHorizontalAlign.Center)
            {
                x -= width / 2;
            }
            else if (slo.HorizontalAlign == PdfStringHorizontalAlign.Right)
            {
                x -= width;
            }
            double ascent = PdfFontSupport.Ascent(xf);
            double descent = PdfFontSupport.Descent(xf);
            double baseline = slo.Y + ascent;
            if (slo.VerticalAlign == PdfStringVerticalAlign.Middle)
            {
                baseline = slo.Y + (ascent - descent) / 2;
            }
            else if (slo.VerticalAlign == PdfStringVerticalAlign.Bottom)
            {
                baseline = slo.Y - descent;
            }
            G.DrawString(text, xf, brush.ToXBrush(), x, baseline);
        }

        private void DrawBoxedString(string text, PdfFont font, PdfBrush brush, PdfStringLayoutOptions slo)
        {
            PdfFormattedTextBlock block = new PdfFormattedTextBlock(text, font);
            block.TextColor = brush;
            PdfFormattedParagraph par = new PdfFormattedParagraph();
            par.HorizontalAlign = slo.HorizontalAlign;
            par.Blocks.Add(block);
            PdfFormattedContent content = new PdfFormattedContent();
            content.Paragraphs.Add(par);
            double width = slo.Width > 0 ? slo.Width : 1e6;
            content.Wrap(width);
            if (slo.Height > 0 && content.Height > slo.Height)
            {
                content = content.SplitByBox(width, slo.Height);
            }
            double y = slo.Y;
            if (slo.Height > 0 && slo.VerticalAlign == PdfStringVerticalAlign.Middle)
            {
                y += (slo.Height - content.Height) / 2;
            }
            else if (slo.Height > 0 && slo.VerticalAlign == PdfStringVerticalAlign.Bottom)
            {
                y += slo.Height - content.Height;
            }
            DrawFormattedContent(content, slo.X, y, width, content.Height);
        }

        /// <summary>Top-left corner at (x, y); wraps again if width differs from the last Wrap; height does not clip.</summary>
        public void DrawFormattedContent(PdfFormattedContent content, double x, double y, double width, double height)
        {
            content.Draw(G, x, y, width);
        }
    }

    /// <summary>Font lookup, measuring and the Liberation font resolver for PdfSharpCore.</summary>
    internal static class PdfFontSupport
    {
        private static readonly Dictionary<string, XFont> Fonts = new Dictionary<string, XFont>();
        private static bool resolverSet;
        private static XGraphics measureContext;

        internal static void EnsureResolver()
        {
            if (!resolverSet)
            {
                GlobalFontSettings.FontResolver = new LiberationFontResolver();
                resolverSet = true;
            }
        }

        internal static XFont GetFont(string family, double size, XFontStyle style)
        {
            EnsureResolver();
            string key = family + "|" + size.ToString("R") + "|" + (int)style;
            XFont font;
            if (!Fonts.TryGetValue(key, out font))
            {
                font = new XFont(family, size, style);
                Fonts[key] = font;
            }
            return font;
        }

        internal static double Measure(string text, XFont font)
        {
            if (measureContext == null)
            {
                measureContext = XGraphics.CreateMeasureContext(new XSize(612, 792), XGraphicsUnit.Point,
                    XPageDirection.Downwards);
            }
            return measureContext.MeasureString(text, font).Width;
        }

        internal static double Ascent(XFont font)
        {
            return font.Size * font.Metrics.Ascent / font.Metrics.UnitsPerEm;
        }

        internal static double Descent(XFont font)
        {
            return font.Size * Math.Abs(font.Metrics.Descent) / font.Metrics.UnitsPerEm;
        }

        /// <summary>Maps Helvetica, Times and Courier (bold, italic) to Debian's fonts-liberation files.</summary>
        private sealed class LiberationFontResolver : IFontResolver
        {
            /// <summary>
            /// Xfinium's standard fonts are the PDF base fonts, which need no font files; this stub
            /// embeds Liberation TrueType files read from these two folders, so a machine without
            /// them gets a FileNotFoundException from GetFont.
            /// </summary>
            private static readonly string[] Folders =
            {
                "/usr/share/fonts/truetype/liberation/",
                "/usr/share/fonts/truetype/liberation2/"
            };

            private readonly Dictionary<string, byte[]> data = new Dictionary<string, byte[]>();

            public string DefaultFontName => "Helvetica";

            public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic)
            {
                string name = familyName.ToLowerInvariant();
                string family = name.Contains("times") ? "LiberationSerif"
                    : name.Contains("courier") ? "LiberationMono" : "LiberationSans";
                string style = isBold && isItalic ? "BoldItalic" : isBold ? "Bold" : isItalic ? "Italic" : "Regular";
                return new FontResolverInfo(family + "-" + style);
            }

            public byte[] GetFont(string faceName)
            {
                byte[] bytes;
                if (!data.TryGetValue(faceName, out bytes))
                {
                    foreach (string folder in Folders)
                    {
                        if (File.Exists(folder + faceName + ".ttf"))
                        {
                            bytes = File.ReadAllBytes(folder + faceName + ".ttf");
                            break;
                        }
                    }
                    if (bytes == null)
                    {
                        throw new FileNotFoundException("Font " + faceName + ".ttf not found; install fonts-liberation.");
                    }
                    data[faceName] = bytes;
                }
                return bytes;
            }
        }
    }
}

namespace Xfinium.Pdf.Graphics.Text
{
    /// <summary>Placeholder so that the namespace exists for a using directive; nothing here is called.</summary>
    internal static class NamespacePlaceholder
    {
    }
}

namespace Xfinium.Pdf.FormFields
{
    /// <summary>Placeholder so that the namespace exists for a using directive; nothing here is called.</summary>
    internal static class NamespacePlaceholder
    {
    }
}

namespace Xfinium.Pdf.Actions
{
    /// <summary>Placeholder so that the namespace exists for a using directive; nothing here is called.</summary>
    internal static class NamespacePlaceholder
    {
    }
}
