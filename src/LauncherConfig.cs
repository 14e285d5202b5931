using System;
using System.Collections.Generic;
using System.IO;

namespace MuLauncher
{
    /// <summary>
    /// Configuracion general del launcher ("Play Game"), leida del launcher.ini integrado
    /// en el ejecutable. Un Launcher.ini suelto en la carpeta del juego se ignora.
    /// </summary>
    internal class LauncherConfig
    {
        public string AppId = "MuOnline.win"; // carpeta %AppData%\{AppId} y nombre del acceso directo
        public string Title = "Play Game";
        public string ExeName = "Play Game.exe";

        // Marca de la cabecera
        public string ServerName = "MUONLINE";
        public string ServerSuffix = ".WIN";
        public string Season = "SEASON 6 · EPISODE 3";

        // Titular gigante: "[Headline1]<br>[Headline2]" y el texto de debajo
        public string Headline1 = "FORJA TU";
        public string Headline2 = "LEYENDA";
        public string Subline = "La batalla te espera. Entra, sube de nivel y domina el servidor.";

        // Origen de los archivos (opcional: si esta vacio no se busca)
        public string UpdateUrl = "";

        public bool AllowPlayOffline = true;
        public bool ForceUpdate;

        // Arranque del juego
        public string GameExe = "Main.exe";
        public string GameArgs = "";
        public string CheckWindowTitle = "";
        public bool CloseOnPlay = true;

        // Geometria de la ventana
        public int WindowWidth = 1280;
        public int WindowHeight = 720;

        public bool DevTools;

        // Servidor de juego (para el ping): host y puerto.
        public string ServerHost = "";
        public int ServerPort = 44405;

        // Rutas a ocultar mientras dura el juego ("relativa;relativa;...").
        public string HideFiles = "Main.exe;Main.dll;main.premium;Camera.dll;MOMGuard.dll;ogg.dll;vorbisfile.dll;wzAudio.dll;Data;Logs";
        // Lo mismo, mientras la configuracion del usuario maestro esta abierta
        public string HideFilesMaster = "Main.exe";

        // Anticheat: GuardRulesUrl da las reglas activas y GuardReportUrl recibe lo que detecta.
        // GuardSecureUrl solo se acepta si es https.
        public bool GuardEnabled = true;
        public string GuardRulesUrl = "";
        public string GuardReportUrl = "";
        public string GuardSecureUrl = "";
        public bool GuardWatchdog = true;
        // Cada cuanto patrulla el guardian
        public int GuardInterval;

        // Anticheat externo: lo lanza un proceso aparte.
        public bool AntiHackEnabled;
        public string AntiHackExe = "";            // relativa a la carpeta del juego
        public string AntiHackArgs = "";
        public string AntiHackWaitProcess = "";    // proceso que se espera (sin .exe)
        public int AntiHackWaitSeconds = 3;
        public bool AntiHackRequired = true;
        public bool AntiHackKeepAlive = true;

        // Enlaces de la portada
        public Dictionary<string, string> Links = new Dictionary<string, string>();

        // Titulares por idioma
        public Dictionary<string, object> Headlines = new Dictionary<string, object>();

        // Noticias por defecto
        public List<Dictionary<string, object>> DefaultNews = new List<Dictionary<string, object>>();

