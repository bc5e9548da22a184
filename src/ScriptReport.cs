/*
 * Lays out a theatre script as a PDF. Each line becomes dialogue, stage directions or a scene
 * heading in a left text area, and optional stage diagrams showing actor positions are drawn
 * beside it on the right. GenerateScript walks the lines, gathering consecutive column-numbered
 * lines into a parallel block and turning every other line into a one-column block. Each block is
 * padded into aligned rows, split into blocking segments, sized, formatted and written row by row.
 * Writing a row prints book page markers, then stage images, then role names, then text, starting
 * new pages as CurY reaches BodyEndY. SetupData must run before GenerateScript.
 */
using Xamarin.Forms;
using System;
using System.Collections.Generic;
using System.Linq;

using Xfinium.Pdf;
using Xfinium.Pdf.Graphics;
using Xfinium.Pdf.Graphics.FormattedContent;

using System.Threading.Tasks;

namespace Theatre
{
	public class ScriptReport : GenericPdfReport
	{
		// Private Variables
		private int CurrentLineNum = -1;
		private string ScriptTitle = "Not Set Up";
		private string ScriptUsage = "";

		/// <summary>
		/// Y position of the bottom of the most recently drawn stage on the current page, so the
		/// next stage starts below it; NewPage sets it back to 0.
		/// </summary>
		private double LastStageBottom;

		private PdfStandardFont FontDirections;
		private PdfStandardFont FontAvatars;
		private PdfStandardFont FontScene;
		private PdfStandardFont FontLineNums;
		private PdfStandardFont FontDialog;
		private PdfStandardFont FontBoldDialog;
		private PdfStandardFont FontBookPage;
		private PdfStandardFont FontPrivateNotes;

		/// <summary>
		/// Avatar label fonts indexed by how many stages share a row: entry n has size 7 / n, so
		/// two stages side by side get size 3.5 labels.
		/// </summary>
		private List<PdfStandardFont> FontAvatarsByColumns;

		/// <summary>
		/// One entry per stage in StageNames, holding its image and pixel size; Stages[0] is used
		/// when a blocking item names no stage.
		/// </summary>
		private List<StageInfoPDF> Stages;
		private StageInfoPDF LastStageDrawn;

		private Stage[] StageNames;
		private bool ShowLineNumbers;

		private bool StageActorPerspective;

		private double StageWidth;

		/// <summary>
		/// RolePostion "L" puts role names inline before the text; any other value prints them
		/// centered above it.
		/// </summary>
		private BlockingOptions BO;

		/// <summary>
		/// The block being collected. Its columns hold rows of lines written together, and
		/// PrevColumnNum and CurParallelRow track row breaks while AddLineToColumn fills it.
		/// </summary>
		private ParallelDialogInfo ParallelDialog;

		private double LineIndent = 0;

		private double StageHeight;
		private double StageStartX;
		private double LineSpacing;
		private double ParagraphSpacing;

		private double DirectionsIndent = 0;

		/// <summary>
		/// Twice the measured height of one bold role name; WriteRowToPdf starts a new page when
		/// less than half of it remains.
		/// </summary>
		private double BasicRoleHeight;
		private double DialogWidth;

		private FunctionOneStringParameter ShowStatusText;
		private List<LineItem> Lines;
		private List<PrivateScriptNote> PrivateScriptNotes;

		/// <param name="lines">Are only lines to print and should be marked with column and segment number already</param>
		public void SetupData(List<LineItem> lines, Stage[] stages, List<PrivateScriptNote> notes, string reportPath, string title, 
			String usage, FunctionOneStringParameter statusFunction, BlockingOptions blockingOpts)
		{
			// Only stores the inputs. GenerateScript reads every field set here, and
			// ParallelDialog starts empty so the first column-numbered line opens a fresh block.
			ShowStatusText = statusFunction;
			Lines = lines;
			PrivateScriptNotes = notes;

			ParallelDialog = new ParallelDialogInfo();
			ParallelDialog.Columns = new List<ScriptColumnInfo>();

			RptFileName = reportPath;
			StageNames = stages;
			ScriptTitle = title;
			ScriptUsage = usage;
			ShowLineNumbers = blockingOpts.UseLineNumbers;
			StageActorPerspective = blockingOpts.UseActorPerspective;
			BO = blockingOpts;
		}


		/// <summary>
		/// The setup order matters: StageWidth is set before LoadStages and SetupBlockingReport,
		/// which both size things from it, and fonts exist before any paragraph is built.
		/// </summary>
		public async Task<bool> GenerateScript()
		{
			await Task.Run(() => { return ShowStatusText("Start Script"); });
			await Task.Delay(10);

			CurrentLineNum = -1;

			// Change the report settings
			this.ChangeReportSettings(.25, .25, .25, .25, .30, .2);
			ShowPageGuides(BO.DbgShowMargins, BO.DbgShowInches);

			BeginDocument();
			CreateFonts();
			StageWidth = 2;
			LoadStages();

			if (Stages.Count>0)
			{
				LastStageDrawn = Stages[0];
			}
		
			NewPage();

			SetupBlockingReport();

			int percComplete = 0;
			int lastPercComplete = -1;
			for (int lineNum = 0; lineNum < Lines.Count(); lineNum++)
			{
				// Status message on processing lines
				percComplete = (lineNum * 100) / Lines.Count();
				if (percComplete != lastPercComplete)
				{
					string statusText = string.Format("Processing . . . {0}%", percComplete);
					await Task.Run(() => { return ShowStatusText(statusText); });
					await Task.Delay(10);
				}

				lastPercComplete = percComplete;

				CurrentLineNum = lineNum;
				LineItem li  = Lines[lineNum];
				// Lines with Column above 0 are only collected here; they are written when the
				// next regular line or the end of the list flushes the block.
				if (li.Column > 0)
				{
					AddLineToColumn(li);
				}
				else 
				{
					// An open parallel block is written before the regular line so output keeps
					// script order; the regular line is then written alone as a one-column block.
					if (ParallelDialog.Columns.Count > 0)
					{
						WriteScriptColumnsToPdf();
						ParallelDialog.Columns.Clear();
					}

					CreateParallelDialogFromRegularDialog(li);
					WriteScriptColumnsToPdf();
					ParallelDialog.Columns.Clear();
				}
			}

			if (ParallelDialog.Columns.Count > 0)
			{
				WriteScriptColumnsToPdf();
				ParallelDialog.Columns.Clear();
			}

			// Forces last parallel block into doc. add going to a new page or calling "EndDOcument."
			Rpt.Pages[Rpt.Pages.Count - 1].Graphics.CompressAndClose();
			EndDocument();

			await Task.Run(() => { return ShowStatusText("Script complete."); });
			return true;
		}

