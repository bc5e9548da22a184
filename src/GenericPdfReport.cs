/*
 * Base for PDF reports measured in inches. It holds margins and the derived page body area,
 * creates the document and its pages, and keeps shared string appearance and layout options that
 * subclasses change before each DrawString. The expected order is ChangeReportSettings,
 * BeginDocument, MakeNewPage for each page, then EndDocument to save. MakeNewPage derives page
 * sizes from the first page only, can draw guide lines, and calls the overridable PrintHeader and
 * PrintFooter. The pt and inch helpers convert between inches and the 72-per-inch points the
 * library draws in.
 */
using System;
using System.Linq;
using Xfinium.Pdf;
using Xfinium.Pdf.Graphics;
using Xfinium.Pdf.Graphics.FormattedContent;

namespace Theatre
{
    public class GenericPdfReport
    {
        #region Public Fields

        //Report margins in inches
        public double MarginLeft;
        public double MarginRight;
        public double MarginTop;
        public double MarginBottom;

        //Report heights in inches
        public double HeightHeader;
        public double HeightFooter;

        //Usable printing area
        public double PrintHeight;
        public double PrintWidth;

        //Page body in coordinates from top
        public double BodyStartY;
        public double BodyEndY;
        public double BodyHeight;

        //Page sizes in inches
        public double PageHeight;
        public double PageWidth;

        #endregion

        #region Local Fields

        /// <summary>
        /// Target path for Save in EndDocument; set with SetupReport.
        /// </summary>
        public string RptFileName = "";

        /// <summary>
        /// Set once the first page has derived the page sizes and never cleared, so later pages and
        /// later margin changes reuse those values.
        /// </summary>
        private bool SettingsInitialized = false;

        private bool ShowGuideInches = false;
        private bool ShowGuideMargins = false;

        //Various pdf related variables
        public PdfPage CurPage = null;
        public PdfFixedDocument Rpt = null;
        /// <summary>
        /// Shared by all drawing: each DrawString uses whatever font, alignment and position were
        /// last set on these two objects.
        /// </summary>
        public PdfStringAppearanceOptions Sao = new PdfStringAppearanceOptions();
        public PdfStringLayoutOptions Slo = new PdfStringLayoutOptions();
        PdfBrush BrushPageBkg;

        /// <summary>
        /// Current vertical print position in inches, measured down from the page top, as the
        /// header and footer positions here show.
        /// </summary>
        public double CurY;
        public bool LandscapeMode = false;
        public PdfStandardFont FontNormal;
        public PdfStandardFont FontBold;
        public PdfStandardFont FontItalic;

        #endregion

        #region Core Report Methods

        public GenericPdfReport()
        {
        }

        /// <summary>
        /// Only stores the values; the derived sizes are computed when the first page is made.
        /// </summary>
        public void ChangeReportSettings(double marginLeft = 0.5, double marginRight = 0.5, double marginTop = 0.5, double marginBottom = 0.5,
            double heightHeader = 0.75, double heightFooter = 0.25)
        {
            MarginLeft = marginLeft;
            MarginRight = marginRight;
            MarginTop = marginTop;
            MarginBottom = marginBottom;
            HeightHeader = heightHeader;
            HeightFooter = heightFooter;
        }

        public void SetupReport(string reportPath)
        {
            RptFileName = reportPath;
        }

        /// <summary>
        /// Converts inches to points at 72 per inch; 0.5 inch gives 36 points.
        /// </summary>
        public double pt(double val)
        {
            return val * 72.0;
        }

        /// <summary>
        /// Converts points to inches; 864 points gives 12 inches.
        /// </summary>
        public double inch(double val)
        {
            return val / 72.0;
        }

        /// <summary>
        /// Applied as each later page is made, by rotating that page 90 degrees.
        /// </summary>
        public void SetLandscapeMode(bool landscapeOn)
        {
            LandscapeMode = landscapeOn;
        }
        #endregion

        #region Page Printing

