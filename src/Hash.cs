/*
 * Computes lowercase hexadecimal MD5 digests of a file, a byte array or a UTF-8 string. Every
 * variant ends in Hex, so results are always 32 characters.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace MuLauncher
{
    internal static class Hash
    {
        /// <summary>MD5 en minúsculas (32 hex) de un fichero, leyendo en bloques.</summary>
        public static string Md5File(string path)
        {
            // The file is opened with FileShare.ReadWrite and a 1 MiB buffer, so a file another
            // process has open for writing can still be hashed.
            using (MD5 md5 = MD5.Create())
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1024 * 1024))
                return Hex(md5.ComputeHash(fs));
        }
        public static string Md5Bytes(byte[] data)
        {
            using (MD5 md5 = MD5.Create())
                return Hex(md5.ComputeHash(data));
        }
        public static string Md5String(string s)
        {
            return Md5Bytes(Encoding.UTF8.GetBytes(s));
        }
        public static string Hex(byte[] b)
        {
            StringBuilder sb = new StringBuilder(b.Length * 2);
            for (int i = 0; i < b.Length; i++) sb.Append(b[i].ToString("x2"));
            return sb.ToString();
        }
    }
}