		/// <summary>
		/// Replaces ParallelDialog with a block of one column and one row, so a regular line goes
		/// through the same row-writing path as parallel dialogue.
		/// </summary>
		private void CreateParallelDialogFromRegularDialog(LineItem li)
		{
			ParallelDialog = null;
			ParallelDialog = new ParallelDialogInfo();
			ParallelDialog.Columns = new List<ScriptColumnInfo>();

			ScriptColumnInfo sci = new ScriptColumnInfo();
			sci.Lines = new List<PdfFormattedLine>();
			sci.Lines.Add(new PdfFormattedLine());
			sci.Lines[0].ScriptLine = li;
			ParallelDialog.Columns.Add(sci);
		}

		/// <summary>
		/// Columns are padded with nulls to equal length so index r means the same row in every
		/// column; columns of 3 and 1 lines become 3 and 3. The steps below must run in order:
		/// segment splitting adds rows, paragraphs are built for the final rows, then wrapped into
		/// content, then drawn.
		/// </summary>
		private void WriteScriptColumnsToPdf()
		{
			// Before we do calculations and formateed content,
			// Let's normalize the number of lines in each column

			int maxRowCnt = -1;
			for (int colIdx = 0; colIdx < ParallelDialog.Columns.Count; colIdx++)
			{
				ScriptColumnInfo sci = ParallelDialog.Columns[colIdx];
				maxRowCnt = Math.Max(maxRowCnt, sci.Lines.Count);
			}

			// Now add the nulls to make them all the same length
			for (int colIdx = 0; colIdx < ParallelDialog.Columns.Count; colIdx++)
			{
				ScriptColumnInfo sci = ParallelDialog.Columns[colIdx];
				while (sci.Lines.Count < maxRowCnt)
				{
					sci.Lines.Add(null);
				}
			}


			// Now any segments need to be moved to individual lines 
			ConvertLineSegmentsToSeparateLines(ParallelDialog);



			CalculateColumnWidths(ParallelDialog);
			CreateLineFlowText(ParallelDialog);
			CreateAllFormattedContent(ParallelDialog);
			ConvertColumnsDataToPdf(ParallelDialog);
		}


		/// <summary>
		/// Splits each line with blocking and BlockSegments into one row per segment. The first
		/// segment takes over the original row and page number; later ones are inserted just after
		/// it with no page number, and every other column gets a null at that row. A line at row 2
		/// with three segments fills rows 2 to 4, and the other columns gain nulls at rows 3 and 4.
		/// </summary>
		private void ConvertLineSegmentsToSeparateLines(ParallelDialogInfo pdi)
		{
			for (int c = 0; c < pdi.Columns.Count; c++)
			{
				ScriptColumnInfo ci = pdi.Columns[c];
				for (int r = 0; r < ci.Lines.Count; r++)
				{
					PdfFormattedLine pfl = ci.Lines[r];
					if (pfl == null)
					{
						continue;
					}
					LineItem li = pfl.ScriptLine;
					if (li.Blocking == null)
					{
						continue;
					}
					if (li.BlockSegments==null)
					{
						continue;
					}


					// li.BlockSegments is lines we need to split up within column 
					for (int segIdx = 0;segIdx<li.BlockSegments.Count;segIdx++)
					{
						LineItem li2 = li.BlockSegments[segIdx];
						string segmentPositions = li2.Blocking == null ? "NULL" : li2.Blocking.Positions;

						BlockingItem bi_;
						// A segment with blank positions gets no blocking, so no stage is drawn
						// for it; otherwise it reuses the parent line's stage with its own
						// positions.
						if (li2.SegmentPositions.Trim() == "")
						{
							bi_ = null;
						}
						else
						{
							bi_ = new BlockingItem();
							bi_.Stage = li.Blocking.Stage;
							bi_.Positions = li2.SegmentPositions;
						}
						if (segIdx == 0)
						{
							li2.PageNum = li.PageNum;
							li2.Blocking = bi_;
							ci.Lines[r].ScriptLine = li2;
							// BuildLineParagraph attaches a private note only where IsLastSegment
							// is true, so a split speech shows its note once.
							ci.Lines[r].IsLastSegment = segIdx == li.BlockSegments.Count - 1;
						}
						else
						{
							PdfFormattedLine newLine = new PdfFormattedLine();
							li2.PageNum = "";
							li2.Blocking = bi_;
							newLine.RoleNameForTop = li2.Character;
							newLine.ScriptLine = li2;
							newLine.IsLastSegment = segIdx == li.BlockSegments.Count - 1;

							ci.Lines.Insert(r+segIdx,newLine);
							AddNullSegmentsToColumns(c, r + segIdx, pdi);
						}
					}
				}
			}
		}

		/// <summary>
		/// Inserting a null in every other column keeps all columns the same length after a segment
		/// row is added.
		/// </summary>
		private void AddNullSegmentsToColumns(int colToOmit, int rowToInsertAt, ParallelDialogInfo pdi)
		{
			for (int c = 0; c < pdi.Columns.Count; c++)
			{
				ScriptColumnInfo ci = pdi.Columns[c];
				if (c!=colToOmit)
				{
					ci.Lines.Insert(rowToInsertAt, null);
				}
			}
		}

		private void LogParallelDialogBlock()
		{

		}

