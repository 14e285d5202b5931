using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace MomGuardCore
{
    /// <summary>
    /// Firma RSA-SHA256 del manifiesto, del antihack y de los binarios del cliente. La llave privada vive en
    /// firma_parches.xml junto a las herramientas del servidor, fuera del cliente; el lanzador solo usa la pública.
    /// Cada fichero lleva una firma <c>.sig</c> y otra tipada <c>.sig2</c> que incluye la clase del recurso.
    /// </summary>
    internal static class PatchSign
    {
        public const string Suffix = ".sig";
        public const string KeyFile = "firma_parches.xml";
        public const string Suffix2 = ".sig2";

        /// <summary>Clase del recurso para la firma tipada.</summary>
        public static string KindOf(string file)
        {
            string n = Path.GetFileName(file).ToLowerInvariant();
            if (n == "manifest.json") return "manifest";
            if (n == "antihack.json") return "antihack";
            // Binaries use their lowercase file name without directory, so a .sig2 made for one
            // file fails for another file with the same bytes.
            return n; // binarios: el propio nombre del fichero
        }

        private static byte[] Typed(string kind, byte[] data)
        {
            // The signature covers "MOMSIG2|kind|" plus the data, so a plain .sig cannot pass as a
            // .sig2, and a manifest signature cannot pass as an antihack one.
            byte[] pre = System.Text.Encoding.ASCII.GetBytes("MOMSIG2|" + kind + "|");
            byte[] r = new byte[pre.Length + data.Length];
            Buffer.BlockCopy(pre, 0, r, 0, pre.Length);
            Buffer.BlockCopy(data, 0, r, pre.Length, data.Length);
            return r;
        }

        public static bool VerifyTyped(string kind, byte[] data, string sig, string publicXml)
        {
            // Null data returns false before Typed would dereference it.
            return data != null && Verify(Typed(kind, data), sig, publicXml);
        }

        public static string SignTyped(string kind, byte[] data, string privateXml) { return Sign(Typed(kind, data), privateXml); }

        private static RSACryptoServiceProvider Rsa(string xml)
        {
            CspParameters p = new CspParameters(24); // PROV_RSA_AES admite SHA-256 en la verificación
            p.Flags = CspProviderFlags.CreateEphemeralKey; // llave efímera: no deja rastro en la máquina
            RSACryptoServiceProvider r = new RSACryptoServiceProvider(p);
            r.PersistKeyInCsp = false;
            r.FromXmlString(xml);
            return r;
        }

        /// <summary>Verifica una firma Base64 de los bytes de un fichero contra la clave pública (XML).</summary>
        public static bool Verify(byte[] data, string sig, string publicXml)
        {
            // Missing inputs, malformed Base64 and bad key XML all end as false, never as an
            // exception.
            if (data == null || string.IsNullOrEmpty(sig) || string.IsNullOrEmpty(publicXml)) return false;
            try
            {
                byte[] s = Convert.FromBase64String(sig.Trim());
                using (RSACryptoServiceProvider rsa = Rsa(publicXml))
                using (SHA256CryptoServiceProvider sha = new SHA256CryptoServiceProvider())
                    return rsa.VerifyData(data, sha, s);
            }
            catch { return false; }
        }

        /// <summary>Firma los bytes de un fichero con la llave privada (XML completo). Devuelve Base64.</summary>
        public static string Sign(byte[] data, string privateXml)
        {
            // Unlike Verify, any failure here propagates to the caller.
            using (RSACryptoServiceProvider rsa = Rsa(privateXml))
            using (SHA256CryptoServiceProvider sha = new SHA256CryptoServiceProvider())
                return Convert.ToBase64String(rsa.SignData(data, sha));
        }

        /// <summary>De la llave privada (XML) saca la pública (sin parámetros privados) para incrustar en el lanzador.</summary>
        public static string PublicOf(string privateXml)
        {
            using (RSACryptoServiceProvider rsa = Rsa(privateXml))
                return rsa.ToXmlString(false);
        }

        /// <summary>Ruta de la llave privada junto a las herramientas del servidor.</summary>
        public static string FindPrivateKey(string exeDir)
        {
            // The config folder is tried first. A file holding only a public key has no <D>
            // element and is skipped.
            string[] candidatos = {
                Path.Combine(exeDir, "..", "config", KeyFile),
                Path.Combine(exeDir, KeyFile)
            };
            foreach (string p in candidatos)
            {
                try
                {
                    if (!File.Exists(p)) continue;
                    string txt = File.ReadAllText(p, Encoding.UTF8);
                    if (txt.IndexOf("<D>", StringComparison.Ordinal) >= 0) return txt; // parámetro privado presente
                }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// Garantiza que el fichero tiene <c>.sig</c> y <c>.sig2</c> verificables con la clave pública.
        /// No vuelve a firmar si la firma ya es válida, pero sí si falta o no verifica.
        /// </summary>
        public static bool EnsureSigned(string file, string privateXml, string publicXml)
        {
            byte[] data = File.ReadAllBytes(file);
            bool changed = false;

            string s1 = file + Suffix;
            bool ok = false;
            // An unreadable or non-verifying signature is treated as missing and rewritten.
            try { ok = File.Exists(s1) && Verify(data, File.ReadAllText(s1, Encoding.ASCII), publicXml); } catch { }
            if (!ok) { WriteSig(s1, Sign(data, privateXml)); changed = true; }

            string kind = KindOf(file);
            string s2 = file + Suffix2;
            ok = false;
            try { ok = File.Exists(s2) && VerifyTyped(kind, data, File.ReadAllText(s2, Encoding.ASCII), publicXml); } catch { }
            if (!ok) { WriteSig(s2, SignTyped(kind, data, privateXml)); changed = true; }
            // True if either signature file was rewritten.
            return changed;
        }

        public static void WriteSig(string sigPath, string sig)
        {
            // A unique temp name keeps concurrent writers apart, and the final signature file is
            // only touched by Replace or Move after the full content is written.
            string tmp = sigPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllText(tmp, sig, Encoding.ASCII);
            try
            {
                // File.Replace needs an existing destination, hence Move when there is none.
                if (File.Exists(sigPath)) File.Replace(tmp, sigPath, null);
                else File.Move(tmp, sigPath);
            }
            finally
            {
                // Removes the temp file if Replace or Move threw.
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
            }
        }
    }
}
