using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace MuLauncher
{
    /// <summary>Firma Authenticode y MD5 de los archivos que ve el guardián, guardados por ruta, tamaño y fecha.</summary>
    internal static class GuardTrust
    {
        private static readonly object Sync = new object();
        private static readonly Dictionary<string, bool> Signed = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, string> Md5s = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, string> Signers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, string> Catalogs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);   // archivo sin firma propia -> su catálogo

        private static string Key(string path)
        {
            FileInfo fi = new FileInfo(path);
            if (!fi.Exists) return null;
            return path + "|" + fi.Length + "|" + fi.LastWriteTimeUtc.Ticks;
        }

        /// <summary>La firma Authenticode del archivo (propia o en un catálogo del sistema) es válida (WinVerifyTrust, sin interfaz). false ante cualquier fallo.</summary>
        public static bool IsSigned(string path)
        {
            try
            {
                if (string.IsNullOrEmpty(path)) return false;
                string key = Key(path);
                if (key == null) return false;
                bool ok;
                lock (Sync) if (Signed.TryGetValue(key, out ok)) return ok;
                ok = Verify(path) || VerifyCatalog(path);
                lock (Sync) { if (Signed.Count > 5000) Signed.Clear(); Signed[key] = ok; }
                return ok;
            }
            catch { return false; }
        }

        /// <summary>El MD5 del archivo está en la lista.</summary>
        public static bool Md5Listed(HashSet<string> set, string path)
        {
            if (path == null || set == null || set.Count == 0) return false;
            string md5 = Md5(path);
            return md5 != null && set.Contains(md5);
        }

        /// <summary>Lo que acompaña a una detección: " [MD5 …, firmado por …]" o " [MD5 …, sin firma]".</summary>
        public static string Proof(string path)
        {
            if (path == null) return "";
            string md5 = Md5(path) ?? "?";
            string who = Signer(path);
            return " [MD5 " + md5 + ", " + (who != null ? "firmado por " + who : "sin firma") + "]";
        }

        /// <summary>Nombre de quien firma el archivo, o null si no tiene una firma válida.</summary>
        public static string Signer(string path)
        {
            try
            {
                if (!IsSigned(path)) return null;
                string key = Key(path);
                string who;
                lock (Sync) if (Signers.TryGetValue(key, out who)) return who;
                string cat;
                lock (Sync) Catalogs.TryGetValue(key, out cat);
                X509Certificate2 cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(cat ?? path));
                who = cert.GetNameInfo(X509NameType.SimpleName, false);
                lock (Sync) { if (Signers.Count > 5000) Signers.Clear(); Signers[key] = who; }
                return who;
            }
            catch { return null; }
        }

        private static string Md5(string path)
        {
            try
            {
                string key = Key(path);
                if (key == null) return null;
                string md5;
                lock (Sync) if (Md5s.TryGetValue(key, out md5)) return md5;
                md5 = Hash.Md5File(path);
                lock (Sync) { if (Md5s.Count > 5000) Md5s.Clear(); Md5s[key] = md5; }
                return md5;
            }
            catch { return null; }
        }

        private static bool Verify(string path)
        {
            WINTRUST_FILE_INFO file = new WINTRUST_FILE_INFO();
            file.cbStruct = Marshal.SizeOf(typeof(WINTRUST_FILE_INFO));
            file.pcwszFilePath = path;
            IntPtr pFile = Marshal.AllocHGlobal(file.cbStruct);
            try
            {
                Marshal.StructureToPtr(file, pFile, false);
                return Trust(1, pFile);         // WTD_CHOICE_FILE
            }
            finally
            {
                Marshal.DestroyStructure(pFile, typeof(WINTRUST_FILE_INFO));
                Marshal.FreeHGlobal(pFile);
            }
        }

        /// <summary>WinVerifyTrust sobre un archivo (1) o un miembro de catálogo (2).</summary>
        private static bool Trust(int choice, IntPtr info)
        {
            WINTRUST_DATA data = new WINTRUST_DATA();
            data.cbStruct = Marshal.SizeOf(typeof(WINTRUST_DATA));
            data.dwUIChoice = 2;            // WTD_UI_NONE
            data.fdwRevocationChecks = 0;   // WTD_REVOKE_NONE
            data.dwUnionChoice = choice;
            data.pFile = info;
            data.dwStateAction = 1;         // WTD_STATEACTION_VERIFY
            Guid action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE"); // WINTRUST_ACTION_GENERIC_VERIFY_V2
            int res = WinVerifyTrust(new IntPtr(-1), ref action, ref data);
            data.dwStateAction = 2;         // WTD_STATEACTION_CLOSE
            WinVerifyTrust(new IntPtr(-1), ref action, ref data);
            return res == 0;
        }

        /// <summary>Los archivos de Windows llevan la firma en un catálogo del sistema: se busca el catálogo por el hash SHA-256 del archivo.</summary>
        private static bool VerifyCatalog(string path)
        {
            IntPtr admin, info = IntPtr.Zero;
            if (!CryptCATAdminAcquireContext2(out admin, IntPtr.Zero, "SHA256", IntPtr.Zero, 0)) return false;
            try
            {
                byte[] hash;
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    int size = 0;
                    CryptCATAdminCalcHashFromFileHandle2(admin, fs.SafeFileHandle.DangerousGetHandle(), ref size, null, 0);
                    if (size <= 0) return false;
                    hash = new byte[size];
                    if (!CryptCATAdminCalcHashFromFileHandle2(admin, fs.SafeFileHandle.DangerousGetHandle(), ref size, hash, 0)) return false;
                }
                info = CryptCATAdminEnumCatalogFromHash(admin, hash, hash.Length, 0, IntPtr.Zero);
                if (info == IntPtr.Zero) return false;
                CATALOG_INFO cat = new CATALOG_INFO();
                cat.cbStruct = Marshal.SizeOf(typeof(CATALOG_INFO));
                if (!CryptCATCatalogInfoFromContext(info, ref cat, 0)) return false;

                WINTRUST_CATALOG_INFO ci = new WINTRUST_CATALOG_INFO();
                ci.cbStruct = Marshal.SizeOf(typeof(WINTRUST_CATALOG_INFO));
                ci.pcwszCatalogFilePath = cat.wszCatalogFile;
                ci.pcwszMemberTag = BitConverter.ToString(hash).Replace("-", "");
                ci.pcwszMemberFilePath = path;
                ci.pbCalculatedFileHash = Marshal.AllocHGlobal(hash.Length);
                ci.cbCalculatedFileHash = hash.Length;
                ci.hCatAdmin = admin;
                IntPtr pCat = Marshal.AllocHGlobal(ci.cbStruct);
                try
                {
                    Marshal.Copy(hash, 0, ci.pbCalculatedFileHash, hash.Length);
                    Marshal.StructureToPtr(ci, pCat, false);
                    if (!Trust(2, pCat)) return false;   // WTD_CHOICE_CATALOG
                    lock (Sync) Catalogs[Key(path)] = cat.wszCatalogFile;   // quien firma es quien firma el catálogo
                    return true;
                }
                finally
                {
                    Marshal.DestroyStructure(pCat, typeof(WINTRUST_CATALOG_INFO));
                    Marshal.FreeHGlobal(pCat);
                    Marshal.FreeHGlobal(ci.pbCalculatedFileHash);
                }
            }
            finally
            {
                if (info != IntPtr.Zero) CryptCATAdminReleaseCatalogContext(admin, info, 0);
                CryptCATAdminReleaseContext(admin, 0);
            }
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WINTRUST_FILE_INFO
        {
            public int cbStruct;
            public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct WINTRUST_DATA
        {
            public int cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public int dwUIChoice;
            public int fdwRevocationChecks;
            public int dwUnionChoice;
            public IntPtr pFile;
            public int dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public int dwProvFlags;
            public int dwUIContext;
            public IntPtr pSignatureSettings;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WINTRUST_CATALOG_INFO
        {
            public int cbStruct;
            public int dwCatalogVersion;
            public string pcwszCatalogFilePath;
            public string pcwszMemberTag;
            public string pcwszMemberFilePath;
            public IntPtr hMemberFile;
            public IntPtr pbCalculatedFileHash;
            public int cbCalculatedFileHash;
            public IntPtr pcCatalogContext;
            public IntPtr hCatAdmin;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct CATALOG_INFO
        {
            public int cbStruct;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string wszCatalogFile;
        }

        [DllImport("wintrust.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CryptCATAdminAcquireContext2(out IntPtr admin, IntPtr subsystem, string hashAlgorithm, IntPtr strongHashPolicy, int flags);
        [DllImport("wintrust.dll", SetLastError = true)]
        private static extern bool CryptCATAdminCalcHashFromFileHandle2(IntPtr admin, IntPtr file, ref int size, byte[] hash, int flags);
        [DllImport("wintrust.dll", SetLastError = true)]
        private static extern IntPtr CryptCATAdminEnumCatalogFromHash(IntPtr admin, byte[] hash, int size, int flags, IntPtr prevCatInfo);
        [DllImport("wintrust.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CryptCATCatalogInfoFromContext(IntPtr catInfo, ref CATALOG_INFO info, int flags);
        [DllImport("wintrust.dll")]
        private static extern bool CryptCATAdminReleaseCatalogContext(IntPtr admin, IntPtr catInfo, int flags);
        [DllImport("wintrust.dll")]
        private static extern bool CryptCATAdminReleaseContext(IntPtr admin, int flags);

        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid action, ref WINTRUST_DATA data);
    }
}
