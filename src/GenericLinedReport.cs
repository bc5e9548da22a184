/*
 * Lays out a column-based text report on PDF pages. Callers describe one or more numbered row
 * layouts as lists of ColumnInfo, fill the selected layout's values by column name, and call
 * PrintLine to draw each line. StartReport sets margins, opens the document and prints the first
 * page, whose header ends with the titles of the chosen heading layout. PrintLine measures wrapped
 * text, moves to the next side-by-side column or a new page when needed, draws each column at its
 * inch offset and advances CurY. Row layouts must exist before StartReport, because the first
 * header already prints headings from them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xfinium.Pdf.Graphics;
using Xfinium.Pdf.Graphics.FormattedContent;

namespace Theatre
{
    /* UTILITY - Holds a description of each column for later printing */
    class ColumnInfo
    {
        /// <summary>
        /// DataType "S" marks a text column; only text columns with a positive Width are wrapped.
        /// </summary>
        public string DataType;
        public string Name;
        public string Title;

        /// <summary>
        /// Position is in inches from the left margin, shifted further by the current side-by-side
        /// column. A Width above zero turns on wrapping to that width, and a FontSize at or below
        /// zero means FontSizeLine is used.
        /// </summary>
        public double Position;
        public double Width;
        public double FontSize;
        /// <summary>
        /// Justify 0 is left, 1 right and 2 center; any other value keeps whatever alignment was
        /// set last.
        /// </summary>
        public int Justify;

        public string Format;
        /// <summary>
        /// ValString is the text that is printed; it is kept after PrintLine, so a value that is
        /// not set again reprints on the next line of the same layout.
        /// </summary>
        public string ValString;
        public int ValInt;
        public double ValDouble;
        public bool CalculateTotal;
        public DateTime ValDateTime;
        public bool DateIsNull;

        public double TotalDouble;
        public int TotalInt;
        /// <summary>
        /// Built by GetWrappedTextParagraphForLine for each wrapped column and drawn by PrintLine
        /// during the same call.
        /// </summary>
        public PdfFormattedContent FormattedContent;
    }

    /// <summary>
    /// One numbered row layout; GapSize is extra inches added below each printed line that uses it.
    /// </summary>
    class RowInfo
    {
        public double GapSize;
        public List<ColumnInfo> Columns = new List<ColumnInfo>();
    }

    public class GenericLinedReport : GenericPdfReport
    {
        #region Report Variables
        /// <summary>
        /// Font sizes are in points; HeightLine is the advance in inches for an unwrapped line and
        /// for the heading line.
        /// </summary>
        double FontSizeCompany = 16.0;
        double FontSizeTitles = 14.0;
        double FontSizeLine = 12.0;
        double HeightTitle = 1.25;
        double HeightLine = 0.2;

        /// <summary>
        /// Header texts printed by PrintHeader; SetHeadingInfo replaces these defaults, and an
        /// empty title is skipped.
        /// </summary>
        string CompanyName = "Company Name";
        string Title1 = "Report Name 1";
        string Title2 = "Report Name 2";

        PdfStandardFont FontBasic;

        //Set After Initialization
        double DataLineStartY;

        int PageNum = 0;
        int ColumnsPerPage = 1;
        /// <summary>
        /// Counts side-by-side columns on the current page, starting at 0; ColumnWidth is the inch
        /// shift between them and stays -1 until StartReport sets it.
        /// </summary>
        int CurrentColumnNum = 0;
        double ColumnWidth = -1;
        /// <summary>
        /// Where the headings sit, kept so that a new side-by-side column can reprint them at the
        /// same height.
        /// </summary>
        double ColumnHeaderYPos = 0;

        DateTime ReportDate;
        bool CalculateTotals;

        RowInfo CurrentRow;
        List<RowInfo> RowDefinitions = new List<RowInfo>();
        /// <summary>
        /// Zero-based index into RowDefinitions of the layout whose titles are printed as headings.
        /// </summary>
        int ColumnHeadingRowNum = 0;

        int MaxLinesForWrappedLines = -1;

        #endregion

        #region Printing and Formatting

        /// <summary>
        /// Called from MakeNewPage just after the page is added, so the page count equals this
        /// page's number. It starts at MarginTop rather than BodyStartY and ends by recording where
        /// data lines begin.
        /// </summary>
        public override void PrintHeader()
        {
            PageNum = Rpt.Pages.Count;

            CurY = MarginTop;

            //Company Name
            Sao.Font.Size = FontSizeCompany;
            SetJustifyCenter();
            Slo.X = pt(MarginLeft + PrintWidth / 2);
            Slo.Y = pt(CurY);
            CurPage.Graphics.DrawString(CompanyName, Sao, Slo);

            //Date
            Sao.Font.Size = FontSizeLine;
            string txt = DateTime.Today.ToString("MM/dd/yyyy");
            SetJustifyLeft();
            Slo.X = pt(MarginLeft);
            // The date and page number reuse the Y set for the company name, so all three share
            // the top line.
            CurPage.Graphics.DrawString(txt, Sao, Slo);

            //Page Num
            txt = "Page " + PageNum.ToString();
            SetJustifyRight();
            Slo.X = pt(MarginLeft + PrintWidth);
            CurPage.Graphics.DrawString(txt, Sao, Slo);

            CurY += 0.25;

            //Titles
            Sao.Font.Size = FontSizeTitles;
            SetJustifyCenter();
            // An empty title takes no space, so the headings move up 0.25 inch for each title left
            // out.
            if (Title1 != "")
            {
                Slo.X = pt(MarginLeft + PrintWidth / 2);
                Slo.Y = pt(CurY);
                CurPage.Graphics.DrawString(Title1, Sao, Slo);
                CurY += 0.25;
            }

            if (Title2 != "")
            {
                Slo.X = pt(MarginLeft + PrintWidth / 2);
                Slo.Y = pt(CurY);
                CurPage.Graphics.DrawString(Title2, Sao, Slo);
                CurY += 0.25;
            }

            //Column headings
            CurY += 0.15;

            // Recorded before the headings print; PrintLine returns to this position to redraw
            // them for each new side-by-side column.
            ColumnHeaderYPos = CurY;
            PrintColumnHeadings();
            // Data lines on every page start below the headings, a position that MakeNewPage's own
            // CurY reset does not know.
            DataLineStartY = CurY;
        }

        #endregion

        #region Font Functions

        /// <summary>
        /// Clears bold and underline but leaves the font size unchanged.
        /// </summary>
        public void SetFontNormal()
        {
            Sao.Font.Bold = false;
            Sao.Font.Underline = false;
        }

        public void SetFontUnderline(bool isUnderLine)
        {
            Sao.Font.Underline = isUnderLine;
        }

        public void SetFontBold(bool isBold)
        {
            Sao.Font.Bold = isBold;
        }
        #endregion

        #region Justification

        public void SetJustifyLeft()
        {
            Slo.HorizontalAlign = PdfStringHorizontalAlign.Left;
        }

        public void SetJustifyCenter()
        {
            Slo.HorizontalAlign = PdfStringHorizontalAlign.Center;
        }

        public void SetJustifyRight()
        {
            Slo.HorizontalAlign = PdfStringHorizontalAlign.Right;
        }
        #endregion

        #region Heading Functions

        public void SetHeadingInfo(string company, string firstTitle, string secondTitle)
        {
            CompanyName = company;
            Title1 = firstTitle;
            Title2 = secondTitle;
        }
        #endregion

        #region Setup Functions

        //Index is how many columns to print on the same row.  1 is vertical, 2 is two columns on one page...
        public void SetNumberOfColumns(int cnt)
        {
            // Read by StartReport to divide PageWidth, so it must be set before StartReport.
            ColumnsPerPage = cnt;
        }

        /// <summary>
        /// Layouts are numbered from 1. A number below 1 becomes 1, and any missing layouts up to
        /// the number are created empty; for example, 2 on an empty list adds two layouts and
        /// selects the second.
        /// </summary>
        public void SetCurrentRowDefinition(int typeNum)
        {
            if (typeNum < 1) { typeNum = 1; };
            while (RowDefinitions.Count < typeNum)
            {
                //Initialize Multiple RowTypes
                RowDefinitions.Add(new RowInfo());
            }

            //Set CurrentRow
            CurrentRow = RowDefinitions[typeNum - 1];
        }

        /// <summary>
        /// Applies to the selected layout, so SetCurrentRowDefinition must be called first.
        /// </summary>
        public void SetRowGap(double height)
        {
            CurrentRow.GapSize = height;
        }

        #endregion

        #region Data Columns

        /// <summary>
        /// Adds the column to the selected layout; columns are drawn in the order they were added.
        /// </summary>
        public void AddDataColumn(string name, string dataType, string title, int justify, double position, string format,
                                  bool total, double width = -1, double fontSize = -1)
        {
            ColumnInfo col = new ColumnInfo();
            col.Name = name;
            col.DataType = dataType;
            col.Title = title;
            col.Justify = justify;
            col.Position = position;
            col.Width = width;
            col.FontSize = fontSize;
            col.Format = format;
            col.ValString = "";
            col.CalculateTotal = total;
            col.TotalDouble = 0;
            col.TotalInt = 0;
            col.DateIsNull = false;
            CurrentRow.Columns.Add(col);

            if (total)
            { CalculateTotals = true; }
        }

        /// <summary>
        /// Names match without regard to case, and only within the selected layout; an unknown name
        /// is ignored without error.
        /// </summary>
        public void SetColumnValue(string field, string val)
        {
            ColumnInfo ci = getColumnByName(field);

            if (ci != null)
            {
                ci.ValString = val;
            }
        }

        /// <summary>
        /// Returns the first column whose upper-cased name matches, or null when none does.
        /// </summary>
        ColumnInfo getColumnByName(string fld)
        {
            fld = fld.ToUpper();

            for (int i = 0; i < CurrentRow.Columns.Count; ++i)
            {
                if (CurrentRow.Columns[i].Name.ToUpper() == fld)
                {
                    return CurrentRow.Columns[i];
                }
            }
            return null;
        }

        #endregion

        #region Report Printing

        private void InitializeFonts()
        {
            FontBasic = new PdfStandardFont(PdfStandardFontFace.Helvetica, 10);
        }

        /// <summary>
        /// Order matters here. The document must exist before MakeNewPage, the header it prints
        /// reads RowDefinitions, and ColumnWidth can only be computed after the first page has set
        /// PageWidth. When it returns, layout 1 is selected.
        /// </summary>
        public void StartReport()
        {
            InitializeFonts();
            // Margins and header and footer heights in inches; the first page uses them to derive
            // its body area.
            ChangeReportSettings(0.5, 0.5, 0.5, 0.5, 0.75, 0.25);
            Sao.Font = FontBasic;
            BeginDocument();

            PageNum = 1;
            // Top alignment makes each Y the top of the text, so each string hangs below its
            // position.
            Slo.VerticalAlign = PdfStringVerticalAlign.Top;
            MakeNewPage(false); //Prints Header and Footer

            // MakeNewPage leaves CurY at BodyStartY; data starts lower, below the headings.
            CurY = DataLineStartY;

            // For example, a page 8 inches wide with two columns per page shifts the second column
            // 4 inches to the right.
            ColumnWidth = PageWidth / ColumnsPerPage;

            SetCurrentRowDefinition(1);
        }

        /// <summary>
        /// Takes the same 1-based number as SetCurrentRowDefinition and stores it zero-based.
        /// </summary>
        public void SetColumnTitleRowNum(int rowDefNum)
        {
            ColumnHeadingRowNum = rowDefNum - 1;
        }

        /// <summary>
        /// Draws every title of the heading layout on one underlined line at CurY, shifted by the
        /// current side-by-side column, then moves down one HeightLine. The heading layout must
        /// already exist in RowDefinitions.
        /// </summary>
        void PrintColumnHeadings()
        {
            RowInfo headerRow = RowDefinitions[ColumnHeadingRowNum];
            SetFontNormal();
            SetFontUnderline(true);
            Sao.Font.Size = FontSizeLine;
            Slo.Y = pt(CurY);

            for (int i = 0; i < headerRow.Columns.Count; ++i)
            {
                ColumnInfo col = headerRow.Columns[i];

                switch (col.Justify)
                {
                    case 0:
                        { SetJustifyLeft(); break; }

                    case 1:
                        { SetJustifyRight(); break; }

                    case 2:
                        { SetJustifyCenter(); break; }
                }

                Slo.X = pt(MarginLeft + col.Position + CurrentColumnNum * ColumnWidth);
                CurPage.Graphics.DrawString(col.Title, Sao, Slo);
            }

            SetFontUnderline(false);
            CurY += HeightLine;
        }


        //Returns the height of the tallest wrapped text paragraph in the row
        private double GetWrappedTextParagraphForLine()
        {
            // Each text column with a positive Width gets a one-paragraph content object at its
            // font size, wrapped to the width in points, and its height is converted back to
            // inches. The column keeps this content for PrintLine to draw, so this must run before
            // each line is drawn. Returns 0 when no column wraps.
            double maxParagraphHeight = 0;
            double thisParaHeight;

            PdfFormattedParagraph pxt = null;
            for (int i = 0; i < CurrentRow.Columns.Count; ++i)
            {
                ColumnInfo col = CurrentRow.Columns[i];

                if (col.DataType == "S" && col.Width > 0)
                {
                    pxt = new PdfFormattedParagraph();
                    // The size is set before the text block is built, so the paragraph is measured
                    // at the size PrintLine draws it with.
                    Sao.Font.Size = FontSizeLine;
                    if (col.FontSize > 0) { Sao.Font.Size = col.FontSize; }
                    pxt.Blocks.Add(new PdfFormattedTextBlock(col.ValString, Sao.Font));

                    col.FormattedContent = new PdfFormattedContent();
                    col.FormattedContent.Paragraphs.Add(pxt);

                    // Wrapping works in points, so the inch width is converted; 1.5 inches becomes
                    // 108 points.
                    col.FormattedContent.Wrap(pt(col.Width));

                    thisParaHeight = inch(col.FormattedContent.Height);

                    if (maxParagraphHeight < thisParaHeight)
                    { maxParagraphHeight = thisParaHeight; }
                }
            }
            return maxParagraphHeight;
        }



        /// <summary>
        /// Draws the selected layout's current values as one line at CurY, first breaking to a new
        /// column or page if needed, then advances CurY.
        /// </summary>
        public void PrintLine()
        {
            RowInfo rowDef = CurrentRow;

            double HeightWrappedText = 0;
            PdfFormattedContent wrapParagraph = null;

            //These lines set up paragraph for any wrapped text columns
            HeightWrappedText = GetWrappedTextParagraphForLine();

            //New page?
            if ((CurY + HeightWrappedText) > PageHeight - MarginTop)
            {
                // The line would pass PageHeight - MarginTop. Only wrapped height counts in this
                // test, so an unwrapped line is tested at its top. The next side-by-side column is
                // used first: with two columns per page, the first overflow moves to column 1 and
                // the second starts a new page at column 0.
                CurrentColumnNum++;
                if (CurrentColumnNum >= ColumnsPerPage)
                {
                    // Reset before MakeNewPage so that the new page's headings print in the first
                    // column.
                    CurrentColumnNum = 0;
                    MakeNewPage();
                }
                else
                {
                    //Reprint column headings if multi-column row on page, then we don't need to make a new page
                    CurY = ColumnHeaderYPos;
                    PrintColumnHeadings();
                }
                // Both branches restart at the first data line below the headings.
                CurY = DataLineStartY;
            }


            //Print out Columns
            SetFontNormal();
            Slo.Y = pt(CurY);

            for (int i = 0; i < CurrentRow.Columns.Count; ++i)
            {
                ColumnInfo col = CurrentRow.Columns[i];

                switch (col.Justify)
                {
                    case 0:
                        { SetJustifyLeft(); break; }

                    case 1:
                        { SetJustifyRight(); break; }

                    case 2:
                        { SetJustifyCenter(); break; }
                }

                // The size is reset for each column, so one column's FontSize does not carry over
                // to the next.
                Sao.Font.Size = FontSizeLine;

                if (col.FontSize > 0) { Sao.Font.Size = col.FontSize; }

                string valstr = col.ValString;

                // A column is skipped only when it is text and its Format is "BC".
                if (col.DataType != "S" || col.Format != "BC")
                {
                    if (col.Width <= 0)
                    {
                        // X in inches: left margin, then the column position, then the shift for
                        // the side-by-side column.
                        Slo.X = pt(MarginLeft + col.Position + CurrentColumnNum * ColumnWidth);
                        CurPage.Graphics.DrawString(valstr, Sao, Slo);
                    }
                    else
                    {
                        //Line is wrapped
                        CurPage.Graphics.DrawFormattedContent(col.FormattedContent, pt(MarginLeft + col.Position + CurrentColumnNum * ColumnWidth), pt(CurY), pt(col.Width), pt(col.FormattedContent.Height));
                    }
                }
            }
            SetFontNormal();

            // A wrapped line advances by its tallest paragraph instead of HeightLine, even when
            // that is shorter; the layout's gap is then added. For example, with HeightLine 0.2
            // and a gap of 0.1, an unwrapped line moves down 0.3 inch.
            if (HeightWrappedText > 0)
            {
                CurY += HeightWrappedText;
            }
            else
            {
                CurY += HeightLine;
            }

            CurY += CurrentRow.GapSize;
        }

        public void BlankLines(int count = 1)
        {
            // Moves down without a page-break check; the next PrintLine does the check.
            CurY += count * HeightLine;
        }

        public void EndReport()
        {
            // Saves to RptFileName, which must already be set through SetupReport.
            EndDocument();
        }


        /// <summary>
        /// Left empty so the base class's sample footer text is not drawn on each page.
        /// </summary>
        public override void PrintFooter()
        {
        }

        #endregion
    }
}