        /// <summary>
        /// Sample header used unless a subclass overrides it; bottom alignment places the text's
        /// bottom at MarginTop + 0.17.
        /// </summary>
        public virtual void PrintHeader()
        {
            Sao.Font = FontBold;
            Slo.HorizontalAlign = PdfStringHorizontalAlign.Left;
            Slo.VerticalAlign = PdfStringVerticalAlign.Bottom;
            Slo.X = pt(MarginLeft);
            Slo.Y = pt(MarginTop + 0.17);
            CurPage.Graphics.DrawString("Generic Header", Sao, Slo);
        }

        public virtual void PrintFooter()
        {
            Sao.Font = FontBold;
            Slo.HorizontalAlign = PdfStringHorizontalAlign.Left;
            Slo.VerticalAlign = PdfStringVerticalAlign.Bottom;
            Slo.X = pt(MarginLeft);
            Slo.Y = pt(PageHeight - MarginBottom);
            CurPage.Graphics.DrawString("Generic Footer", Sao, Slo);
        }

        #endregion

        #region Report Support Functions

        /// <summary>
        /// For an 11-inch-tall page with the settings StartReport uses (0.5 top and bottom, 0.75
        /// header, 0.25 footer), PrintHeight is 11 - 0.5 - 0.5 - 0.75 - 0.25 = 9, BodyStartY is
        /// 1.25 and BodyEndY is 10.25.
        /// </summary>
        void CalcDerivedSettings(PdfPage page)
        {
            //Calc inch size of page
            PageHeight = inch(page.Height);
            PageWidth = inch(page.Width);

            //Calc usable printing area
            PrintHeight = inch(page.Height) - MarginTop - MarginBottom - HeightHeader - HeightFooter;
            PrintWidth = inch(page.Width) - MarginRight - MarginLeft;

            //Calc body start and end Y
            BodyStartY = MarginTop + HeightHeader;
            BodyEndY = BodyStartY + PrintHeight;
            BodyHeight = BodyEndY - BodyStartY;

            SettingsInitialized = true;
        }


        /// <summary>
        /// Rpt must already exist from BeginDocument. The previous page's graphics are compressed
        /// and closed before the next page is added.
        /// </summary>
        public void MakeNewPage(bool fillPageBackground = false)
        {
            //compress the old page
            if (Rpt.Pages.Count > 0)
            {
                Rpt.Pages[Rpt.Pages.Count - 1].Graphics.CompressAndClose();
            }

            //Add page
            CurPage = Rpt.Pages.Add();

            if (fillPageBackground)
            {
                // The brush is made on first use and reused for later pages.
                if (BrushPageBkg == null)
                {
                    BrushPageBkg = new PdfBrush();
                    BrushPageBkg.Color = PdfRgbColor.LightYellow;
                }

                // The background is inset by one point on each side of the page.
                CurPage.Graphics.DrawRectangle(BrushPageBkg, 1.0, 1.0, CurPage.Width - 2, CurPage.Height - 2);
            }

            //Landscape?
            if (LandscapeMode)
            { CurPage.Rotation = 90; }

            //Calculate internal variables (usually from margins)
            if (!SettingsInitialized)
            {
                // Runs before the guides and the header, which read PageHeight, PrintWidth and the
                // body positions.
                CalcDerivedSettings(CurPage);
            }

            //Page Guides
            if (ShowGuideMargins)
            {
                DrawPageGuides();
            }

            //Inch Guides
            if (ShowGuideInches)
            {
                DrawInchGuides();
            }

            //Print headers, footers, etc
            PrintHeader();
            // The header runs before the footer, so a footer that relies on the shared options
            // inherits whatever the header left set.
            PrintFooter();

            // Subclasses that need a different start position reset CurY after this call.
            CurY = BodyStartY;
        }
        #endregion

        #region PDF Methods

