using System.Collections.Generic;
using System.Linq;
using Android.Content;
using AndroidHost;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using Xamarin.Forms;
using Xunit;

namespace Theatre.Tests
{
    public partial class AppRun
    {
        /// <summary>
        /// Taps the Reports page's tab and its n-th Generate button; returns the path of the PDF that
        /// Android was asked to show.
        /// </summary>
        public string Generate(string tab, int button = 0)
        {
            Tap(tab);
            int shown = HostDevice.StartedActivities.Count;
            Tap(Find<Button>(Current).Where(b => b.Text.Trim().StartsWith("GENERATE")).ElementAt(button));
            Until(() => HostDevice.StartedActivities.Count > shown, 60);
            Intent view = HostDevice.StartedActivities.Last();
            Assert.Equal(Intent.ActionView, view.Action);
            Assert.Equal("application/pdf", view.Type);
            return view.Data.ToString().Substring("file://".Length);
        }

        /// <summary>
        /// Taps the check box with this text, as a finger does.
        /// </summary>
        public void Tick(string checkBox)
        {
            CheckBox box = Find<CheckBox>(Current).First(c => c.Text == " " + checkBox);
            ((TapGestureRecognizer)box.GestureRecognizers[0]).SendTapped(box);
            Idle();
        }

        /// <summary>
        /// The PDF's words in the order drawn, those in fonts of minSize to maxSize points.
        /// </summary>
        public static string PdfText(string path, double minSize = 0, double maxSize = 99)
        {
            using (PdfDocument pdf = PdfDocument.Open(path))
            {
                return string.Join(" ", pdf.GetPages().SelectMany(page => page.GetWords())
                    .Where(w => w.Letters[0].PointSize >= minSize && w.Letters[0].PointSize <= maxSize).Select(w => w.Text));
            }
        }

        public static int PdfImages(string path)
        {
            using (PdfDocument pdf = PdfDocument.Open(path))
            {
                return pdf.GetPages().Sum(page => page.GetImages().Count());
            }
        }

        /// <summary>
        /// The PDF's text page by page, one string per printed line: the words on one baseline
        /// (within 4 points), left to right.
        /// </summary>
        public static List<List<string>> PdfLines(string path)
        {
            List<List<string>> pages = new List<List<string>>();
            using (PdfDocument pdf = PdfDocument.Open(path))
            {
                foreach (UglyToad.PdfPig.Content.Page page in pdf.GetPages())
                {
                    List<List<Word>> lines = new List<List<Word>>();
                    foreach (Word word in page.GetWords().OrderByDescending(w => w.BoundingBox.Bottom))
                    {
                        if (lines.Count == 0 || lines.Last()[0].BoundingBox.Bottom - word.BoundingBox.Bottom > 4)
                            lines.Add(new List<Word>());
                        lines.Last().Add(word);
                    }
                    pages.Add(lines.Select(l => string.Join(" ", l.OrderBy(w => w.BoundingBox.Left).Select(w => w.Text))).ToList());
                }
            }
            return pages;
        }
    }
}