        public static LauncherConfig Load(string clientDir)
        {
            Ini ini = new Ini();
            string bundled = Res.Text("launcher.ini");
            // Only the resource embedded in the executable is parsed. Without it, every field
            // keeps the default set in its declaration.
            if (bundled != null) ini.Parse(bundled);
            string external = Path.Combine(clientDir, "Launcher.ini");
            // The loose file is only logged, never read, so editing it changes nothing.
            if (File.Exists(external))
            {
                // No se lee: la config va DENTRO del exe.
                Log.Write("Launcher.ini externo ignorado: la configuracion va dentro de Play Game");
            }
            LauncherConfig c = new LauncherConfig();
            c.AppId = ini.Get("Launcher", "AppId", c.AppId);
            c.Title = ini.Get("Launcher", "Title", c.Title);
            c.ExeName = ini.Get("Launcher", "ExeName", c.ExeName);
            c.ServerName = ini.Get("Launcher", "ServerName", c.ServerName);
            c.ServerSuffix = ini.Get("Launcher", "ServerSuffix", c.ServerSuffix);
            c.Season = ini.Get("Launcher", "Season", c.Season);
            c.Headline1 = ini.Get("Launcher", "Headline1", c.Headline1);
            c.Headline2 = ini.Get("Launcher", "Headline2", c.Headline2);
            c.Subline = ini.Get("Launcher", "Subline", c.Subline);
            // Titulares por idioma: cada uno usa los suyos por defecto salvo que el ini indique otros
            string[][] builtInHeadlines = new string[][]
            {
                new string[] { "Spn", c.Headline1, c.Headline2, c.Subline },
                new string[] { "Eng", "FORGE YOUR", "LEGEND", "The battle awaits. Join, level up and rule the server." },
                new string[] { "Por", "FORJE SUA", "LENDA", "A batalha te espera. Entre, evolua e domine o servidor." }
            };
            // The Spanish entry reads the unsuffixed keys and defaults to the values already
            // loaded above. The others read suffixed keys, e.g. Headline1_Eng, with built-in
            // English or Portuguese defaults.
            foreach (string[] h in builtInHeadlines)
            {
                string suffix = h[0] == "Spn" ? "" : "_" + h[0];
                Dictionary<string, object> lang = new Dictionary<string, object>();
                lang["h1"] = ini.Get("Launcher", "Headline1" + suffix, h[1]);
                lang["h2"] = ini.Get("Launcher", "Headline2" + suffix, h[2]);
                lang["sub"] = ini.Get("Launcher", "Subline" + suffix, h[3]);
                c.Headlines[h[0]] = lang;
            }
            c.UpdateUrl = ini.Get("Launcher", "UpdateUrl", c.UpdateUrl);
            c.AllowPlayOffline = ini.GetBool("Launcher", "AllowPlayOffline", c.AllowPlayOffline);
            c.ForceUpdate = ini.GetBool("Launcher", "ForceUpdate", c.ForceUpdate);
            c.GameExe = ini.Get("Launcher", "GameExe", c.GameExe);
            c.GameArgs = ini.Get("Launcher", "GameArgs", c.GameArgs);
            c.CheckWindowTitle = ini.Get("Launcher", "CheckWindowTitle", c.CheckWindowTitle);
            c.CloseOnPlay = ini.GetBool("Launcher", "CloseOnPlay", c.CloseOnPlay);
            c.WindowWidth = ini.GetInt("Launcher", "WindowWidth", c.WindowWidth);
            c.WindowHeight = ini.GetInt("Launcher", "WindowHeight", c.WindowHeight);
            c.DevTools = ini.GetBool("Launcher", "DevTools", c.DevTools);
            // These two keys are read under Spanish names. The value is a semicolon-separated list
            // of relative paths.
            c.HideFiles = ini.Get("Launcher", "OcultarArchivos", c.HideFiles);
            c.HideFilesMaster = ini.Get("Launcher", "OcultarEnMaestro", c.HideFilesMaster);
            c.ServerHost = ini.Get("Server", "Host", c.ServerHost);
            c.ServerPort = ini.GetInt("Server", "Port", c.ServerPort);
            c.GuardEnabled = ini.GetBool("AntiHack", "Enabled", c.GuardEnabled);
            c.GuardInterval = ini.GetInt("AntiHack", "Interval", c.GuardInterval);
            c.GuardRulesUrl = ini.Get("AntiHack", "RulesUrl", c.GuardRulesUrl);
            c.GuardReportUrl = ini.Get("AntiHack", "ReportUrl", c.GuardReportUrl);
            c.GuardSecureUrl = (ini.Get("AntiHack", "SecureUrl", c.GuardSecureUrl) ?? "").Trim();
            if (!c.GuardSecureUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) c.GuardSecureUrl = "";
            c.GuardWatchdog = ini.GetBool("AntiHack", "Watchdog", c.GuardWatchdog);
            c.AntiHackEnabled = ini.GetBool("AntiHackExterno", "Enabled", c.AntiHackEnabled);
            c.AntiHackExe = ini.Get("AntiHackExterno", "Exe", c.AntiHackExe);
            c.AntiHackArgs = ini.Get("AntiHackExterno", "Args", c.AntiHackArgs);
            c.AntiHackWaitProcess = ini.Get("AntiHackExterno", "WaitProcess", c.AntiHackWaitProcess);
            c.AntiHackWaitSeconds = ini.GetInt("AntiHackExterno", "WaitSeconds", c.AntiHackWaitSeconds);
            c.AntiHackRequired = ini.GetBool("AntiHackExterno", "Required", c.AntiHackRequired);
            c.AntiHackKeepAlive = ini.GetBool("AntiHackExterno", "KeepAlive", c.AntiHackKeepAlive);

            // Only these four link keys are read, and an empty value leaves the key out of Links.
            foreach (string l in new string[] { "web", "discord", "ranking", "register" })
            {
                string link = ini.Get("Links", l, "");
                if (!String.IsNullOrEmpty(link)) c.Links[l] = link;
            }

            // News slots go from 1 to 6, and a slot without a title is skipped. Gaps are allowed:
            // Title1 and Title3 alone give two items.
            for (int i = 1; i <= 6; i++)
            {
                string t = ini.Get("News", "Title" + i, "");
                if (String.IsNullOrEmpty(t)) continue;
                Dictionary<string, object> n = new Dictionary<string, object>();
                n["title"] = t;
                // A missing tag shows as "NOTICIA".
                n["tag"] = ini.Get("News", "Tag" + i, "NOTICIA");
                n["kind"] = ini.Get("News", "Kind" + i, "");
                n["date"] = ini.Get("News", "Date" + i, "");
                string url = ini.Get("News", "Url" + i, "");
                // The url key exists only when a URL is given, unlike the other fields, which are
                // always present.
                if (url.Length > 0) n["url"] = url;
                c.DefaultNews.Add(n);
            }
            return c;
        }
    }
}
