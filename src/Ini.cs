/*
 * Parses INI text into section and key maps that ignore case, then answers typed lookups with the
 * caller's default when a section or key is absent. Parse must run before any Get. Calling it
 * again merges into the same maps, and later lines overwrite earlier keys.
 */
using System;
using System.Collections.Generic;

namespace MuLauncher
{
    /// <summary>
    /// Lector mínimo de INI (secciones [Seccion], clave=valor) que tolera valores sin comillas
    /// y comentarios con ';'. Igual de tolerante que el que usa el cliente.
    /// </summary>
    internal class Ini
    {
        private readonly Dictionary<string, Dictionary<string, string>> _data =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        public void Parse(string text)
        {
            // Keys that appear before any [header] go under the empty section name, so Get("",
            // key, def) reads them.
            string section = "";
            string[] lineas = text.Replace("\r", "").Split('\n');
            foreach (string raw in lineas)
            {
                string line = raw.Trim();
                if (line.Length == 0) continue;
                if (line.StartsWith(";") || line.StartsWith("#") || line.StartsWith("//")) continue;

                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }

                int eq = line.IndexOf('=');
                // Lines without '=' are skipped silently, and so are lines where '=' is the first
                // character, which would give an empty key.
                if (eq <= 0) continue;

                string key = line.Substring(0, eq).Trim();
                string val = line.Substring(eq + 1).Trim();

                // quitar comentario al final de la línea (tras espacio + ;)
                int comment = val.IndexOf(" ;", StringComparison.Ordinal);
                // Only a space followed by ';' starts a comment, so in a=x;y the value stays
                // "x;y".
                if (comment >= 0) val = val.Substring(0, comment).Trim();

                // One pair of surrounding double quotes is stripped. A lone quote character, of
                // length 1, is kept as it is.
                if (val.Length >= 2 && val.StartsWith("\"") && val.EndsWith("\""))
                    val = val.Substring(1, val.Length - 2);

                Dictionary<string, string> sec;
                if (!_data.TryGetValue(section, out sec))
                {
                    sec = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    _data[section] = sec;
                }
                sec[key] = val;
            }
        }

        public string Get(string section, string key, string def)
        {
            Dictionary<string, string> sec;
            string val;
            if (_data.TryGetValue(section, out sec) && sec.TryGetValue(key, out val))
                return val;
            return def;
        }

        public int GetInt(string section, string key, int def)
        {
            int i;
            // A missing key passes null to int.TryParse, which fails, so def is returned.
            // Non-numeric text also returns def.
            return int.TryParse(Get(section, key, null), out i) ? i : def;
        }

        public bool GetBool(string section, string key, bool def)
        {
            string v = Get(section, key, null);
            if (v == null) return def;
            v = v.Trim().ToLowerInvariant();
            // Any present value not in this list, including "0", "no" or an empty string, gives
            // false rather than def.
            return v == "1" || v == "true" || v == "si" || v == "yes" || v == "on";
        }
    }
}