		/// <summary>
		/// Collects each non-null row's paragraphs into one content object and records its wrapped
		/// height; PrintLineDetailRow wraps it again at the column width before drawing.
		/// </summary>
		private void CreateAllFormattedContent(ParallelDialogInfo pdi)
		{
			int rowIdx = -1;
			int parIdx = -1;
			foreach (ScriptColumnInfo ci in pdi.Columns)
			{
				rowIdx = -1;
				foreach (PdfFormattedLine pfl in ci.Lines)
				{
					rowIdx++;
					if (pfl == null)
					{
						continue;
					}
					pfl.FormattedContent = new Xfinium.Pdf.Graphics.FormattedContent.PdfFormattedContent();
					parIdx = -1;
					foreach (Xfinium.Pdf.Graphics.FormattedContent.PdfFormattedParagraph par in pfl.FormattedPars)
					{
						parIdx++;
						pfl.FormattedContent.Paragraphs.Add(par);
					}

					pfl.FormattedContent.Wrap(ci.Width);
					pfl.TotalHeight = pfl.FormattedContent.Height;
				}
			}
		}


		/// <summary>
		/// All columns are the same length after padding, so the first column's count is the row
		/// count. The cell list is rebuilt per row, so PrintLineDetailRow can null its entries
		/// without touching the columns.
		/// </summary>
		private void ConvertColumnsDataToPdf(ParallelDialogInfo pdi)
		{
			int colIdx;
			int rowIdx;

			int colCnt = 0;
			int rowCnt = 0;

			colCnt = pdi.Columns.Count;
			if (colCnt==0)
			{
				return;
			}
			rowCnt = pdi.Columns[0].Lines.Count;

			List<PdfFormattedLine> lineCells = new List<PdfFormattedLine>();
			for (rowIdx=0; rowIdx < rowCnt;rowIdx++)
			{
				lineCells.Clear();
				for (colIdx = 0; colIdx < ParallelDialog.Columns.Count(); colIdx++)
				{
					lineCells.Add(ParallelDialog.Columns[colIdx].Lines[rowIdx]);
				}

				WriteRowToPdf(pdi, rowIdx, lineCells);
			}

		}

		/// <summary>
		/// Stages are drawn in their own area at StageStartX and do not advance CurY, so the text
		/// flows beside them.
		/// </summary>
		private void WriteRowToPdf(ParallelDialogInfo pdi, int r, List<PdfFormattedLine> lineCells)
		{
			// Room to print for new row
			if (CurY >= BodyEndY)
			{
				NewPage();
			}

			int colCnt = pdi.Columns.Count;
			bool printRoleNames = BO.RolePostion != "L";
			// First Get list of all blockingLines
			List<LineItem> blks = new List<LineItem>();
			double heightOfStage = 0;
			double leftOverHeight = 0;

			foreach (PdfFormattedLine pfl in lineCells)
			{
				if (pfl!=null)
				{
					if (pfl.ScriptLine.PageNum!="")
					{
						PrintBookPageNumber(pfl.ScriptLine.PageNum);
					}
					if (pfl.ScriptLine.Blocking != null)
					{
						blks.Add(pfl.ScriptLine);
					}
				}
			}
			leftOverHeight = BodyEndY - CurY;
			if (blks.Count()>0)
			{
				// A stage still reaching below CurY would overlap the new one, so the row moves to
				// 0.05 below the last stage first.
				if (CurY < LastStageBottom)
				{
					CurY = LastStageBottom + 0.05;
					leftOverHeight = BodyEndY - CurY;
				}

				// Set our current stage overall height.
				heightOfStage = WriteBlockingToPDF(blks, false);
				if (heightOfStage > leftOverHeight)
				{
					NewPage();
					leftOverHeight = BodyEndY - CurY;
				}

				WriteBlockingToPDF(blks, true);
			}

			if (printRoleNames)
			{
				bool roleNamesReminder = false;

				// On a new page, or when the row already starts at the top of one, rows after the
				// first repeat the names in parentheses as a reminder.
				if (leftOverHeight < BasicRoleHeight/2)
				{
					NewPage();
					if (r>0)
					{
						roleNamesReminder = true;
					}
				}
				else if (CurY<=BodyStartY && r>0)
				{
					roleNamesReminder = true;
				}

				PrintRoleNamesRow(pdi, r, lineCells, roleNamesReminder);
			}

			PrintLineDetailRow(pdi,r,lineCells);
		}

		/// <summary>
		/// Names are printed only on the block's first row, on a reminder, or when the speaker
		/// differs from the last name printed in that column. If no column needs one, nothing is
		/// drawn and CurY is unchanged; otherwise CurY moves down by the tallest name plus
		/// LineSpacing.
		/// </summary>
		private void PrintRoleNamesRow(ParallelDialogInfo pdi, int r, List<PdfFormattedLine> lineCells, bool reminderHeading=false)
		{
			int colCnt = pdi.Columns.Count;
			string[] rolesList = new string[colCnt];
			PdfFormattedContent fc;
			PdfFormattedParagraph par;
			double roleHeightMax = 0;

			double heightNeededForRow = BasicRoleHeight;
			double currentSpaceLeft = BodyEndY - CurY;

			for (int c = 0; c<colCnt; c++)
			{
				rolesList[c] = "";
			}

			bool isAtLeastOneToPrint = false;
			isAtLeastOneToPrint = true;

			// First time or any role changes, who is the role
			for (int c = 0; c<colCnt; c++)
			{
				if (lineCells[c] != null)
				{
					if (lineCells[c].ScriptLine.LineType == "L")
					{
						if (r==0 | reminderHeading | lineCells[c].ScriptLine.Character != pdi.Columns[c].RoleName)
						{
							rolesList[c] = lineCells[c].ScriptLine.Character;
						}
					}
				}
			}

			bool allIsBlank = true;
			foreach(string s in rolesList)
			{
				if (s != "")
				{
					allIsBlank = false;
					break;
				}
			}
			if (allIsBlank)
			{
				isAtLeastOneToPrint = false;
			}

			if (isAtLeastOneToPrint)
			{
				// The check uses the fixed BasicRoleHeight, not the measured names, and runs
				// before drawing so names are not split across pages.
				if (heightNeededForRow>currentSpaceLeft)
				{
					NewPage();
				}
				for (int c = 0; c < colCnt; c++)
				{
					string roleToPrint = rolesList[c];
					if (roleToPrint!="")
					{
						pdi.Columns[c].RoleName = roleToPrint;
						if (reminderHeading && roleToPrint!="")
						{
							roleToPrint = "(" + roleToPrint + ")";
						}

						par = CreateStandardParagraph();
						par.HorizontalAlign = PdfStringHorizontalAlign.Center;
						par.Blocks.Add(new PdfFormattedTextBlock(roleToPrint, FontBoldDialog));
						fc = new PdfFormattedContent();
						fc.Paragraphs.Add(par);
						fc.Wrap(pt(pdi.Columns[c].Width));

						double roleRequiredHeight = inch(fc.Height);
						roleHeightMax = Math.Max(roleHeightMax, roleRequiredHeight);

						CurPage.Graphics.DrawFormattedContent(fc, pt(pdi.Columns[c].XPos), pt(CurY), pt(pdi.Columns[c].Width), pt(roleRequiredHeight));


					}
				}
				CurY += roleHeightMax+ LineSpacing;
			}
		}

