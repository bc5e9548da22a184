/*
 * Field-only types for the blocking script layout. BlockingOptions gathers display and debug
 * flags, and PdfFormattedLine pairs a script line with its formatted content, the content still to
 * be placed and the heights of each. ScriptColumnInfo and ParallelDialogInfo group such lines into
 * positioned columns and track the current column and row.
 */
using System.Collections.Generic;
using Xfinium.Pdf.Graphics.FormattedContent;

namespace Theatre
{
    public class BlockingOptions
    {
        public bool UseActorPerspective;
        public bool UseLineNumbers;
        public bool ShowBookPageNumbers;
        public bool ShowPrivateNotes;
        /// <summary>
        /// Defaults to "L" when not set.
        /// </summary>
        public string RolePostion = "L";
        public bool DbgAddId;
        public bool DbgBkgParagraph;
        public bool DbgBkgPage;
        public bool DbgShowMargins;
        public bool DbgShowInches;
    }

    public class PdfFormattedLine
    {
        public LineItem ScriptLine;
        public string RoleNameForTop;
        public List<PdfFormattedParagraph> FormattedPars;
        public PdfFormattedContent FormattedContent;
        public PdfFormattedContent RemainingContent;
        public double TotalHeight;
        public double RemainingHeight;
        /// <summary>
        /// Starts true, so a line counts as its final segment unless it is set otherwise.
        /// </summary>
        public bool IsLastSegment = true;
    }

    public class ScriptColumnInfo
    {
        public List<PdfFormattedLine> Lines;
        public int ColumnNum;
        public double XPos;
        public double Width;
        public string RoleName;
    }

    public class ParallelDialogInfo
    {
        public int PrevColumnNum = 0;
        public int CurParallelRow = 0;
        public List<ScriptColumnInfo> Columns;
    }



}
