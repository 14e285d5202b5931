/*
 * Finds running programs that match rule lists by window class, by text in their version resource,
 * by known files lying next to the executable, or by a whole-file CRC32, and returns one GuardHit
 * per finding. Scan runs the window-class pass and then one pass over processes; each pass is
 * wrapped so its failure is logged and hits from the other pass are still returned. Per-file
 * verdicts are cached in static dictionaries keyed by path, size and last write time, so unchanged
 * files are not re-examined on later scans. TakeReport is a separate per-session quota that
 * callers consult before reporting a check.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace MuLauncher
{
    internal static class GuardTraits
    {
        // CRC32 del archivo entero del proceso, solo hasta este tamaño.
        const long CrcMaxFile = 33554432;

        // Bytes que se calculan como mucho por pasada; el primer archivo se calcula siempre.
        const long CrcBudget = 16777216L;

        // Como mucho se reporta esto de cada tipo y esto en total por sesión.
        const int MaxPerCheck = 4;
        const int MaxTotal = 10;
        /// <summary>
        /// Reset clears only the verdict caches, so this total and Reports last for the whole
        /// process.
        /// </summary>
        static int _reportsTotal;

        /// <summary>
        /// Guards all four dictionaries and _reportsTotal; callers take it only around dictionary
        /// access, so reading files and version data happens outside the lock.
        /// </summary>
        static readonly object Sync = new object();
        /// <summary>
        /// The trailing backslash makes the prefix test match only files inside the Windows folder,
        /// e.g. "C:\Windows\" does not match "C:\WindowsApps\x.exe".
        /// </summary>
        static readonly string WinDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows).TrimEnd('\\') + "\\";
        // ruta+tamaño+fecha → conclusión; el veredicto depende de los datos del propio archivo.
        static readonly Dictionary<string, string> FileDone = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Same key as FileDone; stores the name found in r.Crc, or "" for no match or an
        /// unreadable file.
        /// </summary>
        static readonly Dictionary<string, string> CrcDone = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Directory → names from r.Siblings present in it, joined with '|', or "" when none.
        /// </summary>
        static readonly Dictionary<string, string> DirDone = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Reports granted per check name, counted by TakeReport.
        /// </summary>
        static readonly Dictionary<string, int> Reports = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Cached verdicts were computed with the rule lists in force at the time, so clearing them
        /// makes the next scan re-check every file.
        /// </summary>
        public static void Reset()
        {
            lock (Sync) { FileDone.Clear(); CrcDone.Clear(); DirDone.Clear(); }
        }

        /// <summary>
        /// Grants and counts a report only while both limits hold: after four "crc" reports a fifth
        /// returns false, and after ten reports of any mix every call returns false.
        /// </summary>
        public static bool TakeReport(string check)
        {
            lock (Sync)
            {
                int n;
                // A missing key leaves n at 0.
                Reports.TryGetValue(check, out n);
                if (n >= MaxPerCheck || _reportsTotal >= MaxTotal) return false;
                Reports[check] = n + 1; _reportsTotal++;
                return true;
            }
        }

        /// <summary>
        /// A null rule set yields an empty list; skip holds process ids to ignore. Each check runs
        /// only when r.On enables it and its rule list is non-empty.
        /// </summary>
        public static List<GuardHit> Scan(GuardRules r, ICollection<int> skip, string clientDir)
        {
            var hits = new List<GuardHit>();
            if (r == null) return hits;
            try { if (r.On("classes") && r.WindowClasses.Count > 0) ScanClasses(r, skip, hits); }
            catch (Exception e) { Log.Write("Antihack (clases de ventana): " + e.Message); }
            bool vi = r.On("versionInfo") && r.VersionInfo.Count > 0;
            bool sib = r.On("siblings") && r.Siblings.Count > 0;
            bool crc = r.On("crc") && r.Crc.Count > 0;
            try
            {
                if (vi || sib || crc) ScanProcesses(r, skip, clientDir, vi, sib, crc, hits);
            }
            catch (Exception e) { Log.Write("Antihack (programas renombrados): " + e.Message); }
            return hits;
        }

        static void ScanClasses(GuardRules r, ICollection<int> skip, List<GuardHit> hits)
        {
            var found = new Dictionary<int, string>();
            var sb = new StringBuilder(260);
            // The callback returns true in every case so enumeration continues over all top-level
            // windows.
            EnumWindows((h, l) =>
            {
                sb.Length = 0;
                if (GetClassName(h, sb, 256) <= 0) return true;
                string cls = sb.ToString();
                if (!r.WindowClasses.Contains(cls)) return true;
                uint pid; GetWindowThreadProcessId(h, out pid);
                // Ids 0 and 4 are the idle and System processes; only the first matching class per
                // process is kept, giving at most one hit per process.
                if (pid > 4 && !skip.Contains((int)pid) && !found.ContainsKey((int)pid)) found[(int)pid] = cls;
                return true;
            }, IntPtr.Zero);
            foreach (var kv in found)
            {
                string p = Guard.ProcessPath(kv.Key);
                // When the path cannot be resolved the hit names the pid and the whitelist cannot
                // apply.
                string what = p != null ? Path.GetFileName(p) : ("pid " + kv.Key);
                if (p != null && Allowed(r, Path.GetFileNameWithoutExtension(p), p)) continue;
                hits.Add(new GuardHit { Check = "classes", What = what + " tiene una ventana de clase «" + kv.Value + "»" + GuardTrust.Proof(p) });
            }
        }

        /// <summary>
        /// Checks run in order version info, then siblings, then CRC, and each later check runs
        /// only if the earlier ones found nothing. CRC work is limited per pass: the first file is
        /// always hashed, later ones only while the remaining budget covers them. With files of 10
        /// MiB and 10 MiB, the first leaves 6 MiB and the second is deferred; deferred files are
        /// not cached, so a later pass hashes them.
        /// </summary>
        static void ScanProcesses(GuardRules r, ICollection<int> skip, string clientDir,
            bool vi, bool sib, bool crc, List<GuardHit> hits)
        {
            long crcLeft = CrcBudget;
            int crcCalcs = 0;
            var done = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Process proc in Process.GetProcesses())
            using (proc)
                try
                {
                    if (proc.Id <= 4 || skip.Contains(proc.Id)) continue;
                    string p = Guard.ProcessPath(proc.Id);
                    // done makes one executable path examined once per pass even when several
                    // processes run it.
                    if (p == null || !done.Add(p)) continue;
                    FileInfo fi = new FileInfo(p);
                    if (!fi.Exists) continue;
                    bool inWin = p.StartsWith(WinDir, StringComparison.OrdinalIgnoreCase);
                    // A rebuilt or modified file gets a new key, so its old verdict is not reused.
                    string key = p + "|" + fi.Length + "|" + fi.LastWriteTimeUtc.Ticks;
                    string fileRes;
                    lock (Sync) if (!FileDone.TryGetValue(key, out fileRes)) fileRes = null;
                    if (fileRes == null)
                    {
                        // "" records "checked, nothing found" so the negative result is cached
                        // too.
                        fileRes = "";
                        if (vi) { string m = VersionMatch(r, p); if (m != null) fileRes = "v|" + m; }
                        // Sibling checks skip the Windows folder and the client's own directory.
                        if (fileRes.Length == 0 && sib && !inWin && !InDir(p, clientDir))
                        {
                            string m = SiblingMatch(r, Path.GetDirectoryName(p), Path.GetFileName(p));
                            if (m != null) fileRes = "s|" + m;
                        }
                        // The cache is emptied wholesale once it exceeds 5000 entries.
                        lock (Sync) { if (FileDone.Count > 5000) FileDone.Clear(); FileDone[key] = fileRes; }
                    }
                    // The CRC result is cached separately because it may be deferred by the
                    // budget, while FileDone is filled on every pass.
                    if (fileRes.Length == 0 && crc && !inWin && fi.Length > 0 && fi.Length <= CrcMaxFile)
                    {
                        string crcRes;
                        bool haveCrc;
                        lock (Sync) haveCrc = CrcDone.TryGetValue(key, out crcRes);
                        if (!haveCrc)
                        {
                            if (crcCalcs == 0 || crcLeft >= fi.Length)
                            {
                                crcCalcs++; crcLeft -= fi.Length;
                                crcRes = "";
                                uint c;
                                if (Crc32File(p, out c))
                                {
                                    string name;
                                    if (r.Crc.TryGetValue(c, out name)) crcRes = name;
                                }
                                lock (Sync) { if (CrcDone.Count > 5000) CrcDone.Clear(); CrcDone[key] = crcRes; }
                                haveCrc = true;
                            }
                        }
                        // haveCrc still false means the file was deferred this pass and produces
                        // no hit.
                        if (haveCrc && crcRes.Length > 0) fileRes = "c|" + crcRes;
                    }
                    if (fileRes.Length == 0) continue;
                    // A match inside the Windows folder is ignored when the file is signed.
                    if (inWin && GuardTrust.IsSigned(p)) continue;
                    if (Allowed(r, proc.ProcessName, p)) continue;
                    string what = Path.GetFileName(p);
                    // fileRes has the form "x|detail"; the first character picks the check and
                    // Substring(2) strips the tag.
                    string det = fileRes.Substring(2);
                    if (fileRes[0] == 'v')
                        hits.Add(new GuardHit { Check = "versionInfo", What = what + " lleva dentro los datos de «" + det + "» (programa de trampas con otro nombre)" + GuardTrust.Proof(p) });
                    else if (fileRes[0] == 's')
                        hits.Add(new GuardHit { Check = "siblings", What = what + " se abre desde una carpeta que tiene " + det + " (" + Path.GetDirectoryName(p) + ")" + GuardTrust.Proof(p) });
                    else
                        hits.Add(new GuardHit { Check = "crc", What = what + " es " + det + " (huella exacta del archivo)" });
                }
                catch { }
        }

        /// <summary>
        /// Compares the full path against dir as given, by prefix; an empty dir or any path error
        /// gives false.
        /// </summary>
        static bool InDir(string path, string dir)
        {
            try { return !string.IsNullOrEmpty(dir) && Path.GetFullPath(path).StartsWith(dir, StringComparison.OrdinalIgnoreCase); }
            catch { return false; }
        }

        /// <summary>
        /// Accepts a file whose MD5 is listed, or one whose lower-cased process name is listed and
        /// whose file is signed.
        /// </summary>
        internal static bool Allowed(GuardRules r, string procName, string path)
        {
            if (GuardTrust.Md5Listed(r.Whitelist, path)) return true;
            return procName != null && r.Whitelist.Contains(procName.ToLowerInvariant()) && GuardTrust.IsSigned(path);
        }

        /// <summary>
        /// Lower-cases seven version fields joined by '|' and returns the first rule string
        /// contained in them. With every field empty the text is just six separators, so the length
        /// test skips files carrying almost no version text.
        /// </summary>
        public static string VersionMatch(GuardRules r, string path)
        {
            FileVersionInfo v;
            try { v = FileVersionInfo.GetVersionInfo(path); } catch { return null; }
            string all = (v.CompanyName + "|" + v.ProductName + "|" + v.FileDescription + "|" + v.OriginalFilename + "|" + v.InternalName + "|" + v.LegalCopyright + "|" + v.Comments).ToLowerInvariant();
            if (all.Length <= 8) return null;
            foreach (string s in r.VersionInfo) if (all.Contains(s)) return s;
            return null;
        }

        /// <summary>
        /// Returns the first listed file present in dir whose name differs from the executable's
        /// own, so a program is not flagged merely for being itself on the list; dir results are
        /// cached.
        /// </summary>
        static string SiblingMatch(GuardRules r, string dir, string self)
        {
            if (string.IsNullOrEmpty(dir)) return null;
            string joined;
            bool done;
            lock (Sync) done = DirDone.TryGetValue(dir, out joined);
            if (!done)
            {
                var sb = new StringBuilder();
                try
                {
                    foreach (string s in r.Siblings)
                        if (File.Exists(Path.Combine(dir, s)))
                        {
                            if (sb.Length > 0) sb.Append('|');
                            sb.Append(s);
                        }
                }
                catch { }
                joined = sb.ToString();
                // The directory cache is emptied once it exceeds 3000 entries.
                lock (Sync) { if (DirDone.Count > 3000) DirDone.Clear(); DirDone[dir] = joined; }
            }
            if (joined.Length == 0) return null;
            foreach (string s in joined.Split('|'))
                if (!string.Equals(s, self, StringComparison.OrdinalIgnoreCase)) return s;
            return null;
        }

        /// <summary>
        /// Reflected CRC-32 with polynomial 0xEDB88320, initial value 0xFFFFFFFF and final
        /// inversion, read in 64 KiB blocks. The sharing flags let it open executables that are
        /// running or being written; any error returns false with crc left at 0.
        /// </summary>
        public static bool Crc32File(string path, out uint crc)
        {
            crc = 0;
            try
            {
                uint[] t = Table();
                uint c = 0xFFFFFFFF;
                byte[] buf = new byte[65536];
                using (var f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete, buf.Length, FileOptions.SequentialScan))
                {
                    int n;
                    while ((n = f.Read(buf, 0, buf.Length)) > 0)
                        for (int i = 0; i < n; i++) c = t[(c ^ buf[i]) & 0xFF] ^ (c >> 8);
                }
                crc = c ^ 0xFFFFFFFF;
                return true;
            }
            catch { return false; }
        }

        static uint[] _table;
        /// <summary>
        /// Builds the 256-entry lookup table on first use; concurrent first calls may each build
        /// it, with identical content.
        /// </summary>
        static uint[] Table()
        {
            uint[] t = _table;
            if (t != null) return t;
            t = new uint[256];
            for (uint i = 0; i < 256; i++)
            {
                uint c = i;
                for (int k = 0; k < 8; k++) c = ((c & 1) != 0) ? 0xEDB88320 ^ (c >> 1) : (c >> 1);
                t[i] = c;
            }
            _table = t;
            return t;
        }

        delegate bool EnumProc(IntPtr h, IntPtr l);
        [DllImport("user32.dll")] static extern bool EnumWindows(EnumProc cb, IntPtr l);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetClassName(IntPtr h, StringBuilder sb, int max);
        [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr h, out uint pid);
    }
}
