/*
 * Reads manifest resources embedded in the running assembly, either as bytes or as UTF-8 text.
 * Both return null when the resource name is not found.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;

namespace MuLauncher
{
    internal static class Res
    {
        public static byte[] Bytes(string name)
        {
            Assembly self = Assembly.GetExecutingAssembly();
            using (Stream s = self.GetManifestResourceStream(name))
            {
                if (s == null) return null;
                MemoryStream ms = new MemoryStream();
                s.CopyTo(ms);
                return ms.ToArray();
            }
        }
        public static string Text(string name)
        {
            byte[] b = Bytes(name);
            // A leading BOM character is trimmed because Encoding.UTF8.GetString keeps it in the
            // decoded text.
            return b == null ? null : Encoding.UTF8.GetString(b).TrimStart('\uFEFF');
        }
    }
}
