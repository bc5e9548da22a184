/*
 * Empty class with only a parameterless constructor.
 */
namespace Theatre
{
    public class PdfReports
    {
        public PdfReports()
        {
        }
    }
}
