using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace MuLauncher
{
    /// <summary>
    /// Opciones que comparten el launcher y el juego, en Config.ini (seccion [Config]) de la carpeta del
    /// cliente. El juego escribe en el mismo archivo: al guardar solo se tocan estas claves.
    /// </summary>
    internal class GameSettings
    {
        private const string Section = "Config";
        public string Lang;
        public bool CloseOnPlay;

        private static string FilePath()
        {
            return Path.Combine(Program.ClientDir, "Config.ini");
        }

        public static GameSettings Load(LauncherConfig cfg)
        {
            Ini ini = new Ini();
            string path = FilePath();
            if (File.Exists(path)) ini.Parse(File.ReadAllText(path, Encoding.Default));
            GameSettings s = new GameSettings();
            s.Lang = L.Normalize(ini.Get(Section, "Lang", null));
            s.CloseOnPlay = ini.GetBool(Section, "CloseOnPlay", cfg.CloseOnPlay);
            return s;
        }

        public void Save(LauncherConfig cfg)
        {
            string path = FilePath();
            List<string> lines = File.Exists(path) ? new List<string>(File.ReadAllLines(path, Encoding.Default)) : new List<string>();
            Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            values["Lang"] = Lang;
            values["CloseOnPlay"] = CloseOnPlay ? "1" : "0";
            int start = -1, end = lines.Count;
            for (int i = 0; i < lines.Count; i++)
            {
                string t = lines[i].Trim();
                if (!t.StartsWith("[") || !t.EndsWith("]")) continue;
                if (start >= 0) { end = i; break; }
                if (t.Substring(1, t.Length - 2).Trim().Equals(Section, StringComparison.OrdinalIgnoreCase)) start = i;
            }
            if (start < 0)
            {
                lines.Add("[" + Section + "]");
                start = lines.Count - 1;
                end = lines.Count;
            }
            // Las claves que ya estan se cambian en su sitio; las que faltan van al final de la seccion.
            for (int i = start + 1; i < end; i++)
            {
                int eq = lines[i].IndexOf('=');
                if (eq <= 0) continue;
                string key = lines[i].Substring(0, eq).Trim();
                string v;
                if (!values.TryGetValue(key, out v)) continue;
                lines[i] = key + "=" + v;
                values.Remove(key);
            }
            while (end > start + 1 && lines[end - 1].Trim().Length == 0) end--;
            foreach (KeyValuePair<string, string> kv in values) lines.Insert(end++, kv.Key + "=" + kv.Value);
            File.WriteAllLines(path, lines.ToArray(), Encoding.Default);
        }

        public Dictionary<string, object> ToDict()
        {
            Dictionary<string, object> d = new Dictionary<string, object>();
            d["lang"] = Lang;
            d["closeOnPlay"] = CloseOnPlay;
            return d;
        }

        public static GameSettings FromDict(Dictionary<string, object> d)
        {
            GameSettings s = new GameSettings();
            s.Lang = L.Normalize(Json.Str(d, "lang", null));
            s.CloseOnPlay = Json.Bool(d, "closeOnPlay", true);
            return s;
        }

        public bool SameAs(GameSettings other)
        {
            return other != null && Lang == other.Lang && CloseOnPlay == other.CloseOnPlay;
        }
    }
}
