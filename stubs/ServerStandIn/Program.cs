// STAND-IN, no es parte del launcher: sustituye en este PC a los tres servidores que el launcher usa y que aqui no
// se tienen: el de parches (UpdateUrl: manifest.json firmado, files/, news.json, el exe del launcher), el del
// antihack (antihack.json firmado, informes y latidos) y el puerto de estado del servidor de juego (ServerStatus).
// Solo escucha en 127.0.0.1. Firma con MomGuardCore.PatchSign y la llave de desarrollo de stubs/config.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using MomGuardCore;

namespace ServerStandIn
{
    internal static class Program
    {
        private static readonly JavaScriptSerializer Ser = new JavaScriptSerializer { MaxJsonLength = 64 * 1024 * 1024 };

        private static int Main(string[] args)
        {
            try
            {
                if (args.Length >= 4 && args[0] == "publish")
                    return Publish(args[1], args[2], int.Parse(args[3]), args.Length > 4 ? args[4] : null, args.Length > 5 ? int.Parse(args[5]) : 0);
                if (args.Length >= 4 && args[0] == "serve")
                    return Serve(args[1], int.Parse(args[2]), int.Parse(args[3]));
                if (args.Length >= 2 && args[0] == "maestro")
                    return Maestro(args[1]);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Error: " + ex.Message);
                return 1;
            }
            Console.Error.WriteLine("Uso: ServerStandIn publish <cliente> <sitio> <version> [exe del launcher] [dias de gracia]");
            Console.Error.WriteLine("     ServerStandIn serve <sitio> <puerto http> <puerto de estado>");
            Console.Error.WriteLine("     ServerStandIn maestro <id de hardware>");
            return 2;
        }

        private static string PrivateKey()
        {
            string key = PatchSign.FindPrivateKey(AppDomain.CurrentDomain.BaseDirectory);
            if (key == null) throw new FileNotFoundException("No se encuentra la llave privada " + PatchSign.KeyFile);
            return key;
        }

        private static string Md5(string path)
        {
            using (MD5 md5 = MD5.Create())
            using (FileStream fs = File.OpenRead(path))
                return BitConverter.ToString(md5.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
        }

        // ---------------- publish ----------------

        private static int Publish(string client, string site, int version, string launcherExe, int graceDays)
        {
            client = Path.GetFullPath(client);
            Directory.CreateDirectory(site);
            string manifestPath = Path.Combine(site, "manifest.json");
            object keep = null;
            if (File.Exists(manifestPath))
            {
                Dictionary<string, object> old = Ser.DeserializeObject(File.ReadAllText(manifestPath)) as Dictionary<string, object>;
                if (old != null) old.TryGetValue("delete", out keep);
            }
            List<object> files = new List<object>();
            foreach (string full in Directory.GetFiles(client, "*", SearchOption.AllDirectories))
            {
                string rel = full.Substring(client.Length).TrimStart('/', '\\').Replace('\\', '/');
                string gz = Path.Combine(site, "files", rel + ".gz");
                Directory.CreateDirectory(Path.GetDirectoryName(gz));
                using (FileStream src = File.OpenRead(full))
                using (FileStream dst = File.Create(gz))
                using (GZipStream z = new GZipStream(dst, CompressionMode.Compress))
                    src.CopyTo(z);
                Dictionary<string, object> e = new Dictionary<string, object>();
                e["p"] = rel;
                e["s"] = new FileInfo(full).Length;
                e["h"] = Md5(full);
                e["z"] = new FileInfo(gz).Length;
                files.Add(e);
            }
            Dictionary<string, object> m = new Dictionary<string, object>();
            m["version"] = version;
            m["baseUrl"] = "files/";
            m["files"] = files;
            if (keep != null) m["delete"] = keep;
            if (graceDays > 0) m["graceDays"] = graceDays;
            if (!string.IsNullOrEmpty(launcherExe))
            {
                string name = Path.GetFileName(launcherExe);
                Directory.CreateDirectory(Path.Combine(site, "launcher"));
                File.Copy(launcherExe, Path.Combine(site, "launcher", name), true);
                Dictionary<string, object> l = new Dictionary<string, object>();
                l["version"] = FileVersionInfo.GetVersionInfo(launcherExe).FileVersion ?? "0";
                l["md5"] = Md5(launcherExe);
                l["size"] = new FileInfo(launcherExe).Length;
                l["file"] = "launcher/" + name;
                m["launcher"] = l;
            }
            File.WriteAllText(manifestPath, Ser.Serialize(m), new UTF8Encoding(false));
            string priv = PrivateKey(), pub = PatchSign.PublicOf(priv);
            foreach (string json in Directory.GetFiles(site, "*.json"))
                PatchSign.EnsureSigned(json, priv, pub);
            Console.WriteLine("Publicada la version " + version + ": " + files.Count + " archivos en " + site);
            return 0;
        }

        // ---------------- maestro ----------------

        private static int Maestro(string hwid)
        {
            byte[] body = Encoding.UTF8.GetBytes("maestro|" + hwid.ToUpperInvariant());
            Console.WriteLine("Equipo=" + hwid);
            Console.WriteLine("Firma=" + PatchSign.Sign(body, PrivateKey()));
            return 0;
        }

        // ---------------- serve ----------------

        private static int Serve(string site, int httpPort, int statusPort)
        {
            site = Path.GetFullPath(site);
            TcpListener status = new TcpListener(IPAddress.Loopback, statusPort);
            status.Start();
            new Thread(delegate() { StatusLoop(status, site); }) { IsBackground = true }.Start();
            HttpListener http = new HttpListener();
            http.Prefixes.Add("http://127.0.0.1:" + httpPort + "/");
            http.Start();
            Console.WriteLine("Sirviendo " + site + " en http://127.0.0.1:" + httpPort + "/ (estado en el puerto " + statusPort + ")");
            while (true)
            {
                HttpListenerContext ctx = http.GetContext();
                ThreadPool.QueueUserWorkItem(delegate { Answer(ctx, site); });
            }
        }

        private static void Answer(HttpListenerContext ctx, string site)
        {
            try
            {
                if (ctx.Request.HttpMethod == "POST")
                {
                    string body;
                    using (StreamReader r = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) body = r.ReadToEnd();
                    lock (Ser) File.AppendAllText(Path.Combine(site, "posted.log"), body.Replace("\n", " ") + "\n");
                    Send(ctx, 200, Encoding.UTF8.GetBytes(Verdict(body, site)), "application/json");
                    return;
                }
                string rel = Uri.UnescapeDataString(ctx.Request.Url.AbsolutePath).TrimStart('/');
                string path = Path.GetFullPath(Path.Combine(site, rel));
                if (rel.Length == 0 || !path.StartsWith(site + Path.DirectorySeparatorChar) || !File.Exists(path))
                    Send(ctx, 404, Encoding.UTF8.GetBytes("no encontrado"), "text/plain");
                else
                    Send(ctx, 200, File.ReadAllBytes(path), "application/octet-stream");
            }
            catch (Exception ex) { Console.Error.WriteLine(ex.Message); }
        }

        private static void Send(HttpListenerContext ctx, int code, byte[] data, string type)
        {
            ctx.Response.StatusCode = code;
            ctx.Response.ContentType = type;
            ctx.Response.ContentLength64 = data.Length;
            ctx.Response.OutputStream.Write(data, 0, data.Length);
            ctx.Response.OutputStream.Close();
        }

        // Informe o latido del antihack: el exe debe ser el que publica el sitio y la hora de la firma, la de ahora.
        private static string Verdict(string body, string site)
        {
            Dictionary<string, object> d = Ser.DeserializeObject(body) as Dictionary<string, object>;
            string md5 = Str(d, "md5"), sig = Str(d, "sig");
            string published = null;
            string manifest = Path.Combine(site, "manifest.json");
            if (File.Exists(manifest))
            {
                Dictionary<string, object> l = Obj(Ser.DeserializeObject(File.ReadAllText(manifest)) as Dictionary<string, object>, "launcher");
                published = Str(l, "md5");
            }
            if (!string.IsNullOrEmpty(published) && !published.Equals(md5, StringComparison.OrdinalIgnoreCase))
                return "{\"error\":\"launcher\"}";
            long secs;
            int dot = sig == null ? -1 : sig.IndexOf('.');
            if (dot <= 0 || !long.TryParse(sig.Substring(0, dot), NumberStyles.None, CultureInfo.InvariantCulture, out secs) ||
                Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - secs) > 300)
                return "{\"error\":\"clock\"}";
            return "{\"ok\":true}";
        }

