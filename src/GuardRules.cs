/*
 * Holds the rule set read from a JSON document: lists of names, hashes, signatures and drivers,
 * per-check actions, and timing and reporting settings, each with a default. Parse starts from a
 * fresh instance, so any key the JSON omits keeps its default. Entries are trimmed and mostly
 * lower-cased, with .exe or .sys removed, so later lookups compare them the same way. Mode decides
 * a check's action from Modes, then DefaultModes, then "report", and On and Kick derive from it.
 * KnownPublisher matches a signer name against Publishers as whole words.
 */
using System;
using System.Collections.Generic;

namespace MuLauncher
{
    internal class GuardRules
    {
        /// <summary>
        /// Stays 0 when the JSON has no "version".
        /// </summary>
        public int Version;
        /// <summary>
        /// Parse clamps this to at least 1 second.
        /// </summary>
        public int IntervalSeconds = 3;
        /// <summary>
        /// Parse clamps this to at least 1 minute.
        /// </summary>
        public int RefreshMinutes = 5;
        /// <summary>
        /// Stored lower-cased with any .exe suffix removed, and compared case-insensitively.
        /// </summary>
        public HashSet<string> ProcessExact = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// These lists are lower-cased by AddL and can hold duplicates.
        /// </summary>
        public List<string> ProcessContains = new List<string>();
        public List<string> WindowStarts = new List<string>();
        public List<string> WindowContains = new List<string>();
        public HashSet<string> Modules = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public HashSet<string> Md5 = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public HashSet<string> Whitelist = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Only entries that DumpSig.Parse accepted without throwing end up here.
        /// </summary>
        public List<DumpSig> Dumps = new List<DumpSig>();
        /// <summary>
        /// Stored lower-cased with any .sys suffix removed.
        /// </summary>
        public HashSet<string> Drivers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public HashSet<string> HandleWhitelist = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Huellas: nombres de clase de ventana y metadatos de version de las
        // herramientas conocidas
        public HashSet<string> WindowClasses = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Lower-cased, without duplicates, and each with a Weight of at least 5.
        /// </summary>
        public List<string> VersionInfo = new List<string>();
        // Acompañantes: nombres de archivo de herramientas conocidas
        public List<string> Siblings = new List<string>();
        // CRC32 de instaladores y drivers conocidos, con su anotacion
        public Dictionary<uint, string> Crc = new Dictionary<uint, string>();
        /// <summary>Nombres de empresa firmante que SI vienen con el sistema o el hardware</summary>
        public List<string> Publishers = new List<string>()
        {
            "nvidia", "advanced micro devices", "amd ", "intel", "realtek", "qualcomm",
            "discord", "valve", "steam", "logitech", "razer", "corsair", "steelseries",
            "hyperx", "roccat", "asustek", "micro-star", "msi ", "gigabyte", "nzxt",
            "overwolf", "obs project", "open broadcaster",            "bandicam", "mirillis",
            "xsplit", "splitmedialabs", "elgato", "streamlabs", "general workings",
            "medal", "nahimic", "a-volute", "teamviewer", "anydesk", "philandro",
            "google", "mozilla", "oracle", "riot games", "epic games", "electronic arts",
            "ubisoft", "blizzard", "exitlag", "noping",
            "avast", "avg ", "eset", "kaspersky", "bitdefender", "malwarebytes",
            "mcafee", "norton", "symantec", "gen digital", "trend micro", "sophos",
            "avira", "panda security", "doctor web", "g data", "f-secure", "webroot",
            "comodo", "check point", "zonealarm", "emsisoft", "rtss", "rivatuner",
            "unwinder", "guru3d"
        };
        /// <summary>HWID baneado y su motivo</summary>
        public Dictionary<string, string> Bans = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Qué hace cada chequeo al encontrar algo: kick | report | off. Las
        // defaults nunca bajan de report.
        public Dictionary<string, string> Modes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Any check name missing from this table falls back to "report" in Mode.
        /// </summary>
        static readonly Dictionary<string, string> DefaultModes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "names", "kick" }, { "modules", "kick" }, { "debugger", "kick" },
            { "signatures", "kick" }, { "drivers", "kick" }, { "files", "kick" },
            { "handles", "report" }, { "handlesRead", "report" }, { "speedhack", "report" },
            { "code", "report" }, { "macro", "report" },
            { "gameSpeed", "report" }, { "gameDll", "report" }, { "gameThread", "report" },
            { "gameModule", "report" }, { "gamePacket", "report" }, { "gameMemory", "report" },
            { "gameHwbp", "report" }, { "gameCode", "report" }, { "gameSigner", "report" },
            { "vm", "report" }, { "classes", "report" }, { "versionInfo", "report" },
            { "siblings", "report" }, { "crc", "report" }
        };
        // Archivos del cliente que se verifican
        public List<string> Integrity = new List<string>()
        {
            "Main.exe", "Main.dll", "main.premium", "MOMGuard.dll", "Camera.dll",
            "wzAudio.dll", "ogg.dll", "vorbisfile.dll"
        };
        /// <summary>
        /// Parse clamps both macro values to at least 1, and only when the JSON has a "macro"
        /// object.
        /// </summary>
        public int MacroPerSecond = 12;
        public int MacroSeconds = 10;
        /// <summary>
        /// Parse clamps this to at least 10 seconds.
        /// </summary>
        public int HeartbeatSeconds = 30;
        public bool Screenshots = true;
        /// <summary>
        /// Both URLs stay empty unless the JSON gives them.
        /// </summary>
        public string ReportUrl = "";
        public string HeartbeatUrl = "";
        /// <summary>
        /// The text holds a {0} placeholder, and a localized JSON message replaces it in Parse.
        /// </summary>
        public string Message = L.T("MuOnline.win Antihack\n\nSe detectó un programa prohibido: {0}\nEl juego se ha cerrado.");

        /// <summary>La firma lleva, como palabra suelta, algun publisher de la lista</summary>
        public bool KnownPublisher(string signer)
        {
            if (string.IsNullOrEmpty(signer)) return false;
            // The signer is padded with spaces, so a match at either end still has a non-letter
            // neighbour. It is lower-cased because every list entry is lower-case.
            string s = " " + signer.ToLowerInvariant() + " ";
            foreach (string p in Publishers)
            {
                // Trimming turns entries such as "amd " into "amd", and the word-boundary test
                // below does the job of the trailing space. Entries shorter than two characters
                // are skipped.
                string q = p.Trim();
                if (q.Length < 2) continue;
                int i = s.IndexOf(q, StringComparison.Ordinal);
                while (i >= 0)
                {
                    char before = s[i - 1 < 0 ? 0 : i - 1];
                    char after = i + q.Length < s.Length ? s[i + q.Length] : ' ';
                    // For "Advanced Micro Devices, Inc." the padded text contains "advanced micro
                    // devices", preceded by a space and followed by a comma, so the result is
                    // true. In "samdisk", "amd" follows 's' and is rejected, and the search goes
                    // on from the next position.
                    if (!char.IsLetterOrDigit(before) && !char.IsLetterOrDigit(after)) return true;
                    i = s.IndexOf(q, i + 1, StringComparison.Ordinal);
                }
            }
            return false;
        }

        public string Mode(string check)
        {
            string m;
            // A value other than kick, report or off is ignored, and the default applies. Parse
            // lower-cases these values, so "KICK" is accepted.
            if (Modes.TryGetValue(check, out m) && (m == "kick" || m == "report" || m == "off")) return m;
            return DefaultModes.TryGetValue(check, out m) ? m : "report";
        }
        public bool On(string check)   { return Mode(check) != "off"; }
        public bool Kick(string check) { return Mode(check) == "kick"; }

        /// <summary>Letras contadas de modo que lo ancho cuenta doble</summary>
        public static int Weight(string s)
        {
            int w = 0;
            // Characters from U+2E80 up, where the CJK ranges begin, count 2. For example, "ab中"
            // weighs 4.
            foreach (char ch in s) w += ch >= 0x2E80 ? 2 : 1;
            return w;
        }

        public static GuardRules Parse(string json)
        {
            // If the text does not parse, the defaults are returned unchanged.
            var o = Json.Parse(json);
            var r = new GuardRules();
            if (o == null) return r;
            r.Version = (int)Json.Long(o, "version", 0);
            r.IntervalSeconds = Math.Max(1, (int)Json.Long(o, "interval", 3));
            r.RefreshMinutes = Math.Max(1, (int)Json.Long(o, "refreshMinutes", 5));
            // A "checks" entry for "debugger", read further down, overrides this.
            if (!Json.Bool(o, "blockDebugger", true)) r.Modes["debugger"] = "off";
            r.ReportUrl = Json.Str(o, "reportUrl", "");
            r.HeartbeatUrl = Json.Str(o, "heartbeatUrl", "");
            string loc = L.Lang == "Eng" ? "_eng" : L.Lang == "Por" ? "_por" : "";
            // Eng reads "message_eng" and Por reads "message_por", and each falls back to the
            // built-in text, not to "message". Spn reads "message" with the built-in fallback, and
            // the loc-less key for any other language resolves the same way.
            r.Message = Json.Str(o, "message" + loc, L.Lang == "Spn" ? Json.Str(o, "message", r.Message) : r.Message);
            foreach (object e in Json.Arr(o, "processes")) Add(r.ProcessExact, e);
            foreach (object e in Json.Arr(o, "processContains")) AddL(r.ProcessContains, e);
            foreach (object e in Json.Arr(o, "windowStarts")) AddL(r.WindowStarts, e);
            foreach (object e in Json.Arr(o, "windowContains")) AddL(r.WindowContains, e);
            foreach (object e in Json.Arr(o, "modules")) Add(r.Modules, e);
            foreach (object e in Json.Arr(o, "md5")) Add(r.Md5, e);
            foreach (object e in Json.Arr(o, "whitelist")) Add(r.Whitelist, e);
            foreach (object e in Json.Arr(o, "handleWhitelist")) Add(r.HandleWhitelist, e);
            // JSON publishers are appended to the built-in list and do not replace it.
            foreach (object e in Json.Arr(o, "publishers")) AddL(r.Publishers, e);
            // Clases de ventana, con espacios adentro: como llegan
            foreach (object e in Json.Arr(o, "windowClasses"))
            {
                // Not lower-cased, because the set already compares without case.
                string c = Convert.ToString(e).Trim();
                if (c.Length > 0) r.WindowClasses.Add(c);
            }
            // Metadatos de version: al menos 5 de peso (lo ancho cuenta doble)
            foreach (object e in Json.Arr(o, "versionInfo"))
            {
                string v = Convert.ToString(e).Trim().ToLowerInvariant();
                // "abcd" weighs 4 and is dropped; "ab中文" weighs 6 and is kept.
                if (GuardRules.Weight(v) >= 5 && !r.VersionInfo.Contains(v)) r.VersionInfo.Add(v);
            }
            // Acompañantes: sin ruta ni comodines y con un tamaño que no se
            // confunda con nada del sistema.
            foreach (object e in Json.Arr(o, "siblings"))
            {
                string v = Convert.ToString(e).Trim().ToLowerInvariant();
                // Rejects path separators, drive colons and wildcards, so only bare file names of
                // five or more characters remain.
                if (v.Length >= 5 && v.IndexOfAny(new[] { '\\', '/', ':', '*', '?' }) < 0 && !r.Siblings.Contains(v)) r.Siblings.Add(v);
            }
            foreach (object e in Json.Arr(o, "crc32"))
            {
                string s = Convert.ToString(e).Trim();
                uint c;
                // "XXXXXXXX anotacion": ocho cifras hex y una anotacion opcional
                if (s.Length >= 8 && uint.TryParse(s.Substring(0, 8), System.Globalization.NumberStyles.HexNumber,
                    System.Globalization.CultureInfo.InvariantCulture, out c) && c != 0 && (s.Length == 8 || s[8] == ' '))
                    r.Crc[c] = s.Length > 9 ? s.Substring(9).Trim() : "herramienta de trampas";
            }
            foreach (object e in Json.Arr(o, "drivers"))
            {
                string v = Convert.ToString(e).Trim().ToLowerInvariant();
                if (v.EndsWith(".sys")) v = v.Substring(0, v.Length - 4);
                if (v.Length > 0) r.Drivers.Add(v);
            }
            foreach (object e in Json.Arr(o, "dumps"))
            {
                DumpSig d = null;
                // An entry that is not an object, or that makes DumpSig.Parse throw, is skipped.
                try { d = DumpSig.Parse(e as Dictionary<string, object>); }
                catch { }
                if (d != null) r.Dumps.Add(d);
            }
            foreach (object e in Json.Arr(o, "bans"))
            {
                Dictionary<string, object> b = e as Dictionary<string, object>;
                string hw = Json.Str(b, "hwid", "").Trim();
                // HWIDs are stored upper-cased, and a repeated HWID replaces the earlier reason.
                if (hw.Length > 0) r.Bans[hw.ToUpperInvariant()] = Json.Str(b, "reason", "");
            }
            Dictionary<string, object> ck = Json.Obj(o, "checks");
            if (ck != null) foreach (KeyValuePair<string, object> kv in ck)
            {
                // Stored as given, lower-cased; Mode ignores values it does not recognise.
                r.Modes[kv.Key] = Convert.ToString(kv.Value).Trim().ToLowerInvariant();
            }
            Dictionary<string, object> mc = Json.Obj(o, "macro");
            if (mc != null)
            {
                r.MacroPerSecond = Math.Max(1, (int)Json.Long(mc, "perSecond", 12));
                r.MacroSeconds = Math.Max(1, (int)Json.Long(mc, "seconds", 10));
            }
            object[] integrity = Json.Arr(o, "integrity");
            // A missing or empty array keeps the built-in file list, and a non-empty one replaces
            // it entirely.
            if (integrity.Length > 0)
            {
                r.Integrity.Clear();
                foreach (object e in integrity)
                {
                    string v = Convert.ToString(e).Trim();
                    if (v.Length > 0) r.Integrity.Add(v);
                }
            }
            r.HeartbeatSeconds = Math.Max(10, (int)Json.Long(o, "heartbeatSeconds", 30));
            r.Strict = Json.Bool(o, "strict", false);
            r.Screenshots = Json.Bool(o, "screenshots", true);
            return r;
        }
        public bool Strict = false;

        /// <summary>
        /// Used for processes, modules, md5, whitelist and handleWhitelist alike, so a trailing
        /// ".exe" is removed from every one of them. Empty values are dropped, and the set merges
        /// duplicates.
        /// </summary>
        static void Add(HashSet<string> s, object o)
        {
            string v = Convert.ToString(o).Trim().ToLowerInvariant();
            if (v.EndsWith(".exe")) v = v.Substring(0, v.Length - 4);
            if (v.Length > 0) s.Add(v);
        }
        static void AddL(List<string> l, object o)
        {
            // Unlike Add, this keeps suffixes and allows duplicates.
            string v = Convert.ToString(o).Trim().ToLowerInvariant();
            if (v.Length > 0) l.Add(v);
        }
    }
}
