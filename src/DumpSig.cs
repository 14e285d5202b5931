using System;
using System.Collections.Generic;

namespace MuLauncher {
    // Firmas de volcado: JSON por version del juego, comparadas con la memoria del juego. Esquema:
    //   [{"name":"hackname","ep":"0x10D6BC0","bytes":"8B 07 85 C0 74 ?? ?? ??"}]   o "addr":"0xACCD24B894"
    internal class DumpSig {
        public string Name;
        public bool Ep;            // true: EP en ejecucion = base del modulo + EpOffset; si no, direccion absoluta
        public ulong Addr;
        public long EpOffset;
        public byte[] Bytes;       // patron (0 en los comodines, la mascara aparte)
        public bool[] Mask;        // true = byte real, false = comodin

        public static DumpSig Parse(Dictionary<string, object> d) {
            if (d == null) return null;
            string pat = Json.Str(d, "bytes", "").Trim();
            if (pat.Length == 0) return null;
            string[] toks = pat.Split(new[]{' ', ','}, StringSplitOptions.RemoveEmptyEntries);
            var ds = new DumpSig { Name = Json.Str(d, "name", "hack"), Bytes = new byte[toks.Length], Mask = new bool[toks.Length] };
            int real = 0;
            for (int i = 0; i < toks.Length; i++) {
                string t = toks[i].Replace("0x", "").Replace("0X", "");
                if (t == "??" || t == "?") { ds.Bytes[i] = 0; ds.Mask[i] = false; continue; }
                ds.Bytes[i] = Convert.ToByte(t, 16); ds.Mask[i] = true; real++;
            }
            if (real < 8) return null;           // demasiado corta -> falsos positivos
            string ep = Json.Str(d, "ep", null), ad = Json.Str(d, "addr", null);
            if (ep != null) { ds.Ep = true; ds.EpOffset = ParseNum(ep); }
            else if (ad != null) { ds.Addr = (ulong)ParseNum(ad); }
            else return null;
            return ds;
        }
        private static long ParseNum(string v) {
            v = v.Trim(); bool neg = v.StartsWith("-"); v = v.TrimStart(new[]{'+','-'});
            long r = v.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? Convert.ToInt64(v.Substring(2), 16) : long.Parse(v);
            return neg ? -r : r;
        }
        /// <summary>¿Coincide el patron con la memoria de mem?</summary>
        public bool Match(byte[] mem) {
            if (mem == null || mem.Length < Bytes.Length) return false;
            for (int i = 0; i < Bytes.Length; i++) if (Mask[i] && mem[i] != Bytes[i]) return false;
            return true;
        }
    }
}
