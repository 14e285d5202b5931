/*
 * Reads a PE image file into memory and answers questions about it at file offsets: section
 * layout, exported function addresses and forwarders, import address table slots, base-relocation
 * coverage and raw bytes at an RVA. Load keeps one instance per path, including null for files
 * that failed, so the disk is read once per path. Parse decodes only headers and the section
 * table; exports and relocations are decoded lazily on first use, and every RVA lookup goes
 * through RvaToOffset.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace MuLauncher
{
    internal class PeFile
    {
        public byte[] Data;
        public bool Is64;
        public uint ExportRva;
        public uint ExportSize;

        Dictionary<string, uint> _exports;
        Dictionary<string, string> _forwarders;
        HashSet<uint> _relocs;
        /// <summary>
        /// _nt is the file offset of the "PE" signature, _opt of the optional header and _dirs of
        /// the data directory array.
        /// </summary>
        int _nt;
        int _opt;
        int _dirs;

        // Cada sección: dirección virtual, tamaño virtual, posición en el archivo, tamaño en el archivo, atributos.
        readonly List<uint[]> _sections = new List<uint[]>();
        public List<uint[]> Sections { get { return _sections; } }

        /// <summary>
        /// Entries are never removed; a failed load is stored as null, so that path is not retried.
        /// </summary>
        static readonly Dictionary<string, PeFile> Cache = new Dictionary<string, PeFile>(StringComparer.OrdinalIgnoreCase);

        public static PeFile Load(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            lock (Cache)
            {
                PeFile pe;
                if (Cache.TryGetValue(path, out pe)) return pe;
                try
                {
                    pe = new PeFile();
                    pe.Data = File.ReadAllBytes(path);
                    pe.Parse();
                }
                catch { pe = null; }
                Cache[path] = pe;
                return pe;
            }
        }

        /// <summary>
        /// BitConverter reads in machine byte order, which matches PE's little-endian layout on x86
        /// and x64; an offset past the end throws, and Load catches such throws during Parse.
        /// </summary>
        uint U32(int o) { return BitConverter.ToUInt32(Data, o); }
        ushort U16(int o) { return BitConverter.ToUInt16(Data, o); }

        void Parse()
        {
            // The offset of the PE signature is stored at 0x3C of the DOS header; 0x4550 is
            // "PE\0\0" read little-endian.
            _nt = (int)U32(0x3C);
            if (U32(_nt) != 0x4550) throw new InvalidDataException("no es PE");
            // NumberOfSections is at +6 and SizeOfOptionalHeader at +20; the optional header
            // follows the 4-byte signature and 20-byte file header.
            int count = U16(_nt + 6);
            int optSize = U16(_nt + 20);
            _opt = _nt + 24;
            // Magic 0x20B marks PE32+, whose data directories start at 112 instead of 96; the
            // export directory is entry 0.
            Is64 = U16(_opt) == 0x20B;
            _dirs = _opt + (Is64 ? 112 : 96);
            ExportRva = U32(_dirs);
            ExportSize = U32(_dirs + 4);
            // Section headers are 40 bytes: VirtualSize +8, VirtualAddress +12, SizeOfRawData +16,
            // PointerToRawData +20, Characteristics +36.
            int s = _opt + optSize;
            for (int i = 0; i < count; i++, s += 40)
                _sections.Add(new uint[] { U32(s + 12), U32(s + 8), U32(s + 20), U32(s + 16), U32(s + 36) });
        }

        /// <summary>
        /// Finds the section whose span, the larger of its virtual and raw size, holds rva. For a
        /// section at 0x1000 with raw data at 0x400 of size 0x200, rva 0x1050 gives 0x450, while
        /// rva 0x1300 inside a 0x400 virtual size gives -1 because it lies in the zero-filled tail.
        /// </summary>
        public int RvaToOffset(uint rva)
        {
            foreach (uint[] sec in _sections)
            {
                uint size = Math.Max(sec[1], sec[3]);
                if (rva >= sec[0] && rva < sec[0] + size)
                {
                    long off = (long)sec[2] + (rva - sec[0]);
                    return rva - sec[0] < sec[3] && off < Data.Length ? (int)off : -1;
                }
            }
            // Las cabeceras no están en ninguna sección.
            if (rva < 0x1000 && rva < Data.Length) return (int)rva;
            return -1;
        }

        /// <summary>
        /// Reads ASCII up to a NUL or the end of the file; null when rva is unmapped.
        /// </summary>
        string CString(uint rva)
        {
            int start = RvaToOffset(rva);
            if (start < 0) return null;
            int end = start;
            while (end < Data.Length && Data[end] != 0) end++;
            return Encoding.ASCII.GetString(Data, start, end - start);
        }

        /// <summary>
        /// Both dictionaries exist before any early return, so Export works on files without
        /// exports. The directory holds NumberOfNames at +24 and the function, name and ordinal
        /// table RVAs at +28, +32 and +36; a name's ordinal indexes the function table.
        /// </summary>
        void LoadExports()
        {
            _exports = new Dictionary<string, uint>(StringComparer.Ordinal);
            _forwarders = new Dictionary<string, string>(StringComparer.Ordinal);
            if (ExportRva == 0) return;
            int dir = RvaToOffset(ExportRva);
            if (dir < 0) return;
            uint names = U32(dir + 24);
            int funcs = RvaToOffset(U32(dir + 28));
            int nameTable = RvaToOffset(U32(dir + 32));
            int ordinals = RvaToOffset(U32(dir + 36));
            if (funcs < 0 || nameTable < 0 || ordinals < 0) return;
            for (uint i = 0; i < names; i++)
            {
                string name = CString(U32(nameTable + (int)i * 4));
                if (name == null) continue;
                ushort ord = U16(ordinals + (int)i * 2);
                uint target = U32(funcs + ord * 4);
                // Una dirección dentro del propio directorio de exportaciones es un reenvío a otra DLL.
                if (target >= ExportRva && target < ExportRva + ExportSize)
                    _forwarders[name] = CString(target);
                else
                    _exports[name] = target;
            }
        }

        /// <summary>
        /// Returns the export's RVA, or 0 with forwarder set to the forward string when forwarded,
        /// or 0 and null when absent.
        /// </summary>
        public uint Export(string name, out string forwarder)
        {
            if (_exports == null) LoadExports();
            forwarder = null;
            uint rva;
            if (_exports.TryGetValue(name, out rva)) return rva;
            _forwarders.TryGetValue(name, out forwarder);
            return 0;
        }

        /// <summary>
        /// Relocations come from data directory entry 5 and are collected once; only types 3
        /// (32-bit) and 10 (64-bit) are kept. A fixup starting up to a pointer width minus one
        /// before rva still overlaps, so the scan starts there: for 32-bit, rva 0x2000 with len 2
        /// tests 0x1FFD to 0x2001.
        /// </summary>
        public bool IsRelocated(uint rva, int len)
        {
            if (_relocs == null)
            {
                _relocs = new HashSet<uint>();
                try
                {
                    uint relRva = U32(_dirs + 40);
                    uint relSize = U32(_dirs + 44);
                    int pos = RvaToOffset(relRva);
                    int end = pos + (int)relSize;
                    while (pos >= 0 && pos + 8 <= end && pos + 8 <= Data.Length)
                    {
                        uint page = U32(pos);
                        uint block = U32(pos + 4);
                        // A block size under 8 cannot hold its own header and ends the walk.
                        if (block < 8) break;
                        for (int i = 8; i + 2 <= block; i += 2)
                        {
                            ushort entry = U16(pos + i);
                            int type = entry >> 12;
                            if (type == 3 || type == 10) _relocs.Add(page + (entry & 0xFFFu));
                        }
                        pos += (int)block;
                    }
                }
                catch { }
            }
            int ptr = Is64 ? 8 : 4;
            uint first = rva >= (uint)ptr ? rva - (uint)ptr + 1 : 0;
            for (uint o = first; o < rva + len; o++)
                if (_relocs.Contains(o)) return true;
            return false;
        }

        public Dictionary<string, uint> ImportSlots(ICollection<string> wanted)
        {
            return ImportSlots(wanted, false);
        }

        public Dictionary<string, uint> ImportSlotsAll()
        {
            return ImportSlots(null, true);
        }

        // Nombre de función importada → RVA de su casilla en la tabla de direcciones.
        Dictionary<string, uint> ImportSlots(ICollection<string> wanted, bool all)
        {
            var slots = new Dictionary<string, uint>(StringComparer.Ordinal);
            try
            {
                int desc = RvaToOffset(U32(_dirs + 8));
                if (desc < 0) return slots;
                int ptr = Is64 ? 8 : 4;
                for (; desc + 20 <= Data.Length; desc += 20)
                {
                    uint lookup = U32(desc);
                    uint iat = U32(desc + 16);
                    if (lookup == 0 && iat == 0) break;
                    int thunks = RvaToOffset(lookup != 0 ? lookup : iat);
                    if (thunks < 0) continue;
                    for (int i = 0; thunks + (i + 1) * ptr <= Data.Length && i < 4096; i++)
                    {
                        ulong v = Is64 ? BitConverter.ToUInt64(Data, thunks + i * ptr) : U32(thunks + i * ptr);
                        if (v == 0) break;
                        bool byOrdinal = Is64 ? (v & 0x8000000000000000UL) != 0 : (v & 0x80000000UL) != 0;
                        if (byOrdinal) continue;
                        string name = CString((uint)v + 2);
                        if (name == null) continue;
                        if ((all || wanted.Contains(name)) && !slots.ContainsKey(name))
                            slots[name] = iat + (uint)(i * ptr);
                    }
                }
            }
            catch { }
            return slots;
        }

        /// <summary>
        /// Returns a copy of len bytes from the file image, or null when rva is unmapped or the
        /// range runs past the file's end.
        /// </summary>
        public byte[] BytesAt(uint rva, int len)
        {
            int off = RvaToOffset(rva);
            if (off < 0 || off + len > Data.Length) return null;
            byte[] b = new byte[len];
            Buffer.BlockCopy(Data, off, b, 0, len);
            return b;
        }
    }
}