        private static string Str(Dictionary<string, object> d, string key)
        {
            object v;
            return d != null && d.TryGetValue(key, out v) && v != null ? Convert.ToString(v, CultureInfo.InvariantCulture) : null;
        }

        private static Dictionary<string, object> Obj(Dictionary<string, object> d, string key)
        {
            object v;
            return d != null && d.TryGetValue(key, out v) ? v as Dictionary<string, object> : null;
        }

        // Puerto de estado: saludo C1 al conectar; a C1 04 F4 06 contesta la lista C2 F4 06 con las cargas de servers.txt
        // (una linea por servidor: "<codigo> <carga>").
        private static void StatusLoop(TcpListener l, string site)
        {
            while (true)
            {
                TcpClient c = l.AcceptTcpClient();
                ThreadPool.QueueUserWorkItem(delegate
                {
                    try
                    {
                        using (c)
                        using (NetworkStream ns = c.GetStream())
                        {
                            ns.ReadTimeout = 10000;
                            ns.Write(new byte[] { 0xC1, 0x04, 0x00, 0x01 }, 0, 4);
                            byte[] req = new byte[4];
                            while (ReadFull(ns, req))
                            {
                                if (req[0] != 0xC1 || req[1] != 0x04 || req[2] != 0xF4 || req[3] != 0x06) return;
                                byte[] list = ServerList(site);
                                ns.Write(list, 0, list.Length);
                            }
                        }
                    }
                    catch (Exception ex) { Console.Error.WriteLine("Estado: " + ex.Message); }
                });
            }
        }

        private static bool ReadFull(NetworkStream ns, byte[] b)
        {
            int got = 0, n;
            while (got < b.Length && (n = ns.Read(b, got, b.Length - got)) > 0) got += n;
            return got == b.Length;
        }

        private static byte[] ServerList(string site)
        {
            List<int[]> servers = new List<int[]>();
            string txt = Path.Combine(site, "servers.txt");
            if (File.Exists(txt))
                foreach (string line in File.ReadAllLines(txt))
                {
                    string[] p = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    int code, load;
                    if (p.Length >= 2 && int.TryParse(p[0], out code) && int.TryParse(p[1], out load)) servers.Add(new[] { code, load });
                }
            int len = 7 + servers.Count * 4;
            byte[] b = new byte[len];
            b[0] = 0xC2; b[1] = (byte)(len >> 8); b[2] = (byte)len; b[3] = 0xF4; b[4] = 0x06;
            b[5] = (byte)(servers.Count >> 8); b[6] = (byte)servers.Count;
            for (int i = 0; i < servers.Count; i++)
            {
                b[7 + i * 4] = (byte)servers[i][0];
                b[8 + i * 4] = (byte)(servers[i][0] >> 8);
                b[9 + i * 4] = (byte)servers[i][1];
            }
            return b;
        }
    }
}
