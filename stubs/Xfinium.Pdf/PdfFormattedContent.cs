// Replacement of the Xfinium.Pdf members that src/ calls, handing on to PdfSharpCore.
// This is not the real (commercial) Xfinium.Pdf library: the formatted-content layout below is
// an own greedy word wrap measured with PdfSharpCore.
using System;
using System.Collections.Generic;
using PdfSharpCore.Drawing;

namespace Xfinium.Pdf.Graphics.FormattedContent
{
    public enum PdfFormattedParagraphLineSpacing
    {
        /// <summary>LineSpacing multiplies the font's own line height (1.15 = 115 %).</summary>
        Percent
    }

    public class PdfFormattedTextBlock
    {
        internal readonly string Text;
        internal readonly PdfFont Font;

        public PdfFormattedTextBlock(string text, PdfFont font)
        {
            Text = text ?? "";
            Font = font;
        }

        public PdfBrush TextColor { get; set; }

        /// <summary>Blocks drawn after this one on a lowered baseline.</summary>
        public List<PdfFormattedTextBlock> Subscript { get; } = new List<PdfFormattedTextBlock>();
    }

    public class PdfFormattedParagraph
    {
        public List<PdfFormattedTextBlock> Blocks { get; } = new List<PdfFormattedTextBlock>();
        public PdfStringHorizontalAlign HorizontalAlign { get; set; }
        public PdfFormattedParagraphLineSpacing LineSpacingMode { get; set; }
        public double LineSpacing { get; set; } = 1.0;
        public double SpacingBefore { get; set; }
        public double SpacingAfter { get; set; }
        public double LeftIndentation { get; set; }
        public double RightIndentation { get; set; }

        /// <summary>Fills from the top of the first line down to the last line's baseline minus BackgroundBaselineOffset.</summary>
        public PdfBrush BackgroundColor { get; set; }
        public double BackgroundBaselineOffset { get; set; }

        internal PdfFormattedParagraph CopyStyle()
        {
            PdfFormattedParagraph p = new PdfFormattedParagraph();
            p.HorizontalAlign = HorizontalAlign;
            p.LineSpacingMode = LineSpacingMode;
            p.LineSpacing = LineSpacing;
            p.SpacingBefore = SpacingBefore;
            p.SpacingAfter = SpacingAfter;
            p.LeftIndentation = LeftIndentation;
            p.RightIndentation = RightIndentation;
            p.BackgroundColor = BackgroundColor;
            p.BackgroundBaselineOffset = BackgroundBaselineOffset;
            return p;
        }
    }

    public class PdfFormattedContent
    {
        private const double SubscriptShift = 0.3;

        private List<ParagraphLayout> layout;
        private double wrapWidth = double.NaN;

        public List<PdfFormattedParagraph> Paragraphs { get; } = new List<PdfFormattedParagraph>();

        /// <summary>Height in points of the content as laid out by the last Wrap (0 when empty).</summary>
        public double Height { get; private set; }

        /// <summary>Lays the paragraphs out in the given width, with the fonts as they are now.</summary>
        public void Wrap(double width)
        {
            wrapWidth = width;
            layout = new List<ParagraphLayout>();
            double height = 0;
            foreach (PdfFormattedParagraph par in Paragraphs)
            {
                ParagraphLayout pl = new ParagraphLayout(par, width);
                layout.Add(pl);
                height += par.SpacingBefore + pl.LinesHeight + par.SpacingAfter;
            }
            Height = height;
        }

        /// <summary>
        /// Moves the whole lines that fit into height (from the top) into a new content, which is
        /// returned wrapped; the original keeps the rest, wrapped again. When not one line fits, the
        /// returned content is empty (Height 0) and the original keeps all: ScriptReport's caller
        /// then carries the whole cell to a new page.
        /// The last moved paragraph's SpacingAfter may reach past height.
        /// </summary>
        public PdfFormattedContent SplitByBox(double width, double height)
        {
            Wrap(width);
            PdfFormattedContent fitted = new PdfFormattedContent();
            double y = 0;
            int whole = 0;
            PdfFormattedParagraph rest = null;
            foreach (ParagraphLayout pl in layout)
            {
                y += pl.Par.SpacingBefore;
                int k = 0;
                while (k < pl.Lines.Count && y + pl.Lines[k].Height <= height + 1e-6)
                {
                    y += pl.Lines[k].Height;
                    k++;
                }
                if (k == pl.Lines.Count)
                {
                    fitted.Paragraphs.Add(pl.Par);
                    whole++;
                    y += pl.Par.SpacingAfter;
                    continue;
                }
                if (k > 0)
                {
                    PdfFormattedParagraph head = pl.Copy(0, pl.Lines[k - 1].End);
                    head.SpacingAfter = 0;
                    fitted.Paragraphs.Add(head);
                    rest = pl.Copy(pl.Lines[k].Start, pl.Atoms.Count);
                    rest.SpacingBefore = 0;
                }
                break;
            }
            Paragraphs.RemoveRange(0, whole);
            if (rest != null)
            {
                Paragraphs[0] = rest;
            }
            fitted.Wrap(width);
            Wrap(width);
            return fitted;
        }

