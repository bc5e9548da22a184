namespace Theatre
{
    /// <summary>
    /// Values of App.AppType.
    /// </summary>
    public static class AppStyleType
    {
        public const int None = 0;
        public const int MyLines = 1;
        public const int StagePro = 2;
    }

    /// <summary>
    /// Values of AppData.DeviceLevel, from the screen's landscape width.
    /// </summary>
    public static class DeviceType
    {
        public const int Phone = 1;
        public const int Tablet = 2;
        public const int LargeTablet = 3;
    }

    /// <summary>
    /// Values of RightMenuWithPopupsPage.PopupCloseType.
    /// </summary>
    public static class PopupResult
    {
        public const int Open = -1;
        public const int Cancel = 0;
        public const int Ok = 1;
    }
}