		/// <summary>
		/// Repeats until every cell is printed. A cell that fits is drawn and set to null so it is
		/// not drawn again; one that does not is split at the space left and the part that fits is
		/// drawn. After each pass CurY moves by the tallest piece plus LineSpacing, and if text
		/// remains a new page starts with reminder names for the unfinished cells only.
		/// </summary>
		private void PrintLineDetailRow(ParallelDialogInfo pdi, int r, List<PdfFormattedLine> lineCells)
		{
			bool atLeastOnePartOfColumsIsPrinted = false;
			int c;
			bool isRowCompletelyDone = false;
			while (!isRowCompletelyDone)
			{
				double leftOverHeight = BodyEndY - CurY;
				atLeastOnePartOfColumsIsPrinted = false;
				isRowCompletelyDone = true;
				double xpos;
				double width = 0;
				double height = 0;
				double maxHeight = 0;

				for (c = 0; c < lineCells.Count; c++)
				{
					if (lineCells[c] != null)
					{
						xpos = pdi.Columns[c].XPos;
						width = pdi.Columns[c].Width;
						lineCells[c].FormattedContent.Wrap(pt(width));
						height = inch(lineCells[c].FormattedContent.Height);
						if (height > leftOverHeight)
						{
							// Not enough room for whole cell, so let's split it
							PdfFormattedContent fcNotPrinted = lineCells[c].FormattedContent.SplitByBox(pt(width), pt(leftOverHeight));

							if (fcNotPrinted!=null)
							{
								fcNotPrinted.Wrap(pt(width));
								height = inch(fcNotPrinted.Height);
								CurPage.Graphics.DrawFormattedContent(fcNotPrinted, pt(xpos), pt(CurY), pt(width), pt(height));
								if (lineCells[c].FormattedContent.Height > 0)
								{
									// There is more left in this row that we couldn't put on the last page
									isRowCompletelyDone = false;
								}
							}
							else
							{
								height = 0;
								isRowCompletelyDone = false;
							}
						}
						else
						{
							CurPage.Graphics.DrawFormattedContent(lineCells[c].FormattedContent, pt(xpos), pt(CurY), pt(width), pt(height));
							lineCells[c] = null;
						}

						maxHeight = Math.Max(maxHeight, height);
					}
				}
				CurY += maxHeight + LineSpacing;

				if (!isRowCompletelyDone)
				{
					NewPage();
					PrintRoleNamesRow(pdi, r, lineCells, true);
				}
			}
		}

		/// <summary>
		/// Base for every paragraph: 115% line spacing, 3 after, left aligned, with a cyan
		/// background when the paragraph debug option is on.
		/// </summary>
		private PdfFormattedParagraph CreateStandardParagraph()
		{
			PdfFormattedParagraph par = new PdfFormattedParagraph();
			par.LineSpacingMode = PdfFormattedParagraphLineSpacing.Percent;
			par.LineSpacing = 1.15;
			par.SpacingAfter = 3;
			par.HorizontalAlign = PdfStringHorizontalAlign.Left;
			
			if (BO.DbgBkgParagraph)
			{
				par.BackgroundColor = new PdfBrush(PdfRgbColor.LightCyan);
			}
			return par;
		}

		/// <summary>
		/// A line number is shown when Pos + 1 is a multiple of 5, so Pos 9 shows 10. "SONG" lines
		/// become bold white text on a black band indented 0.2 each side, with a white number to
		/// stay readable; other directions are indented and formatted with italics as the base
		/// style.
		/// </summary>
		private PdfFormattedParagraph GetFormattedDirections(LineItem li)
		{
			string line = li.Line;
			if (BO.DbgAddId)
			{
				line = "{" + string.Format("id-{0}", li.Id) + "} " + li.Line;
			}
			PdfFormattedTextBlock lineNumWrap = null;
			PdfFormattedParagraph par = CreateStandardParagraph();
			
			if (ShowLineNumbers)
			{
				int txtLineNum = li.Pos + 1;
				if (txtLineNum % 5 == 0)
				{
					lineNumWrap = MakeLineNumberBlock(txtLineNum, true);
				}
			}

			if (li.Misc=="SONG")
			{
				par.LeftIndentation = pt(0.2);
				par.RightIndentation = pt(0.2);
				par.SpacingBefore = pt(0.03);
				par.SpacingAfter = pt(0.03);
				par.BackgroundColor = new PdfBrush(PdfRgbColor.Black);
				par.BackgroundBaselineOffset = -2;

				if (lineNumWrap != null)
				{
					par.Blocks.Add(lineNumWrap);
				}


				PdfFormattedTextBlock song = new PdfFormattedTextBlock(line, FontBoldDialog);
				song.TextColor = new PdfBrush(PdfRgbColor.White);
				par.Blocks.Add(song);
			}
			else
			{
				par.LeftIndentation = pt(DirectionsIndent);
				par.RightIndentation = pt(DirectionsIndent);
				if (lineNumWrap != null)
				{
					par.Blocks.Add(lineNumWrap);
				}
				AddLineDialogue(par, line, true);
			}

			return par;
		}

