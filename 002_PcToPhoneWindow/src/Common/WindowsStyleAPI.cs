using System;
using System.Runtime.InteropServices;

namespace PcToPhoneWindow.Common
{
    /// <summary>
    /// Read and write a window's style words (GWL_STYLE, GWL_EXSTYLE).
    /// </summary>
    public class WindowsStyleAPI
    {
        public const int GWL_STYLE = -16;
        public const int GWL_EXSTYLE = -20;

        [DllImport("user32.dll", EntryPoint = "GetWindowLong")]
        public static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        public static int SetWindowLong(IntPtr hWnd, int nIndex, IntPtr dwNewLong)
        {
            return WndHelper.SetWindowLong(hWnd, nIndex, dwNewLong);
        }
    }

    /// <summary>
    /// Window style bits (GWL_STYLE).
    /// </summary>
    public class WindowsStyles
    {
        public const int WS_POPUP = unchecked((int)0x80000000);
    }

    /// <summary>
    /// Extended window style bits (GWL_EXSTYLE).
    /// </summary>
    public class WindowExStyles
    {
        public const int WS_EX_TOOLWINDOW = 0x00000080;
    }
}
