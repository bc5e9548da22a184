namespace Theatre
{
    /// <summary>
    /// The device's paths, versions and screen size, and the files installed with the app.
    /// </summary>
    public interface IHelpers
    {
        void GetDeviceSettings();
        Xamarin.Forms.Size GetImageSize(string imagePath);
        void CopyFileFromAppInstall(string sourceAppFile, string destFile);
    }
}