		private PdfFormattedParagraph GetFormattedScene(string sceneName)
		{
			PdfFormattedParagraph par = CreateStandardParagraph();
			par.HorizontalAlign = PdfStringHorizontalAlign.Center;
			par.Blocks.Add(new PdfFormattedTextBlock(sceneName, FontScene));
			return par;
		}

		/// <summary>
		/// Splits DialogWidth evenly with a 0.1 gap between columns, starting at the left margin.
		/// For 5.95 and two columns each is (5.95 - 0.1) / 2 = 2.925 wide, at MarginLeft and
		/// MarginLeft + 3.025.
		/// </summary>
		private void CalculateColumnWidths(ParallelDialogInfo pdi)
		{
			double curPos = this.MarginLeft;
			double colGap = 0.1;
			double totalWidth = this.DialogWidth;

			double width = (totalWidth - colGap * (pdi.Columns.Count-1)) / (pdi.Columns.Count);
			for (int i = 0; i < pdi.Columns.Count; i++)
			{
				ScriptColumnInfo sci = pdi.Columns[i];
				sci.XPos = curPos;
				sci.Width = width;

				curPos = curPos + sci.Width + colGap;

			}
		}
		/// <summary>
		/// Missing columns up to this one are created empty. A new row begins whenever a line's
		/// column is lower than the previous line's, and the column is padded with nulls so the
		/// line lands in that row. For columns 1, 2, 1, 3 the rows are 1, 1, 2, 2, so column 3 gets
		/// a null then its line. Consecutive lines in one column stack without starting a row.
		/// </summary>
		private void AddLineToColumn(LineItem li)
		{
			// Column numbers are 1 based.  Readability over performance.
			int columnIdx = li.Column - 1;

			// This may add the first column
			if (ParallelDialog.Columns.Count == 0)
			{
				// PrevColumnNum starts above any real index so the first line always opens row 1.
				ParallelDialog.PrevColumnNum = 100;
				ParallelDialog.CurParallelRow = 0;
			}

			if (li.Column >= ParallelDialog.Columns.Count)
			{
				// we might have skippped columns, add them all (often thee is a blank first column
				for (int i = ParallelDialog.Columns.Count; i <= columnIdx; i++)
				{
					ScriptColumnInfo sci = new ScriptColumnInfo();
					sci.ColumnNum = i+1; // This was 0 based so now one based.
					sci.Lines = new List<PdfFormattedLine>();
					ParallelDialog.Columns.Add(sci);
				}
			}

			ScriptColumnInfo ci = ParallelDialog.Columns[columnIdx];
			if (columnIdx < ParallelDialog.PrevColumnNum)
			{
				ParallelDialog.CurParallelRow = ParallelDialog.CurParallelRow + 1;
			}


			// Load up any lines that need to be blank because they are normal lines and a parellel lines on this row
			while (ci.Lines.Count < ParallelDialog.CurParallelRow - 1)
			{
				ci.Lines.Add(null);
			}

			PdfFormattedLine li2 = new PdfFormattedLine();
			li2.ScriptLine = li;
			ci.Lines.Add(li2);
			ParallelDialog.PrevColumnNum = columnIdx;
		}

		private void CreateLineFlowText(ParallelDialogInfo pdi)
		{
			for (int colIdx = 0; colIdx < pdi.Columns.Count; colIdx++)
			{
				ScriptColumnInfo ci = pdi.Columns[colIdx];
				for (int lineIdx=0;lineIdx<ci.Lines.Count;lineIdx++)
				{

					BuildLineParagraph(ci.Lines[lineIdx]);
				}
			}
		}

		/// <summary>
		/// LineType "D" gives directions, "L" dialogue and "S" a scene heading; any other type
		/// yields no paragraphs and prints nothing. Only dialogue with names above the text sets
		/// RoleNameForTop again after it is cleared.
		/// </summary>
		private void BuildLineParagraph(PdfFormattedLine pfl)
		{
			if (pfl==null)
			{
				return;
			}
			LineItem li = pfl.ScriptLine;
			pfl.FormattedPars = new List<PdfFormattedParagraph>();
			pfl.RoleNameForTop = "";
			switch (li.LineType)
			{
				case "D":
					pfl.FormattedPars.Add(GetFormattedDirections(li));
					break;
				case "L":
					FormatDialogLine(pfl);
					break;
				case "S":
					string txt = li.Line;
					if (BO.DbgAddId)
					{
						txt = "{" + string.Format("id-{0}", li.Id) + "} " + li.Line;
					}
					pfl.FormattedPars.Add(GetFormattedScene(txt));
					break;
			}

			// PRIVATE NOTES
			if (BO.ShowPrivateNotes)
			{
				string privNote = GetPrivateNote(li.Id);
				if (privNote!="" && pfl.IsLastSegment)
				{
					pfl.FormattedPars.Add(GetFormattedPrivateNotes(privNote));
				}
			}
		}

		/// <summary>
		/// Returns the trimmed text of the first note whose LineId matches, or an empty string when
		/// there is none.
		/// </summary>
		private string GetPrivateNote(int lineId)
		{
			string privateNote = "";

			PrivateScriptNote privNote = PrivateScriptNotes.Find(x => x.LineId == lineId);
			if (privNote != null)
			{
				privateNote = privNote.PrivateNote.Trim();
			}

			return privateNote;
		}

		private PdfFormattedParagraph GetFormattedPrivateNotes(string txt)
		{
			
			PdfFormattedParagraph par = CreateStandardParagraph();
			par.HorizontalAlign = PdfStringHorizontalAlign.Left;
			PdfFormattedTextBlock ftb = new PdfFormattedTextBlock("[ " + txt + " ]", FontPrivateNotes);
			ftb.TextColor = new PdfBrush(PdfRgbColor.Red);
			par.Blocks.Add(ftb);

			return par;
		}

