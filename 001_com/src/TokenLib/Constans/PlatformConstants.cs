/*
 * Holds fixed identifier strings for the iOS, Windows and xandroid platforms, plus a UWP version
 * string.
 */
namespace TokenLib.Constans
{
    public static class PlatformConstants
    {
        public const string PlatformIos = "ios";
        public const string PlatformVersionUwp = "uwp_";
        public const string PlatformWindows = "windows";
        public const string PlatformXAndroid = "xandroid";
    }
}
