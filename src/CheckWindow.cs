/*
 * Wraps a native 1x1 popup tool window parked far off screen: the constructor creates it with the
 * given caption, and Dispose destroys it.
 */
using System;
using System.Windows.Forms;

namespace MuLauncher
{
    // Ventana invisible del propio launcher, fuera de pantalla.
    internal class CheckWindow : NativeWindow, IDisposable
    {
        private const uint WS_POPUP = 0x80000000;
        private const int WS_EX_TOOLWINDOW = 0x80;

        public CheckWindow(string title)
        {
            CreateParams cp = new CreateParams();
            cp.Caption = title;
            cp.Style = unchecked((int)WS_POPUP);
            cp.ExStyle = WS_EX_TOOLWINDOW;
            cp.X = -32000; cp.Y = -32000; cp.Width = 1; cp.Height = 1;
            CreateHandle(cp);
        }
        public void Dispose()
        {
            // Skipped when no handle exists, so calling Dispose twice does nothing.
            if (Handle != IntPtr.Zero) DestroyHandle();
        }
    }
}
