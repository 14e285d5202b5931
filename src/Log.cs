using System;
using System.IO;
using System.Text;

namespace MuLauncher
{
    /// <summary>
    /// Registro de problemas del lanzador: queda constancia de cada paso relevante (descargas fallidas,
    /// reintentos, ficheros saltados) para poder adjuntarlo a un soporte.
    /// </summary>
    internal static class Log
    {
        private static readonly object Sync = new object();
        /// <summary>
        /// While this is null, Write does nothing.
        /// </summary>
        private static string _path;

        /// <summary>Fija la carpeta y borra el fichero si ha crecido demasiado. Llamar al arrancar.</summary>
        public static void Init(string dir)
        {
            // Any failure here leaves logging switched off instead of throwing at startup.
            try
            {
                Directory.CreateDirectory(dir);
                _path = Path.Combine(dir, "launcher.log");
                // Above 512 KiB the whole file is deleted at startup, so size is only bounded
                // between runs.
                if (File.Exists(_path) && new FileInfo(_path).Length > 512 * 1024)
                {
                    File.Delete(_path);
                }
            }
            catch { _path = null; }
        }

        /// <summary>Escribe una línea con marca de tiempo. Nunca lanza: un fallo del log no debe tumbar nada.</summary>
        public static void Write(string fmt, params object[] args)
        {
            if (_path == null) return;
            try
            {
                string linea = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " +
                               (args.Length > 0 ? string.Format(fmt, args) : fmt);
                // The lock serialises appends between threads of this process only.
                lock (Sync)
                    File.AppendAllText(_path, linea + Environment.NewLine, Encoding.UTF8);
            }
            catch { /* el log es informativo; nunca debe romper */ }
        }
    }
}
