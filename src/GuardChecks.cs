using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace MuLauncher
{
    /// <summary>Cada comprobación concreta que hace el guardián.</summary>
    internal static class GuardChecks
    {
        /// <summary>Todo lo que el cliente tiene que traer.</summary>
        public static Dictionary<string, string> Expected = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Todos los ficheros que publica el manifest, también los que no se comparan por MD5: lo que no está aquí es ajeno.</summary>
        public static HashSet<string> Known = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Lo que el motor de firmas encuentra en cada ejecutable se guarda aquí apuntado por su ruta, fecha y
        // tamaño, y se lee el fichero una sola vez hasta que cambia o la lista de firmas se reemplaza.
        private static readonly Dictionary<string, string> SigFiles = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The trailing backslash keeps a sibling folder whose name starts with the Windows folder
        /// name from matching.
        /// </summary>
        private static readonly string WinDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows).TrimEnd('\\') + "\\";

        public static string ScanSignatures(GuardRules r, ICollection<int> skip, out bool soft)
        {
            soft = false;
            if (r.Dumps.Count == 0) return null;
            foreach (Process p in Process.GetProcesses())
            {
                try
                {
                    // Pids 0 to 4 are the Windows idle and System processes, which have no image
                    // to scan.
                    if (p.Id <= 4 || skip.Contains(p.Id)) continue;
                    string path = Guard.ProcessPath(p.Id);
                    if (path == null) continue;
                    var fi = new FileInfo(path);
                    if (!fi.Exists) continue;
                    string hit;
                    // Length and write time are in the key, so a replaced file is scanned again. A
                    // file with no hit is stored as "" so it is not reread either.
                    string key = path + "|" + fi.Length + "|" + fi.LastWriteTimeUtc.Ticks;
                    if (!SigFiles.TryGetValue(key, out hit))
                    {
                        hit = ScanFile(path, fi.Length, r) ?? "";
                        // The cache is emptied completely, not trimmed, once it passes 5000
                        // entries.
                        if (SigFiles.Count > 5000) SigFiles.Clear();
                        SigFiles[key] = hit;
                    }
                    if (hit.Length == 0) continue;
                    // Los ejecutables de Windows firmados no cuentan.
                    if (path.StartsWith(WinDir, StringComparison.OrdinalIgnoreCase) && GuardTrust.IsSigned(path)) continue;
                    bool named = r.Whitelist.Contains(p.ProcessName.ToLowerInvariant());
                    // && binds tighter than ||. An MD5 listing is enough on its own, but a listed
                    // name also has to be signed.
                    if (GuardTrust.Md5Listed(r.Whitelist, path) || named && GuardTrust.IsSigned(path)) continue;
                    // soft is true only when the name is whitelisted but the file failed both the
                    // MD5 and the signature test.
                    soft = named;
                    return hit + " (" + p.ProcessName + ")";
                }
                catch { }
                finally { p.Dispose(); }
            }
            return null;
        }

        /// <summary>Mira las firmas en la propia imagen del programa. Solo si tiene cabecera de programa importa donde estén.</summary>
        private static string ScanFile(string path, long len, GuardRules r)
        {
            if (len < 1024) return null;
            byte[] data;
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                byte[] head = new byte[(int)Math.Min(4096, len)];
                if (fs.Read(head, 0, head.Length) < 512) return null;
                int pe = BitConverter.ToInt32(head, 60);
                // Offset 60 holds the PE header offset. 248 bytes must fit after it: the 4-byte
                // signature, the 20-byte file header and the 224-byte 32-bit optional header.
                if (head[0] != 'M' || head[1] != 'Z' || pe <= 0 || pe + 248 > head.Length ||
                    BitConverter.ToUInt32(head, pe) != 0x00004550) return null;
                // The machine must be i386 and the optional header magic PE32. The offsets used
                // below assume that layout.
                if (BitConverter.ToUInt16(head, pe + 4) != 0x014C || BitConverter.ToUInt16(head, pe + 24) != 0x010B)
                    return null; // solo ejecutables de 32 bits
                int n = (int)Math.Min(len, 16 * 1024 * 1024);
                data = new byte[n];
                // The header already read is copied in, and the stream continues right after it,
                // so the first 4096 bytes are not read twice.
                Buffer.BlockCopy(head, 0, data, 0, head.Length);
                int got = head.Length;
                int rd;
                while (got < n && (rd = fs.Read(data, got, n - got)) > 0) got += rd;
            }
            int e = BitConverter.ToInt32(data, 60);
            int o = e + 24; // OptionalHeader32
            // PE32 offsets: the entry point is at 16 and the image base at 28 in the optional
            // header. The section table starts after the optional header, and each entry is 40
            // bytes.
            uint ib = BitConverter.ToUInt32(data, o + 28);
            uint ep = BitConverter.ToUInt32(data, o + 16);
            int ns = BitConverter.ToUInt16(data, e + 6);
            int off = o + BitConverter.ToUInt16(data, e + 20);
            var sections = new List<uint[]>(); // virtual, virtualSize, puntero al fichero, tamaño en el fichero
            for (int i = 0; i < ns && off + 40 <= data.Length; i++, off += 40)
                sections.Add(new uint[] {
                    BitConverter.ToUInt32(data, off + 12), BitConverter.ToUInt32(data, off + 8),
                    BitConverter.ToUInt32(data, off + 20), BitConverter.ToUInt32(data, off + 16) });
            foreach (DumpSig s in r.Dumps)
            {
                // A signature is placed either relative to the entry point or at an absolute
                // address minus the image base. Values outside the 32-bit rva range are skipped.
                long rva = s.Ep ? ep + s.EpOffset : (long)(s.Addr - ib);
                if (rva < 0 || rva > uint.MaxValue) continue;
                long f = -1;
                foreach (uint[] sec in sections)
                    if (rva >= sec[0] && rva < sec[0] + Math.Max(sec[1], sec[3])) { f = sec[2] + (rva - sec[0]); break; }
                // An rva before the first section lies in the headers, where rva and file offset
                // are the same.
                if (f < 0 && sections.Count > 0 && rva < sections[0][0])
                    f = rva; // todavía en las cabeceras
                if (f < 0 || f + s.Bytes.Length > data.Length) continue; // fuera de la parte que miramos
                bool same = true;
                // Bytes whose mask is false are wildcards. The first signature that matches wins.
                for (int i = 0; i < s.Bytes.Length && same; i++)
                    if (s.Mask[i] && data[f + i] != s.Bytes[i]) same = false;
                if (same) return s.Name;
            }
            return null;
        }

        private static readonly Dictionary<int, string> NameCache = new Dictionary<int, string>();

        // Procesos que suelen tener abierta la memoria de otros sin ser trampa, si están firmados.
        private static readonly HashSet<string> BuiltInHandleWhitelist = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            // Windows
            "system", "idle", "registry", "memory compression",
            "csrss", "lsass", "smss", "wininit", "winlogon", "services", "svchost", "dwm", "fontdrvhost",
            "sihost", "taskhostw", "conhost", "audiodg", "spoolsv", "searchindexer", "searchhost", "searchui",
            "runtimebroker", "ctfmon", "explorer", "taskmgr", "wmiprvse", "dllhost", "werfault", "wermgr",
            "lsaiso", "securityhealthservice", "msiexec", "trustedinstaller", "tiworker", "msmpeng",
            "mssense", "nissrv", "smartscreen", "mpdefendercoreservice",
            // Antivirus y seguridad
            "avp", "avpui", "avastsvc", "avastui", "aswidsagent", "avgsvc", "avgui", "bdservicehost", "bdagent", "vsserv",
            "ekrn", "egui", "mbamservice", "mbam", "mcshield", "mfefire", "mfemms", "ns", "nortonsecurity",
            "wrsa", "sophoshealth", "savservice", "psanhost", "fsorsp", "fshoster32", "360tray", "zhudongfangyu",
            // Gráficos, superposiciones, grabación y juegos sociales
            "nvcontainer", "nvdisplay.container", "nvsphelper64", "nvidia share", "nvidia overlay", "nvidia web helper",
            "rtss", "rtsshooksloader", "rtsshooksloader64", "encoderserver", "encoderserver64", "msiafterburner",
            "obs", "obs32", "obs64", "get-graphics-offsets32", "get-graphics-offsets64", "inject-helper32", "inject-helper64",
            "discord", "discordhookhelper", "discordhookhelper64", "discordcanary", "discordptb", "steam", "steamwebhelper",
            "gameoverlayui", "gameoverlayui64", "overwolf", "overwolfhelper", "overwolfhelper64", "medal", "medalencoder",
            "bdcam", "bandicam", "action_x64", "fraps", "fraps64", "gamebar", "gamebarftserver", "xboxgamebar", "gameinputsvc",
            "radeonsoftware", "amdow", "amdrsserv", "amdrssrcext",
            // Control remoto
            "anydesk", "teamviewer", "teamviewer_service", "tv_w32", "tv_x64", "rustdesk", "parsecd", "remoting_host",
            "srservice", "strwinclt", "ultraviewer_service", "ultraviewer_desktop", "nxnode", "nxserver", "rserver3",
            "winvnc", "tvnserver", "vncserver", "mdnsresponder"
        };

        // Procesos del sistema sin ruta de ejecutable.
        private static readonly HashSet<string> MinimalProcesses = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            "system", "idle", "registry", "memory compression", "secure system"
        };

        // Las funciones de tiempo que un acelerador suele desviar: módulo y nombre.
        private static readonly string[][] TimeApis = {
            new[] { "kernel32.dll", "GetTickCount" }, new[] { "kernel32.dll", "GetTickCount64" }, new[] { "kernel32.dll", "QueryPerformanceCounter" },
            new[] { "kernelbase.dll", "GetTickCount" }, new[] { "kernelbase.dll", "GetTickCount64" }, new[] { "kernelbase.dll", "QueryPerformanceCounter" },
            new[] { "ntdll.dll", "NtQueryPerformanceCounter" }, new[] { "ntdll.dll", "RtlQueryPerformanceCounter" },
            new[] { "winmm.dll", "timeGetTime" }, new[] { "winmmbase.dll", "timeGetTime" }
        };
        private static readonly string[] TimeFuncs = { "GetTickCount", "GetTickCount64", "QueryPerformanceCounter", "timeGetTime" };

        public static List<GuardHit> ScanHandles(GuardRules r, ICollection<int> games, int selfPid, int watchdogPid)
        {
            var res = new List<GuardHit>();
            var targets = new Dictionary<ulong, int>(); // handle propio al proceso -> pid al que apunta
            var keep = new List<IntPtr>();
            // NameCache is only valid for one pass, and NameOf fills it during that pass.
            NameCache.Clear(); // un pid que se libera puede ser otro proceso en la pasada siguiente
            try
            {
                var pids = new List<int>(games);
                pids.Add(selfPid);
                foreach (int pid in pids)
                {
                    IntPtr h = GuardNative.OpenProcess(GuardNative.PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
                    if (h == IntPtr.Zero) continue;
                    keep.Add(h);
                    targets[(ulong)h.ToInt64()] = pid;
                }
                if (targets.Count == 0) return res;
                List<GuardNative.HandleEntry> all = GuardNative.SystemHandles();
                var objects = new Dictionary<ulong, int>();
                int type = -1;
                foreach (GuardNative.HandleEntry e in all)
                    if (e.Pid == selfPid && targets.TryGetValue(e.Handle, out int tpid)) { objects[e.Object] = tpid; type = e.Type; }
                // A zero object address would match every other entry that also reports zero, so
                // the scan gives up rather than blaming unrelated handles.
                if (objects.Count == 0 || objects.ContainsKey(0)) return res;
                var seen = new HashSet<string>();
                var soft = new List<GuardHit>(); // solo lectura, que también hacen algunos programas legítimos
                foreach (GuardNative.HandleEntry e in all)
                {
                    if (e.Type != type) continue;
                    if (!objects.TryGetValue(e.Object, out int target)) continue;
                    // Pids up to 4, this process, the watchdog and the games themselves are never
                    // reported for holding handles.
                    if (e.Pid <= 4 || e.Pid == selfPid || e.Pid == watchdogPid || games.Contains(e.Pid)) continue;
                    bool write = (e.Access & GuardNative.PROCESS_VM_WRITE) != 0;
                    bool read = (e.Access & GuardNative.PROCESS_VM_READ) != 0;
                    if (!write && !read) continue;
                    // A process holding both a read and a write handle to one target gives two
                    // keys, so both are checked. Duplicate handles of the same kind are reported
                    // once.
                    string key = e.Pid + "|" + target + "|" + write;
                    if (!seen.Add(key)) continue;
                    string who = NameOf(e.Pid);
                    string low = who.ToLowerInvariant();
                    string p = Guard.ProcessPath(e.Pid);
                    if (HandleAllowed(r, low, p)) continue;
                    string mem = target == selfPid ? "del launcher" : "del juego";
                    string proof = GuardTrust.Proof(p);
                    if (write)
                        res.Add(new GuardHit { Check = "handles", What = who + " tiene abierta la memoria " + mem + " para modificarla" + proof });
                    else
                        soft.Add(new GuardHit { Check = "handlesRead", What = who + " está leyendo la memoria " + mem + proof });
                }
                // Write hits always come first, and read-only hits are appended after them.
                res.AddRange(soft);
                return res;
            }
            finally
            {
                // The handles opened for the lookup are closed even on the early returns.
                foreach (IntPtr h in keep) GuardNative.CloseHandle(h);
            }
        }

        /// <summary>Si el proceso puede tener abierta la memoria del cliente: por MD5 en una lista, o por nombre en una lista y firmado.</summary>
        private static bool HandleAllowed(GuardRules r, string low, string path)
        {
            // An MD5 in either list allows the process whatever its name. Otherwise the name has
            // to be in one of the three lists.
            if (GuardTrust.Md5Listed(r.HandleWhitelist, path) || GuardTrust.Md5Listed(r.Whitelist, path)) return true;
            if (!BuiltInHandleWhitelist.Contains(low) && !r.HandleWhitelist.Contains(low) && !r.Whitelist.Contains(low)) return false;
            // Without a path, only the minimal system processes pass. With one, the file has to be
            // signed.
            return path == null ? MinimalProcesses.Contains(low) : GuardTrust.IsSigned(path);
        }

        /// <summary>Nombre del proceso, guardado por pid durante una pasada.</summary>
        private static string NameOf(int pid)
        {
            string n;
            if (NameCache.TryGetValue(pid, out n)) return n;
            try { using (Process p = Process.GetProcessById(pid)) n = p.ProcessName; }
            catch { n = "pid " + pid; }
            // Past 2000 entries the cache is emptied completely.
            if (NameCache.Count > 2000) NameCache.Clear();
            NameCache[pid] = n;
            return n;
        }

        public static string ScanDrivers(GuardRules r)
        {
            if (r.Drivers.Count == 0) return null;
            foreach (string d in GuardNative.Drivers())
                if (r.Drivers.Contains(d)) return d + ".sys";
            return null;
        }

        public static string ScanSpeedhack(IntPtr h, string clientDir)
        {
            List<GuardNative.Mod> mods = GuardNative.Modules(h);
            if (mods.Count == 0) return null;
            // The process is treated as 32-bit when it runs under WOW64 or the system itself is
            // 32-bit. This decides the pointer sizes in JumpTarget.
            bool x86 = GuardNative.IsWow64(h) || !Environment.Is64BitOperatingSystem;
            var byName = new Dictionary<string, GuardNative.Mod>(StringComparer.OrdinalIgnoreCase);
            foreach (GuardNative.Mod m in mods)
                if (!byName.ContainsKey(m.Name)) byName[m.Name] = m;
            string winDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            // Las funciones de tiempo: el fichero donde viven en disco y la cabeza que tienen en el proceso, para
            // ver si nadie ha puesto ahí un salto a otro sitio y para mirar desde dónde apunta.
            foreach (string[] f in TimeApis)
            {
                if (!byName.TryGetValue(f[0], out GuardNative.Mod m) || m.Path == null) continue;
                PeFile pe = PeFile.Load(m.Path);
                if (pe == null) continue;
                uint rva = pe.Export(f[1], out string forwarded);
                if (rva == 0) continue;
                byte[] disk = pe.BytesAt(rva, 16);
                byte[] live = GuardNative.Read(h, m.Base + rva, 16);
                if (disk == null || live == null) continue;
                bool patched = false;
                for (int i = 0; i < 16; i++)
                    if (disk[i] != live[i] && !pe.IsRelocated(rva + (uint)i, 1)) { patched = true; break; }
                if (!patched) continue;
                ulong to = JumpTarget(h, m.Base + rva, live, x86);
                // A patch whose target cannot be worked out (0) is always reported as "modified".
                if (to != 0 && Allowed(to, mods, winDir, clientDir)) continue; // salta dentro del sistema o del cliente
                return f[0] + "!" + f[1] + (to != 0 ? " salta a " + Where(to, mods) : " modificada");
            }
            // Las importaciones de las funciones de tiempo en los módulos del propio cliente.
            foreach (GuardNative.Mod m in mods)
            {
                if (m.Path == null || !m.Path.StartsWith(clientDir, StringComparison.OrdinalIgnoreCase)) continue;
                PeFile pe = PeFile.Load(m.Path);
                if (pe == null) continue;
                foreach (KeyValuePair<string, uint> slot in pe.ImportSlots(TimeFuncs))
                {
                    // Import slots hold 8-byte pointers in 64-bit images and 4-byte pointers in
                    // 32-bit ones. A slot that is still 0 is skipped.
                    byte[] b = GuardNative.Read(h, m.Base + slot.Value, pe.Is64 ? 8 : 4);
                    if (b == null) continue;
                    ulong to = pe.Is64 ? BitConverter.ToUInt64(b, 0) : BitConverter.ToUInt32(b, 0);
                    if (to == 0 || Allowed(to, mods, winDir, clientDir)) continue;
                    return m.Name + " -> " + slot.Key + " apunta a " + Where(to, mods);
                }
            }
            return null;
        }

        /// <summary>Hacia dónde salta lo que tenemos delante, o 0 si no es un salto conocido.</summary>
        private static ulong JumpTarget(IntPtr h, ulong at, byte[] b, bool x86)
        {
            try
            {
                // The rel32 target is relative to the end of the 5-byte instruction. At 0x7FF00000
                // with 0x100, the target is 0x7FF00105.
                if (b[0] == 0xE9) return (ulong)((long)at + 5 + BitConverter.ToInt32(b, 1));                 // jmp rel32
                if (b[0] == 0x68 && b[5] == 0xC3) return BitConverter.ToUInt32(b, 1);                        // push dir; ret
                if (b[0] == 0xFF && b[1] == 0x25)                                                              // jmp [dir]
                {
                    // In 32-bit code the operand is the absolute address of the pointer. In 64-bit
                    // code it is relative to the end of this 6-byte instruction.
                    ulong ptr = x86 ? BitConverter.ToUInt32(b, 2) : (ulong)((long)at + 6 + BitConverter.ToInt32(b, 2));
                    byte[] pb = GuardNative.Read(h, ptr, x86 ? 4 : 8);
                    if (pb != null) return x86 ? BitConverter.ToUInt32(pb, 0) : BitConverter.ToUInt64(pb, 0);
                }
                // The 10-byte mov loads a 64-bit address into rax, and FF E0 jumps to it. The 16
                // bytes read cover index 11.
                if (!x86 && b[0] == 0x48 && b[1] == 0xB8 && b[10] == 0xFF && b[11] == 0xE0)
                    return BitConverter.ToUInt64(b, 2); // mov rax, dir; jmp rax
            }
            catch { }
            return 0;
        }

        /// <summary>Dentro del sistema o del propio cliente.</summary>
        private static bool Allowed(ulong addr, List<GuardNative.Mod> mods, string winDir, string clientDir)
        {
            foreach (GuardNative.Mod m in mods)
            {
                // The first module containing the address decides the result. An address outside
                // every module is never allowed.
                if (addr < m.Base || addr >= m.Base + m.Size || m.Path == null) continue;
                string wd = winDir.TrimEnd('\\') + "\\";
                // Only these Windows subfolders count as the system, not the whole Windows folder.
                foreach (string sub in new[] { @"System32\", @"SysWOW64\", @"WinSxS\", @"AppPatch\" })
                    if (m.Path.StartsWith(wd + sub, StringComparison.OrdinalIgnoreCase)) return true;
                return m.Path.StartsWith(clientDir, StringComparison.OrdinalIgnoreCase);
            }
            return false;
        }

        /// <summary>Si el sistema tiene activado el modo de firma de pruebas o de depuración, con el que se cargan
        /// controladores sin firmar. Se consulta como mucho cada diez minutos.</summary>
        private static DateTime _testSignAt = DateTime.MinValue;
        private static bool _testSign;

        [DllImport("ntdll.dll")]
        private static extern int NtQuerySystemInformation(int cls, ref CodeIntegrityInfo info, int len, out int ret);

        [StructLayout(LayoutKind.Sequential)]
        private struct CodeIntegrityInfo { public int Length; public int Options; }

        public static bool TestSigning()
        {
            if ((DateTime.UtcNow - _testSignAt).TotalMinutes < 10) return _testSign;
            // The time is stored before the query, so a failed query also waits ten minutes and
            // keeps the previous answer (false at first).
            _testSignAt = DateTime.UtcNow;
            try
            {
                var info = new CodeIntegrityInfo { Length = 8 };
                int ret;
                // Length and the size passed are both 8, the size of CodeIntegrityInfo.
                if (NtQuerySystemInformation(103, ref info, 8, out ret) == 0) // SystemCodeIntegrityInformation
                    _testSign = (info.Options & (0x02 | 0x80)) != 0;           // test sign / debug mode
            }
            catch { }
            return _testSign;
        }

        // The virtual environment itself gives a virtual machine away: the firmware reports the machine, a virtual
        // machine driver or the monitor's own guest device appears in the device list, and a sandbox leaves its own
        // dynamic link library loaded. Checked at most every thirty minutes.

        private static DateTime _vmAt = DateTime.MinValue;
        private static string _vm;
        private static readonly string[] VmVendors = { "vmware", "virtualbox", "innotek", "qemu", "bochs", "kvm", "xen",
            "parallels", "bhyve", "openstack", "amazon ec2", "google compute engine", "digitalocean", "hetzner", "vultr", "linode" };
        private static readonly string[] VmDrivers = { "vmhgfs", "vm3dmp", "vm3dmp_loader", "vmmouse", "vmusbmouse", "vboxguest",
            "vboxmouse", "vboxsf", "vboxwddm", "vboxvideo", "viostor", "vioscsi", "netkvm", "qxldod", "xenbus", "xenvbd", "xennet", "prl_fs", "prl_tg", "prl_eth5" };
        // Vendor of the guest hardware a virtual machine monitor presents to the machine.
        private static readonly string[] VmPciVendors = { "15AD", "80EE", "1AF4", "1B36", "1234", "1AB8", "5853" };
        private static readonly string[] VmAcpiNames = { "VMWARE", "VBOX", "BOCHS", "BXPC", "PRLS", "PARALLEL", "XEN", "VRTUAL", "MSFTVM", "QEMU" };
        private static readonly string[] SandboxDlls = { "SbieDll.dll", "cmdvrt32.dll", "cmdvrt64.dll" };

        public static string VirtualMachine()
        {
            if ((DateTime.UtcNow - _vmAt).TotalMinutes < 30) return _vm;
            _vmAt = DateTime.UtcNow;
            var found = new List<string>();
            // Firmware. A real board's manufacturer is never one of these.
            try
            {
                using (Microsoft.Win32.RegistryKey bios = Microsoft.Win32.RegistryKey.OpenBaseKey(
                    Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64)
                    .OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS"))
                {
                    if (bios != null)
                    {
                        foreach (string name in new[] { "SystemManufacturer", "SystemProductName", "SystemFamily",
                            "BIOSVendor", "BaseBoardManufacturer", "BaseBoardProduct" })
                        {
                            string v = Convert.ToString(bios.GetValue(name));
                            if (String.IsNullOrEmpty(v)) continue;
                            // The leading space makes "at > 0" true even for a match at the very
                            // start of the value. Only the character before the match is checked.
                            string text = " " + v.ToLowerInvariant();
                            foreach (string m in VmVendors)
                            {
                                // A word, not inside some other word that happens to contain it.
                                int at = text.IndexOf(m, StringComparison.Ordinal);
                                // One finding per registry value, even if several names match it.
                                if (at > 0 && !Char.IsLetterOrDigit(text[at - 1])) { found.Add(name + " = " + v.Trim()); break; }
                            }
                        }
                        // Hyper-V reports itself as a Microsoft virtual machine.
                        string maker = Convert.ToString(bios.GetValue("SystemManufacturer"));
                        string product = Convert.ToString(bios.GetValue("SystemProductName"));
                        if (maker.IndexOf("Microsoft", StringComparison.OrdinalIgnoreCase) >= 0 &&
                            product.IndexOf("Virtual Machine", StringComparison.OrdinalIgnoreCase) >= 0)
                            found.Add("Hyper-V: " + maker.Trim() + " / " + product.Trim());
                    }
                }
            }
            catch { }
            // Drivers, by name.
            foreach (string d in GuardNative.Drivers())
                if (Array.IndexOf(VmDrivers, d) >= 0) found.Add("driver " + d + ".sys");
            // Sandboxes load their hook library into every process they start, including this one.
            foreach (string dll in SandboxDlls)
                if (GetModuleHandle(dll) != IntPtr.Zero) found.Add("sandbox " + dll);
            // The device list of the machine itself: the monitors present their guest adapters over PCI.
            foreach (string d in VmPci()) found.Add("PCI " + d);
            string acpi = VmAcpi();
            if (acpi != null) found.Add(acpi);
            // All findings are joined into one string. The result is null when nothing was found,
            // and that is cached for thirty minutes as well.
            _vm = found.Count > 0 ? String.Join("; ", found.ToArray()) : null;
            return _vm;
        }

        // Up to three PCI devices whose vendor, or subsystem vendor, is a virtual machine monitor's.
        private static List<string> VmPci()
        {
            var found = new List<string>();
            try
            {
                int len;
                // The size is counted in characters. An error, an empty result or more than a
                // million characters gives up with no findings.
                if (CM_Get_Device_ID_List_Size(out len, "PCI", 0x100 | 0x1) != 0 || len <= 0 || len > 1024 * 1024) return found;
                char[] buf = new char[len];
                if (CM_Get_Device_ID_List("PCI", buf, len, 0x100 | 0x1) != 0) return found;
                // The list is a run of null-terminated ids, and RemoveEmptyEntries drops the final
                // empty terminator.
                foreach (string id in new string(buf).Split(new[] { '\0' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string upper = id.ToUpperInvariant();
                    // The vendor is matched either in VEN_ or as the subsystem vendor in SUBSYS_.
                    int si = upper.IndexOf("SUBSYS_", StringComparison.Ordinal);
                    // SUBSYS_ is followed by 8 hex digits, and the subsystem vendor is the last 4
                    // of them. In "SUBSYS_12345678" it is "5678".
                    string sub = si >= 0 && upper.Length >= si + 15 ? upper.Substring(si + 11, 4) : "";
                    foreach (string ven in VmPciVendors)
                    {
                        // The trailing "&" makes the vendor match the whole VEN_ field.
                        if (!upper.Contains("VEN_" + ven + "&") && sub != ven) continue;
                        string[] parts = id.Split('\\');
                        found.Add(parts.Length > 1 ? parts[1] : id);
                        break;
                    }
                    // The search stops after three matches.
                    if (found.Count >= 3) break;
                }
            }
            catch { }
            return found;
        }

        /// <summary>The OEM names in the firmware's ACPI tables, which virtual machine monitors fill in with their own.</summary>
        private static string VmAcpi()
        {
            try
            {
                const uint ACPI = 0x41435049; // 'ACPI'
                foreach (uint id in new uint[] { 0x50434146 /* FACP */, 0x54445344 /* DSDT */ })
                {
                    // The first call, with no buffer, returns the size the table needs.
                    uint n = GetSystemFirmwareTable(ACPI, id, null, 0);
                    // 36 bytes is the standard ACPI table header. Larger tables are capped at 4
                    // MiB.
                    if (n < 36 || n > 4 * 1024 * 1024) continue;
                    byte[] b = new byte[n];
                    if (GetSystemFirmwareTable(ACPI, id, b, n) < 36) continue;
                    string sig = System.Text.Encoding.ASCII.GetString(b, 0, 4);
                    // In the ACPI header, the OEM id is 6 bytes at offset 10 and the OEM table id
                    // is 8 bytes at offset 16.
                    string oem = System.Text.Encoding.ASCII.GetString(b, 10, 6);
                    string certify = System.Text.Encoding.ASCII.GetString(b, 16, 8);
                    string all = (oem + " " + certify).ToUpperInvariant();
                    foreach (string name in VmAcpiNames)
                        if (all.Contains(name)) return "ACPI " + sig + " " + oem.Trim() + " " + certify.Trim();
                }
            }
            catch { }
            return null;
        }

        [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
        private static extern int CM_Get_Device_ID_List_Size(out int len, string filter, int flags);
        [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
        private static extern int CM_Get_Device_ID_List(string filter, char[] buffer, int len, int flags);
        [DllImport("kernel32.dll")]
        private static extern uint GetSystemFirmwareTable(uint provider, uint id, byte[] buffer, uint size);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr GetModuleHandle(string name);

        /// <summary>Anything loaded into this process that is neither from Windows, nor from the launcher's data folder,
        /// nor an executable next to the program, and is not signed by who publishes it. Checked at most once a minute.</summary>
        private static DateTime _selfAt = DateTime.MinValue;
        private static string _selfForeign;

        public static string ForeignInSelf()
        {
            if ((DateTime.UtcNow - _selfAt).TotalSeconds < 60) return _selfForeign;
            _selfAt = DateTime.UtcNow;
            string foreign = null;
            try
            {
                // Executables in the program's own directory are skipped.
                string startup = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\') + "\\";
                string own = Program.DataDir.TrimEnd('\\') + "\\";
                using (Process me = Process.GetCurrentProcess())
                    foreach (ProcessModule m in me.Modules)
                    {
                        string path = m.FileName;
                        if (String.IsNullOrEmpty(path)) continue;
                        // No se comprueba la firma de cada imagen del sistema: son demasiados ficheros.
                        if (path.StartsWith(WinDir, StringComparison.OrdinalIgnoreCase)) continue;
                        if (path.StartsWith(own, StringComparison.OrdinalIgnoreCase)) continue;
                        // Only .exe files beside the program are skipped. Libraries there still
                        // need a signature.
                        if (path.StartsWith(startup, StringComparison.OrdinalIgnoreCase) &&
                            path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) continue;
                        // The first unsigned module is reported, and the result is cached for a
                        // minute, null included.
                        if (!GuardTrust.IsSigned(path)) { foreign = path; break; }
                    }
            }
            catch { }
            _selfForeign = foreign;
            return foreign;
        }
        // Undo the in-memory cache so a list that came down during a session takes
        // effect before the player tries again instead of after a restart.
        public static void ResetSignatureCache() { SigFiles.Clear(); }

        // El código del juego por proceso (pid y hora de inicio), y los cambios que el propio cliente ha declarado.
        private static readonly Dictionary<string, CodeBaseline> Baselines = new Dictionary<string, CodeBaseline>();
        private static readonly Dictionary<int, HashSet<string>> Vouched = new Dictionary<int, HashSet<string>>();
        private static readonly Dictionary<string, string> FileMd5 = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        private class CodeBaseline
        {
            public Dictionary<string, ulong[]> Chunks = new Dictionary<string, ulong[]>();
            public HashSet<string> Reported = new HashSet<string>();
            public HashSet<string> Waiting = new HashSet<string>();
        }

        private static string Where(ulong addr, List<GuardNative.Mod> mods)
        {
            foreach (GuardNative.Mod m in mods)
                if (addr >= m.Base && addr < m.Base + m.Size) return m.Name;
            return "memoria inyectada (0x" + addr.ToString("X") + ")";
        }
    
        // Base que guarda el cliente cuando fija un cambio de código que sí ha hecho él.
        public static void CodeVouch(int pid, string mod, string rva, string hash)
        {
            uint r; ulong h;
            // Only "exe" and "dll" are accepted, and both numbers must be valid hex. Anything else
            // is dropped silently.
            if ((mod != "exe" && mod != "dll") ||
                !uint.TryParse(rva, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out r) ||
                !ulong.TryParse(hash, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out h)) return;
            lock (Vouched)
            {
                HashSet<string> s;
                if (!Vouched.TryGetValue(pid, out s)) { s = new HashSet<string>(); Vouched[pid] = s; }
                // Como mucho 4096 tramos por proceso.
                if (s.Count < 4096) s.Add(mod + "|" + r.ToString("X") + "|" + h.ToString("X16"));
            }
        }

        private static bool IsVouched(int pid, bool exe, uint rva, ulong hash)
        {
            lock (Vouched)
                return Vouched.TryGetValue(pid, out var s) && s.Contains((exe ? "exe" : "dll") + "|" + rva.ToString("X") + "|" + hash.ToString("X16"));
        }

        /// <summary>El código ejecutable del juego y de main.dll, en tramos de 64 KiB. Un cambio que el cliente no ha
        /// declarado se anota al verse y solo se dice si sigue ahí la pasada siguiente.</summary>
        public static string ScanCode(int pid, IntPtr h, string clientDir, string gameExe)
        {
            // The baseline is keyed by pid and creation time, so a new process that reuses an old
            // pid starts with a fresh baseline instead of being compared with the old one.
            string key = pid + "|" + GuardNative.CreationTime(h);
            CodeBaseline b;
            // Each code baseline holds the hashes for each module and section, the locations
            // already reported, and the ones waiting for a second look.
            if (!Baselines.TryGetValue(key, out b)) { b = new CodeBaseline(); Baselines[key] = b; }
            foreach (GuardNative.Mod m in GuardNative.Modules(h))
            {
                if (m.Path == null || !m.Path.StartsWith(clientDir, StringComparison.OrdinalIgnoreCase)) continue;
                if (!m.Name.Equals(gameExe, StringComparison.OrdinalIgnoreCase) && !m.Name.Equals("main.dll", StringComparison.OrdinalIgnoreCase)) continue;
                byte[] head = GuardNative.Read(h, m.Base, 4096);
                if (head == null) continue;
                int pe = BitConverter.ToInt32(head, 60);
                // The PE header plus a little more must fit in the 4096 bytes read. Without this,
                // the section table walk could run off the buffer.
                if (pe <= 0 || pe + 256 > head.Length) continue;
                int ns = BitConverter.ToUInt16(head, pe + 6);
                int off = pe + 24 + BitConverter.ToUInt16(head, pe + 20);
                for (int i = 0; i < ns && off + 40 <= head.Length; i++, off += 40)
                {
                    // Only sections with the executable characteristic flag are hashed.
                    if ((BitConverter.ToUInt32(head, off + 36) & 0x20000000) == 0) continue; // ejecutable
                    uint rva = BitConverter.ToUInt32(head, off + 12);
                    uint sz = BitConverter.ToUInt32(head, off + 8);
                    if (sz == 0 || sz > 64 * 1024 * 1024) continue;
                    // The section is split into 64 KiB chunks, rounding up. A size of 0x15000
                    // (86016 bytes) gives 2 chunks, and the second reads 20480 bytes.
                    int chunks = (int)((sz + 65535) / 65536);
                    ulong[] now = new ulong[chunks];
                    for (int c = 0; c < chunks; c++)
                    {
                        int want = (int)Math.Min(65536, sz - (uint)(c * 65536));
                        byte[] d = GuardNative.Read(h, m.Base + rva + (ulong)c * 65536, want);
                        now[c] = d == null ? 0 : Fnv(d);
                    }
                    string sec = m.Name + "#" + i;
                    ulong[] was;
                    // The first time a section is seen, its hashes become the baseline and nothing
                    // is compared.
                    if (!b.Chunks.TryGetValue(sec, out was)) { b.Chunks[sec] = now; continue; }
                    bool exe = m.Name.Equals(gameExe, StringComparison.OrdinalIgnoreCase);
                    // If the section size changed between passes, only the chunks both passes have
                    // are compared.
                    for (int c = 0; c < Math.Min(chunks, was.Length); c++)
                    {
                        uint pos = rva + (uint)(c * 65536);
                        string where = m.Name + "+0x" + pos.ToString("X");
                        // A hash of 0 means the chunk could not be read. Either side being 0
                        // counts as "unknown", never as a change.
                        if (now[c] == was[c] || now[c] == 0 || was[c] == 0) { b.Waiting.Remove(where); continue; }
                        // A change the client declared with this exact position and hash is
                        // adopted as the new baseline without being reported.
                        if (IsVouched(pid, exe, pos, now[c])) { was[c] = now[c]; b.Waiting.Remove(where); continue; }
                        if (b.Waiting.Add(where)) continue; // primera vez visto: que cuente de nuevo
                        b.Waiting.Remove(where);
                        // The new hash becomes the baseline, so the same change is not counted
                        // twice. Reported also limits each location to one report for each process
                        // instance.
                        was[c] = now[c];
                        if (b.Reported.Add(where)) return "Código del juego modificado en memoria (" + where + ")";
                    }
                }
            }
            return null;
        }

        public static void ForgetGame(int pid)
        {
            var drop = new List<string>();
            // The prefix includes "|", so forgetting pid 12 never drops the baselines of pid 123.
            foreach (string k in Baselines.Keys) if (k.StartsWith(pid + "|")) drop.Add(k);
            foreach (string k in drop) Baselines.Remove(k);
            lock (Vouched) Vouched.Remove(pid);
        }

        private static ulong Fnv(byte[] d)
        {
            // FNV-1a, 64 bit: xor the byte first, then multiply by the prime. The multiplication
            // is meant to wrap around.
            ulong x = 14695981039346656037;
            foreach (byte c in d) { x = (x ^ c) * 1099511628211; }
            return x;
        }

        /// <summary>Compara los ficheros del cliente con el MD5 esperado. Solo mira los que sabemos que hay que comparar.</summary>
        public static string ScanFiles(GuardRules r, string clientDir)
        {
            foreach (string rel in r.Integrity)
            {
                string want;
                // Files without an expected hash are never compared.
                if (!Expected.TryGetValue(rel, out want) || string.IsNullOrEmpty(want)) continue;
                string path = Paths.Combine(clientDir, rel);
                try
                {
                    // A missing file is reported at once, before any others are checked.
                    if (!File.Exists(path)) return "Falta el archivo " + rel;
                    var fi = new FileInfo(path);
                    string key = path + "|" + fi.Length + "|" + fi.LastWriteTimeUtc.Ticks;
                    string got;
                    // The hash is cached by path, length and write time, so an unchanged file is
                    // hashed only once.
                    if (!FileMd5.TryGetValue(key, out got)) { got = Hash.Md5File(path); FileMd5[key] = got; }
                    // Hex hashes are compared ignoring case.
                    if (!got.Equals(want, StringComparison.OrdinalIgnoreCase))
                        return "Archivo del juego modificado: " + rel;
                }
                catch { }
            }
            return null;
        }
    }
}
