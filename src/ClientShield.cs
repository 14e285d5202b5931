using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Microsoft.Win32;

namespace MuLauncher
{
    /// <summary>
    /// Blindaje de los archivos del juego mientras se esta jugando: los archivos del juego
    /// quedan bloqueados con un handle de lectura compartida, sin permiso de escritura,
    /// mientras la partida esta en marcha. Ademas se vigila la CREACION de archivos en la
    /// carpeta (un .asi o .dll nuevo se aparta a la cuarentena).
    /// </summary>
    internal static class ClientShield
    {
        private static readonly object Sync = new object();
        private static readonly List<FileStream> Held = new List<FileStream>();
        private static readonly Queue<string[]> Events = new Queue<string[]>();
        private static DateTime _lastLaunchUtc = DateTime.MinValue;
        private static FileSystemWatcher _watcher;
        private static string _clientDir;

        /// <summary>Cuantos archivos del juego estan bloqueados ahora mismo.</summary>
        public static int HeldCount
        {
            get { lock (Sync) return Held.Count; }
        }

        /// <summary>
        /// Bloqueo previo al lanzamiento: bloquea los archivos mientras la comprobacion
        /// continua. Devuelve un mensaje de error si no se puede bloquear algo (otro
        /// programa lo tiene abierto para modificarlo) o si un archivo no es el publicado,
        /// en cuyo caso no se lanza nada. Tambien empieza a vigilar la carpeta del juego.
        /// </summary>
        public static string BeforeLaunch(string clientDir, IList<string> integrity)
        {
            lock (Sync)
            {
                // Normalize to an absolute path with exactly one trailing backslash, so every
                // later combine and comparison works from the same form. For example, "C:\Mu\\"
                // becomes "C:\Mu\".
                _clientDir = Path.GetFullPath(clientDir).TrimEnd('\\') + "\\";
                _lastLaunchUtc = DateTime.UtcNow;
                // With no server allowlist, nothing is quarantined, locked or watched, and the
                // launch goes ahead. Targets and QuarantineForeign read Known without a null
                // check, so they must stay behind this return.
                if (GuardChecks.Known == null || GuardChecks.Known.Count == 0) return null;
                // Primero lo intruso: las DLL ajenas se apartan antes de bloquear nada.
                foreach (string rogue in QuarantineForeign())
                    Enqueue("files", L.T("DLL ajena apartada de la carpeta del juego") + ": " + rogue, true);
                StartWatcher();
                // A second launch while the locks are still held skips the hashing entirely. The
                // watcher was already started above.
                if (Held.Count > 0) return null; // ya bloqueados
                int count = 0;
                foreach (string file in Targets(integrity))
                {
                    string full;
                    try { full = Paths.Combine(_clientDir, file); }
                    catch { continue; }
                    if (!File.Exists(full)) continue;
                    FileStream fs;
                    // FileShare.Read lets the game open the file for reading but refuses any
                    // writer. It also throws IOException here if another process already has the
                    // file open for writing.
                    try { fs = new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.Read, 65536); }
                    catch (IOException)
                    {
                        // All or nothing: release every file locked so far and stop watching, so a
                        // refused launch never leaves a partial lock behind.
                        ReleaseLocked();
                        StopWatcher();
                        return string.Format(
                            L.T("Otro programa tiene abierto {0} para modificarlo. Ciérralo y vuelve a intentarlo."), file);
                    }
                    Held.Add(fs);
                    count++;
                    // Ya bloqueado: si el archivo no coincide con el MD5 publicado, no se juega con el.
                    string wanted;
                    // A file is verified only when its published value is 32 characters, the
                    // length of a hex MD5. Other files are locked but not checked.
                    if (GuardChecks.Expected != null && GuardChecks.Expected.TryGetValue(file, out wanted) &&
                        !string.IsNullOrEmpty(wanted) && wanted.Length == 32)
                    {
                        // Hashing goes through the held handle, so the file cannot change between
                        // the check and the game loading it.
                        string have = Md5(fs);
                        if (!have.Equals(wanted, StringComparison.OrdinalIgnoreCase))
                        {
                            ReleaseLocked();
                            StopWatcher();
                            Log.Write("Blindaje: " + file + " no es el publicado (" + have + " en vez de " + wanted + ")");
                            return string.Format(L.T("Archivo del juego modificado: {0}"), file) + "\n" +
                                   L.T("Usa REPARAR CLIENTE en las opciones del launcher.");
                        }
                    }
                }
                Log.Write("Blindaje: " + count + " archivos del juego comprobados y bloqueados mientras se juega");
                return null;
            }
        }

