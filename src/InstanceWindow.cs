using System;
using System.Windows.Forms;

namespace MuLauncher
{
    // Ventana invisible con el nombre FIJO de la instancia (fuera de pantalla, como CheckWindow): una segunda
    // instancia la encuentra y le pide a la primera que enseñe su ventana.
    internal class InstanceWindow : NativeWindow
    {
        private const uint WS_POPUP = 0x80000000;
        private const int WS_EX_TOOLWINDOW = 0x80;
        private const int WM_MOSTRAR = 0x8000 + 0x4D;   // WM_APP + 'M'

        // La primera instancia devuelve aqui la ventana que hay que traer al frente.
        public static Func<IntPtr> OnShow;

        public InstanceWindow(string name)
        {
            CreateParams cp = new CreateParams();
            cp.Caption = name;
            cp.Style = unchecked((int)WS_POPUP);
            cp.ExStyle = WS_EX_TOOLWINDOW;
            cp.X = -32000; cp.Y = -32000; cp.Width = 1; cp.Height = 1;
            CreateHandle(cp);
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_MOSTRAR)
            {
                Func<IntPtr> f = OnShow;
                try { m.Result = f != null ? f() : IntPtr.Zero; }
                catch (Exception ex) { Log.Write("Ventana de instancia: " + ex.Message); m.Result = IntPtr.Zero; }
                return;
            }
            base.WndProc(ref m);
        }

        // Desde la segunda instancia: true si la primera contesto y su ventana se trajo al frente.
        public static bool ShowExisting(string name)
        {
            try
            {
                IntPtr w = Native.FindWindow(null, name);
                if (w == IntPtr.Zero) return false;
                IntPtr h = Native.SendMessage(w, WM_MOSTRAR, IntPtr.Zero, IntPtr.Zero);
                if (h == IntPtr.Zero) return false;
                if (Native.IsIconic(h)) Native.ShowWindow(h, Native.SW_RESTORE);
                Native.SetForegroundWindow(h);
                return true;
            }
            catch (Exception ex)
            {
                Log.Write("Instancia abierta: " + ex.Message);
                return false;
            }
        }
    }
}
