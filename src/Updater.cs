/*
 * Keeps a game client directory in line with a signed manifest from a patch server. Start runs the
 * work on a background thread and reports back through the OnStatus, OnProgress and OnDone
 * callbacks. DoUpdate fetches manifest.json with its signature through DownloadSigned, rejects
 * versions older than the one recorded by NotOlder, may replace the launcher executable, then
 * checks each listed file against disk using size, timestamp and an MD5 cache. Files that need
 * updating are either copied from an identical local file or downloaded by DownloadEntry, and the
 * manifest's deletions are applied last. Static volatile fields hold manifest version state shared
 * across threads, and a registry value carries a notice from NoteForced to TakeForcedNote.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace MuLauncher
{
    /// <summary>
    /// Tied to one client directory; Busy stops Start from launching a second worker thread while
    /// one is still running.
    /// </summary>
    internal class Updater
    {
        private readonly LauncherConfig _cfg;
        private readonly string _clientDir;
        /// <summary>
        /// Per-directory cache path built in the constructor; LoadCache and SaveCache read and
        /// rewrite it as "path|size|ticks|md5" lines.
        /// </summary>
        private readonly string _cacheFile;   // caché de MD5 (acelera comprobaciones)

        /// <summary>
        /// Raised from the worker thread through Status, so a UI handler has to marshal to its own
        /// thread.
        /// </summary>
        public Action<string, string, bool> OnStatus;    // texto, sub, indeterminada
        public Action<double, string, string> OnProgress; // pct (0-100), texto, velocidad
        /// <summary>
        /// Raised exactly once per accepted Start call, on the worker thread, after Busy has been
        /// cleared.
        /// </summary>
        public Action<UpdateResult> OnDone;

        /// <summary>
        /// Set in Start before the thread begins and cleared inside the thread just before OnDone.
        /// </summary>
        public bool Busy { get; private set; }
        /// <summary>
        /// Updated only for results with Ok set that did not replace the launcher executable.
        /// </summary>
        public DateTime LastOkUtc = DateTime.MinValue;

        public Updater(LauncherConfig cfg, string clientDir, string dataDir)
        {
            _cfg = cfg;
            _clientDir = clientDir;
            var cache = Path.Combine(dataDir, "cache");
            Directory.CreateDirectory(cache);
            // The file name is the MD5 of the lowercased client path, so each client directory
            // gets its own cache and paths differing only in case share one.
            _cacheFile = Path.Combine(cache, Hash.Md5String(clientDir.ToLowerInvariant()) + ".txt");
        }

        // ---- parche forzado ---------------------------------------------
        // ManifestVersion: versión del manifest que está en local.
        // SessionManifest: la del manifest con el que se ha comprobado el cliente
        // en esta sesión. PendingManifest: manifest nuevo que no se pudo instalar
        // porque había partidas abiertas (hay que cerrarlas antes de jugar).
        public static volatile int ManifestVersion;
        /// <summary>
        /// Set to the manifest version only at the end of a full successful check; zero means no
        /// such check has finished in this process.
        /// </summary>
        public static volatile int SessionManifest;
        /// <summary>
        /// Set when a newer manifest had to be deferred because games were open; cleared after a
        /// full check completes.
        /// </summary>
        public static volatile int PendingManifest;
        /// <summary>
        /// Cleared by DoUpdate on the master-client path and after a full check.
        /// </summary>
        public static volatile bool ForcedUpdate;

        // ---- aviso de parche forzado ------------------------------------
        // Se guarda en el registro y caduca a las 24 h.
        public static void NoteForced(string msg)
        {
            // HKCU\Software\<tu marca>\Launcher\AvisoActualizacion
            try { using (var k = Registry.CurrentUser.CreateSubKey(@"Software\" + Program.Config.AppId + @"\Launcher"))
                      k.SetValue("AvisoActualizacion", DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture) + "|" + msg); }
            catch { }
        }
        /// <summary>
        /// Returns the stored notice once, or null when there is none, it is malformed, or it is
        /// more than 24 hours old.
        /// </summary>
        public static string TakeForcedNote()
        {
            try
            {
                using (var k = Registry.CurrentUser.CreateSubKey(@"Software\" + Program.Config.AppId + @"\Launcher"))
                {
                    var txt = k.GetValue("AvisoActualizacion") as string;
                    if (txt == null) return null;
                    // The value is removed before it is validated, so stale or malformed notices
                    // are cleared as well.
                    k.DeleteValue("AvisoActualizacion", false);
                    int bar = txt.IndexOf('|');
                    long ticks;
                    // bar <= 0 covers both a missing separator (-1) and an empty tick field (0);
                    // NumberStyles.None rejects signs and whitespace.
                    if (bar <= 0 || !long.TryParse(txt.Substring(0, bar), NumberStyles.None, CultureInfo.InvariantCulture, out ticks)) return null;
                    // For example, a note written 30 hours earlier gives TotalHours 30 > 24 and
                    // returns null, even though it was already deleted.
                    if ((DateTime.UtcNow - new DateTime(ticks, DateTimeKind.Utc)).TotalHours > 24) return null;
                    // Only the first '|' splits the value, so the message itself may contain
                    // further bars.
                    return txt.Substring(bar + 1);
                }
            }
            catch { return null; }
        }

        // ¿Lo que me declara el manifest es más viejo que el que ya tenía? Un
        // manifest firmado antiguo sigue teniendo una firma válida. Nunca
        // retroceder: la versión declarada se recuerda y se exige igual o superior.
        public static bool NotOlder(string what, int version, out string why)
        {
            why = null;
            try
            {
                using (var k = Registry.CurrentUser.CreateSubKey(@"Software\" + Program.Config.AppId + @"\Launcher"))
                {
                    // A missing value reads as 0, so the first manifest seen on a machine always
                    // passes.
                    int prev = Convert.ToInt32(k.GetValue(what + "Version", 0));
                    // An equal version passes. For example, with 12 stored, a manifest declaring
                    // 11 fails and one declaring 12 passes unchanged.
                    if (version < prev) { why = what + " " + version + " es más viejo que el " + prev + " que ya tenía este PC"; return false; }
                    // The stored version only moves up: a manifest declaring 13 against 12 stored
                    // rewrites it to 13.
                    if (version > prev) k.SetValue(what + "Version", version, RegistryValueKind.DWord);
                }
            }
            catch { }
            // Registry errors are caught above and end here, so the check passes when the registry
            // cannot be read.
            return true;
        }

        public void Start(bool repair)
        {
            // A repeated call while busy returns silently and never raises OnDone.
            if (Busy) return;
            Busy = true;
            // The shield release is attempted only when no game from this client is running; any
            // exception from either call is ignored.
            try { if (!Guard.AnyGameRunning(_clientDir, _cfg.GameExe)) ClientShield.Release(); } catch { }
            var thread = new System.Threading.Thread(delegate()
            {
                UpdateResult res;
                try
                {
                    res = DoUpdate(repair);
                    // A self-update returns before any client file is checked, so neither
                    // LastOkUtc nor hiding applies to it.
                    if (res.Ok && !res.SelfUpdated)
                    {
                        LastOkUtc = DateTime.UtcNow;
                        // A deferred result leaves the client unpatched, so hiding is also
                        // skipped.
                        if (!res.Deferred) HideClientFiles();
                    }
                }
                catch (Exception ex)
                {
                    Log.Write("Error actualizando: " + ex);
                    // Play is offered after a failure only if the game executable exists, offline
                    // play is allowed, updates are not forced, and the failure was not a locked
                    // file.
                    bool hasClient = File.Exists(Path.Combine(_clientDir, _cfg.GameExe));
                    res = new UpdateResult
                    {
                        Ok = false,
                        // Si el cliente está bloqueado (en uso) no se le deja entrar a jugar
                        // con archivos a medio reemplazar: hay que cerrarlo y reintentar.
                        CanPlay = hasClient && _cfg.AllowPlayOffline && !_cfg.ForceUpdate && !(ex is FileInUseException),
                        Text = ex is FileInUseException ? L.T("Cierra el juego para poder actualizar")
                             : ex is WebException ? L.T("No se pudo conectar con el servidor de parches")
                             : L.T("Error al actualizar el cliente"),
                        Sub = ex.Message
                    };
                }
                // Cleared before OnDone so a handler can call Start again straight away.
                Busy = false;
                if (OnDone != null) OnDone(res);
            });
            // A background thread does not keep the process alive if the launcher closes
            // mid-update.
            thread.IsBackground = true;
            thread.Name = "Updater";
            thread.Start();
        }

        // Oculta en el directorio del cliente los archivos de HideFiles
        // (HideFilesMaster en el cliente maestro).
        private void HideClientFiles()
        {
            // Semicolon-separated list of names relative to the client directory; empty or missing
            // means nothing is hidden.
            string list = Program.MasterClient ? _cfg.HideFilesMaster : _cfg.HideFiles;
            if (string.IsNullOrEmpty(list)) return;
            var self = Path.GetFileName(Application.ExecutablePath);
            foreach (var raw in list.Split(';'))
            {
                var name = raw.Trim();
                // Any name containing a path separator or drive colon is skipped, so only entries
                // directly in the client directory are touched.
                if (name.Length == 0 || name.IndexOfAny(new[] { '\\', '/', ':' }) >= 0) continue;  // directorios, no
                // The running launcher executable is never hidden, even if it is listed.
                if (name.Equals(self, StringComparison.OrdinalIgnoreCase)) continue;
                var path = Path.Combine(_clientDir, name);
                try
                {
                    if (File.Exists(path))
                    {
                        var attrs = File.GetAttributes(path);
                        // The Hidden flag is OR-ed into the existing attributes, so read-only and
                        // other flags are kept.
                        if ((attrs & FileAttributes.Hidden) == 0) File.SetAttributes(path, attrs | FileAttributes.Hidden);
                    }
                    else if (Directory.Exists(path))
                    {
                        var info = new DirectoryInfo(path);
                        if ((info.Attributes & FileAttributes.Hidden) == 0) info.Attributes |= FileAttributes.Hidden;
                    }
                }
                catch (Exception ex) { Log.Write("No se pudo ocultar " + name + ": " + ex.Message); }
            }
        }

        /// <summary>
        /// Both helpers drop the report when no handler is attached.
        /// </summary>
        private void Status(string text, string sub, bool indeterminate) { if (OnStatus != null) OnStatus(text, sub, indeterminate); }
        private void Progress(double pct, string sub, string speed) { if (OnProgress != null) OnProgress(pct, sub, speed); }

        private UpdateResult DoUpdate(bool repair)
        {
            // El cliente maestro nunca descarga nada por su cuenta: sirve de fuente
            // de parches. Pero miramos si hay launcher nuevo, porque entonces quienes
            // descargan de aquí son los que deben actualizarse antes.
            UpdateResult master = Program.MasterClient
                ? new UpdateResult { Ok = true, CanPlay = true,
                    Text = L.T("Cliente maestro: listo para jugar"), Sub = L.T("Este PC publica los parches; aquí no se descarga nada") }
                : null;

            // This early return comes before any network access, so no manifest state or cache is
            // touched.
            if (string.IsNullOrEmpty(_cfg.UpdateUrl))
            {
                // Sin servidor de parches: si el cliente está, se juega.
                return master ?? new UpdateResult { Ok = true, CanPlay = true,
                    Text = L.T("Listo para jugar"), Sub = L.T("Servidor de parches no configurado") };
            }

            Status(L.T("Conectando con el servidor de parches..."), "", true);
            // El manifest va en claro, pero solo se usa si trae su firma (.sig2) válida.
            string manifestUrl = Paths.UrlCombine(_cfg.UpdateUrl, "manifest.json");
            Dictionary<string, object> manifest;
            int manifestVersion = 0;
            try
            {
                string why;
                // DownloadSigned returns null when the signature is missing or wrong after its
                // retries; why holds the last reason.
                var raw = DownloadSigned(manifestUrl, "manifest", out why);
                if (raw == null)
                { Log.Write("manifest.json rechazado: " + why); throw new InvalidDataException(L.T("El parche del servidor no tiene una firma válida.") + " (" + why + ")\n" + L.T("Inténtalo de nuevo en unos minutos.")); }
                // A leading byte-order mark is stripped before parsing.
                manifest = Json.Parse(Encoding.UTF8.GetString(raw).TrimStart('\uFEFF'));
                if (manifest == null) throw new InvalidDataException("manifest.json no valido");
                if (Json.Arr(manifest, "files").Length == 0) throw new InvalidDataException(L.T("El parche del servidor no tiene una firma válida.") + " (sin archivos)");   // la firma vale para cualquier manifest: sin files[] no parchearía nada y se daría por sano
                // The manifest version is read as a long and cast to int for the static fields and
                // registry DWord.
                manifestVersion = (int)Json.Long(manifest, "version", 0L);
                if (!NotOlder("Manifest", manifestVersion, out why))
                { Log.Write("manifest.json rechazado: " + why); throw new InvalidDataException(L.T("El parche del servidor no tiene una firma válida.") + " (" + why + ")"); }
            }
            catch (Exception ex)
            {
                // Any failure here is rethrown for non-master clients and turned into an error
                // result by Start; the master just logs it and stays playable.
                if (master == null) throw;
                Log.Write("Cliente maestro: no se pudo mirar si hay launcher nuevo (" + ex.Message + ")");
                return master;
            }

            // Actualización del launcher
            var lnch = Json.Obj(manifest, "launcher");
            // Without a "launcher" object, the launcher replacement step is skipped entirely.
            if (lnch != null)
            {
                var lmd5 = Json.Str(lnch, "md5", "");
                var lfile = Json.Str(lnch, "file", "launcher/Launcher.exe");
                var exePath = Application.ExecutablePath;
                // Solo se sustituye por un launcher de esta version o superior y con otro MD5.
                bool reemplaza = lmd5.Length == 32 && CompareVersions(Json.Str(lnch, "version", "0"), Program.Version) >= 0 && !lmd5.Equals(Hash.Md5File(exePath), StringComparison.OrdinalIgnoreCase);
                // Nunca se sustituye el ejecutable con partidas abiertas: se actualiza
                // al próximo arranque, cuando no hay nada abierto.
                if (reemplaza && Guard.AnyGameRunning(_clientDir, _cfg.GameExe))
                { Log.Write("Hay un Play Game nuevo (" + Json.Str(lnch, "version", "?") + "), pero hay partidas abiertas: se actualizara al volver a abrir Play Game"); reemplaza = false; }
                if (reemplaza)
                {
                    Status(L.T("Actualizando el launcher..."), L.T("Nueva versión") + " " + Json.Str(lnch, "version", ""), true);
                    // The new executable is fully downloaded and verified under a ".new" name
                    // before the running file is touched.
                    var tmp = exePath + ".new";
                    var burl = Paths.UrlCombine(_cfg.UpdateUrl, lfile);
                    DownloadFile(burl, tmp, Json.Long(lnch, "size", 0L), null);
                    if (!Hash.Md5File(tmp).Equals(lmd5, StringComparison.OrdinalIgnoreCase))
                    { File.Delete(tmp); throw new InvalidDataException(L.T("El launcher descargado está dañado")); }
                    // Windows permite renombrar un ejecutable en ejecución:
                    string old = exePath + ".old";
                    // A leftover ".old" from an earlier replacement is removed so the rename below
                    // can succeed.
                    if (File.Exists(old)) File.Delete(old);
                    File.Move(exePath, old);
                    // If the new file cannot take the executable's name, the old one is moved back
                    // before the error is rethrown.
                    try { File.Move(tmp, exePath); }
                    catch { try { File.Move(old, exePath); } catch (Exception ex) { Log.Write("No se pudo restaurar Play Game.exe: " + ex.Message); } throw; }
                    Log.Write("Launcher actualizado a " + Json.Str(lnch, "version", "?"));
                    // SelfUpdated tells Start to skip LastOkUtc and file hiding; no client files
                    // were checked in this run.
                    return new UpdateResult { Ok = true, SelfUpdated = true };
                }
            }

            // El cliente maestro no descarga nada: solo apunta la versión del manifest.
            if (master != null)
            {
                // The master records the version but never sets SessionManifest, so the deferral
                // check below never applies to it.
                ManifestVersion = manifestVersion;
                ForcedUpdate = false;
                return master;
            }

            // Manifest nuevo mientras alguien tiene el juego abierto con uno viejo:
            // no se puede parchear (está en uso). Se avisa de que hay que cerrar
            // los juegos para instalarlo.
            if (!repair && SessionManifest > 0 && manifestVersion != SessionManifest && Guard.AnyGameRunning(_clientDir, _cfg.GameExe))
            {
                PendingManifest = manifestVersion;
                Log.Write("Hay un parche nuevo (" + manifestVersion + ") y hay partidas abiertas (con el " + SessionManifest + "): para abrir otro juego se cierran todas y se actualiza");
                return new UpdateResult { Ok = true, CanPlay = true, Deferred = true, MustClose = true,
                    Text = L.T("Hay una actualización"), Sub = L.T("Se cierran los juegos para instalarla") };
            }

            // A partir de aquí la sesión está al día con este manifest.
            ManifestVersion = manifestVersion;

            // A relative baseUrl such as "files/" becomes UpdateUrl with trailing slashes trimmed,
            // plus "/files/".
            var baseUrl = Json.Str(manifest, "baseUrl", "files/");
            if (!baseUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                baseUrl = Paths.UrlCombine(_cfg.UpdateUrl, "").TrimEnd('/') + "/" + baseUrl.TrimStart('/');  // relativa al UpdateUrl

            // Archivos del manifest
            var remote = new List<UpdateEntry>();
            foreach (var o in Json.Arr(manifest, "files"))
            {
                // Non-object array items are skipped rather than failing the whole manifest.
                var d = o as Dictionary<string, object>;
                if (d == null) continue;
                var e = new UpdateEntry
                {
                    Path = Json.Str(d, "p", ""),
                    Size = Json.Long(d, "s", 0L),
                    Md5 = Json.Str(d, "h", ""),
                    ZSize = Json.Long(d, "z", 0L),
                    Mode = (int)Json.Long(d, "m", 0L)
                };
                // Entries without a path are dropped before they reach any disk operation.
                if (e.Path.Length == 0) continue;
                // el ejecutable del launcher se actualiza aparte
                if (e.Path.Equals(Path.GetFileName(Application.ExecutablePath), StringComparison.OrdinalIgnoreCase)) continue;
                remote.Add(e);
            }

            // Lo que el manifest espera encontrar en el cliente.
            var expected = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var known = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var e in remote)
            {
                known.Add(e.Path);
                // Mode 1 entries are known but get no expected hash, since their content is not
                // compared.
                if (e.Mode != 1) expected[e.Path] = e.Md5;   // de Unpack no se sabe su MD5 por adelantado
            }
            // Both tables replace shared static state read by GuardChecks elsewhere in the
            // program.
            GuardChecks.Expected = expected;
            GuardChecks.Known = known;

            // Qué archivos realmente necesitan descargarse
            var cache = repair ? new Dictionary<string, CacheItem>(StringComparer.OrdinalIgnoreCase) : LoadCache();
            var toDownload = new List<UpdateEntry>();
            // Dónde está ya en esta máquina cada contenido que el parche quiere:
            // los archivos repetidos se copian del disco en vez de bajarse otra vez.
            var have = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            Status(repair ? L.T("Reparando el cliente...") : L.T("Verificando archivos del cliente..."), "", false);
            var sw = Stopwatch.StartNew();
            for (int i = 0; i < remote.Count; i++)
            {
                var e = remote[i];
                // Progress is reported at most about every 60 ms, plus always for the last entry,
                // so the bar ends at 100%.
                if (sw.ElapsedMilliseconds > 60 || i == remote.Count - 1)
                {
                    sw.Restart();
                    Progress((i + 1) * 100.0 / Math.Max(1, remote.Count), string.Format(L.T("Verificando {0}  ({1}/{2})"), e.Path, i + 1, remote.Count), "");
                }
                // Comprobación rápida por tamaño + fecha (con caché); MD5 si hay dudas
                string full = Paths.Combine(_clientDir, e.Path);
                var fi = new FileInfo(full);
                // A missing file is downloaded whatever its mode, including mode 1.
                if (!fi.Exists) { toDownload.Add(e); continue; }
                // A mode 1 entry that already exists is accepted without any size or hash check.
                if (e.Mode == 1) continue;              // unpack
                if (fi.Length != e.Size) { toDownload.Add(e); continue; }

                string fileMd5 = null;
                long fileTicks = fi.LastWriteTimeUtc.Ticks;
                // Los archivos críticos (.exe, .dll, .premium) se revalidan siempre con
                // su MD5; el resto usa la caché de tamaño+fecha, salvo una muestra al azar.
                bool critico = IsCritical(e.Path);
                // Shared Random: roughly one in 20 non-critical files ignores the cache and is
                // hashed anyway.
                bool muestra = SpotCheck.Next(20) == 0;   // uno de cada 20, al azar
                CacheItem ci;
                // A cached hash is trusted only when both the size and the last-write ticks still
                // match the file.
                if (!critico && !muestra && cache.TryGetValue(e.Path, out ci) && ci.Size == fi.Length && ci.Ticks == fileTicks)
                    fileMd5 = ci.Md5;
                if (fileMd5 == null)
                {
                    try { fileMd5 = Hash.Md5File(full); }
                    catch (IOException) { fileMd5 = ""; }
                    cache[e.Path] = new CacheItem { Size = fi.Length, Ticks = fileTicks, Md5 = fileMd5 };
                }

                // Only files with a verified hash become copy sources in have.
                if (!fileMd5.Equals(e.Md5, StringComparison.OrdinalIgnoreCase)) toDownload.Add(e);
                else if (!have.ContainsKey(e.Md5)) have[e.Md5] = full;
            }
            // Saved even when nothing needs downloading, so hashes computed during the check are
            // kept.
            SaveCache(cache);

            int downloaded = 0;
            if (toDownload.Count > 0)
            {
                // Bytes que hay que bajar de verdad (lo repetido en disco se copia):
                // el % y la velocidad se miden sobre eso.
                long totalBytes = 0;
                {
                    // Each distinct MD5 is counted once, and only if no local copy exists. For
                    // example, two entries sharing an MD5 with ZSize 400 plus one new entry of
                    // Size 1000 and no ZSize give 1400.
                    var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var e in toDownload)
                        if (!have.ContainsKey(e.Md5) && seen.Add(e.Md5))
                            totalBytes += e.ZSize > 0 ? e.ZSize : e.Size;
                }
                long doneBytes = 0;
                int localCopies = 0;
                Status(L.T("Descargando actualizaciones..."), string.Format(L.T("{0} archivo(s)"), toDownload.Count), false);
                var meter = new SpeedMeter();  // velocidad media sobre ~2 s (sin picos)
                for (int i = 0; i < toDownload.Count; i++)
                {
                    var e = toDownload[i];
                    string full = Paths.Combine(_clientDir, e.Path);
                    string src;
                    // If CopyLocal fails, the entry falls through to a normal download.
                    if (have.TryGetValue(e.Md5, out src) && CopyLocal(src, e))
                    {
                        // Copia local: no cuenta como bytes descargados.
                        localCopies++;
                        // Copies do not add to doneBytes, which matches totalBytes leaving out
                        // content already on disk.
                        Progress(Math.Min(100, doneBytes * 100.0 / Math.Max(1L, totalBytes)),
                            string.Format(L.T("Copiando {0}  ({1}/{2})"), e.Path, i + 1, toDownload.Count), meter.Text());
                    }
                    else
                    {
                        string label = string.Format(L.T("Descargando {0}  ({1}/{2})"), e.Path, i + 1, toDownload.Count);
                        // Captured before the download so the progress callback adds this file's
                        // bytes on top of earlier files.
                        long baseBytes = doneBytes;
                        long size = e.ZSize > 0 ? e.ZSize : e.Size;
                        DownloadEntry(e, baseUrl, delegate(long cur)
                        {
                            meter.Add(baseBytes + cur);
                            Progress(Math.Min(100, (baseBytes + cur) * 100.0 / Math.Max(1L, totalBytes)),
                                label + "  ·  " + FmtSize(baseBytes + cur) + " / " + FmtSize(totalBytes), meter.Text());
                        });
                        // Advances by the planned size, not the bytes actually read; DownloadFile
                        // throws on a length mismatch anyway.
                        doneBytes += size;
                        // Por si otro archivo de la misma entrega es igual
                        if (!have.ContainsKey(e.Md5)) have[e.Md5] = full;
                    }
                    downloaded++;
                    // El archivo ya se comprobó contra el MD5 del manifest: se apunta
                    // en la caché sin volver a medirlo.
                    var dlInfo = new FileInfo(full);
                    // The cache entry takes the fresh size and timestamp with the manifest MD5, so
                    // the next check can skip hashing this file.
                    cache[e.Path] = new CacheItem { Size = dlInfo.Length, Ticks = dlInfo.LastWriteTimeUtc.Ticks, Md5 = e.Md5 };
                }

                if (localCopies > 0) Log.Write("Archivos repetidos copiados del disco en vez de bajarlos: " + localCopies);
                SaveCache(cache);
            }

            // ---- Borrados ----
            foreach (var o in Json.Arr(manifest, "delete"))
            {
                // Non-string items are converted to text; null or empty results are skipped.
                string rel = Convert.ToString(o);
                if (string.IsNullOrEmpty(rel)) continue;
                try
                {
                    string full = Paths.Combine(_clientDir, rel);
                    // Attributes are reset first so hidden or read-only files can be deleted; each
                    // failure is logged and the loop continues.
                    if (File.Exists(full)) { File.SetAttributes(full, FileAttributes.Normal); File.Delete(full); Log.Write("Eliminado " + rel); }
                }
                catch (Exception ex) { Log.Write("No se pudo eliminar " + rel + ": " + ex.Message); }
            }

            Progress(100, downloaded > 0 ? string.Format(L.T("{0} archivo(s) actualizados"), downloaded) : L.T("Todos los archivos están correctos"), "");
            // Reached only when every download succeeded, so the session now counts as current and
            // any pending notice is cleared.
            SessionManifest = manifestVersion;   // a partir de aquí esta sesión está al día
            PendingManifest = 0;
            ForcedUpdate = false;
            return new UpdateResult
            {
                Ok = true, CanPlay = true, Downloaded = downloaded,
                Text = downloaded > 0 ? L.T("Cliente actualizado. ¡Listo para la batalla!") : L.T("Cliente al día. ¡Listo para la batalla!"),
                Sub = downloaded > 0 ? string.Format(L.T("{0} archivo(s) actualizados"), downloaded) : L.T("Todos los archivos verificados")
            };
        }

        /// <summary>
        /// Tries up to three times; a file-in-use failure is rethrown at once without retrying.
        /// </summary>
        private void DownloadEntry(UpdateEntry e, string filesBase, Action<long> progress)
        {
            string full = Paths.Combine(_clientDir, e.Path);
            Directory.CreateDirectory(Path.GetDirectoryName(full));
            // Se baja a ".mompart", se deja en ".momnew" y solo tras comprobar el MD5
            // sustituye al archivo del cliente.
            string part = full + ".mompart";
            string newFile = full + ".momnew";

            Exception lastEx = null;
            for (int attempt = 0; attempt < 3; attempt++)
            {
                try
                {
                    // Compressed entries are fetched from the same path with ".gz" appended.
                    string url = Paths.UrlCombine(filesBase, e.Path + (e.ZSize > 0 ? ".gz" : ""));
                    // The expected length is the compressed size for .gz entries and the plain
                    // size otherwise.
                    DownloadFile(url, part, e.ZSize > 0 ? e.ZSize : e.Size, progress);

                    // The .gz data is decompressed into ".momnew" and the partial file is deleted
                    // afterwards.
                    if (e.ZSize > 0)
                    {
                        using (var fs = File.OpenRead(part))
                        using (var gz = new GZipStream(fs, CompressionMode.Decompress))
                        using (var outp = File.Create(newFile))
                            gz.CopyTo(outp, 64 * 1024);
                        File.Delete(part);
                    }
                    else
                    {
                        // A leftover ".momnew" from an earlier attempt would block the move, so it
                        // is removed first.
                        if (File.Exists(newFile)) File.Delete(newFile);
                        File.Move(part, newFile);
                    }

                    // The hash is checked on the final uncompressed content, after decompression.
                    string md5 = Hash.Md5File(newFile);
                    if (!md5.Equals(e.Md5, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException(string.Format(L.T("Archivo dañado al descargar: {0}"), e.Path));

                    Replace(newFile, full, e.Path);
                    return;
                }
                catch (FileInUseException) { Cleanup(part, newFile); throw; }
                catch (Exception ex)
                {
                    lastEx = ex;
                    Log.Write("Intento " + (attempt + 1) + " fallido para " + e.Path + ": " + ex.Message);
                    Cleanup(part, newFile);
                    // Each failed attempt waits 800 ms, including the last one, before the loop
                    // ends.
                    System.Threading.Thread.Sleep(800);
                }
            }

            // After three failed attempts lastEx is the final error; the IOException is only a
            // fallback.
            throw lastEx ?? new IOException(string.Format(L.T("No se pudo descargar {0}"), e.Path));
        }

        /// <summary>
        /// Only files in the client root count, for example "Main.exe" is critical but "Data/x.dll"
        /// is not; the extension test ignores case.
        /// </summary>
        private static bool IsCritical(string rel)
        {
            if (string.IsNullOrEmpty(rel) || rel.IndexOf('/') >= 0 || rel.IndexOf('\\') >= 0) return false;
            var ext = Path.GetExtension(rel).ToLowerInvariant();
            // Ejecutables, librerías y .premium de la raíz del cliente: siempre por MD5.
            return ext == ".exe" || ext == ".dll" || ext == ".premium";
        }

        private bool CopyLocal(string from, UpdateEntry e)
        {
            string full = Paths.Combine(_clientDir, e.Path);
            string newFile = full + ".momnew";
            try
            {
                // De un archivo a sí mismo no se copia nada.
                if (string.Equals(Path.GetFullPath(from), Path.GetFullPath(full), StringComparison.OrdinalIgnoreCase)) return false;
                Directory.CreateDirectory(Path.GetDirectoryName(full));
                // Overwrites any leftover ".momnew" from an earlier run.
                File.Copy(from, newFile, true);
                // Normal attributes keep a hidden or read-only source from passing those flags to
                // the new file.
                File.SetAttributes(newFile, FileAttributes.Normal);
                bool ok = Hash.Md5File(newFile).Equals(e.Md5, StringComparison.OrdinalIgnoreCase);
                // A copy whose hash does not match is discarded, and false makes the caller
                // download.
                if (!ok) { Cleanup(newFile); return false; }
                Replace(newFile, full, e.Path);
                return true;
            }
            catch (FileInUseException) { Cleanup(newFile); throw; }
            catch (Exception ex)
            {
                Log.Write("No se pudo copiar " + from + " a " + e.Path + " (se descarga): " + ex.Message);
                Cleanup(newFile);
                return false;
            }
        }

        /// <summary>
        /// Delete errors are ignored so cleanup never hides the exception that triggered it.
        /// </summary>
        private static void Cleanup(params string[] files)
        {
            foreach (var f in files)
                try { if (File.Exists(f)) File.Delete(f); } catch { }
        }

        private static void Replace(string fresh, string target, string rel)
        {
            // A locked or protected target becomes FileInUseException, which Start reports as
            // "close the game" with play disabled.
            if (File.Exists(target))
            {
                try { File.SetAttributes(target, FileAttributes.Normal); File.Delete(target); }
                catch (IOException) { throw new FileInUseException(string.Format(L.T("El archivo {0} está en uso. Cierra el juego y vuelve a intentarlo."), rel)); }
                catch (UnauthorizedAccessException) { throw new FileInUseException(string.Format(L.T("Sin permiso para actualizar {0}. Ejecuta el launcher como administrador."), rel)); }
            }
            // The target was deleted just above, so the move does not run into an existing file.
            File.Move(fresh, target);
        }

        // ---- red --------------------------------------------------------
        // --- Firma del servidor -------------------------------------------
        // manifest.json va en claro: lo servido se verifica con la clave pública
        // que lleva el launcher contra un .sig2.
        public static string DownloadString(string url)
        {
            // Uses a 10-second response timeout instead of the 15 seconds set by Request.
            var req = Request(url);
            req.Timeout = 10000;
            using (var resp = req.GetResponse())
            using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                return sr.ReadToEnd();
        }

        public static byte[] DownloadBytes(string url)
        {
            var req = Request(url);
            req.Timeout = 10000;
            using (var resp = req.GetResponse())
            using (var rs = resp.GetResponseStream())
            using (var ms = new MemoryStream())
            { rs.CopyTo(ms); return ms.ToArray(); }
        }

        /// <summary>
        /// Returns the verified bytes, or null with why set after three failed tries; network
        /// errors other than an HTTP error status propagate.
        /// </summary>
        public static byte[] DownloadSigned(string url, string kind, out string why)
        {
            why = null;
            // The public key is read from an embedded resource; without it nothing can be
            // verified.
            string pub = Res.Text("parches.pub.xml");
            if (string.IsNullOrEmpty(pub)) { why = "Play Game no lleva la clave pública"; return null; }
            for (int attempt = 0; attempt < 3; attempt++)
            {
                // Waits 2.5 seconds before each retry after the first attempt.
                if (attempt > 0) System.Threading.Thread.Sleep(2500);
                // la firma va con el MISMO sufijo ?t= que el archivo
                string bust = "?t=" + DateTime.UtcNow.Ticks;
                var data = DownloadBytes(url + bust);
                string sig = null;
                try { sig = Encoding.ASCII.GetString(DownloadBytes(url + ".sig2" + bust)); }
                catch (WebException wex) { if (wex.Status != WebExceptionStatus.ProtocolError) throw; wex.Response.Dispose(); }
                if (sig == null) { why = "falta la firma"; continue; }
                // The kind string is passed to verification, so a signature made for another kind
                // of file is rejected.
                if (MomGuardCore.PatchSign.VerifyTyped(kind, data, sig, pub)) return data;
                why = "firma incorrecta";
            }
            return null;
        }

        private static void DownloadFile(string url, string dest, long expected, Action<long> progress)
        {
            var req = Request(url);
            using (var resp = req.GetResponse())
            using (var rs = resp.GetResponseStream())
            using (var fs = new FileStream(dest, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024))
            {
                var buf = new byte[64 * 1024];
                long read = 0; int n;
                var sw = Stopwatch.StartNew();
                while ((n = rs.Read(buf, 0, buf.Length)) > 0)
                {
                    fs.Write(buf, 0, n);
                    read += n;
                    // Progress is reported at most about every 80 ms, and once more after the loop
                    // with the final count.
                    if (progress != null && sw.ElapsedMilliseconds > 80) { sw.Restart(); progress(read); }
                }
                if (progress != null) progress(read);
                // The size check runs only when an expected size is known, meaning greater than
                // zero.
                if (expected > 0 && read != expected)
                    throw new IOException(string.Format(L.T("Descarga incompleta ({0} de {1} bytes)"), read, expected));
            }
        }

        private static HttpWebRequest Request(string url)
        {
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.UserAgent = "MuOnlineLauncher/" + Program.Version;
            req.Timeout = 15000;
            req.ReadWriteTimeout = 30000;
            // A null proxy sends requests directly rather than through the system proxy.
            req.Proxy = null;
            // NoCacheNoStore stops cached copies of manifests or files from being returned.
            req.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
            return req;
        }

        // ---- cache de MD5 -----------------------------------------------
        private static readonly Random SpotCheck = new Random();
        /// <summary>
        /// One cache record: file size, last-write ticks in UTC, and the MD5 computed for that
        /// state.
        /// </summary>
        private class CacheItem { public long Size; public long Ticks; public string Md5; }
        private Dictionary<string, CacheItem> LoadCache()
        {
            var d = new Dictionary<string, CacheItem>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (!File.Exists(_cacheFile)) return d;
                foreach (var line in File.ReadAllLines(_cacheFile, Encoding.UTF8))
                {
                    // A line that does not split into exactly four fields, such as a path
                    // containing '|', is skipped.
                    var p = line.Split('|');
                    if (p.Length != 4) continue;
                    long size, ticks;
                    if (!long.TryParse(p[1], out size) || !long.TryParse(p[2], out ticks)) continue;
                    // If a path appears more than once, the later line wins.
                    d[p[0]] = new CacheItem { Size = size, Ticks = ticks, Md5 = p[3] };
                }
            }
            catch (Exception ex) { Log.Write("Cache ilegible: " + ex.Message); }
            return d;
        }

        private void SaveCache(Dictionary<string, CacheItem> d)
        {
            try
            {
                var sb = new StringBuilder();
                foreach (var kv in d)
                    sb.Append(kv.Key).Append('|').Append(kv.Value.Size).Append('|')
                      .Append(kv.Value.Ticks).Append('|').Append(kv.Value.Md5).Append('\n');
                // The whole file is rewritten from the dictionary, including entries for files no
                // longer in the manifest.
                File.WriteAllText(_cacheFile, sb.ToString(), Encoding.UTF8);
            }
            catch (Exception ex) { Log.Write("No se pudo guardar la cache: " + ex.Message); }
        }

        /// <summary>
        /// Compares up to four dot-separated numeric parts and returns -1, 0 or 1. For example,
        /// "1.2.10" against "1.2.9" becomes [1,2,10,0] against [1,2,9,0] and returns 1.
        /// </summary>
        private static int CompareVersions(string a, string b)
        {
            Func<string, int[]> parse = delegate(string s)
            {
                var r = new int[4];
                var p = (s ?? "0").Split('.');
                // A part that is not numeric parses to 0, and parts beyond the fourth are ignored.
                for (int i = 0; i < 4 && i < p.Length; i++) int.TryParse(p[i], out r[i]);
                return r;
            };
            var va = parse(a); var vb = parse(b);
            for (int i = 0; i < 4; i++) { if (va[i] != vb[i]) return va[i] < vb[i] ? -1 : 1; }
            return 0;
        }

        /// <summary>
        /// Uses 1024-based units, with the decimal separator taken from the current culture. For
        /// example, 3670016 bytes gives "3.5 MB".
        /// </summary>
        public static string FmtSize(long b)
        {
            if (b >= 1L << 30) return (b / (double)(1L << 30)).ToString("0.00") + " GB";
            if (b >= 1L << 20) return (b / (double)(1L << 20)).ToString("0.0") + " MB";
            if (b >= 1L << 10) return (b / (double)(1L << 10)).ToString("0") + " KB";
            return b + " B";
        }

        // Velocidad media sobre los últimos segundos: un paquete caliente ya no dispara a 20 MB/s
        // para volver a caer a 2 enseguida.
        private class SpeedMeter
        {
            /// <summary>
            /// Each sample pairs elapsed milliseconds with the cumulative byte count at that
            /// moment.
            /// </summary>
            private readonly Queue<KeyValuePair<long, long>> _q = new Queue<KeyValuePair<long, long>>();
            private readonly System.Diagnostics.Stopwatch _sw = System.Diagnostics.Stopwatch.StartNew();
            // Recibe los bytes acumulados de la sesión (todos los archivos) y
            // guarda las muestras de los últimos ~2 s.
            public void Add(long total)
            {
                _q.Enqueue(new KeyValuePair<long, long>(_sw.ElapsedMilliseconds, total));
                while (_q.Count > 2 && _sw.ElapsedMilliseconds - _q.Peek().Key > 2000) _q.Dequeue();
            }
            public string Text()
            {
                // With fewer than two samples there is no rate yet, so nothing is shown.
                if (_q.Count < 2) return "";
                var first = _q.Peek();
                long dt = _sw.ElapsedMilliseconds - first.Key;
                if (dt <= 0) return "";
                long last = 0;
                foreach (var kv in _q) last = kv.Value;
                // The time span runs from the oldest sample to now, not to the newest sample. For
                // example, an oldest sample of 4 MiB at 1000 ms, 8 MiB now and a clock of 3000 ms
                // give 4 MiB over 2 s, shown as "2.0 MB/s".
                double bps = (last - first.Value) * 1000.0 / dt;
                return Updater.FmtSize((long)bps) + "/s";
            }
        }
    }
}
