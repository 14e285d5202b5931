using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using MuLauncher;
using Xunit;

namespace PlayGame.Tests
{
    public class GuardTests : IDisposable
    {
        private readonly StandIn _server = new StandIn();
        private readonly string _client = StandIn.Temp("cliente");
        private readonly LauncherConfig _cfg;
        private readonly List<string> _detected = new List<string>();

        public GuardTests()
        {
            _cfg = Launcher.Setup(_client);
            _cfg.GuardRulesUrl = "";
            _cfg.GuardReportUrl = "";
            _cfg.UpdateUrl = "";
        }

        public void Dispose()
        {
            if (Guard.Instance != null) Guard.Instance.Stop();
            Guard.Instance = null;
            Guard.OnUpdateAvailable = null;
            Guard.OnUpdateRequired = null;
            _server.Dispose();
        }

        private Guard NewGuard()
        {
            Guard g = new Guard(_cfg, _client);
            g.OnDetected = delegate(string m) { lock (_detected) _detected.Add(m); };
            return g;
        }

        private void PublishRules(string json, int version = 1)
        {
            File.WriteAllText(Path.Combine(_server.Site, "antihack.json"), json);
            _server.Publish(StandIn.Temp("vacio"), version);
        }

        [Fact]
        public void KickHitClosesWithRulesMessageAndReportsWhileReportModeOnlyReportsAndOffDoesNothing()
        {
            _server.Publish(StandIn.Temp("vacio"), 1);
            _server.Serve();
            Guard g = NewGuard();
            g.Rules = GuardRules.Parse("{\"message\":\"Fuera: {0}\",\"reportUrl\":\"" + _server.Url + "report\"," +
                "\"checks\":{\"gameDll\":\"kick\",\"gameSpeed\":\"report\",\"gameHwbp\":\"off\"}}");

            g.GameHit("gameSpeed", "reloj acelerado");
            g.GameHit("gameHwbp", "breakpoint");
            Assert.Empty(_detected);
            Assert.Contains("\"check\":\"gameSpeed\"", _server.Posted());
            Assert.DoesNotContain("gameHwbp", _server.Posted());

            g.GameHit("gameDll", "trampa.dll");
            Assert.Equal(new[] { "Fuera: trampa.dll" }, _detected);
            Assert.Contains("\"what\":\"trampa.dll\"", _server.Posted());

            // Sin "message" en las reglas vale el de serie, en el idioma del jugador.
            try { L.Lang = "Eng"; g.Rules = GuardRules.Parse("{\"checks\":{\"gameDll\":\"kick\"}}"); }
            finally { L.Lang = "Spn"; }
            g.GameHit("gameDll", "otra.dll");
            Assert.Equal("MuOnline.win Anti-hack\n\nForbidden program detected: otra.dll\nThe game has been closed.", _detected[1]);
        }

        [Fact]
        public void WatchdogReturnsWhenLauncherEnds()
        {
            Process p = Process.Start(new ProcessStartInfo("sleep", "1") { UseShellExecute = false });
            Stopwatch sw = Stopwatch.StartNew();
            Assert.Equal(0, Guard.RunWatchdog(new[] { "--watchdog", p.Id.ToString() }, _cfg, _client));
            Assert.True(p.HasExited);
            Assert.True(sw.ElapsedMilliseconds < 10000);
        }

        [Fact]
        public void SignedRulesAreLoadedAndBadSignatureOrOlderVersionRefused()
        {
            PublishRules("{\"version\":7,\"interval\":9,\"checks\":{\"modules\":\"off\"}}", 1);
            _server.Serve();
            _cfg.GuardRulesUrl = _server.Url + "antihack.json";
            Guard g = NewGuard();
            Assert.Null(g.Start());
            Assert.True(g.Running);
            Assert.Equal(9, g.Rules.IntervalSeconds);
            g.Stop();

            PublishRules("{\"version\":6}");
            Assert.Equal("No se pudieron cargar las reglas del antihack.", NewGuard().Start());

            PublishRules("{\"version\":8}");
            File.AppendAllText(Path.Combine(_server.Site, "antihack.json"), " ");
            Assert.Equal("No se pudieron cargar las reglas del antihack.", NewGuard().Start());
        }

