using System;
using System.Collections.Generic;
using System.IO;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace MuLauncher
{
    /// <summary>Win32 memory / kernel helpers.</summary>
    internal static class GuardNative
    {
        public const int PROCESS_QUERY_INFORMATION         = 0x0400;
        public const int PROCESS_VM_READ                   = 0x0010;
        public const int PROCESS_VM_WRITE                  = 0x0020;
        public const int PROCESS_VM_OPERATION              = 0x0008;
        public const int PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern IntPtr OpenProcess(int access, bool inherit, int pid);
        [DllImport("kernel32.dll")]
        public static extern bool CloseHandle(IntPtr h);
        [DllImport("kernel32.dll")]
        public static extern IntPtr GetCurrentProcess();
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool ReadProcessMemory(IntPtr h, IntPtr addr, [Out] byte[] buf, int size, out IntPtr read);

        [DllImport("kernel32.dll")]
        public static extern bool IsWow64Process(IntPtr h, out bool wow64);
        [DllImport("kernel32.dll")]
        public static extern bool IsDebuggerPresent();
        [DllImport("kernel32.dll")]
        public static extern bool CheckRemoteDebuggerPresent(IntPtr h, ref bool present);
        [DllImport("kernel32.dll")]
        public static extern bool GetProcessTimes(IntPtr h, out long creation, out long exit, out long kernel, out long user);

        [DllImport("psapi.dll", SetLastError = true)]
        public static extern bool EnumProcessModulesEx(IntPtr h, [Out] IntPtr[] mods, int cb, out int needed, int filter);
        [DllImport("psapi.dll", CharSet = CharSet.Unicode)]
        public static extern int GetModuleBaseName(IntPtr h, IntPtr mod, StringBuilder sb, int size);
        [DllImport("psapi.dll", CharSet = CharSet.Unicode)]
        public static extern int GetModuleFileNameEx(IntPtr h, IntPtr mod, StringBuilder sb, int size);
        [DllImport("psapi.dll")]
        public static extern bool GetModuleInformation(IntPtr h, IntPtr mod, out MODULEINFO info, int cb);
        [DllImport("psapi.dll")]
        public static extern bool EnumDeviceDrivers([Out] IntPtr[] addrs, int cb, out int needed);
        [DllImport("psapi.dll", CharSet = CharSet.Unicode)]
        public static extern int GetDeviceDriverBaseName(IntPtr addr, StringBuilder sb, int size);

        [DllImport("ntdll.dll")]
        public static extern int NtQuerySystemInformation(int cls, IntPtr buf, int len, out int ret);

        [DllImport("kernel32.dll")]
        public static extern uint GetSystemFirmwareTable(uint provider, uint id, [Out] byte[] buf, uint size);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        public static extern bool GetVolumeInformation(string root, StringBuilder name, int nameSize,
            out uint serial, out uint maxLen, out uint flags, StringBuilder fs, int fsSize);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr h, int access, out IntPtr token);
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool LookupPrivilegeValue(string sys, string name, out long luid);
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool AdjustTokenPrivileges(IntPtr token, bool disableAll, ref TOKEN_PRIVILEGES state, int len, IntPtr prev, IntPtr retLen);
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern SafeFileHandle CreateFile(string name, uint access, uint share, IntPtr sec, uint disposition, uint flags, IntPtr template);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool DeviceIoControl(SafeFileHandle h, uint code, byte[] inBuf, int inSize, byte[] outBuf, int outSize, out int returned, IntPtr overlapped);

        public struct MODULEINFO
        {
            public IntPtr lpBaseOfDll;
            public uint SizeOfImage;
            public IntPtr EntryPoint;
        }

        public struct HandleEntry
        {
            public ulong Object;
            public int Pid;
            public ulong Handle;
            public uint Access;
            public int Type;
        }

        /// <summary>Token counts always use this width in TOKEN_PRIVILEGES (Count is DWORD then LUID).</summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        private struct TOKEN_PRIVILEGES
        {
            public int Count;
            public long Luid;
            public int Attributes;
        }

        /// <summary>Enable SeDebugPrivilege on our own token so OpenProcess can succeed for elevated games.</summary>
        public static bool EnableDebugPrivilege()
        {
            IntPtr token;
            const int TOKEN_ADJUST_PRIVILEGES = 0x0020;
            const int TOKEN_QUERY = 0x0008;
            if (!OpenProcessToken(GetCurrentProcess(), TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY, out token)) return false;
            try
            {
                long luid;
                if (!LookupPrivilegeValue(null, "SeDebugPrivilege", out luid)) return false;
                TOKEN_PRIVILEGES tp;
                tp.Count = 1;
                tp.Luid = luid;
                tp.Attributes = 0x00000002; // SE_PRIVILEGE_ENABLED
                return AdjustTokenPrivileges(token, false, ref tp, 0, IntPtr.Zero, IntPtr.Zero)
                    && Marshal.GetLastWin32Error() == 0;
            }
            finally { CloseHandle(token); }
        }

        public static byte[] Read(IntPtr h, ulong addr, int len)
        {
            if (len <= 0) return null;
            var buf = new byte[len];
            IntPtr read;
            if (!ReadProcessMemory(h, new IntPtr((long)addr), buf, len, out read)) return null;
            if (read.ToInt64() != len) return null;
            return buf;
        }

        public static bool IsWow64(IntPtr h)
        {
            bool wow;
            return Environment.Is64BitOperatingSystem && IsWow64Process(h, out wow) && wow;
        }

        public class Mod
        {
            public string Name;
            public string Path;
            public ulong Base;
            public uint Size;
        }

        public static List<Mod> Modules(IntPtr h)
        {
            var list = new List<Mod>();
            bool wow = IsWow64(h);
            // For a 32-bit target from a 64-bit host we need LIST_MODULES_32BIT,
            // otherwise the 32-bit modules of the target are not enumerated.
            int filter = wow ? 0x01 /* 32bit */
                : Environment.Is64BitProcess ? 0x02 /* 64bit */ : 0x03;
            // GetModuleFileNameEx returns the System32 path for a WOW64 target;
            // it is mapped to SysWOW64, the folder the target actually loaded from.
            string sysDir  = Environment.GetFolderPath(Environment.SpecialFolder.System).TrimEnd('\\') + "\\";
            string syswow  = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "SysWOW64") + "\\";
            IntPtr[] mods = new IntPtr[2048];
            int needed;
            if (!EnumProcessModulesEx(h, mods, mods.Length * IntPtr.Size, out needed, filter)) return list;
            int count = Math.Min(mods.Length, needed / IntPtr.Size);
            StringBuilder sb = new StringBuilder(1024);
            for (int i = 0; i < count; i++)
            {
                var m = new Mod { Base = (ulong)mods[i].ToInt64() };
                sb.Length = 0;
                if (GetModuleBaseName(h, mods[i], sb, sb.Capacity) > 0) m.Name = sb.ToString();
                sb.Length = 0;
                if (GetModuleFileNameEx(h, mods[i], sb, sb.Capacity) > 0) m.Path = sb.ToString();
                if (wow && Environment.Is64BitProcess && m.Path != null
                    && m.Path.StartsWith(sysDir, StringComparison.OrdinalIgnoreCase))
                    m.Path = syswow + m.Path.Substring(sysDir.Length);
                MODULEINFO info;
                if (GetModuleInformation(h, mods[i], out info, Marshal.SizeOf(typeof(MODULEINFO)))) m.Size = info.SizeOfImage;
                if (m.Name != null) list.Add(m);
            }
            return list;
        }

        public static long CreationTime(IntPtr h)
        {
            long c, e, k, u;
            return GetProcessTimes(h, out c, out e, out k, out u) ? c : 0;
        }

        /// <summary>Snapshot of every open handle on the system. Needs elevation to see other processes.</summary>
        public static List<HandleEntry> SystemHandles()
        {
            var list = new List<HandleEntry>();
            const int SystemExtendedHandleInformation = 64;
            int size = 0x100000;
            for (int attempt = 0; attempt < 8; attempt++)
            {
                IntPtr buf = Marshal.AllocHGlobal(size);
                try
                {
                    int ret;
                    int status = NtQuerySystemInformation(SystemExtendedHandleInformation, buf, size, out ret);
                    if (status == unchecked((int)0xC0000004))
                    {
                        Marshal.FreeHGlobal(buf); buf = IntPtr.Zero;
                        size = Math.Max(size * 2, ret + 0x10000);
                        continue;
                    }
                    if (status != 0) return list;

                    int width = IntPtr.Size;
                    long n = width == 8 ? Marshal.ReadInt64(buf) : Marshal.ReadInt32(buf);
                    int entry = width == 8 ? 40 : 28;
                    int off = width * 2; // skip HandleCount (+pad)
                    for (long i = 0; i < n; i++)
                    {
                        if (off + entry > size) break;
                        HandleEntry e = new HandleEntry();
                        if (width == 8)
                        {
                            e.Object = (ulong)Marshal.ReadInt64(buf, off);
                            e.Pid    = (int)Marshal.ReadInt64(buf, off + 8);
                            e.Handle = (ulong)Marshal.ReadInt64(buf, off + 16);
                            e.Access = (uint)Marshal.ReadInt32(buf, off + 24);
                            // ObjectTypeIndex follows CreatorBackTraceIndex at 28.
                            e.Type   = (ushort)Marshal.ReadInt16(buf, off + 30);
                        }
                        else
                        {
                            e.Object = (uint)Marshal.ReadInt32(buf, off);
                            e.Pid    = Marshal.ReadInt32(buf, off + 4);
                            e.Handle = (uint)Marshal.ReadInt32(buf, off + 8);
                            e.Access = (uint)Marshal.ReadInt32(buf, off + 12);
                            e.Type   = (ushort)Marshal.ReadInt16(buf, off + 18);
                        }
                        list.Add(e);
                        off += entry;
                    }
                    return list;
                }
                catch { return list; }
                finally { if (buf != IntPtr.Zero) Marshal.FreeHGlobal(buf); }
            }
            return list;
        }

        /// <summary>Kernel driver base names (without path), e.g. "ntfs", "iqvw64e".</summary>
        public static List<string> Drivers()
        {
            var names = new List<string>();
            try
            {
                IntPtr[] addrs = new IntPtr[4096];
                int needed;
                if (!EnumDeviceDrivers(addrs, addrs.Length * IntPtr.Size, out needed)) return names;
                int count = Math.Min(addrs.Length, needed / IntPtr.Size);
                StringBuilder sb = new StringBuilder(260);
                int empty = 0;
                for (int i = 0; i < count; i++)
                {
                    // NULL addresses are skipped; the walk only counts as failed
                    // if *most* slots are NULL.
                    if (addrs[i] == IntPtr.Zero) { empty++; continue; }
                    sb.Length = 0;
                    if (GetDeviceDriverBaseName(addrs[i], sb, sb.Capacity) <= 0) continue;
                    string n = sb.ToString().ToLowerInvariant();
                    if (n.EndsWith(".sys")) n = n.Substring(0, n.Length - 4);
                    names.Add(n);
                }
                if (empty > count / 2) names.Clear(); // walk was broken; don't pretend we have data
            }
            catch { }
            return names;
        }

        /// <summary>Values that SMBIOS vendors leave or scrub instead of a real serial.</summary>
        private static readonly string[] JunkIds = {
            "", "0", "none", "n/a", "na", "null", "default string",
            "to be filled by o.e.m.", "to be filled by oem", "not applicable", "not specified",
            "system serial number", "base board serial number", "invalid", "123456789", "1234567890",
            "0123456789", "oem", "o.e.m."
        };

        private static bool Junk(string v)
        {
            if (v == null) return true;
            string t = v.Trim().ToLowerInvariant();
            if (Array.IndexOf(JunkIds, t) >= 0) return true;
            // Values made only of zeros, 'f', dashes or spaces are placeholders too.
            foreach (char c in t) if (c != '0' && c != 'f' && c != '-' && c != ' ') return false;
            return true;
        }

        /// <summary>Per-machine id from firmware tables + system volume serial.</summary>
        public static string HardwareId()
        {
            var parts = new StringBuilder();
            try
            {
                // 'RSMB' firmware table: SMBIOS structures. Type 1 = system info (UUID),
                // type 2 = baseboard (serial string).
                const uint provider = 0x52534D42;
                uint sz = GetSystemFirmwareTable(provider, 0, null, 0);
                if (sz > 8)
                {
                    byte[] tbl = new byte[sz];
                    GetSystemFirmwareTable(provider, 0, tbl, sz);
                    int len = BitConverter.ToInt32(tbl, 4);
                    int i = 8, end = Math.Min(tbl.Length, 8 + len);
                    while (i + 4 <= end)
                    {
                        int type = tbl[i], slen = tbl[i + 1];
                        if (slen < 4) break;
                        int strings = i + slen;
                        int p = strings;
                        while (p + 1 < end && (tbl[p] != 0 || tbl[p + 1] != 0)) p++;
                        List<string> strs = new List<string>();
                        if (p > strings)
                            foreach (string s in Encoding.ASCII.GetString(tbl, strings, p - strings).Split('\0'))
                                if (s.Length > 0) strs.Add(s);
                        p += 2; // skip double-NUL terminator
                        if (type == 1 && slen >= 0x18)
                            parts.Append(BitConverter.ToString(tbl, i + 8, 16)).Append('|');
                        else if (type == 2 && slen > 7)
                        {
                            int s = tbl[i + 7];
                            if (s > 0 && s <= strs.Count) parts.Append(strs[s - 1].Trim()).Append('|');
                        }
                        else if (type == 127) break;
                        i = p;
                    }
                }
            }
            catch { }

            try
            {
                string root = Path.GetPathRoot(Environment.SystemDirectory);
                uint serial, maxLen, flags;
                if (GetVolumeInformation(root, null, 0, out serial, out maxLen, out flags, null, 0))
                    parts.Append(serial.ToString("X8"));
            }
            catch { }

            return parts.Length == 0 ? "" : Hash.Md5String(parts.ToString()).Substring(0, 16).ToUpperInvariant();
        }

        static void SmbiosIds(out string uuid, out string board)
        {
            uuid = null; board = null;
            const uint provider = 0x52534D42;                   // 'RSMB'
            uint sz = GetSystemFirmwareTable(provider, 0, null, 0);
            if (sz <= 8) return;
            byte[] tbl = new byte[sz];
            GetSystemFirmwareTable(provider, 0, tbl, sz);
            int len = BitConverter.ToInt32(tbl, 4);
            int i = 8, end = Math.Min(tbl.Length, 8 + len);
            while (i + 4 <= end)
            {
                int type = tbl[i], slen = tbl[i + 1];
                if (slen < 4) return;
                int strings = i + slen;
                int p = strings;
                while (p + 1 < end && (tbl[p] != 0 || tbl[p + 1] != 0)) p++;
                List<string> strs = new List<string>();
                if (p > strings)
                    foreach (string s in Encoding.ASCII.GetString(tbl, strings, p - strings).Split('\0'))
                        if (s.Length > 0) strs.Add(s);
                p += 2;                                          // skip the double-NUL

                // Type 1 = system information: the UUID is a 16-byte block at offset 8.
                if (type == 1 && slen >= 0x18 && uuid == null)
                {
                    uuid = BitConverter.ToString(tbl, i + 8, 16);
                }
                else if (type == 2 && slen > 7 && board == null)
                {
                    int s = tbl[i + 7];                          // index into the string set
                    if (s > 0 && s <= strs.Count) board = strs[s - 1].Trim();
                }
                else if (type == 127) return;
                i = p;
            }
        }

        /// <summary>
        /// Serial of the disk that holds the system volume, read from the
        /// STORAGE_DEVICE_DESCRIPTOR returned by IOCTL_STORAGE_QUERY_PROPERTY.
        /// </summary>
        static string SystemDiskSerial()
        {
            string sysDrive = Path.GetPathRoot(Environment.SystemDirectory).TrimEnd('\\');   // "C:"

            // Map the drive letter to its physical-drive number.
            int diskNumber;
            using (SafeFileHandle vol = CreateFile("\\\\.\\" + sysDrive, 0, 3, IntPtr.Zero, 3, 0, IntPtr.Zero))
            {
                if (vol.IsInvalid) return null;
                byte[] vbuf = new byte[12];
                int vret;
                if (!DeviceIoControl(vol, 0x002D1080, null, 0, vbuf, vbuf.Length, out vret, IntPtr.Zero) || vret < 8)
                    return null;
                diskNumber = BitConverter.ToInt32(vbuf, 4);
            }

            using (SafeFileHandle disk = CreateFile("\\\\.\\PhysicalDrive" + diskNumber, 0, 3, IntPtr.Zero, 3, 0, IntPtr.Zero))
            {
                if (disk.IsInvalid) return null;

                byte[] q = new byte[12];                               // PropertyStandardQuery / StorageDeviceProperty
                byte[] buf = new byte[1024];
                int ret;
                if (!DeviceIoControl(disk, 0x002D1400, q, q.Length, buf, buf.Length, out ret, IntPtr.Zero) || ret < 28)
                    return null;
                int ser = BitConverter.ToInt32(buf, 24);
                if (ser <= 0 || ser >= ret) return null;
                int e = ser;
                while (e < ret && buf[e] != 0) e++;
                return Encoding.ASCII.GetString(buf, ser, e - ser).Trim();
            }
        }

        /// <summary>
        /// MAC addresses of physical adapters, sorted, at most three. Virtual, VPN and
        /// tunnel adapters, zero addresses and locally administered addresses are skipped.
        /// </summary>
        static List<string> PhysicalMacs()
        {
            var macs = new List<string>();
            string[] virt = { "virtual", "vmware", "virtualbox", "hyper-v", "vpn", "tap-",
                              "tunnel", "bluetooth", "loopback", "pseudo", "miniport",
                              "wireguard", "zerotier", "hamachi", "npcap", "radmin" };
            foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (ni.NetworkInterfaceType != NetworkInterfaceType.Ethernet
                    && ni.NetworkInterfaceType != NetworkInterfaceType.Wireless80211
                    && ni.NetworkInterfaceType != NetworkInterfaceType.GigabitEthernet) continue;
                string desc = (ni.Description + " " + ni.Name).ToLowerInvariant();
                bool isVirt = false;
                foreach (string v in virt) if (desc.Contains(v)) { isVirt = true; break; }
                if (isVirt) continue;
                byte[] b = ni.GetPhysicalAddress().GetAddressBytes();
                if (b.Length != 6) continue;
                bool zero = true;
                foreach (byte x in b) if (x != 0) { zero = false; break; }
                if (zero) continue;
                if ((b[0] & 0x02) != 0) continue;                    // locally administered = not a real OUI
                string m = BitConverter.ToString(b);
                if (!macs.Contains(m)) macs.Add(m);
            }
            macs.Sort(StringComparer.Ordinal);
            if (macs.Count > 3) macs.RemoveRange(3, macs.Count - 3);
            return macs;
        }

        /// <summary>
        /// Stable hardware parts, each one hashed under its own kind and with the
        /// value trimmed and upper-cased first, so a padded or re-cased read of the
        /// same serial produces the same element.
        /// </summary>
        public static List<string> HardwareParts()
        {
            var parts = new List<string>();
            try
            {
                string uuid, board;
                SmbiosIds(out uuid, out board);
                AddPart(parts, "uuid", uuid);
                AddPart(parts, "board", board);
            }
            catch { }
            try
            {
                AddPart(parts, "disk", SystemDiskSerial());
            }
            catch { }
            try
            {
                foreach (string mac in PhysicalMacs()) AddPart(parts, "mac", mac);
            }
            catch { }
            try
            {
                string root = Path.GetPathRoot(Environment.SystemDirectory);
                uint serial, maxLen, flags;
                if (GetVolumeInformation(root, null, 0, out serial, out maxLen, out flags, null, 0))
                    AddPart(parts, "vol", serial.ToString("X8"));
            }
            catch { }

            // Machine GUID from the registry.
            try
            {
                using (RegistryKey k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                        .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                    if (k != null)
                        AddPart(parts, "guid", Convert.ToString(k.GetValue("MachineGuid")));
            }
            catch { }
            return parts;
        }

        static void AddPart(List<string> parts, string kind, string value)
        {
            if (Junk(value)) return;
            string p = kind + ":" + Hash.Md5String("momhw|" + kind + "|" + value.Trim().ToUpperInvariant()).Substring(0, 16).ToLowerInvariant();
            if (!parts.Contains(p)) parts.Add(p);
        }
    }
}