        /// <summary>
        /// Drops any previous document and page; must be called before the first MakeNewPage.
        /// </summary>
        public void BeginDocument()
        {
            CurPage = null;
            Rpt = new PdfFixedDocument();
            FontNormal = new PdfStandardFont(PdfStandardFontFace.Helvetica, 10);
            FontBold = new PdfStandardFont(PdfStandardFontFace.Helvetica, 10);
            FontBold.Bold = true;
            FontItalic = new PdfStandardFont(PdfStandardFontFace.Helvetica, 10);
            FontItalic.Italic = true;
        }

        /// <summary>
        /// Rpt and CurPage are cleared after saving, so further drawing needs BeginDocument again.
        /// </summary>
        public void EndDocument()
        {
            Log("End Document - PDF File: [" + RptFileName + "]");
            Rpt.Save(RptFileName);
            Rpt = null;
            CurPage = null;
        }

        #endregion

        #region Debugging

        public void Log(string msg)
        {
            Console.WriteLine(msg);
        }

        /// <summary>
        /// Takes effect on pages made after the call.
        /// </summary>
        public void ShowPageGuides(bool showMargins = false, bool showInches = false)
        {
            ShowGuideInches = showInches;
            ShowGuideMargins = showMargins;
        }

        /// <summary>
        /// Red lines mark the header and footer bounds and the body start and end, plus vertical
        /// marks at the left and right margins starting from the page top.
        /// </summary>
        void DrawPageGuides()
        {
            PdfPen pn = new PdfPen(PdfRgbColor.Red, 1.0);

            //Header and Footer
            CurPage.Graphics.DrawLine(pn, pt(0), pt(MarginTop), pt(PageWidth), pt(MarginTop));
            CurPage.Graphics.DrawLine(pn, pt(0), pt(PageHeight - MarginBottom), pt(PageWidth), pt(PageHeight - MarginBottom));

            //Body
            CurPage.Graphics.DrawLine(pn, pt(0), pt(BodyStartY), pt(PageWidth), pt(BodyStartY));
            CurPage.Graphics.DrawLine(pn, pt(0), pt(BodyEndY), pt(PageWidth), pt(BodyEndY));

            //Margin marks on Y axis
            CurPage.Graphics.DrawLine(pn, pt(MarginLeft), pt(0), pt(MarginLeft), pt(0 + 12));
            CurPage.Graphics.DrawLine(pn, pt(PageWidth - MarginRight), pt(0), pt(PageWidth - MarginRight), pt(0 + 12));
        }

        /// <summary>
        /// Draws and numbers a line every inch, 0 to 9 across and 0 to 12 down in portrait, swapped
        /// in landscape. It leaves Sao.Font set to FontNormal and the alignment at Left and Top for
        /// whatever is drawn next.
        /// </summary>
        private void DrawInchGuides()
        {
            PdfPen pn = new PdfPen(PdfRgbColor.Red, 1.0);

            int xMax;
            int yMax;

            if (LandscapeMode)
            {
                xMax = 12;
                yMax = 9;
            }
            else
            {
                xMax = 9;
                yMax = 12;
            }

            Sao.Font = FontNormal;
            Slo.HorizontalAlign = PdfStringHorizontalAlign.Left;
            Slo.VerticalAlign = PdfStringVerticalAlign.Top;
            Slo.X = 0.05;


            //Draw horizontal lines
            for (int i = 0; i <= yMax; ++i)
            {
                CurPage.Graphics.DrawLine(pn, pt(0), pt(i), pt(PageWidth), pt(i));
                Slo.Y = pt(i + 0.05);
                CurPage.Graphics.DrawString(i.ToString(), Sao, Slo);
            }

            //Draw vertical lines
            Slo.Y = 0.05;
            for (int i = 0; i <= xMax; ++i)
            {
                CurPage.Graphics.DrawLine(pn, pt(i), pt(0), pt(i), pt(PageHeight));
                Slo.X = pt(i + 0.05);
                CurPage.Graphics.DrawString(i.ToString(), Sao, Slo);
            }
        }


        #endregion
    }
}