        /// <summary>Libera todos los archivos del juego y deja de vigilar la carpeta.</summary>
        public static void Release()
        {
            bool had;
            lock (Sync)
            {
                had = Held.Count > 0 || _watcher != null;
                ReleaseLocked();
                StopWatcher();
                if (had) Log.Write("Blindaje: archivos del juego liberados");
            }
        }

        /// <summary>
        /// Lo llama la vigilancia cuando cree que ya no se juega. Si se lanzo hace menos
        /// de un minuto se ignora.
        /// </summary>
        public static void AllGamesClosed()
        {
            lock (Sync)
            {
                // Inside the first 60 seconds after a launch, the game may not be detected as
                // running yet. This call is ignored there so the locks are not dropped too early.
                if ((DateTime.UtcNow - _lastLaunchUtc).TotalSeconds < 60) return;
            }
            Release();
        }

        /// <summary>
        /// Entrega los eventos pendientes del blindaje (archivo creado donde no debe) a la
        /// comprobacion indicada.
        /// </summary>
        public static void Drain(Action<string, string, bool> check)
        {
            List<string[]> items;
            lock (Sync)
            {
                // Copy and clear under the lock, then run the callbacks outside it, so a slow
                // check never blocks the watcher thread from enqueuing.
                if (Events.Count == 0) return;
                items = new List<string[]>(Events);
                Events.Clear();
            }
            foreach (string[] item in items) check(item[0], item[1], item[2] == "1");
        }

        /// <summary>Guarda un evento del blindaje para la siguiente llamada a Drain.</summary>
        private static void Enqueue(string check, string what, bool soft)
        {
            lock (Sync)
            {
                // Once 50 events are waiting, newer ones are dropped until Drain empties the
                // queue.
                if (Events.Count < 50) // con tope: una inundacion de archivos no llena la memoria
                    Events.Enqueue(new string[] { check, what, soft ? "1" : "0" });
            }
        }

        private static void ReleaseLocked()
        {
            foreach (FileStream fs in Held)
            {
                try { fs.Dispose(); } catch { }
            }
            Held.Clear();
        }

        /// <summary>
        /// Build the deduplicated, case-insensitive list of files to lock. Manifest entries come
        /// first, with backslashes turned into forward slashes.
        /// </summary>
        private static List<string> Targets(IList<string> integrity)
        {
            List<string> all = new List<string>();
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (integrity != null)
            {
                foreach (string file in integrity)
                {
                    if (string.IsNullOrEmpty(file)) continue;
                    if (seen.Add(file.Replace('\\', '/'))) all.Add(file.Replace('\\', '/'));
                }
            }
            // Los .exe, .dll y .premium de la raiz que estan en el allowlist entran en el
            // blindaje aunque el manifiesto no los liste.
            foreach (string name in GuardChecks.Known)
            {
                // Only root-level allowlist names qualify. Anything with a separator is left to
                // the manifest.
                if (name.IndexOf('/') >= 0 || name.IndexOf('\\') >= 0) continue;
                string ex = Path.GetExtension(name).ToLowerInvariant();
                if (ex != ".exe" && ex != ".dll" && ex != ".premium") continue;
                if (seen.Add(name)) all.Add(name);
            }
            return all;
        }

        private static bool IsCode(string name)
        {
            string ex = Path.GetExtension(name ?? "").ToLowerInvariant();
            return ex == ".dll" || ex == ".asi"; // .asi es la extension que usa el cargador ASI Loader
        }

        private static string QuarantineDir()
        {
            // Falls back to the temp folder when no data directory is set.
            string baseDir = string.IsNullOrEmpty(Program.DataDir) ? Path.GetTempPath() : Program.DataDir;
            return Path.Combine(baseDir, "Cuarentena");
        }

