/*
 * Holds stage data only: StageInfoPDF keeps a name, a PNG image, and its stored and printed sizes,
 * while Stage keeps a name, a web URL and a full path.
 */
using Xfinium.Pdf.Graphics;

namespace Theatre
{
    public class StageInfoPDF
    {
        public string Name;
        public double Height;
        public double Width;
        public double PrintWidth;
        public double PrintHeight;
        public PdfPngImage Image;
    }

    public class Stage
    {
        public string Name;
        public string WebURL = "";
        public string FullPath = "";
    }
}
