/*
 * Declares Win32 constants and P/Invoke signatures for dragging a window, restoring and focusing
 * another window, DPI awareness, rounded window regions and telling the shell to refresh icons.
 */
using System;
using System.Runtime.InteropServices;

namespace MuLauncher
{
    internal static class Native
    {
        // WndProc
        public const int WM_NCLBUTTONDOWN = 0x00A1;
        /// <summary>
        /// After ReleaseCapture, sending WM_NCLBUTTONDOWN with HTCAPTION as wParam makes Windows
        /// treat a press in the client area as a press on the title bar, so a borderless window can
        /// be dragged.
        /// </summary>
        public const int HTCAPTION = 2;
        /// <summary>
        /// Used with ShowWindow to bring back a minimized window. IsIconic reports whether the
        /// window is minimized.
        /// </summary>
        public const int SW_RESTORE = 9;

        // Avisos al shell para refrescar el icono de la aplicacion en Explorer y la barra de tareas.
        public const int SHCNE_ASSOCCHANGED = 0x08000000;
        public const int SHCNE_UPDATEITEM = 0x00002000;
        public const uint SHCNF_PATHW = 0x0005;
        public const uint SHCNF_FLUSHNOWAIT = 0x3000;

        [DllImport("user32.dll")] public static extern bool ReleaseCapture();
        [DllImport("user32.dll")] public static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern IntPtr FindWindow(string cls, string title);
        [DllImport("user32.dll")] public static extern bool SetForegroundWindow(IntPtr hWnd);
        [DllImport("user32.dll")] public static extern bool ShowWindow(IntPtr hWnd, int cmd);
        [DllImport("user32.dll")] public static extern bool IsIconic(IntPtr hWnd);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] public static extern IntPtr LoadLibrary(string path);
        [DllImport("user32.dll")] public static extern int GetDpiForWindow(IntPtr hWnd);
        [DllImport("user32.dll")] public static extern bool SetProcessDPIAware();
        /// <summary>
        /// Returns a GDI region handle. The last two arguments are the width and height of the
        /// ellipse that rounds the corners.
        /// </summary>
        [DllImport("gdi32.dll")] public static extern IntPtr CreateRoundRectRgn(int x1, int y1, int x2, int y2, int w, int h);
        [DllImport("shell32.dll")] public static extern void SHChangeNotify(int eventId, uint flags, IntPtr item1, IntPtr item2);
        /// <summary>
        /// The same SHChangeNotify entry point, declared with string items marshalled as UTF-16 for
        /// use with SHCNF_PATHW, where the items are paths.
        /// </summary>
        [DllImport("shell32.dll", EntryPoint = "SHChangeNotify", CharSet = CharSet.Unicode)]
        public static extern void SHChangeNotifyPath(int eventId, uint flags, string item1, string item2);
        [DllImport("shell32.dll", EntryPoint = "Shell_GetCachedImageIndexW", CharSet = CharSet.Unicode)]
        public static extern int Shell_GetCachedImageIndex(string path, int index, uint flags);
        [DllImport("shell32.dll", EntryPoint = "SHUpdateImageW", CharSet = CharSet.Unicode)]
        public static extern void SHUpdateImage(string path, int index, uint flags, int imageIndex);
    }
}
