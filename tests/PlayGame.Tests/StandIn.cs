using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PlayGame.Tests
{
    // Arranca stubs/ServerStandIn (lo copia la referencia del proyecto junto a las pruebas) en puertos libres.
    internal sealed class StandIn : IDisposable
    {
        public readonly string Site;
        public int HttpPort, StatusPort;
        private Process _serve;

        public StandIn()
        {
            Site = Temp("sitio");
        }

        public string Url { get { return "http://127.0.0.1:" + HttpPort + "/"; } }

        public static string Temp(string name)
        {
            string d = Path.Combine(Path.GetTempPath(), "playgame-tests", name + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(d);
            return d;
        }

        private static ProcessStartInfo Info(string args)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ServerStandIn.exe");
            bool mono = Type.GetType("Mono.Runtime") != null;
            return new ProcessStartInfo(mono ? "mono" : exe, (mono ? "\"" + exe + "\" " : "") + args)
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        }

        public void Publish(string client, int version, string launcherExe = null, int graceDays = 0)
        {
            string args = "publish \"" + client + "\" \"" + Site + "\" " + version;
            if (launcherExe != null) args += " \"" + launcherExe + "\" " + graceDays;
            using (Process p = Process.Start(Info(args)))
            {
                string err = p.StandardError.ReadToEnd();
                p.WaitForExit();
                Assert.True(p.ExitCode == 0, err);
            }
        }

        public void Serve()
        {
            HttpPort = FreePort();
            StatusPort = FreePort();
            _serve = Process.Start(Info("serve \"" + Site + "\" " + HttpPort + " " + StatusPort));
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    using (WebClient wc = new WebClient()) wc.DownloadString(Url + "nada");
                }
                catch (WebException ex) when (ex.Response != null) { return; }   // 404: ya escucha
                catch (WebException) { }
                Thread.Sleep(100);
            }
            throw new InvalidOperationException("El stand-in no arranca");
        }

        public string Posted()
        {
            string f = Path.Combine(Site, "posted.log");
            return File.Exists(f) ? File.ReadAllText(f) : "";
        }

        public static int FreePort()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public void Dispose()
        {
            try { if (_serve != null && !_serve.HasExited) _serve.Kill(); } catch { }
        }
    }
}
