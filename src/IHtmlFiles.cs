/*
 * Gets a base URL and file contents by name from the platform.
 */
namespace Theatre
{
    public interface IHtmlFiles
    {
        string GetBaseUrl();
        string GetFileContent(string fileName);
    }
}
