using System;
using System.IO;
using MuLauncher;
using Xunit;

namespace PlayGame.Tests
{
    public class UpdaterTests : IDisposable
    {
        private readonly StandIn _server = new StandIn();
        private readonly string _source = StandIn.Temp("publicado");
        private readonly string _client = StandIn.Temp("cliente");
        private readonly LauncherConfig _cfg;

        public UpdaterTests()
        {
            _cfg = Launcher.Setup(_client);
            File.WriteAllText(Path.Combine(_source, "Main.exe"), "juego v2");
            Directory.CreateDirectory(Path.Combine(_source, "Data"));
            File.WriteAllText(Path.Combine(_source, "Data", "mapa.bmd"), "mapa");
            File.WriteAllText(Path.Combine(_source, "Main.dll"), "libreria");
        }

        public void Dispose() { _server.Dispose(); }

        private UpdateResult Run(bool repair)
        {
            _cfg.UpdateUrl = _server.Url;
            return Launcher.Update(_cfg, _client, repair);
        }

        [Fact]
        public void UpdateFixesMissingOutdatedAndDeletedFilesAndRepairRefetchesChanged()
        {
            File.WriteAllText(Path.Combine(_server.Site, "manifest.json"), "{\"delete\":[\"viejo.txt\"]}");
            _server.Publish(_source, 1);
            _server.Serve();
            File.WriteAllText(Path.Combine(_client, "Main.exe"), "juego v1");
            File.WriteAllText(Path.Combine(_client, "viejo.txt"), "sobra");

            UpdateResult r = Run(false);
            Assert.True(r.Ok, r.Text + " " + r.Sub);
            Assert.Equal(3, r.Downloaded);
            Assert.Equal("juego v2", File.ReadAllText(Path.Combine(_client, "Main.exe")));
            Assert.Equal("mapa", File.ReadAllText(Path.Combine(_client, "Data", "mapa.bmd")));
            Assert.False(File.Exists(Path.Combine(_client, "viejo.txt")));

            // Mismo tamaño: REPARAR mide cada archivo por MD5 y lo vuelve a bajar.
            string mapa = Path.Combine(_client, "Data", "mapa.bmd");
            File.WriteAllText(mapa, "MAPA");
            r = Run(true);
            Assert.Equal(1, r.Downloaded);
            Assert.Equal("mapa", File.ReadAllText(mapa));
        }

        [Fact]
        public void ManifestWithBadSignatureOrOlderVersionIsRefused()
        {
            _server.Publish(_source, 5);
            _server.Serve();
            Assert.True(Run(false).Ok);

            _server.Publish(_source, 4);
            UpdateResult r = Run(false);
            Assert.False(r.Ok);
            Assert.Contains("El parche del servidor no tiene una firma válida.", r.Sub);
            Assert.Contains("más viejo", r.Sub);

            File.AppendAllText(Path.Combine(_server.Site, "manifest.json"), " ");
            r = Run(false);
            Assert.False(r.Ok);
            Assert.Contains("firma incorrecta", r.Sub);
        }

        [Fact]
        public void CorruptDownloadIsRetriedThenFails()
        {
            _server.Publish(_source, 1);
            string gz = Path.Combine(_server.Site, "files", "Main.dll.gz");
            File.WriteAllBytes(gz, new byte[new FileInfo(gz).Length]);
            _server.Serve();

            UpdateResult r = Run(false);
            Assert.False(r.Ok);
            Assert.Equal("Error al actualizar el cliente", r.Text);
            Assert.Contains("Intento 3 fallido para Main.dll", File.ReadAllText(Path.Combine(Program.DataDir, "launcher.log")));
            Assert.False(File.Exists(Path.Combine(_client, "Main.dll")));
        }

        [Fact]
        public void ServerStatusReadsHighestLoadAndClosedPortIsOffline()
        {
            _server.Publish(_source, 1);
            File.WriteAllText(Path.Combine(_server.Site, "servers.txt"), "0 35\n1 80\n2 10\n");
            _server.Serve();
            bool online; int load;
            ServerStatus.Check("127.0.0.1", _server.StatusPort, out online, out load);
            Assert.True(online);
            Assert.Equal(80, load);
            ServerStatus.Check("127.0.0.1", StandIn.FreePort(), out online, out load);
            Assert.False(online);
            Assert.Equal(-1, load);
        }

        [Fact]
        public void PathOutsideClientFolderIsRefused()
        {
            Assert.Throws<InvalidDataException>(() => Paths.Combine(_client, "../fuera.txt"));
            Assert.Equal(Path.Combine(_client, "Data", "a.bmd"), Paths.Combine(_client, "Data/a.bmd"));
        }
    }
}