        internal void Draw(XGraphics g, double x, double y, double width)
        {
            if (layout == null || wrapWidth != width)
            {
                Wrap(width);
            }
            foreach (ParagraphLayout pl in layout)
            {
                y += pl.Par.SpacingBefore;
                pl.Draw(g, x, y);
                y += pl.LinesHeight + pl.Par.SpacingAfter;
            }
        }

        /// <summary>A piece of text with one font and colour: a block or one of its subscripts.</summary>
        private sealed class Run
        {
            internal PdfFormattedTextBlock Block;
            internal PdfFormattedTextBlock Parent;
            internal string Text;
            internal XFont Font;
            internal XBrush Brush;
            internal double Ascent;
            internal double Descent;
            internal double Gap;
        }

        /// <summary>A word, a stretch of spaces or a line break inside one run.</summary>
        private sealed class Atom
        {
            internal Run Run;
            internal int Start;
            internal int Length;
            internal double Width;
            internal char Kind;
        }

        private sealed class Line
        {
            internal int Start;
            internal int End;
            internal double Width;
            internal double Height;
            internal double Baseline;
        }

        private sealed class ParagraphLayout
        {
            internal readonly PdfFormattedParagraph Par;
            internal readonly List<Run> Runs = new List<Run>();
            internal readonly List<Atom> Atoms = new List<Atom>();
            internal readonly List<Line> Lines = new List<Line>();
            internal readonly double Width;
            internal double LinesHeight;

            internal ParagraphLayout(PdfFormattedParagraph par, double width)
            {
                Par = par;
                Width = width;
                foreach (PdfFormattedTextBlock block in par.Blocks)
                {
                    AddRun(block, null);
                    foreach (PdfFormattedTextBlock sub in block.Subscript)
                    {
                        AddRun(sub, block);
                    }
                }
                BreakLines(Math.Max(width - par.LeftIndentation - par.RightIndentation, 1));
                foreach (Line line in Lines)
                {
                    Measure(line);
                    LinesHeight += line.Height;
                }
            }

            private void AddRun(PdfFormattedTextBlock block, PdfFormattedTextBlock parent)
            {
                Run run = new Run();
                run.Block = block;
                run.Parent = parent;
                run.Text = block.Text.Replace("\r\n", "\n").Replace('\r', '\n').Replace('\t', ' ');
                run.Font = block.Font.ToXFont();
                run.Brush = block.TextColor != null ? block.TextColor.ToXBrush() : XBrushes.Black;
                run.Ascent = PdfFontSupport.Ascent(run.Font);
                run.Descent = PdfFontSupport.Descent(run.Font);
                run.Gap = Math.Max(run.Font.GetHeight() - run.Ascent - run.Descent, 0);
                if (parent != null)
                {
                    double shift = SubscriptShift * run.Font.Size;
                    run.Ascent -= shift;
                    run.Descent += shift;
                }
                Runs.Add(run);
                int i = 0;
                while (i < run.Text.Length)
                {
                    char c = run.Text[i];
                    char kind = c == '\n' ? 'n' : c == ' ' ? 's' : 'w';
                    int j = i + 1;
                    while (kind != 'n' && j < run.Text.Length && run.Text[j] != '\n' && (run.Text[j] == ' ') == (kind == 's'))
                    {
                        j++;
                    }
                    Atom atom = new Atom();
                    atom.Run = run;
                    atom.Start = i;
                    atom.Length = j - i;
                    atom.Kind = kind;
                    atom.Width = kind == 'n' ? 0 : PdfFontSupport.Measure(run.Text.Substring(i, j - i), run.Font);
                    Atoms.Add(atom);
                    i = j;
                }
            }

