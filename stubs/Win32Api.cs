// Stand-in for Valsanex.Tool.Win32Api, which wraps the Windows shell's small-icon lookup
// (SHGetFileInfo); Mono on Linux has no shell, so every path gets the same system icon.
using System.Drawing;

namespace Valsanex.Tool
{
    public static class Win32Api
    {
        public static Icon GetSmallIcon(string strPath)
        {
            return SystemIcons.WinLogo;
        }
    }
}