        private static List<string> QuarantineForeign()
        {
            List<string> moved = new List<string>();
            string[] files;
            try { files = Directory.GetFiles(_clientDir); }
            catch { return moved; }
            foreach (string full in files)
            {
                string name = Path.GetFileName(full);
                // Codigo (.dll/.asi) que no esta en el allowlist del servidor: ajeno (se aparta)
                if (IsCode(name) && !GuardChecks.Known.Contains(name))
                    moved.Add(Quarantine(full) ? name : name + " (" + L.T("no se pudo apartar") + ")");
            }
            return moved;
        }

        private static bool Quarantine(string full)
        {
            try
            {
                string dir = QuarantineDir();
                Directory.CreateDirectory(dir);
                // The timestamp prefix keeps repeated quarantines of the same name apart, as
                // "yyyyMMdd-HHmmss_name.dll".
                string dest = Path.Combine(dir, DateTime.Now.ToString("yyyyMMdd-HHmmss") + "_" + Path.GetFileName(full));
                // Attributes are cleared first. A failure here is ignored and the move is still
                // tried.
                try { File.SetAttributes(full, FileAttributes.Normal); } catch { }
                File.Move(full, dest);
                Log.Write("Blindaje: DLL ajena apartada de la carpeta del juego: " + Path.GetFileName(full) + " -> " + dest);
                return true;
            }
            catch (Exception ex)
            {
                Log.Write("Blindaje: no se pudo apartar " + full + ": " + ex.Message);
                return false;
            }
        }

        private static void StartWatcher()
        {
            if (_watcher != null) return;
            try
            {
                FileSystemWatcher w = new FileSystemWatcher(_clientDir.TrimEnd('\\'));
                w.IncludeSubdirectories = false;
                // Only name changes are reported, not content writes. Together with Renamed, this
                // also catches a file renamed to .dll or .asi.
                w.NotifyFilter = NotifyFilters.FileName;
                // A larger buffer loses fewer events during a burst of new files. An overflow only
                // reaches the Error handler, which logs it.
                w.InternalBufferSize = 65536;
                w.Created += OnFileEvent;
                w.Renamed += OnFileEvent;
                w.Error += (s, e) => Log.Write("Blindaje: vigilancia de la carpeta: " + e.GetException().Message);
                w.EnableRaisingEvents = true;
                _watcher = w;
            }
            catch (Exception ex)
            {
                Log.Write("Blindaje: no se pudo vigilar la carpeta del juego: " + ex.Message);
            }
        }

        private static void StopWatcher()
        {
            if (_watcher == null) return;
            try { _watcher.EnableRaisingEvents = false; _watcher.Dispose(); }
            catch { }
            _watcher = null;
        }

        private static void OnFileEvent(object sender, FileSystemEventArgs e)
        {
            try
            {
                string name = e.Name;
                // e.Name is relative to the watched folder, so a backslash means the file is in a
                // subfolder.
                if (!IsCode(name) || name.IndexOf('\\') >= 0) return; // dir anidado
                if (GuardChecks.Known != null && GuardChecks.Known.Contains(name)) return; // archivo del juego
                bool gaming = GameRunning();
                // While the game runs, the event is not soft. Otherwise it is reported as soft, as
                // a plain cleanup.
                Enqueue("files", (gaming ? L.T("DLL nueva en la carpeta del juego mientras se juega") : L.T("DLL ajena apartada de la carpeta del juego")) + ": " + name,
                    soft: !gaming);
                Quarantine(e.FullPath);
            }
            catch (Exception ex)
            {
                Log.Write("Blindaje: " + ex.Message);
            }
        }

        private static bool GameRunning()
        {
            try
            {
                // Falls back to Main.exe when there is no configuration. Any exception while
                // checking is treated as "playing".
                string exeName = Program.Config != null && !string.IsNullOrEmpty(Program.Config.GameExe) ? Program.Config.GameExe : "Main.exe";
                return Guard.AnyGameRunning(_clientDir, exeName);
            }
            catch { return true; } // ante la duda se trata como jugando
        }

        private static string Md5(FileStream fs)
        {
            // Rewind before and after hashing so the held stream is left at the start.
            fs.Position = 0;
            using (MD5 md5 = MD5.Create())
            {
                string hex = Hash.Hex(md5.ComputeHash(fs));
                fs.Position = 0;
                return hex;
            }
        }
    }
}