            /// <summary>Greedy: words (runs of letters, even across blocks) break only at spaces or '\n'.</summary>
            private void BreakLines(double available)
            {
                Line line = new Line();
                bool hasWord = false;
                double x = 0;
                int i = 0;
                while (i < Atoms.Count)
                {
                    if (Atoms[i].Kind != 'w')
                    {
                        x += Atoms[i].Width;
                        if (Atoms[i].Kind == 'n')
                        {
                            line.End = i;
                            Lines.Add(line);
                            line = new Line();
                            line.Start = i + 1;
                            hasWord = false;
                            x = 0;
                        }
                        i++;
                        continue;
                    }
                    int j = i;
                    double wordWidth = 0;
                    while (j < Atoms.Count && Atoms[j].Kind == 'w')
                    {
                        wordWidth += Atoms[j].Width;
                        j++;
                    }
                    if (hasWord && x + wordWidth > available)
                    {
                        // The spaces before the word stay at the end of the line, where they are not drawn.
                        line.End = i;
                        Lines.Add(line);
                        line = new Line();
                        line.Start = i;
                        x = 0;
                    }
                    x += wordWidth;
                    hasWord = true;
                    i = j;
                }
                line.End = Atoms.Count;
                Lines.Add(line);
            }

            private void Measure(Line line)
            {
                double ascent = 0;
                double descent = 0;
                double gap = 0;
                int last = line.Start - 1;
                for (int i = line.Start; i < line.End; i++)
                {
                    Run run = Atoms[i].Run;
                    ascent = Math.Max(ascent, run.Ascent);
                    descent = Math.Max(descent, run.Descent);
                    gap = Math.Max(gap, run.Gap);
                    if (Atoms[i].Kind == 'w')
                    {
                        last = i;
                    }
                }
                if (line.End == line.Start && Runs.Count > 0)
                {
                    // An empty line takes its height from the run it sits in, else the first run.
                    Run run = line.Start < Atoms.Count ? Atoms[line.Start].Run
                        : line.Start > 0 ? Atoms[line.Start - 1].Run : Runs[0];
                    ascent = run.Ascent;
                    descent = run.Descent;
                    gap = run.Gap;
                }
                for (int i = line.Start; i <= last; i++)
                {
                    line.Width += Atoms[i].Width;
                }
                double natural = ascent + descent + gap;
                line.Height = natural * Par.LineSpacing;
                line.Baseline = (line.Height - ascent - descent) / 2 + ascent;
            }

            internal void Draw(XGraphics g, double x, double y)
            {
                double left = x + Par.LeftIndentation;
                double available = Width - Par.LeftIndentation - Par.RightIndentation;
                if (Par.BackgroundColor != null && Lines.Count > 0)
                {
                    double bottom = LinesHeight - Lines[Lines.Count - 1].Height + Lines[Lines.Count - 1].Baseline
                        - Par.BackgroundBaselineOffset;
                    g.DrawRectangle(Par.BackgroundColor.ToXBrush(), left, y, available, bottom);
                }
                foreach (Line line in Lines)
                {
                    double lx = left;
                    if (Par.HorizontalAlign == PdfStringHorizontalAlign.Center)
                    {
                        lx += (available - line.Width) / 2;
                    }
                    else if (Par.HorizontalAlign == PdfStringHorizontalAlign.Right)
                    {
                        lx += available - line.Width;
                    }
                    int i = line.Start;
                    while (i < line.End)
                    {
                        Run run = Atoms[i].Run;
                        int j = i;
                        double width = 0;
                        while (j < line.End && Atoms[j].Run == run)
                        {
                            width += Atoms[j].Width;
                            j++;
                        }
                        string text = run.Text.Substring(Atoms[i].Start, Atoms[j - 1].Start + Atoms[j - 1].Length - Atoms[i].Start);
                        if (j == line.End)
                        {
                            text = text.TrimEnd(' ');
                        }
                        double baseline = y + line.Baseline + (run.Parent != null ? SubscriptShift * run.Font.Size : 0);
                        if (text.Length > 0)
                        {
                            g.DrawString(text, run.Font, run.Brush, lx, baseline);
                        }
                        lx += width;
                        i = j;
                    }
                    y += line.Height;
                }
            }

            /// <summary>A paragraph with this one's style holding the text of atoms [from, to).</summary>
            internal PdfFormattedParagraph Copy(int from, int to)
            {
                PdfFormattedParagraph par = Par.CopyStyle();
                int i = from;
                while (i < to)
                {
                    Run run = Atoms[i].Run;
                    int j = i;
                    while (j < to && Atoms[j].Run == run)
                    {
                        j++;
                    }
                    string text = run.Text.Substring(Atoms[i].Start, Atoms[j - 1].Start + Atoms[j - 1].Length - Atoms[i].Start);
                    PdfFormattedTextBlock block = new PdfFormattedTextBlock(text, run.Block.Font);
                    block.TextColor = run.Block.TextColor;
                    if (run.Parent != null)
                    {
                        PdfFormattedTextBlock holder = new PdfFormattedTextBlock("", run.Parent.Font);
                        holder.Subscript.Add(block);
                        block = holder;
                    }
                    par.Blocks.Add(block);
                    i = j;
                }
                return par;
            }
        }
    }
}
