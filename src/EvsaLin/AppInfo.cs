/*
 * Version for the user agent; the platform tag is overwritten at startup.
 */
namespace EvsaLin;

internal static class AppInfo
{
    public const string Version = "0.8.1";
    public static string AppType = "windows";
}
