using System;
using System.IO;
using System.Threading;
using MuLauncher;
using Xunit;

namespace PlayGame.Tests
{
    internal static class Launcher
    {
        // El launcher como lo deja Program.Main, con un AppId propio para que el registro no pase de una prueba a otra.
        public static LauncherConfig Setup(string clientDir)
        {
            LauncherConfig cfg = LauncherConfig.Load(clientDir);
            cfg.AppId = "PlayGameTests-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            cfg.GuardWatchdog = false;
            Program.Config = cfg;
            Program.ClientDir = clientDir;
            Program.DataDir = StandIn.Temp("datos");
            Program.MasterClient = false;
            Log.Init(Program.DataDir);
            L.Lang = "Spn";
            Updater.SessionManifest = 0;
            Updater.ForcedUpdate = false;
            GuardChecks.Expected.Clear();
            GuardChecks.Known.Clear();
            return cfg;
        }

        // Una comprobación del Updater, como la lanza el launcher, esperando a su OnDone.
        public static UpdateResult Update(LauncherConfig cfg, string clientDir, bool repair)
        {
            Updater u = new Updater(cfg, clientDir, Program.DataDir);
            UpdateResult res = null;
            ManualResetEvent done = new ManualResetEvent(false);
            u.OnDone = delegate(UpdateResult r) { res = r; done.Set(); };
            u.Start(repair);
            Assert.True(done.WaitOne(60000));
            return res;
        }
    }
}
