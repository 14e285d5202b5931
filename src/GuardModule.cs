using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using MomGuardCore;

namespace MuLauncher
{
    /// <summary>
    /// La parte del launcher de MOMGuard.dll, el modulo del juego: a cada proceso del juego le sirve la tuberia
    /// "MOMGuard.&lt;pid&gt;", una linea de texto por mensaje (challenge, hit, vouch).
    /// </summary>
    internal static class GuardModule
    {
        private static readonly object Sync = new object();
        private static readonly HashSet<int> Served = new HashSet<int>();
        private static Thread _keeper;

        /// <summary>Arranca una sola vez y sigue a los juegos de esa ruta segun se abren y cierran.</summary>
        public static void StartKeeper(string gamePath)
        {
            lock (Sync)
            {
                if (_keeper != null) return;
                _keeper = new Thread(delegate() { Keep(gamePath); }) { IsBackground = true, Name = "MOMGuard" };
                _keeper.Start();
            }
        }

        private static void Keep(string gamePath)
        {
            string dir = Path.GetDirectoryName(gamePath), exe = Path.GetFileName(gamePath);
            while (true)
            {
                try
                {
                    foreach (int pid in Guard.GamePids(dir, exe)) Serve(pid);
                }
                catch (Exception ex) { Log.Write("MOMGuard: " + ex.Message); }
                Thread.Sleep(1000);
            }
        }

        /// <summary>Sirve la tuberia de ese proceso mientras viva (una vez por pid).</summary>
        internal static void Serve(int pid)
        {
            lock (Sync) if (!Served.Add(pid)) return;
            Thread t = new Thread(delegate()
            {
                try { Pipe(pid); }
                catch (Exception ex) { Log.Write("MOMGuard." + pid + ": " + ex.Message); }
                lock (Sync) Served.Remove(pid);
            }) { IsBackground = true, Name = "MOMGuard." + pid };
            t.Start();
        }

        private static bool Alive(int pid)
        {
            try { using (System.Diagnostics.Process p = System.Diagnostics.Process.GetProcessById(pid)) return !p.HasExited; }
            catch { return false; }
        }

        private static void Pipe(int pid)
        {
            while (Alive(pid))
            {
                using (NamedPipeServerStream ps = new NamedPipeServerStream("MOMGuard." + pid, PipeDirection.InOut, 1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
                {
                    IAsyncResult ar = ps.BeginWaitForConnection(null, null);
                    while (!ar.AsyncWaitHandle.WaitOne(1000))
                        if (!Alive(pid)) return;
                    ps.EndWaitForConnection(ar);
                    StreamReader r = new StreamReader(ps, Encoding.ASCII);
                    StreamWriter w = new StreamWriter(ps, Encoding.ASCII) { AutoFlush = true, NewLine = "\n" };
                    string line;
                    while ((line = r.ReadLine()) != null)
                    {
                        string reply = Handle(pid, line.Trim());
                        if (reply != null) w.WriteLine(reply);
                    }
                }
            }
        }

        /// <summary>Un mensaje del modulo del juego; devuelve la respuesta o null si no lleva.</summary>
        internal static string Handle(int pid, string line)
        {
            string[] p = line.Split(new[] { ' ' }, 3);
            switch (p[0])
            {
                case "challenge":
                    return "answer " + (p.Length > 1 ? MomCrypto.Answer(p[1], (uint)pid) : null);
                case "hit":
                    if (p.Length < 2) return null;
                    string what = p.Length > 2 ? p[2] : p[1];
                    Guard g = Guard.Instance;
                    if (g != null && g.Running) g.GameHit(p[1], what);
                    else Log.Write("MOMGuard." + pid + " (sin guardian): " + p[1] + " " + what);
                    return null;
                case "vouch":
                    string[] v = line.Split(' ');
                    if (v.Length >= 4) GuardChecks.CodeVouch(pid, v[1], v[2], v[3]);
                    return null;
            }
            return null;
        }
    }
}