		/// <summary>
		/// A space after each line break is dropped so the next line starts without one. With "T2"
		/// and a '(' in the text, par is not used, which is why the line number is passed on to be
		/// added again.
		/// </summary>
		private void FormatDialogLine(PdfFormattedLine pfl)
		{
			int lineNumToShow = -1;
			PdfFormattedParagraph par = CreateStandardParagraph();
			LineItem li = pfl.ScriptLine;
			if (BO.RolePostion == "L")
			{
				par.Blocks.Add(new PdfFormattedTextBlock(li.Character + ": ", FontBoldDialog));
			}
			else
			{
				pfl.RoleNameForTop = li.Character;
			}
			if (ShowLineNumbers)
			{
				int txtLineNum = li.Pos + 1;
				if (txtLineNum % 5 == 0)
				{
					lineNumToShow = txtLineNum;
					par.Blocks.Add(MakeLineNumberBlock(txtLineNum));
				}
			}

			string txt = li.Line.Replace("\n ", "\n");
			if (BO.DbgAddId)
			{
				txt = "{" + string.Format("id-{0}", li.Id) + "}" + txt;
			}

			bool printDirectionsOnNewLine = false;
			if (BO.RolePostion == "T2" && txt.Contains("("))
			{
				printDirectionsOnNewLine = true;
			}

			// Actors mode is directions shoudl be on new line
			if (printDirectionsOnNewLine)
			{
				PutEmbeddedDirectionsOnNewLine(pfl.FormattedPars, txt, lineNumToShow);
			}
			else
			{
				AddLineDialogue(par, txt);
				pfl.FormattedPars.Add(par);
			}

		}

		/// <summary>
		/// Adds 0.05 to CurY before the marker and LineSpacing plus 0.05 after. Sao's pen and font
		/// are saved and restored so later text keeps its style; Slo keeps the alignment and
		/// position set here.
		/// </summary>
		private void PrintBookPageNumber(string pageNum)
		{
			string str = "- Page " + pageNum + " -";
			PdfPen pageNumberPen = new PdfPen(PdfRgbColor.Red, .02);
			PdfPen op = Sao.Pen;
			PdfFont font = Sao.Font;

			Sao.Font = FontBookPage;
			Sao.Pen = pageNumberPen;
			Slo.HorizontalAlign = PdfStringHorizontalAlign.Left;

			Slo.X = pt(MarginLeft + 0.2);
			CurY = CurY + .05;
			Slo.Y = pt(CurY);

			CurPage.Graphics.DrawString(str, Sao, Slo);
			CurY = CurY + LineSpacing + .05;
			Sao.Pen = op;
			Sao.Font = font;
		}


		/// <summary>
		/// The number, padded with spaces, rides as a subscript of an empty block; isWhite is used
		/// on the black song band.
		/// </summary>
		private PdfFormattedTextBlock MakeLineNumberBlock(int lineNum, bool isWhite = false)
		{
			PdfFormattedTextBlock lineNumWrap = new PdfFormattedTextBlock("", FontLineNums);
			PdfFormattedTextBlock lineNum1 = new PdfFormattedTextBlock(" " + lineNum.ToString() + " ", FontLineNums);
			if (isWhite)
			{
				lineNum1.TextColor = new PdfBrush(PdfRgbColor.White);
			}
			lineNumWrap.Subscript.Add(lineNum1);
			return lineNumWrap;
		}

		/// <summary>
		/// Splits at each '(' into paragraphs: bracketed text becomes indented italic directions,
		/// the rest dialogue. "Go now (exits) quickly" gives "Go now", "(exits)" and "quickly". A
		/// piece with no ')' stays dialogue without its '('. The line number goes only on the first
		/// dialogue paragraph, so it is not shown when the speech starts with '('.
		/// </summary>
		private void PutEmbeddedDirectionsOnNewLine(List<PdfFormattedParagraph> pars, string line, int lineNumToShow)
		{
			string[] s2 = line.Split('(');
			for (int i = 0;i<s2.Length;i++)
			{
				string pr = null;
				string dir = null;
				string txt = s2[i];
				PdfFormattedTextBlock lineNumWrap = null;
				if (i== 0)
				{
					pr = txt.Trim();
					if (lineNumToShow>0)
					{
						lineNumWrap = MakeLineNumberBlock(lineNumToShow);
					}
				}
				else
				{
					string[] s3 = txt.Split(')');
					if (s3.Length == 1)
					{
						pr = txt.Trim();
					}
					else
					{
						dir = "(" + s3[0] + ")";
						pr = s3[1].Trim();
					}
				}

				PdfFormattedParagraph par;
				if (dir !=null)
				{
					par = CreateStandardParagraph();
					par.LeftIndentation = pt(DirectionsIndent);
					par.RightIndentation = pt(DirectionsIndent);
					if (lineNumWrap != null && i==0)
					{
						par.Blocks.Add(lineNumWrap);
					}
					par.Blocks.Add(new PdfFormattedTextBlock(dir, FontDirections));
					pars.Add(par);
				}
				if (pr !=null && pr !="")
				{
					par = CreateStandardParagraph();
					if (lineNumWrap != null && i == 0)
					{
						par.Blocks.Add(lineNumWrap);
					}
					AddLineDialogue(par, pr);
					pars.Add(par);
				}
			}

		}

