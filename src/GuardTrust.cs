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

        private static string Key(string path)
        {
            FileInfo fi = new FileInfo(path);
            if (!fi.Exists) return null;
            return path + "|" + fi.Length + "|" + fi.LastWriteTimeUtc.Ticks;
        }

        /// <summary>La firma Authenticode del archivo es válida (WinVerifyTrust, sin interfaz). false ante cualquier fallo.</summary>
        public static bool IsSigned(string path)
        {
            try
            {
                if (string.IsNullOrEmpty(path)) return false;
                string key = Key(path);
                if (key == null) return false;
                bool ok;
                lock (Sync) if (Signed.TryGetValue(key, out ok)) return ok;
                ok = Verify(path);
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
                X509Certificate2 cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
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
                WINTRUST_DATA data = new WINTRUST_DATA();
                data.cbStruct = Marshal.SizeOf(typeof(WINTRUST_DATA));
                data.dwUIChoice = 2;            // WTD_UI_NONE
                data.fdwRevocationChecks = 0;   // WTD_REVOKE_NONE
                data.dwUnionChoice = 1;         // WTD_CHOICE_FILE
                data.pFile = pFile;
                data.dwStateAction = 1;         // WTD_STATEACTION_VERIFY
                Guid action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE"); // WINTRUST_ACTION_GENERIC_VERIFY_V2
                int res = WinVerifyTrust(new IntPtr(-1), ref action, ref data);
                data.dwStateAction = 2;         // WTD_STATEACTION_CLOSE
                WinVerifyTrust(new IntPtr(-1), ref action, ref data);
                return res == 0;
            }
            finally
            {
                Marshal.DestroyStructure(pFile, typeof(WINTRUST_FILE_INFO));
                Marshal.FreeHGlobal(pFile);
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

        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid action, ref WINTRUST_DATA data);
    }
}
