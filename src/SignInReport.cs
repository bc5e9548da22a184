/*
 * Draws a sign-in sheet: a grid with contact names down the left and one check cell per calendar
 * event across the top, each headed by the event's date, time and task as chosen. SetupData and
 * SetupCaptions only store the inputs. GenerateSignInSheet opens the pages; PrintHeader sizes the
 * grid once on first use and draws the captions and the empty grid, after which PrintSignInPage
 * fills in names and event headings. When events or names do not fit on one page, the sheet is
 * tiled over one page for each pair of event group and name group.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xfinium.Pdf;
using Xfinium.Pdf.Graphics;

namespace Theatre
{
    public class SignInReport : GenericPdfReport
    {
        string TheatreName = "";
        string ReportTitle = "";
        string FooterNote = "";
        string ProductionName = "";

        PdfStandardFont FontHeader;
        PdfStandardFont FontFooter;
        PdfStandardFont FontName;
        PdfStandardFont FontEvent;

        /// <summary>
        /// Sizes are in the units that pt converts; the check cell width is doubled once when task
        /// text is shown.
        /// </summary>
        double NameWidth = 2;
        double CheckCellWidth = .6;
        double RowHeight = .4;

        /// <summary>
        /// Starts at zero and grows by 0.22 for each header line that is shown (date, time, task).
        /// </summary>
        double HeaderHeight;

        List<CalendarEvent> Events;
        List<ContactInfo> Contacts;
        DateTime BeginDate;
        DateTime EndDate;
        bool ShowDate;
        bool ShowTime;
        bool ShowTask;

        /// <summary>
        /// -1 means not yet calculated. PrintHeader tests ColsPerPage &lt; 0 so CalcSigninSetting
        /// runs only once, which matters because that method adds to HeaderHeight and doubles
        /// CheckCellWidth.
        /// </summary>
        int ColsPerPage = -1;
        int RowsPerPage = -1;
        int PagesForEvents = -1;
        int PagesForNames = -1;

        //======================================================================
        //  CalcSigninSetting
        //======================================================================
        private void CalcSigninSetting()
        {
            if (ShowDate)
                HeaderHeight += .22;

            if (ShowTime)
                HeaderHeight += .22;

            if (ShowTask)
            {
                HeaderHeight += .22;
                CheckCellWidth *= 2;
            }

            // The cast rounds down to the number of whole cells that fit after the name column.
            // Example: PrintWidth 10.5, NameWidth 2 and cell 0.6 give 8.5 / 0.6 = 14.1, so 14
            // columns; with tasks shown the cell is 1.2 wide and only 7 fit.
            ColsPerPage = (int)((PrintWidth - NameWidth) / CheckCellWidth);
            RowsPerPage = (int)((BodyHeight - HeaderHeight) / RowHeight);

            // Ceiling division: 30 events at 14 columns give (30 + 13) / 14 = 3 pages of events,
            // and no events give 0.
            PagesForEvents = (Events.Count() + ColsPerPage - 1) / ColsPerPage;
            PagesForNames = (Contacts.Count() + RowsPerPage - 1) / RowsPerPage;
        }

        //======================================================================
        //  PrintSignInGrid
        //======================================================================
        private void PrintSignInGrid()
        {
            // The grid always spans the header plus RowsPerPage rows, and ColsPerPage cells after
            // the name column, whether or not every row and cell gets filled.
            double bottomY = BodyStartY + HeaderHeight + RowHeight * RowsPerPage;
            double rightX = MarginLeft + NameWidth + CheckCellWidth * ColsPerPage;
            PdfPen pen = new PdfPen(PdfRgbColor.Black, 1);
            int i;
            double x = MarginLeft;

            // Horizontal lines: the top edge, the bottom of the header band, then one under each
            // row.
            CurY = BodyStartY;
            CurPage.Graphics.DrawLine(pen, pt(x), pt(CurY), pt(rightX), pt(CurY));

            CurY += HeaderHeight;
            CurPage.Graphics.DrawLine(pen, pt(x), pt(CurY), pt(rightX), pt(CurY));

            for (i = 0; i < RowsPerPage; i++)
            {
                CurY += RowHeight;
                CurPage.Graphics.DrawLine(pen, pt(x), pt(CurY), pt(rightX), pt(CurY));
            }


            // Vertical lines: the left edge, the right edge of the name column, then one at the
            // right side of each check cell.
            CurY = BodyStartY;
            CurPage.Graphics.DrawLine(pen, pt(x), pt(CurY), pt(x), pt(bottomY));
            x += NameWidth;

            CurPage.Graphics.DrawLine(pen, pt(x), pt(CurY), pt(x), pt(bottomY));

            for (i = 0; i < ColsPerPage; i++)
            {
                x += CheckCellWidth;
                CurPage.Graphics.DrawLine(pen, pt(x), pt(CurY), pt(x), pt(bottomY));
            }
        }

        //======================================================================
        //  SetupFonts
        //======================================================================
        private void SetupFonts()
        {
            FontHeader = new PdfStandardFont(PdfStandardFontFace.Helvetica, 16);
            FontHeader.Bold = true;

            FontFooter = new PdfStandardFont(PdfStandardFontFace.Helvetica, 12);
            FontFooter.Bold = true;

            FontName = new PdfStandardFont(PdfStandardFontFace.Helvetica, 12);
            FontEvent = new PdfStandardFont(PdfStandardFontFace.Helvetica, 12);
        }

        //---------------------------------------------------------------------
        //  SetupCaptions 
        //---------------------------------------------------------------------
        public void SetupCaptions(string theatre, string rptTitle, string footer, string prodName)
        {
            
            // Null captions become empty strings, so the stored captions are never null.
            if (theatre == null)
                theatre = "";

            if (rptTitle == null)
                rptTitle = "";

            if (footer == null)
                footer = "";

            if (prodName == null)
                prodName = "";

            TheatreName = theatre;
            ReportTitle = rptTitle;
            FooterNote = footer;
            ProductionName = prodName;
        }

        //---------------------------------------------------------------------
        //  SetupData 
        //---------------------------------------------------------------------
        public void SetupData(List<CalendarEvent> calEvents, List<ContactInfo> contacts,
                                DateTime beginDate, DateTime endDate, bool landscapeMode,
                                bool showDate, bool showTime, bool showTask)
        {
             // Only stores the inputs; column, row and page counts are worked out later, when the
             // first header prints.
             Events = calEvents;
            Contacts = contacts;
            BeginDate = beginDate;
            EndDate = endDate;
            SetLandscapeMode(landscapeMode);
            ShowDate = showDate;
            ShowTime = showTime;
            ShowTask = showTask;
        }
        private void PrintSignInPage(int colGroup, int rowGroup)
        {
            int i, j;
            double x, y;
            ContactInfo cont;
            CalendarEvent evt;
            string outStr;
            DateTime dt;

            x = MarginLeft + .1;
            // Names start half a row below the header band and use middle vertical alignment, so
            // each name sits centred in its row.
            CurY = BodyStartY + HeaderHeight + RowHeight / 2;

            Sao.Font = FontName;
            Slo.HorizontalAlign = PdfStringHorizontalAlign.Left;
            Slo.VerticalAlign = PdfStringVerticalAlign.Middle;
            Slo.X = pt(x);

            for (i = 0; i < RowsPerPage; i++)
            {
                // rowGroup selects a slice of the contacts: with 20 rows per page, rowGroup 1
                // prints contacts 20 to 39, stopping early at the end of the list.
                j = (rowGroup * RowsPerPage) + i;

                if (j >= Contacts.Count())
                    break;

                cont = Contacts[j];
                outStr = cont.FirstName + " " + cont.LastName;
                Slo.Y = pt(CurY);
                CurPage.Graphics.DrawString(outStr, Sao, Slo);
                CurY += RowHeight;
            }

            Slo.HorizontalAlign = PdfStringHorizontalAlign.Center;
            Slo.VerticalAlign = PdfStringVerticalAlign.Top;
            // x starts at the centre of the first check cell, and the headings are centred on it.
            x = MarginLeft + NameWidth + CheckCellWidth / 2;

            for (i = 0; i < ColsPerPage; i++)
            {
                Slo.X = pt(x);

                // Events are sliced the same way: colGroup 2 with 14 columns starts at event 28.
                j = (colGroup * ColsPerPage) + i;

                if (j >= Events.Count())
                    break;

                evt = Events[j];

                // Each event's heading lines stack downward from just below the grid's top edge:
                // date, then time, then task.
                CurY = BodyStartY + .070;

                if (ShowDate)
                {
                    Slo.Y = pt(CurY);
                    // The date is parsed with the invariant culture and printed as month/day, for
                    // example "3/07". An unparseable date makes DateTime.Parse throw.
                    dt = DateTime.Parse(evt.EvtDate, System.Globalization.CultureInfo.InvariantCulture);
                    outStr = dt.ToString("M/dd");
                    CurPage.Graphics.DrawString(outStr, Sao, Slo);
                    CurY += .180;
                }

                if (ShowTime)
                {
                    Slo.Y = pt(CurY);

                    // The time uses the current culture and is drawn only if it parses. The format
                    // gives a one-letter lowercase designator, so 7:30 PM prints as "7:30p". The
                    // slot is advanced either way.
                    if (DateTime.TryParse(evt.BeginTime, out dt))
                    {
                        outStr = dt.ToString("h:mmt").ToLower();
                        CurPage.Graphics.DrawString(outStr, Sao, Slo);
                    }

                    CurY += .170;
                }

                if (ShowTask)
                {
                    // For the task line the layout becomes a box one cell wide, so X moves from
                    // the cell centre to its left edge and the text is centred within the box.
                    // SignInDescription replaces the event text when it is not blank.
                    Slo.Width = pt(CheckCellWidth);
                    Slo.Height = pt(0.20);
                    Slo.Y = pt(CurY);
                    Slo.X = pt(x - CheckCellWidth / 2);
                    outStr = evt.EvtText;

                    if (evt.SignInDescription.Trim() != "")
                        outStr = evt.SignInDescription;

                    CurPage.Graphics.DrawString(outStr, Sao, Slo);

                    // X returns to the cell centre before the next column is handled.
                    Slo.X = pt(x);
                    CurY += .170;
                }

                // Clearing width and height returns the layout to point placement, so the next
                // column's date and time are centred on x rather than boxed.
                Slo.Width = 0;
                Slo.Height = 0;
                CurY += RowHeight;
                x += CheckCellWidth;
            }
        }

        public void GenerateSignInSheet()
        {
            ChangeReportSettings(0.25, 0.25, .25, .25, .3, .20);

            SetupFonts();
            BeginDocument();
            MakeNewPage(false);
            int i, j;

            // Relies on PrintHeader having run during the first MakeNewPage, since only
            // CalcSigninSetting sets PagesForEvents and PagesForNames; left at -1, the loops would
            // not run. Pages go in event-group order, each followed by all its name groups, so 3
            // event groups and 2 name groups give 6 pages.
            for (i = 0; i < PagesForEvents; i++)
            {
                for (j = 0; j < PagesForNames; j++)
                {
                    // The first page was opened before the loop, so only the later pairs need a
                    // new page.
                    if (i > 0 || j > 0)
                        MakeNewPage(false);

                    PrintSignInPage(i, j);
                }
            }

            PdfPage temp;
            // The last page's graphics are compressed and closed before EndDocument.
            temp = this.Rpt.Pages[Rpt.Pages.Count - 1];
            temp.Graphics.CompressAndClose();
            EndDocument();
        }

        public override void PrintHeader()
        {
            // Three captions share one baseline just below the top margin: theatre at the left,
            // title in the centre and production at the right.
            Sao.Font = FontHeader;
            Slo.HorizontalAlign = PdfStringHorizontalAlign.Left;
            Slo.VerticalAlign = PdfStringVerticalAlign.Bottom;
            Slo.X = pt(MarginLeft);
            Slo.Y = pt(MarginTop + .17);
            CurPage.Graphics.DrawString(TheatreName, Sao, Slo);

            Slo.HorizontalAlign = PdfStringHorizontalAlign.Center;
            Slo.X = pt(MarginLeft + PrintWidth/2);
            CurPage.Graphics.DrawString(ReportTitle, Sao, Slo);

            Slo.HorizontalAlign = PdfStringHorizontalAlign.Right;
            Slo.X = pt(MarginLeft + PrintWidth);
            CurPage.Graphics.DrawString(ProductionName, Sao, Slo);

            // Sizing happens here, on the first header, once the page and its print area exist;
            // the grid is then drawn on every page.
            if (ColsPerPage < 0)
                CalcSigninSetting();

            PrintSignInGrid();
        }

        public override void PrintFooter()
        {
            Sao.Font = FontFooter;
            Slo.HorizontalAlign = PdfStringHorizontalAlign.Left;
            Slo.VerticalAlign = PdfStringVerticalAlign.Bottom;
            Slo.X = pt(MarginLeft);
            // The footer note is bottom-aligned on the bottom margin line.
            Slo.Y = pt(PageHeight - MarginBottom);
            CurPage.Graphics.DrawString(FooterNote, Sao, Slo);
        }
    }
}
