using System;
using System.Collections.Generic;

namespace MuLauncher {
    // Dump-signatures: JSON pro Spiel-Version, auf den Spielspeicher gematcht. Schema:
    //   [{"name":"hackname","ep":"0x10D6BC0","bytes":"8B 07 85 C0 74 ?? ?? ??"}]   oder "addr":"0xACCD24B894"
    internal class DumpSig {
        public string Name;
        public bool Ep;            // true: Runtime-EP = Module-Base + EpOffset, sonst absolute Adresse
        public ulong Addr;
        public long EpOffset;
        public byte[] Bytes;       // Muster (0 an Wildcard-Stellen, Maske separat)
        public bool[] Mask;        // true = echtes Byte, false = Wildcard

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
            if (real < 8) return null;           // zu kurz -> falsch-positive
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
        /// <summary>Trifft das Muster auf den Speicher in mem zu?</summary>
        public bool Match(byte[] mem) {
            if (mem == null || mem.Length < Bytes.Length) return false;
            for (int i = 0; i < Bytes.Length; i++) if (Mask[i] && mem[i] != Bytes[i]) return false;
            return true;
        }
    }
}