		/// <summary>
		/// Text is split at each '&lt;', and in later pieces the characters up to '&gt;' form a tag
		/// where b, u and i switch bold, underline and italic on, or off after '/'. "a
		/// &lt;b&gt;loud&lt;/b&gt; b" gives "a ", bold "loud", then plain " b". curFont copies
		/// FontDialog so the shared font is unchanged, and each block gets its own copy. A piece
		/// with no '&gt;' keeps its text, but its b, u or i letters still change the font.
		/// </summary>
		private void AddLineDialogue(PdfFormattedParagraph par, String line, bool isDirections=false)
		{
			if (line.Contains("<"))
			{
				string[] s1 = line.Split('<');
				PdfStandardFont curFont = new PdfStandardFont(FontDialog);
				if (isDirections)
				{
					curFont.Italic = true;
				}

				for (int segIdx = 0; segIdx < s1.Length; segIdx++)
				{
					string txt = s1[segIdx];
					if (segIdx > 0)
					{
						bool isOn = true;
						for (int i = 0; i<txt.Length;i++)
						{
							char c = txt[i];
							switch (c)
							{
								case 'B':
								case 'b':
									curFont.Bold = isOn;
									break;
								case 'U':
								case 'u':
									curFont.Underline = isOn;
									break;
								case 'I':
								case 'i':
									curFont.Italic = isOn;
									break;
								case '/':
									isOn = false;
									break;
							}
							if (c=='>')
							{
								txt = txt.Substring(i + 1);
								break;
							}
						}
					}
					PdfStandardFont fs = new PdfStandardFont(curFont);
					if (txt.Length > 0)
					{
						par.Blocks.Add(new PdfFormattedTextBlock(txt, fs));
					}
				}
			}
			else
			{
				par.Blocks.Add(new PdfFormattedTextBlock(line, FontDialog));
			}
		}

		// This is for printing when there is more than one column.  So, 
		// print a row, printing according to CurY and CurrentStage settings.
		// This may go onto another page, etc.
		private double WriteBlockingToPDF(List<LineItem> blockingLines, bool printTheStage = true )
		{
			// Returns the stages' total height; with printTheStage false it only measures. Over
			// two stages use two rows with half of them, rounded up, per row: three give two per
			// row, each (2 - 0.05) / 2 = 0.975 wide when StageWidth is 2. Each stage keeps its
			// image's aspect ratio, and a row is as tall as its tallest stage.
			LineItem li;

			double heightNeeded = 0;
			int numStagesInRow = 0;
			int numRows = 1;
			int bIdx2 = 0;

			numRows = blockingLines.Count > 2 ? 2 : 1;

			if (numRows == 1)
			{
				numStagesInRow = blockingLines.Count;
			}
			else
			{
				numStagesInRow = (blockingLines.Count+1) / numRows;
			}

			double xPos = StageStartX;
			double stageWidth_ = StageWidth; 
			double yPos = CurY; 
			double stageMargin = 0.05;
			if (numStagesInRow > 1)
			{
				stageWidth_ = (StageWidth - ((numStagesInRow - 1) * stageMargin)) / numStagesInRow;
			}

			for (int r = 0; r < numRows; r++)
			{
				xPos = StageStartX;
				double heightOfARow = 0;
				for (int c = 0; c < numStagesInRow; c++)
				{
					bIdx2 = r * numStagesInRow + c;
					if (bIdx2 >= blockingLines.Count)
					{
						break;
					}
					li = blockingLines[bIdx2];
					StageInfoPDF sip;
					// A blank stage name means the first stage; other names match ignoring case.
					// An unmatched name draws nothing but still uses its slot.
					if (li.Blocking.Stage == "")
					{
						sip = Stages[0];
					}
					else
					{
						sip = Stages.Find(x => x.Name.ToUpper() == li.Blocking.Stage.ToUpper());
					}

					if (sip != null)
					{
						double curHeight = stageWidth_ * sip.Height / sip.Width;
						heightOfARow = Math.Max(heightOfARow, curHeight);
						if (printTheStage)
						{
							DrawStageAndAvatars(sip, li.Blocking.Positions, xPos, yPos, stageWidth_, curHeight, numStagesInRow);
						}
					}
					xPos = xPos + stageWidth_ + stageMargin;

				}

				yPos = yPos + heightOfARow + stageMargin;
				heightNeeded = heightNeeded + heightOfARow + stageMargin;
				if (bIdx2 >= blockingLines.Count)
				{
					break;
				}

			}

			// The margin added after the last row is taken back, so the height covers only the
			// stages.
			heightNeeded = heightNeeded -stageMargin;
			if (printTheStage)
			{
				LastStageBottom = yPos - stageMargin;
			}
			return heightNeeded;
		}
		/// <summary>
		/// Positions are ';'-separated "label:x,y" entries on a 0-999 grid scaled to the box:
		/// "A:500,250" in a 0.975 by 0.39 box lands 0.4875 across and 0.0975 down, before a nudge
		/// up and left that shrinks as more stages share the row. In actor perspective the image
		/// flips both ways and positions mirror as 999 - x and 999 - y.
		/// </summary>
		private void DrawStageAndAvatars(StageInfoPDF sip, string blockPos, double xPos, double yPos, double width, double height, int colCnt)
		{
			// This section is for printing an image
			if (StageActorPerspective)
			{
				CurPage.Graphics.DrawImage(sip.Image, pt(xPos), pt(yPos), pt(width), pt(height), 0,
					Xfinium.Pdf.Graphics.PdfFlipDirection.HorizontalAndVertical);
			}
			else
			{
				CurPage.Graphics.DrawImage(sip.Image, pt(xPos), pt(yPos), pt(width), pt(height));
			}


			// Get the avatars and print them
			// A position string that contains a caret draws only the stage image, with no avatars.
			if (blockPos.Contains("^"))
			{
				return;
			}
			string[] av = blockPos.Split(';');
			double X;
			double Y;

			PdfBrush avatarBrush = new PdfBrush();
			foreach (string s in av)
			{
				// IsValidAvatarData checks the same two numbers, so the int.Parse calls below
				// succeed for any entry that passes.
				if (IsValidAvatarData(s))
				{
					string[] s2 = s.Split(':');
					string c = s2[0];
					s2 = s2[1].Split(',');
					int x = int.Parse(s2[0]);
					int y = int.Parse(s2[1]);
					if (StageActorPerspective)
					{
						x = 999 - x;
						y = 999 - y;

					}
					X = x/1000.0 * width + xPos - .05/colCnt;
					Y = y/1000.0 * height+ yPos - .04/colCnt;

					CurPage.Graphics.DrawString(c, FontAvatarsByColumns[colCnt], avatarBrush, pt(X), pt(Y));
				}
			}
		}

