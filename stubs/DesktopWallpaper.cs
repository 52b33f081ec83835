// Stand-in for the Windows desktop's wallpaper (user32 SystemParametersInfo, SPI_SETDESKWALLPAPER),
// which this host does not have: it records the picture it is given.
using System.IO;

namespace WinampEverything
{
    internal static class DesktopWallpaper
    {
        // One line: the full path of the last picture set
        public static readonly string RecordFile = Path.Combine(Path.GetTempPath(), "desktop-wallpaper.txt");

        public static bool Set(string picture)
        {
            File.WriteAllText(RecordFile, picture);
            return true;
        }
    }
}
