/*
 * Replaces the icon of the game client's windows with the launcher's own icon. Start builds the
 * full client path, loads a big and a small icon through Init, and starts a timer that first fires
 * after one second and then every two seconds. Each Tick collects the PIDs of running processes
 * whose image path equals that full path and forgets PIDs that are gone. It then enumerates the
 * top-level windows, and OnWindow sends the icons to the visible, unowned, non-tool windows of
 * those PIDs through Apply. The _busy flag keeps ticks from overlapping, because _pids and _done
 * are shared between Tick and the enumeration callback without locks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace MuLauncher
{
    // Pone el icono del lanzador en las ventanas del juego: cada dos segundos
    // busca los procesos del ejecutable del cliente y cambia el icono de sus
    // ventanas principales visibles.
    internal static class GameIcon
    {
        [DllImport("user32.dll")] static extern bool EnumWindows(EnumWindowsProc cb, IntPtr lParam);
        [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint pid);
        [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr hWnd);
        [DllImport("user32.dll")] static extern IntPtr GetWindow(IntPtr hWnd, uint cmd);
        [DllImport("user32.dll", EntryPoint = "GetWindowLongW")] static extern int GetWindowLong(IntPtr hWnd, int index);
        [DllImport("user32.dll")] static extern IntPtr SendMessageTimeout(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam, uint flags, uint timeout, out IntPtr result);
        [DllImport("user32.dll")] static extern int GetSystemMetrics(int index);
        /// <summary>
        /// Takes the raw bytes of one icon image from a .ico file, not the whole file; FromIco cuts
        /// that slice out of the buffer before calling it.
        /// </summary>
        [DllImport("user32.dll")] static extern IntPtr CreateIconFromResourceEx(byte[] bits, uint size, bool icon, uint version, int cx, int cy, uint flags);
        delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

        const int WM_GETICON = 0x7F, WM_SETICON = 0x80;
        const int ICON_SMALL = 0, ICON_BIG = 1;
        const uint SMTO_ABORTIFHUNG = 0x2;
        const int SM_CXICON = 11, SM_CXSMICON = 49;
        const uint GW_OWNER = 4;
        const int GWL_EXSTYLE = -20, WS_EX_TOOLWINDOW = 0x80;

        /// <summary>
        /// Icon handles are created once and kept for the life of the process; Apply compares a
        /// window's current big icon with _big to tell whether it is already set.
        /// </summary>
        static IntPtr _big, _small;
        static string _gamePath;
        static Timer _timer;
        /// <summary>
        /// Zero when idle and one while a Tick runs, switched only through Interlocked.
        /// </summary>
        static int _busy;
        /// <summary>
        /// PIDs whose window has already had the icon set, so the log line is written once per
        /// process; each Tick trims it to the PIDs still running.
        /// </summary>
        static readonly HashSet<int> _done = new HashSet<int>();
        /// <summary>
        /// Rebuilt on every Tick and read by OnWindow during the same Tick's enumeration.
        /// </summary>
        static readonly HashSet<int> _pids = new HashSet<int>();
        /// <summary>
        /// The delegate is held in a static field so the garbage collector cannot reclaim it while
        /// native code calls back into it.
        /// </summary>
        static readonly EnumWindowsProc _enum = OnWindow;

        public static bool Init()
        {
            // Early return, so repeated calls do not create new icon handles once both exist.
            if (_big != IntPtr.Zero && _small != IntPtr.Zero) return true;
            byte[] ico = Res.Bytes("juego.ico");
            if (ico == null) return false;
            // The sizes come from the system's icon metrics. On a retry after a partial failure,
            // an existing big icon is kept and only the small one is built again.
            if (_big == IntPtr.Zero) _big = FromIco(ico, GetSystemMetrics(SM_CXICON));
            _small = FromIco(ico, GetSystemMetrics(SM_CXSMICON));
            return _big != IntPtr.Zero && _small != IntPtr.Zero;
        }

        public static void Start(string clientDir, string gameExe)
        {
            try
            {
                // A second Start is ignored once the timer exists, and nothing starts without an
                // exe name or without both icons.
                if (_timer != null || string.IsNullOrEmpty(gameExe) || !Init()) return;
                // Normalized to a full path so Tick can compare it case-insensitively with each
                // process's full image path.
                _gamePath = Path.GetFullPath(Path.Combine(clientDir, gameExe));
                _timer = new Timer(Tick, null, 1000, 2000);
            }
            catch (Exception ex) { Log.Write("Icono del juego: " + ex.Message); }
        }

        /// <summary>Icono del .ico mas cercano al tamano pedido: el tamano
        /// exacto si existe, si no el menor que lo supere, y si no el mayor</summary>
        public static IntPtr FromIco(byte[] ico, int size)
        {
            // A .ico starts with a 6-byte header whose image count sits at offset 4, followed by
            // one 16-byte directory entry per image.
            if (ico == null || ico.Length < 6 || size <= 0) return IntPtr.Zero;
            int n = BitConverter.ToUInt16(ico, 4);
            int exact = -1, larger = -1, smaller = -1;
            int larger_cx = int.MaxValue, smaller_cx = 0;
            // The loop stops early if the declared count would run past the end of the buffer.
            for (int i = 0; i < n && 6 + i * 16 + 16 <= ico.Length; i++)
            {
                // A width byte of 0 stands for 256. For entries 16, 32 and 48 and a request of 24,
                // there is no exact match, so 32 is picked as the smallest wider one. For a
                // request of 64 nothing is wider, so 48 is picked, because smaller tracks the
                // widest entry seen.
                int cx = ico[6 + i * 16] != 0 ? ico[6 + i * 16] : 256;
                if (cx == size) { exact = i; break; }
                if (cx > size && cx < larger_cx) { larger = i; larger_cx = cx; }
                if (cx > smaller_cx) { smaller = i; smaller_cx = cx; }
            }
            int pick = exact >= 0 ? exact : larger >= 0 ? larger : smaller;
            if (pick < 0) return IntPtr.Zero;
            // In each entry, the image's byte count is at +8 and its offset in the file is at +12.
            int size_b = BitConverter.ToInt32(ico, 6 + pick * 16 + 8);
            int offset = BitConverter.ToInt32(ico, 6 + pick * 16 + 12);
            // Rejects any image whose byte range does not lie inside the buffer.
            if (size_b <= 0 || offset < 0 || offset + size_b > ico.Length) return IntPtr.Zero;
            byte[] bits = new byte[size_b];
            Array.Copy(ico, offset, bits, 0, size_b);
            // 0x00030000 is the format version the API expects; the image is scaled to size by
            // size.
            return CreateIconFromResourceEx(bits, (uint)size_b, true, 0x00030000, size, size, 0);
        }

        // Pone los dos iconos si la ventana responde y aun no lleva el grande nuestro
        public static bool Apply(IntPtr hWnd)
        {
            IntPtr cur;
            // A zero return means the window did not answer within 300 ms, or was hung. The window
            // is skipped now and tried again on the next tick.
            if (SendMessageTimeout(hWnd, WM_GETICON, (IntPtr)ICON_BIG, IntPtr.Zero,
                SMTO_ABORTIFHUNG, 300, out cur) == IntPtr.Zero) return false;
            // Returns false when the icon is already ours, so OnWindow logs only windows that were
            // changed on this pass.
            if (cur == _big) return false;
            IntPtr r;
            // The results of both set messages go unchecked; true is returned once they have been
            // sent.
            SendMessageTimeout(hWnd, WM_SETICON, (IntPtr)ICON_BIG, _big, SMTO_ABORTIFHUNG, 300, out r);
            SendMessageTimeout(hWnd, WM_SETICON, (IntPtr)ICON_SMALL, _small, SMTO_ABORTIFHUNG, 300, out r);
            return true;
        }

        static void Tick(object state)
        {
            // Exchange stores 1 and returns the old value. If a previous tick is still running,
            // this one does nothing.
            if (Interlocked.Exchange(ref _busy, 1) == 1) return;
            try
            {
                _pids.Clear();
                // Candidates are found by name only; the path check below removes same-named
                // executables from other folders.
                foreach (Process p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(_gamePath)))
                {
                    using (p)
                    {
                        try
                        {
                            // A null path skips the process, and any exception inside this try
                            // skips only that process.
                            string path = Guard.ProcessPath(p.Id);
                            if (path != null && string.Equals(Path.GetFullPath(path), _gamePath, StringComparison.OrdinalIgnoreCase))
                                _pids.Add(p.Id);
                        }
                        catch { }
                    }
                }
                // Drops PIDs of exited processes, so a restarted game is logged again.
                _done.IntersectWith(_pids);
                // No enumeration happens when no client process is running.
                if (_pids.Count > 0) EnumWindows(_enum, IntPtr.Zero);
            }
            catch { }
            finally { Interlocked.Exchange(ref _busy, 0); }
        }

        static bool OnWindow(IntPtr hWnd, IntPtr lParam)
        {
            try
            {
                uint pid;
                GetWindowThreadProcessId(hWnd, out pid);
                // Every path returns true, so enumeration always visits all top-level windows.
                if (!_pids.Contains((int)pid)) return true;
                // Keeps only visible windows without an owner, which skips owned dialogs and
                // popups.
                if (!IsWindowVisible(hWnd) || GetWindow(hWnd, GW_OWNER) != IntPtr.Zero) return true;
                // Tool windows are skipped as well.
                if ((GetWindowLong(hWnd, GWL_EXSTYLE) & WS_EX_TOOLWINDOW) != 0) return true;
                if (Apply(hWnd) && _done.Add((int)pid))
                    Log.Write("Icono del juego puesto en su ventana (PID " + pid + ")");
            }
            catch { }
            return true;
        }
    }
}