		/// <summary>
		/// "A:10,20" passes, while "A:10", ":1,2" and "A:x,2" fail; fields after the second number
		/// are ignored.
		/// </summary>
		private bool IsValidAvatarData(string av)
		{
			if (av == "")
			{
				return false;
			}
			string[] s2 = av.Split(':');
			if (s2.Length < 2)
			{
				return false;
			}
			if (s2[0].Trim() =="")
			{
				return false;
			}
			s2 = s2[1].Split(',');
			if (s2.Length < 2)
			{
				return false;
			}
			int temp;
			if (!int.TryParse(s2[0], out temp))
			{
				return false;
			}
			if (!int.TryParse(s2[1], out temp))
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// Must run after the report settings give PrintWidth and after StageWidth is set. With
		/// PrintWidth 8, DialogWidth is 8 - 2 - 0.05 = 5.95 and stages start at MarginRight + 6.
		/// </summary>
		private void SetupBlockingReport()
		{
			StageHeight = StageWidth * 0.4;
			DialogWidth = PrintWidth - StageWidth - .05;  
			StageStartX = MarginRight + PrintWidth - StageWidth;

			LineSpacing = .02;
			ParagraphSpacing = 3;
			DirectionsIndent = .3;
		}

		/// <summary>
		/// The page number is the current page count, right-aligned at the right margin; the title
		/// is centered between the margins.
		/// </summary>
		public override void PrintHeader()
		{
			PdfBrush defaultBrush = new PdfBrush();
			Sao.Font = FontScene;
			Slo.HorizontalAlign = PdfStringHorizontalAlign.Center;
			Slo.VerticalAlign = PdfStringVerticalAlign.Top;
			Slo.X = pt(MarginLeft + (PageWidth - MarginRight - MarginLeft) / 2);

			Slo.Y = pt(MarginTop);

			CurPage.Graphics.DrawString(ScriptTitle, Sao, Slo);

			// Add page number
			string pageInfo = string.Format("Page {0}", Rpt.Pages.Count);
			Sao.Font = FontNormal;
			Slo.HorizontalAlign = PdfStringHorizontalAlign.Right;
			Slo.X = pt(PageWidth - MarginRight);
			CurPage.Graphics.DrawString(pageInfo, Sao, Slo);


		}

		public override void PrintFooter()
		{
			Sao.Font = FontScene;
			Slo.HorizontalAlign = PdfStringHorizontalAlign.Left;
			Slo.VerticalAlign = PdfStringVerticalAlign.Bottom;
			Slo.X = pt(MarginLeft);
			Slo.Y = pt(PageHeight - MarginBottom);
			CurPage.Graphics.DrawString(ScriptUsage, Sao, Slo);
		}
		/// <summary>
		/// Clearing LastStageBottom keeps a stage from the previous page from pushing rows down on
		/// the new one.
		/// </summary>
		private void NewPage()
		{

			MakeNewPage(BO.DbgBkgPage);
			LastStageBottom = 0;
		}


		// GENERAL

		private void LoadStages()
		{
			// Each stage's print height keeps its image's aspect ratio: a 1000 by 400 image
			// printed 2 wide is 0.8 high.
			Stages = new List<StageInfoPDF>();
			for (int i = 0; i<StageNames.Count(); i++)
			{
				string name = StageNames[i].Name;
				string path = StageNames[i].FullPath;

				StageInfoPDF sip = new StageInfoPDF();
				sip.Name = name;
				sip.Image = new PdfPngImage(path);
				sip.Width = sip.Image.Width;
				sip.Height = sip.Image.Height;
				sip.PrintWidth =StageWidth ;
				sip.PrintHeight = sip.PrintWidth * sip.Height / sip.Width;
				Stages.Add(sip);
			}
		}

		/// <summary>
		/// All fonts are Times Roman. The sample role name is wrapped at width 2 and its height
		/// doubled into BasicRoleHeight; CreateStandardParagraph reads BO, so SetupData must come
		/// first.
		/// </summary>
		private void CreateFonts()
		{
			int dialogFontSize = 10;
			int avatarFontSize = 7;
			int sceneFontSize = 14;
			int lineNumberFontSize = 8;
			int bookPageFontSize = 8;

			FontDialog = new PdfStandardFont(PdfStandardFontFace.TimesRoman, dialogFontSize);
			FontBoldDialog = new PdfStandardFont(PdfStandardFontFace.TimesRoman, dialogFontSize);
			FontBoldDialog.Bold = true;

			FontDirections = new PdfStandardFont(PdfStandardFontFace.TimesRoman, dialogFontSize);
			FontDirections.Italic= true;

			FontAvatars = new PdfStandardFont(PdfStandardFontFace.TimesRoman, avatarFontSize);
			FontAvatars.Bold = true;

			FontScene= new PdfStandardFont(PdfStandardFontFace.TimesRoman, sceneFontSize);
			FontScene.Bold = true;

			FontLineNums = new PdfStandardFont(PdfStandardFontFace.TimesRoman, lineNumberFontSize);
			FontLineNums.Bold = true;

			FontBookPage = new PdfStandardFont(PdfStandardFontFace.TimesRoman, bookPageFontSize);
			FontBookPage.Bold = false;

			FontPrivateNotes = new PdfStandardFont(PdfStandardFontFace.TimesRoman, dialogFontSize);
			FontPrivateNotes.Bold = false;

			FontAvatarsByColumns = new List<PdfStandardFont>();
			double fs;
			for (int i = 0; i < 5; i++)
			{
				fs = ((double)avatarFontSize / (double)i);
				FontAvatarsByColumns.Add(new PdfStandardFont(PdfStandardFontFace.TimesRoman, fs));
			}

			PdfFormattedParagraph par = CreateStandardParagraph();
			par.Blocks.Add(new PdfFormattedTextBlock("TestRole", FontBoldDialog));
			PdfFormattedContent roleContent = new PdfFormattedContent();
			roleContent.Paragraphs.Add(par);
			roleContent.Wrap(pt(2));
			BasicRoleHeight = inch(roleContent.Height)*2;
		}
	}
}
