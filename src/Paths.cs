using System;
using System.IO;

namespace MuLauncher
{
    internal static class Paths
    {
        /// <summary>Combina raiz + ruta relativa (con / o \) y comprueba que no se salga de la raiz.</summary>
        public static string Combine(string root, string rel)
        {
            // Leading separators are trimmed so Path.Combine does not treat rel as rooted and
            // discard root. A drive path like "D:\x" still replaces root and is then rejected.
            rel = rel.Replace('/', Path.DirectorySeparatorChar).TrimStart(Path.DirectorySeparatorChar);
            string full = Path.GetFullPath(Path.Combine(root, rel));
            // The trailing separator stops a sibling such as "C:\game2" from passing as inside
            // "C:\game".
            string rootFull = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!full.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Ruta fuera de la carpeta del cliente: " + rel);
            return full;
        }

        /// <summary>Une base URL + ruta relativa escapando cada segmento.</summary>
        public static string UrlCombine(string baseUrl, string rel)
        {
            if (!baseUrl.EndsWith("/")) baseUrl += "/";
            string[] partes = rel.Replace('\\', '/').Split('/');
            // Each segment is escaped so spaces, '#' and '?' keep their literal meaning. For
            // example, "a b/c#.txt" becomes "a%20b/c%23.txt".
            for (int i = 0; i < partes.Length; i++) partes[i] = Uri.EscapeDataString(partes[i]);
            return baseUrl + string.Join("/", partes);
        }
    }
}
