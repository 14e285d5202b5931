/*
 * Loads a native DLL, either unpacked from an embedded resource or taken from a folder, and binds
 * its cdecl exports to delegates. It then exposes them as managed calls for signing, challenge
 * answers, signature checks and status text. LoadFile stores the library handle only after the
 * required exports are found and MomSelfTest returns 1, and Ready reports that handle. Until then
 * every public wrapper returns null, false or an empty string. The handle and the delegates are
 * guarded by Sync: wrappers copy a delegate under the lock and call it outside it. Failures set
 * Error through Fail instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace MomGuardCore
{
    internal static class MomCrypto
    {
        /// <summary>
        /// Each delegate mirrors one export. Every export is treated as successful only when it
        /// returns 1, and exports that fill a buffer are also passed that buffer's size.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int SelfTestFn();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int KeyIdFn(IntPtr output, int outputSize);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int SignMessageFn(IntPtr kind, IntPtr hwid, IntPtr extra, IntPtr output, int outputSize);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int AnswerFn(IntPtr challenge, uint pid, IntPtr output, int outputSize);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int VerifyFn(IntPtr text, IntPtr sig);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int StatusFn(IntPtr output, int outputSize);
        /// <summary>
        /// LoadLibrary takes the Unicode path, while GetProcAddress takes an ANSI name because
        /// export names are byte strings.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr LoadLibrary(string path);
        [DllImport("kernel32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern IntPtr GetProcAddress(IntPtr lib, string name);
        [DllImport("kernel32.dll")]
        private static extern bool FreeLibrary(IntPtr lib);
        private static readonly object Sync = new object();
        /// <summary>
        /// Stays IntPtr.Zero until a load fully succeeds and is never reset afterwards, so later
        /// load calls return true without loading again.
        /// </summary>
        private static IntPtr _lib = IntPtr.Zero;
        private static SelfTestFn _selfTest;
        private static KeyIdFn _keyId;
        private static SignMessageFn _sign;
        private static AnswerFn _answer;
        private static VerifyFn _verify;
        private static StatusFn _status;
        public static string Status()
        {
            StatusFn f;
            lock (Sync) f = _status;
            if (f == null) return "";
            // A 256-byte buffer is handed to the export, and its text is read as a null-terminated
            // ANSI string only when the export returns 1.
            IntPtr b = Marshal.AllocHGlobal(256);
            try { return f(b, 256) == 1 ? Marshal.PtrToStringAnsi(b) : ""; }
            catch { return ""; }
            finally { Marshal.FreeHGlobal(b); }
        }
        public static bool Ready { get { lock (Sync) return _lib != IntPtr.Zero; } }
        /// <summary>
        /// Holds the message from the last Fail call. A successful LoadFile sets it back to null.
        /// </summary>
        public static string Error { get; private set; }
        /// <summary>
        /// Set once after the self-test passes. It is empty if MomKeyId did not return 1.
        /// </summary>
        public static string KeyId { get; private set; }
        public static bool LoadEmbedded(string resource64, string resource32, string dataDir)
        {
            try
            {
                // The resource must match the process bitness, because a 32-bit process cannot
                // load a 64-bit DLL and the reverse.
                string name = Environment.Is64BitProcess ? resource64 : resource32;
                Assembly asm = Assembly.GetExecutingAssembly();
                byte[] data = null;
                using (Stream s = asm.GetManifestResourceStream(name))
                {
                    if (s != null)
                    {
                        using (MemoryStream ms = new MemoryStream()) { s.CopyTo(ms); data = ms.ToArray(); }
                    }
                }
                // Data shorter than 1024 bytes is treated the same as a missing resource.
                if (data == null || data.Length < 1024)
                    return Fail("No esta incluido " + name + " en el ejecutable.");
                string sha;
                using (SHA256 h = SHA256.Create()) { sha = Hex(h.ComputeHash(data)); }
                // The folder name carries the first 12 hex characters of the content's SHA-256,
                // for example runtime/momcore-<12 chars>, so each distinct DLL content gets its
                // own folder.
                string dir = Path.Combine(dataDir, "runtime", "momcore-" + sha.Substring(0, 12));
                Directory.CreateDirectory(dir);
                string path = Path.Combine(dir, name);
                // The file is rewritten only when it is missing or its hash differs. HashFile
                // returns "" on read errors, which also forces a rewrite.
                if (!File.Exists(path) || !HashFile(path).Equals(sha, StringComparison.OrdinalIgnoreCase))
                {
                    // The bytes are written to a unique temp name first and then moved into place.
                    // If File.Replace throws, an overwriting copy is tried instead, and the
                    // finally removes any leftover temp file.
                    string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                    try
                    {
                        File.WriteAllBytes(temp, data);
                        if (File.Exists(path)) { try { File.Replace(temp, path, null); } catch { File.Copy(temp, path, true); } }
                        else File.Move(temp, path);
                    }
                    finally { try { if (File.Exists(temp)) File.Delete(temp); } catch { } }
                    // Hashing again after the write catches a copy that ended up with different
                    // content.
                    if (!HashFile(path).Equals(sha, StringComparison.OrdinalIgnoreCase))
                        return Fail("El componente de seguridad no se pudo verificar en " + path + ".");
                }
                // FileShare.Read stops other processes from writing to the file while this stream
                // stays open through LoadFile, so the hash checked here is the content LoadLibrary
                // maps.
                using (FileStream check = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    string cs;
                    using (SHA256 h = SHA256.Create()) { cs = Hex(h.ComputeHash(check)); }
                    if (!cs.Equals(sha, StringComparison.OrdinalIgnoreCase))
                        return Fail("El componente de seguridad ha cambiado en " + path + ".");
                    return LoadFile(path);
                }
            }
            catch (Exception e)
            {
                return Fail("No se pudo preparar MomCore: " + e.Message);
            }
        }
        public static bool LoadFromDirectory(string dir, string file64, string file32)
        {
            try
            {
                // Picks the file by process bitness and loads it straight from dir.
                string name = Environment.Is64BitProcess ? file64 : file32;
                string path = Path.Combine(dir, name);
                if (!File.Exists(path)) return Fail("No se encuentra " + path + ".");
                return LoadFile(path);
            }
            catch (Exception e)
            {
                return Fail("No se pudo cargar MomCore: " + e.Message);
            }
        }
        private static bool LoadFile(string path)
        {
            lock (Sync)
            {
                // A call after a successful load returns true without touching path, even when a
                // different file is given.
                if (_lib != IntPtr.Zero) return true;
                IntPtr lib = LoadLibrary(path);
                if (lib == IntPtr.Zero)
                    return Fail("No se pudo cargar " + path + " (error " + Marshal.GetLastWin32Error() + ").");
                try
                {
                    _selfTest = Bind<SelfTestFn>(lib, "MomSelfTest");
                    _keyId = Bind<KeyIdFn>(lib, "MomKeyId");
                    _sign = Bind<SignMessageFn>(lib, "MomSignMessage");
                    _answer = Bind<AnswerFn>(lib, "MomAnswer");
                    _verify = Bind<VerifyFn>(lib, "MomVerify");
                    _status = Bind<StatusFn>(lib, "MomStatus");
                    // MomStatus is optional: without it Status() returns "", while the other five
                    // exports are required.
                    if (_selfTest == null || _keyId == null || _sign == null || _answer == null || _verify == null)
                        throw new InvalidDataException("faltan funciones en la DLL");
                    // The self-test runs before _lib is set, so Ready never reports a library
                    // whose self-test failed.
                    if (_selfTest() != 1)
                        throw new InvalidDataException("la autoprueba de SHA-256/HMAC ha fallado");
                    _lib = lib;
                    Error = null;
                    KeyId = CallKeyId();
                    return true;
                }
                catch (Exception e)
                {
                    // Every delegate is cleared before FreeLibrary, so wrappers see null again and
                    // return their empty results.
                    _selfTest = null; _keyId = null; _sign = null; _answer = null; _verify = null; _status = null;
                    FreeLibrary(lib);
                    return Fail("MomCore no es valido: " + e.Message);
                }
            }
        }
        /// <summary>
        /// Returns null for a missing export instead of throwing, and leaves the decision to the
        /// required-export check in LoadFile.
        /// </summary>
        private static T Bind<T>(IntPtr lib, string name) where T : class
        {
            IntPtr p = GetProcAddress(lib, name);
            if (p == IntPtr.Zero) return null;
            return Marshal.GetDelegateForFunctionPointer(p, typeof(T)) as T;
        }
        private static bool Fail(string why)
        {
            Error = why;
            return false;
        }
        /// <summary>
        /// Allocates the UTF-8 length plus one byte and writes a trailing zero, giving a C string
        /// that the caller must free with FreeHGlobal. A null input becomes an empty string.
        /// </summary>
        private static IntPtr Utf8(string s)
        {
            byte[] b = Encoding.UTF8.GetBytes(s ?? "");
            IntPtr p = Marshal.AllocHGlobal(b.Length + 1);
            Marshal.Copy(b, 0, p, b.Length);
            Marshal.WriteByte(p, b.Length, 0);
            return p;
        }
        public static string SignMessage(string kind, string hwid, string extra)
        {
            SignMessageFn sign;
            lock (Sync) sign = _sign;
            if (sign == null) return null;
            // All four unmanaged buffers are freed in the finally, including when the export does
            // not return 1.
            IntPtr k = Utf8(kind), h = Utf8(hwid), x = Utf8(extra);
            IntPtr o = Marshal.AllocHGlobal(256);
            try
            {
                if (sign(k, h, x, o, 256) != 1) return null;
                return Marshal.PtrToStringAnsi(o);
            }
            finally
            {
                Marshal.FreeHGlobal(k); Marshal.FreeHGlobal(h); Marshal.FreeHGlobal(x); Marshal.FreeHGlobal(o);
            }
        }
        public static string Answer(string challenge, uint pid)
        {
            AnswerFn answer;
            lock (Sync) answer = _answer;
            if (answer == null) return null;
            // The challenge is encoded as ASCII, so non-ASCII characters turn into '?'.
            byte[] nb = Encoding.ASCII.GetBytes(challenge ?? "");
            IntPtr n = Marshal.AllocHGlobal(nb.Length + 1);
            // The 65 bytes fit 64 characters plus a terminator. Exactly 64 bytes are copied back
            // as the answer.
            IntPtr o = Marshal.AllocHGlobal(65);
            try
            {
                Marshal.Copy(nb, 0, n, nb.Length);
                Marshal.WriteByte(n, nb.Length, 0);
                if (answer(n, pid, o, 65) != 1) return null;
                byte[] ob = new byte[64];
                Marshal.Copy(o, ob, 0, 64);
                return Encoding.ASCII.GetString(ob);
            }
            finally
            {
                Marshal.FreeHGlobal(n); Marshal.FreeHGlobal(o);
            }
        }
        public static bool Verify(string text, string sig)
        {
            VerifyFn verify;
            lock (Sync) verify = _verify;
            // A null or empty signature is rejected before any native call.
            if (verify == null || string.IsNullOrEmpty(sig)) return false;
            byte[] b1 = Encoding.UTF8.GetBytes(text ?? "");
            // The text is sent as UTF-8 and the signature as ASCII, each with its own zero
            // terminator.
            byte[] b2 = Encoding.ASCII.GetBytes(sig);
            IntPtr p1 = Marshal.AllocHGlobal(b1.Length + 1);
            IntPtr p2 = Marshal.AllocHGlobal(b2.Length + 1);
            try
            {
                Marshal.Copy(b1, 0, p1, b1.Length);
                Marshal.WriteByte(p1, b1.Length, 0);
                Marshal.Copy(b2, 0, p2, b2.Length);
                Marshal.WriteByte(p2, b2.Length, 0);
                return verify(p1, p2) == 1;
            }
            finally
            {
                Marshal.FreeHGlobal(p1); Marshal.FreeHGlobal(p2);
            }
        }
        private static string CallKeyId()
        {
            // The 17 bytes fit a 16-character id plus a terminator, and exactly 16 bytes are read
            // back. It is called only from LoadFile, under Sync and after _keyId is bound.
            IntPtr o = Marshal.AllocHGlobal(17);
            try
            {
                if (_keyId(o, 17) != 1) return "";
                byte[] b = new byte[16];
                Marshal.Copy(o, b, 0, 16);
                return Encoding.ASCII.GetString(b);
            }
            finally { Marshal.FreeHGlobal(o); }
        }
        private static string Hex(byte[] b)
        {
            StringBuilder sb = new StringBuilder(b.Length * 2);
            foreach (byte v in b) sb.Append(v.ToString("x2"));
            return sb.ToString();
        }
        /// <summary>
        /// Returns "" on any error, so comparing it with a real hash never matches.
        /// </summary>
        private static string HashFile(string path)
        {
            try
            {
                using (SHA256 h = SHA256.Create())
                using (FileStream f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    return Hex(h.ComputeHash(f));
            }
            catch { return ""; }
        }
    }
}
