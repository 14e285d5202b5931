using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace MuLauncher
{
    // Los pasos de JUGAR: el antihack externo, el juego y la espera a su ventana.
    internal static class GameLauncher
    {
        // Arranca el antihack externo si esta configurado. Devuelve el motivo si no se puede jugar.
        public static string StartAntiHack(LauncherConfig cfg, string clientDir)
        {
            if (!cfg.AntiHackEnabled) return null;
            string err = null;
            try
            {
                string exe = Path.Combine(clientDir, cfg.AntiHackExe ?? "");
                if (string.IsNullOrEmpty(cfg.AntiHackExe) || !File.Exists(exe))
                    err = String.Format(L.T("No se encuentra el antihack ({0}). Usa REPARAR CLIENTE."), cfg.AntiHackExe);
                else if (cfg.AntiHackKeepAlive && Running(cfg.AntiHackWaitProcess))
                {
                    Log.Write("Antihack externo ya en marcha: se reutiliza " + cfg.AntiHackWaitProcess);
                    return null;
                }
                else
                {
                    Process.Start(new ProcessStartInfo(exe, cfg.AntiHackArgs ?? "") { WorkingDirectory = clientDir, UseShellExecute = true });
                    Stopwatch sw = Stopwatch.StartNew();
                    bool up = string.IsNullOrEmpty(cfg.AntiHackWaitProcess);
                    while (!up && sw.Elapsed.TotalSeconds < cfg.AntiHackWaitSeconds)
                    {
                        Thread.Sleep(250);
                        up = Running(cfg.AntiHackWaitProcess);
                    }
                    if (!up) err = L.T("El antihack no se pudo iniciar. Revisa tu antivirus.");
                }
            }
            catch (Exception ex)
            {
                err = String.Format(L.T("No se pudo iniciar el antihack: {0}"), ex.Message);
            }
            if (err == null) return null;
            Log.Write("Antihack externo: " + err.Replace("\n", " "));
            return cfg.AntiHackRequired ? err : null;
        }

        private static bool Running(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            Process[] ps = Process.GetProcessesByName(name);
            foreach (Process p in ps) p.Dispose();
            return ps.Length > 0;
        }

        // Abre el juego: por su acceso directo (lleva el icono y los argumentos) si se pudo crear; si no, el exe.
        public static Process StartGame(LauncherConfig cfg, string clientDir)
        {
            string exe = Path.Combine(clientDir, cfg.GameExe);
            if (!File.Exists(exe))
                throw new FileNotFoundException(String.Format(L.T("No se encuentra {0} en la carpeta del juego."), cfg.GameExe));
            if (!string.IsNullOrEmpty(Program.GameShortcut) && File.Exists(Program.GameShortcut))
                return Process.Start(new ProcessStartInfo(Program.GameShortcut) { WorkingDirectory = clientDir, UseShellExecute = true });
            return Process.Start(new ProcessStartInfo(exe, cfg.GameArgs ?? "") { WorkingDirectory = clientDir, UseShellExecute = false });
        }

        // true cuando el juego enseña su ventana; false si se acaba el tiempo o el juego se cierra.
        // Sin proceso (lo abrio el shell) se miran los juegos del cliente.
        public static bool WaitForWindow(Process p, int ms)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < ms)
            {
                try
                {
                    if (p != null)
                    {
                        p.Refresh();
                        if (p.HasExited) return false;
                        if (p.MainWindowHandle != IntPtr.Zero) return true;
                    }
                    else
                    {
                        foreach (int pid in Guard.GamePids(Program.ClientDir, Program.Config.GameExe))
                            using (Process g = Process.GetProcessById(pid))
                                if (g.MainWindowHandle != IntPtr.Zero) return true;
                    }
                }
                catch (Exception ex) { Log.Write("Ventana del juego: " + ex.Message); }
                Thread.Sleep(250);
            }
            return false;
        }
    }
}