        [Fact]
        public void NewerManifestIsAnnouncedOnceForcedAfterGraceDaysAndForgottenOnceInstalled()
        {
            string launcherExe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ServerStandIn.exe");
            string source = StandIn.Temp("publicado");
            File.WriteAllText(Path.Combine(source, "Main.exe"), "juego v3");
            _server.Publish(source, 3, launcherExe, 2);
            _server.Serve();
            _cfg.UpdateUrl = _server.Url;
            Updater.SessionManifest = 2;
            List<string> available = new List<string>(), required = new List<string>();
            Guard.OnUpdateAvailable = delegate(string m) { available.Add(m); };
            Guard.OnUpdateRequired = delegate(string m) { required.Add(m); };
            Guard g = NewGuard();

            g.WatchUpdate();
            g.WatchUpdate();
            Assert.True(g.UpdateKnown);
            Assert.Equal(3, Updater.PendingManifest);
            Assert.Single(available);
            Assert.Contains("hasta el", available[0]);
            Assert.Empty(required);

            g.UpdateSeenUtc = DateTime.UtcNow.AddDays(-3);
            g.WatchUpdate();
            Assert.True(g.UpdateOverdue);
            Assert.True(Updater.ForcedUpdate);
            Assert.Equal(new[] { "Actualización obligatoria: tu versión tiene más de 2 días. Se cierran los juegos para instalarla." }, required);

            // El Updater instala esa versión: deja de contar al momento; una más nueva se avisa otra vez, con su propia gracia.
            Assert.True(Launcher.Update(_cfg, _client, false).Ok);
            Assert.False(g.UpdateKnown);
            Assert.False(g.UpdateOverdue);
            _server.Publish(source, 4, launcherExe, 2);
            g.WatchUpdate();
            Assert.True(g.UpdateKnown);
            Assert.False(g.UpdateOverdue);
            Assert.Equal(2, available.Count);
            Assert.Single(required);
        }

        [Fact]
        public void ReportModeHitBeforeLaunchIsReported()
        {
            _server.Serve();
            using (Process sleep = Process.Start(new ProcessStartInfo("sleep", "30") { UseShellExecute = false }))
            {
                Guard g = NewGuard();
                g.Rules = GuardRules.Parse("{\"processes\":[\"sleep\"],\"reportUrl\":\"" + _server.Url + "report\",\"checks\":{\"names\":\"report\",\"modules\":\"off\"}}");
                Assert.Null(g.Start());
                sleep.Kill();
            }
            Assert.Contains("\"check\":\"names\"", _server.Posted());
        }

        [Fact]
        public void HeartbeatRefusalsStopTheLaunch()
        {
            string rules = "{\"heartbeatUrl\":\"http://127.0.0.1:{0}/heartbeat\",\"checks\":{\"modules\":\"off\"}}";
            _server.Serve();
            _cfg.GuardRulesUrl = _server.Url + "antihack.json";
            PublishRules(rules.Replace("{0}", _server.HttpPort.ToString()));
            Assert.StartsWith("La fecha u hora de tu PC no es correcta", NewGuard().Start());

            _server.Publish(StandIn.Temp("vacio"), 2, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ServerStandIn.exe"));
            Assert.StartsWith("Este Play Game no es el que publica el servidor", NewGuard().Start());
            Assert.Contains("\"kind\":\"heartbeat\"", _server.Posted());
        }

        [Fact]
        public void KeeperPipeAnswersChallengesAndPassesHits()
        {
            Guard g = NewGuard();
            // En Linux las librerias de Mono no llevan firma de Windows: la comprobacion de modulos queda fuera.
            g.Rules = GuardRules.Parse("{\"checks\":{\"modules\":\"off\",\"gameDll\":\"kick\"}}");
            Assert.Null(g.Start());
            Guard.Instance = g;
            int pid = Process.GetCurrentProcess().Id;
            GuardModule.Serve(pid);

            using (NamedPipeClientStream c = new NamedPipeClientStream(".", "MOMGuard." + pid, PipeDirection.InOut))
            {
                c.Connect(5000);
                StreamWriter w = new StreamWriter(c, Encoding.ASCII) { AutoFlush = true, NewLine = "\n" };
                StreamReader r = new StreamReader(c, Encoding.ASCII);
                w.WriteLine("challenge 0a1b2c");
                Assert.StartsWith("answer", r.ReadLine());
                w.WriteLine("hit gameDll inyectada.dll");
                for (int i = 0; i < 50 && _detected.Count == 0; i++) Thread.Sleep(100);
            }
            Assert.Single(_detected);
            Assert.Contains("inyectada.dll", _detected[0]);
        }

        [Fact]
        public void SpeedhackCompareTakesNoDiskBytesPastASectionsFileData()
        {
            string dll = Path.Combine(StandIn.Temp("pe"), "MomCore64.dll");
            File.WriteAllBytes(dll, Res.Bytes("MomCore64.dll"));
            PeFile pe = PeFile.Load(dll);
            uint[] bss = pe.Sections.Find(s => s[3] == 0 && s[1] > 0);   // solo existe en memoria
            Assert.Null(pe.BytesAt(bss[0], 16));
            Assert.NotNull(pe.BytesAt(pe.Sections[0][0], 16));
        }
    }
}
