using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using MomGuardCore;

namespace MuLauncher
{
    /// <summary>
    /// El guardián (antihack) del launcher: carga las reglas firmadas, hace una pasada antes de abrir el juego y
    /// patrulla mientras hay juegos abiertos. Lo que encuentra se expulsa (kick) o se informa (report) según el
    /// modo de cada comprobación.
    /// </summary>
    internal class Guard
    {
        public static Guard Instance;
        public static Action<string> OnUpdateRequired;
        public static Action<string> OnUpdateAvailable;

        public Action<string> OnDetected;
        public Action OnAllGamesClosed;
        public bool Running { get; private set; }
        // La actualización vista deja de contar en cuanto el Updater instala esa versión (SessionManifest la alcanza).
        public bool UpdateKnown { get { return _updateVersion > Updater.SessionManifest; } }
        public bool UpdateOverdue { get { return _overdue && UpdateKnown; } }
        public IList<string> IntegrityList { get { return Rules.Integrity; } }

        internal GuardRules Rules = new GuardRules();
        internal DateTime UpdateSeenUtc = DateTime.MinValue;   // cuando se vio por primera vez la actualizacion
        private readonly LauncherConfig _cfg;
        private readonly string _clientDir;
        private readonly object _sync = new object();
        private readonly ManualResetEvent _stop = new ManualResetEvent(false);
        private readonly HashSet<int> _games = new HashSet<int>();
        private Process _watchdog;
        private MacroHook _hook;
        private bool _updateNoticed;
        private volatile bool _overdue;
        private volatile int _updateVersion;
        private DateTime _nextRefresh, _nextBeat;
        private static readonly int SelfPid = Process.GetCurrentProcess().Id;
        private static string _exeMd5;   // MD5 del exe en marcha: se mide una vez, no en cada latido

        public Guard(LauncherConfig cfg, string clientDir)
        {
            _cfg = cfg;
            _clientDir = clientDir;
        }

        // ---------------- procesos del juego ----------------

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern bool QueryFullProcessImageName(IntPtr h, int flags, StringBuilder name, ref int size);

        /// <summary>Ruta completa del ejecutable del proceso, o null si no se puede leer.</summary>
        public static string ProcessPath(int pid)
        {
            try
            {
                IntPtr h = GuardNative.OpenProcess(GuardNative.PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
                if (h == IntPtr.Zero) return null;
                try
                {
                    StringBuilder sb = new StringBuilder(1024);
                    int size = sb.Capacity;
                    return QueryFullProcessImageName(h, 0, sb, ref size) ? sb.ToString(0, size) : null;
                }
                finally { GuardNative.CloseHandle(h); }
            }
            catch { return null; }
        }

        /// <summary>Los pid de los juegos de ESTE cliente (mismo nombre y misma ruta), como GameIcon.</summary>
        internal static List<int> GamePids(string clientDir, string gameExe)
        {
            List<int> pids = new List<int>();
            try
            {
                string full = Path.GetFullPath(Path.Combine(clientDir, gameExe));
                foreach (Process p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(gameExe)))
                    using (p)
                    {
                        try
                        {
                            string path = ProcessPath(p.Id);
                            if (path != null && string.Equals(Path.GetFullPath(path), full, StringComparison.OrdinalIgnoreCase))
                                pids.Add(p.Id);
                        }
                        catch { }
                    }
            }
            catch (Exception ex) { Log.Write("Antihack (juegos): " + ex.Message); }
            return pids;
        }

        public static bool AnyGameRunning(string clientDir, string gameExe)
        {
            return GamePids(clientDir, gameExe).Count > 0;
        }

        public static void KillGames(string clientDir, string gameExe)
        {
            foreach (int pid in GamePids(clientDir, gameExe))
            {
                try
                {
                    using (Process p = Process.GetProcessById(pid))
                    {
                        p.Kill();
                        p.WaitForExit(3000);
                    }
                    Log.Write("Antihack: juego cerrado (PID " + pid + ")");
                }
                catch (Exception ex) { Log.Write("Antihack: no se pudo cerrar el juego " + pid + ": " + ex.Message); }
            }
        }

        public List<int> GameProcesses()
        {
            return GamePids(_clientDir, _cfg.GameExe);
        }

        public static string HardwareId()
        {
            return GuardNative.HardwareId();
        }

        // ---------------- vigilante ----------------

        /// <summary>"--watchdog &lt;pid del launcher&gt;": si el launcher muere con juegos abiertos, se cierran.</summary>
        public static int RunWatchdog(string[] args, LauncherConfig cfg, string clientDir)
        {
            int pid;
            if (args.Length < 2 || !int.TryParse(args[1], out pid)) return 1;
            try
            {
                using (Process p = Process.GetProcessById(pid)) p.WaitForExit();
            }
            catch (ArgumentException) { }   // ya no existe
            catch (Exception ex) { Log.Write("Vigilante: " + ex.Message); return 1; }
            if (AnyGameRunning(clientDir, cfg.GameExe))
            {
                Log.Write("Vigilante: el launcher (PID " + pid + ") se cerró con juegos abiertos: protección manipulada, se cierran los juegos");
                KillGames(clientDir, cfg.GameExe);
            }
            return 0;
        }

        private void StartWatchdog()
        {
            try
            {
                _watchdog = Process.Start(new ProcessStartInfo(Application.ExecutablePath, "--watchdog " + SelfPid)
                { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = _clientDir });
            }
            catch (Exception ex) { Log.Write("Vigilante: no se pudo iniciar: " + ex.Message); _watchdog = null; }
        }

        private int WatchdogPid()
        {
            try { return _watchdog != null ? _watchdog.Id : 0; } catch { return 0; }
        }

        // ---------------- arranque ----------------

        /// <summary>null, o el motivo por el que no se puede jugar.</summary>
        public string Start()
        {
            lock (_sync)
            {
                string err;
                if (!Running)
                {
                    err = LoadRules();
                    if (err != null) return err;
                    string hw = HardwareId(), reason;
                    if (!string.IsNullOrEmpty(hw) && Rules.Bans.TryGetValue(hw, out reason)) return reason;
                    if (Rules.Kick("vm") && GuardChecks.VirtualMachine() != null) return L.T("No se puede jugar desde una máquina virtual.");
                    if (HeartbeatUrl().Length > 0)
                    {
                        err = Send("heartbeat", null, null, false);
                        if (err != null) return err;
                    }
                }
                List<GuardHit> hits = new List<GuardHit>(), reports = new List<GuardHit>();
                Scan(new List<int>(), hits, reports);
                foreach (GuardHit h in hits)
                    if (Rules.Kick(h.Check))
                        return String.Format(L.T("Se detectó un programa prohibido: {0}\nCiérralo para poder jugar."), h.What);
                    else if (Rules.On(h.Check)) reports.Add(h);
                foreach (GuardHit h in reports)
                    if (GuardTraits.TakeReport(h.Check)) Send("report", h.Check, h.What, false);
                if (Running) return null;
                try { GuardNative.EnableDebugPrivilege(); } catch (Exception ex) { Log.Write("Antihack (privilegio): " + ex.Message); }
                if (_cfg.GuardWatchdog) StartWatchdog();
                GuardModule.StartKeeper(Path.GetFullPath(Path.Combine(_clientDir, _cfg.GameExe)));
                _stop.Reset();
                Running = true;
                _nextRefresh = DateTime.UtcNow.AddMinutes(Rules.RefreshMinutes);
                _nextBeat = DateTime.UtcNow.AddSeconds(Rules.HeartbeatSeconds);
                new Thread(Patrol) { IsBackground = true, Name = "Antihack" }.Start();
                Log.Write("Antihack activo (reglas " + Rules.Version + ")");
                return null;
            }
        }

        public void Stop()
        {
            Running = false;
            _stop.Set();
            lock (_sync)   // la patrulla mira el gancho y el vigilante con el mismo cerrojo
            {
                if (_hook != null) { _hook.Stop(); _hook = null; }
                try { if (_watchdog != null && !_watchdog.HasExited) _watchdog.Kill(); } catch { }
                _watchdog = null;
            }
            ClientShield.Release();
        }

        /// <summary>Las reglas del servidor, firmadas y nunca más viejas que las ya vistas. Sin URL valen las de serie.</summary>
        private string LoadRules()
        {
            string url = _cfg.GuardRulesUrl;
            if (string.IsNullOrEmpty(url)) return null;
            string why = null;
            try
            {
                byte[] raw = Updater.DownloadSigned(url, "antihack", out why);
                if (raw != null)
                {
                    GuardRules r = GuardRules.Parse(Encoding.UTF8.GetString(raw).TrimStart('\uFEFF'));
                    if (Updater.NotOlder("Antihack", r.Version, out why))
                    {
                        Rules = r;
                        return null;
                    }
                }
            }
            catch (Exception ex) { why = ex.Message; }
            Log.Write("Reglas del antihack rechazadas: " + why);
            return L.T("No se pudieron cargar las reglas del antihack.");
        }

        // ---------------- patrulla ----------------

        private void Patrol()
        {
            while (Running)
            {
                try { PatrolOnce(); }
                catch (Exception ex) { Log.Write("Antihack (patrulla): " + ex.Message); }
                int secs = _cfg.GuardInterval > 0 ? _cfg.GuardInterval : Rules.IntervalSeconds;
                if (_stop.WaitOne(secs * 1000)) break;
            }
        }

        internal void PatrolOnce()
        {
            List<int> now = GameProcesses();
            int gone = 0;
            foreach (int pid in _games)
                if (!now.Contains(pid)) { GuardChecks.ForgetGame(pid); gone++; }
            bool had = _games.Count > 0;
            _games.Clear();
            _games.UnionWith(now);
            if (gone > 0 && now.Count > 0 && UpdateKnown) CloseForUpdate("cerrar");
            if (now.Count == 0) ClientShield.AllGamesClosed();
            if (had && now.Count == 0 && OnAllGamesClosed != null) OnAllGamesClosed();
            lock (_sync)
            {
                if (Running && now.Count > 0 && _hook == null && Rules.On("macro")) _hook = MacroHook.Start(Rules.MacroPerSecond, Rules.MacroSeconds);
                else if (now.Count == 0 && _hook != null) { _hook.Stop(); _hook = null; }
            }

            if (DateTime.UtcNow >= _nextRefresh)
            {
                _nextRefresh = DateTime.UtcNow.AddMinutes(Rules.RefreshMinutes);
                int before = Rules.Version;
                if (LoadRules() == null && Rules.Version != before)
                {
                    GuardChecks.ResetSignatureCache();
                    GuardTraits.Reset();
                }
                WatchUpdate();
            }
            if (now.Count == 0) return;

            bool dogGone;
            lock (_sync) dogGone = Running && _watchdog != null && _watchdog.HasExited;
            if (dogGone)
            {
                _watchdog = null;
                string text = L.T("Protección manipulada (vigilante cerrado)");
                Kick(text, "watchdog", text);
                return;
            }
            if (DateTime.UtcNow >= _nextBeat && HeartbeatUrl().Length > 0)
            {
                _nextBeat = DateTime.UtcNow.AddSeconds(Rules.HeartbeatSeconds);
                string err = Send("heartbeat", null, null, false);
                if (err != null) { Kick(err, "heartbeat", null); return; }
            }
            List<GuardHit> hits = new List<GuardHit>(), reports = new List<GuardHit>();
            Scan(now, hits, reports);
            if (_hook != null && _hook.TakeHit())
                hits.Add(new GuardHit { Check = "macro", What = "entrada simulada: más de " + Rules.MacroPerSecond + " eventos por segundo durante " + Rules.MacroSeconds + " s" });
            foreach (GuardHit h in hits)
            {
                if (!Rules.On(h.Check)) continue;
                if (Rules.Kick(h.Check)) { Detected(h); return; }
                reports.Add(h);
            }
            foreach (GuardHit h in reports)
                if (GuardTraits.TakeReport(h.Check)) Send("report", h.Check, h.What, false);
        }

        /// <summary>Lo que avisa el modulo del juego (comprobaciones game*).</summary>
        internal void GameHit(string check, string what)
        {
            if (!Rules.On(check)) return;
            GuardHit h = new GuardHit { Check = check, What = what };
            if (Rules.Kick(check)) Detected(h);
            else if (GuardTraits.TakeReport(check)) Send("report", check, what, false);
        }

        private void Detected(GuardHit h)
        {
            string msg;
            try { msg = String.Format(Rules.Message, h.What); }
            catch (FormatException) { msg = Rules.Message + "\n" + h.What; }
            Kick(msg, h.Check, h.What);
        }

        private void Kick(string msg, string check, string what)
        {
            Log.Write("Antihack: expulsión (" + check + "): " + (what ?? msg).Replace("\n", " "));
            KillGames(_clientDir, _cfg.GameExe);
            if (what != null) Send("report", check, what, true);
            if (OnDetected != null) OnDetected(msg);
        }

        /// <summary>Cada comprobación que las reglas dejan activa, con lo que se puede mirar. Las que solo informan van a reports.</summary>
        private void Scan(List<int> games, List<GuardHit> hits, List<GuardHit> reports)
        {
            GuardRules r = Rules;
            int self = SelfPid;
            int dog = WatchdogPid();
            HashSet<int> skip = new HashSet<int>(games) { self };
            if (dog > 0) skip.Add(dog);

            Try("names", delegate { ScanNames(r, skip, hits); });
            foreach (int pid in games)
            {
                IntPtr h = GuardNative.OpenProcess(GuardNative.PROCESS_QUERY_INFORMATION | GuardNative.PROCESS_VM_READ, false, pid);
                if (h == IntPtr.Zero) continue;
                try
                {
                    Try("modules", delegate { ScanModules(r, h, hits); });
                    Try("debugger", delegate
                    {
                        bool dbg = false;
                        if (GuardNative.CheckRemoteDebuggerPresent(h, ref dbg) && dbg) hits.Add(new GuardHit { Check = "debugger", What = L.T("Depurador conectado al juego") });
                    });
                    Try("speedhack", delegate { Add(hits, "speedhack", GuardChecks.ScanSpeedhack(h, _clientDir)); });
                    Try("code", delegate { Add(hits, "code", GuardChecks.ScanCode(pid, h, _clientDir, _cfg.GameExe)); });
                }
                finally { GuardNative.CloseHandle(h); }
            }
            Try("modules", delegate
            {
                string f = GuardChecks.ForeignInSelf();
                if (f != null) hits.Add(new GuardHit { Check = "modules", What = String.Format(L.T("DLL inyectada: {0}"), Path.GetFileName(f)) + GuardTrust.Proof(f) });
            });
            Try("signatures", delegate
            {
                bool soft;
                string s = GuardChecks.ScanSignatures(r, skip, out soft);
                if (s != null) (soft ? reports : hits).Add(new GuardHit { Check = "signatures", What = s });
            });
            Try("drivers", delegate
            {
                Add(hits, "drivers", GuardChecks.ScanDrivers(r));
                if (GuardChecks.TestSigning()) reports.Add(new GuardHit { Check = "drivers", What = "Windows en modo de firma de pruebas" });
            });
            Try("files", delegate
            {
                Add(hits, "files", GuardChecks.ScanFiles(r, _clientDir));
                ClientShield.Drain(delegate(string check, string what, bool soft)
                { (soft ? reports : hits).Add(new GuardHit { Check = check, What = what }); });
            });
            if (r.On("handles") || r.On("handlesRead"))
                Try(r.On("handles") ? "handles" : "handlesRead", delegate { hits.AddRange(GuardChecks.ScanHandles(r, games, self, dog)); });
            Try("vm", delegate { Add(hits, "vm", GuardChecks.VirtualMachine()); });
            hits.AddRange(GuardTraits.Scan(r, skip, _clientDir));
        }

        private void Try(string check, Action scan)
        {
            if (!Rules.On(check)) return;
            try { scan(); }
            catch (Exception ex) { Log.Write("Antihack (" + check + "): " + ex.Message); }
        }

        private static void Add(List<GuardHit> hits, string check, string what)
        {
            if (what != null) hits.Add(new GuardHit { Check = check, What = what });
        }

        private void ScanNames(GuardRules r, HashSet<int> skip, List<GuardHit> hits)
        {
            foreach (Process p in Process.GetProcesses())
                using (p)
                {
                    try
                    {
                        if (p.Id <= 4 || skip.Contains(p.Id)) continue;
                        string name = p.ProcessName.ToLowerInvariant();
                        bool hit = r.ProcessExact.Contains(name);
                        foreach (string c in r.ProcessContains) if (!hit && name.Contains(c)) hit = true;
                        string path = hit || r.Md5.Count > 0 ? ProcessPath(p.Id) : null;
                        if (!hit && !GuardTrust.Md5Listed(r.Md5, path)) continue;
                        if (GuardTraits.Allowed(r, name, path)) continue;
                        hits.Add(new GuardHit { Check = "names", What = p.ProcessName + GuardTrust.Proof(path) });
                        return;
                    }
                    catch { }
                }
            if (r.WindowStarts.Count == 0 && r.WindowContains.Count == 0) return;
            GuardHit found = null;
            StringBuilder sb = new StringBuilder(512);
            EnumWindows(delegate(IntPtr w, IntPtr l)
            {
                sb.Length = 0;
                if (!IsWindowVisible(w) || GetWindowText(w, sb, sb.Capacity) <= 0) return true;
                string title = sb.ToString(), low = title.ToLowerInvariant();
                bool hit = false;
                foreach (string s in r.WindowStarts) if (low.StartsWith(s)) hit = true;
                foreach (string s in r.WindowContains) if (low.Contains(s)) hit = true;
                if (!hit) return true;
                uint pid;
                GetWindowThreadProcessId(w, out pid);
                if (skip.Contains((int)pid)) return true;
                string path = ProcessPath((int)pid);
                string name = path != null ? Path.GetFileNameWithoutExtension(path) : null;
                if (path != null && GuardTraits.Allowed(r, name, path)) return true;
                found = new GuardHit { Check = "names", What = "«" + title + "»" + (name != null ? " (" + name + ")" : "") + GuardTrust.Proof(path) };
                return false;
            }, IntPtr.Zero);
            if (found != null) hits.Add(found);
        }

        private void ScanModules(GuardRules r, IntPtr h, List<GuardHit> hits)
        {
            string win = Environment.GetFolderPath(Environment.SpecialFolder.Windows).TrimEnd('\\') + "\\";
            string client = Path.GetFullPath(_clientDir).TrimEnd('\\') + "\\";
            foreach (GuardNative.Mod m in GuardNative.Modules(h))
            {
                if (r.Modules.Contains(m.Name.ToLowerInvariant()))
                {
                    hits.Add(new GuardHit { Check = "modules", What = String.Format(L.T("DLL inyectada: {0}"), m.Name) + GuardTrust.Proof(m.Path) });
                    return;
                }
                if (!r.Strict || m.Path == null) continue;
                if (m.Path.StartsWith(win, StringComparison.OrdinalIgnoreCase) || m.Path.StartsWith(client, StringComparison.OrdinalIgnoreCase)) continue;
                if (r.KnownPublisher(GuardTrust.Signer(m.Path))) continue;
                hits.Add(new GuardHit { Check = "modules", What = String.Format(L.T("DLL inyectada: {0}"), m.Name) + GuardTrust.Proof(m.Path) });
                return;
            }
        }

        // ---------------- actualizaciones durante la partida ----------------

        /// <summary>Mira el manifest firmado: si cambió, avisa una vez y, pasados los días de gracia, obliga a actualizar.</summary>
        internal void WatchUpdate()
        {
            if (string.IsNullOrEmpty(_cfg.UpdateUrl) || Updater.SessionManifest == 0) return;
            try
            {
                string why;
                byte[] raw = Updater.DownloadSigned(Paths.UrlCombine(_cfg.UpdateUrl, "manifest.json"), "manifest", out why);
                if (raw == null) { Log.Write("Antihack: manifest rechazado: " + why); return; }
                Dictionary<string, object> m = Json.Parse(Encoding.UTF8.GetString(raw).TrimStart('\uFEFF'));
                int version = (int)Json.Long(m, "version", 0);
                if (version == Updater.SessionManifest) return;
                if (!UpdateKnown) { _updateNoticed = false; _overdue = false; UpdateSeenUtc = DateTime.MinValue; }   // otra versión: nuevo aviso y nueva gracia
                _updateVersion = version;
                Updater.PendingManifest = version;
                int grace = (int)Json.Long(m, "graceDays", 0);
                if (UpdateSeenUtc == DateTime.MinValue) UpdateSeenUtc = DateTime.UtcNow;
                DateTime until = UpdateSeenUtc.AddDays(grace);
                if (!_updateNoticed)
                {
                    _updateNoticed = true;
                    string msg = grace > 0
                        ? String.Format(L.T("Hay una actualización. Puedes seguir jugando con los juegos abiertos hasta el {0}; si abres o cierras alguno, se cerrarán todos para instalarla."), until.ToLocalTime().ToString("g"))
                        : L.T("Hay una actualización. Puedes seguir jugando con los juegos abiertos; si abres o cierras alguno, se cerrarán todos para instalarla.");
                    Log.Write("Antihack: actualización " + version + " disponible durante la partida");
                    if (OnUpdateAvailable != null) OnUpdateAvailable(msg);
                }
                if (grace > 0 && DateTime.UtcNow > until && !UpdateOverdue)
                {
                    _overdue = true;
                    ForceUpdate(grace);
                }
            }
            catch (Exception ex) { Log.Write("Antihack (actualización): " + ex.Message); }
        }

        public void ForceUpdate(int days)
        {
            CloseGames(days > 0
                ? String.Format(L.T("Actualización obligatoria: tu versión tiene más de {0} días. Se cierran los juegos para instalarla."), days)
                : L.T("Actualización obligatoria: se cierran los juegos para instalarla."));
        }

        public void CloseForUpdate(string why)
        {
            CloseGames(why == "cerrar"
                ? L.T("Has cerrado un juego y hay una actualización: se cierran los demás para instalarla.")
                : L.T("Hay una actualización: se cierran los juegos para instalarla y después vuelves a entrar."));
        }

        private void CloseGames(string text)
        {
            Log.Write("Antihack: " + text);
            Updater.ForcedUpdate = true;
            Updater.NoteForced(text);
            KillGames(_clientDir, _cfg.GameExe);
            if (OnUpdateRequired != null) OnUpdateRequired(text);
        }

        // ---------------- servidor del antihack ----------------

        private string HeartbeatUrl()
        {
            return !string.IsNullOrEmpty(Rules.HeartbeatUrl) ? Rules.HeartbeatUrl : (_cfg.GuardSecureUrl ?? "");
        }

        /// <summary>Envía un informe o un latido. Devuelve el texto de una negativa del servidor (hora o launcher), o null.</summary>
        internal string Send(string kind, string check, string what, bool kicked)
        {
            string url = kind == "heartbeat" ? HeartbeatUrl() : (!string.IsNullOrEmpty(Rules.ReportUrl) ? Rules.ReportUrl : _cfg.GuardReportUrl);
            if (string.IsNullOrEmpty(url)) return null;
            try
            {
                string hw = HardwareId();
                if (_exeMd5 == null)
                    try { _exeMd5 = Hash.Md5File(Application.ExecutablePath); } catch { }
                string md5 = _exeMd5 ?? "";
                Dictionary<string, object> d = new Dictionary<string, object>();
                d["kind"] = kind;
                d["hwid"] = hw;
                d["parts"] = GuardNative.HardwareParts();
                d["version"] = Program.Version;
                d["md5"] = md5;
                d["manifest"] = Updater.ManifestVersion;
                d["rules"] = Rules.Version;
                d["keyId"] = MomCrypto.KeyId;
                d["sig"] = MomCrypto.SignMessage(kind, hw, md5);
                if (kind == "report")
                {
                    d["check"] = check;
                    d["what"] = what;
                    if (kicked && Rules.Screenshots) d["screenshot"] = Screenshot();
                }
                else d["pids"] = GameProcesses();
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "POST";
                req.ContentType = "application/json";
                req.UserAgent = "MuOnlineLauncher/" + Program.Version;
                req.Timeout = 10000;
                req.Proxy = null;
                byte[] body = Encoding.UTF8.GetBytes(Json.Serialize(d));
                using (Stream s = req.GetRequestStream()) s.Write(body, 0, body.Length);
                string answer;
                using (WebResponse resp = req.GetResponse())
                using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    answer = sr.ReadToEnd();
                string error = Json.Str(Json.Parse(answer), "error", "");
                if (error == "clock")
                    return L.T("La fecha u hora de tu PC no es correcta y el servidor no puede comprobar el antihack. Ajústala (Configuración de Windows > Hora e idioma > Sincronizar ahora) y vuelve a intentarlo.");
                if (error == "launcher")
                    return L.T("Este Play Game no es el que publica el servidor (o está modificado). Ciérralo y vuelve a abrirlo para que se actualice.");
            }
            catch (Exception ex) { Log.Write("Antihack (" + kind + "): " + ex.Message); }
            return null;
        }

        private static string Screenshot()
        {
            try
            {
                Rectangle b = SystemInformation.VirtualScreen;
                using (Bitmap bmp = new Bitmap(b.Width, b.Height))
                {
                    using (Graphics g = Graphics.FromImage(bmp)) g.CopyFromScreen(b.Left, b.Top, 0, 0, b.Size);
                    using (MemoryStream ms = new MemoryStream())
                    {
                        bmp.Save(ms, ImageFormat.Png);
                        return Convert.ToBase64String(ms.ToArray());
                    }
                }
            }
            catch (Exception ex) { Log.Write("Antihack (captura): " + ex.Message); return null; }
        }

        // ---------------- macros ----------------

        /// <summary>Gancho de ratón y teclado de bajo nivel, en su propio hilo con cola de mensajes: cuenta la entrada simulada.</summary>
        private class MacroHook
        {
            private int _threadId, _perSecond, _seconds, _count, _run, _hit;
            private long _second = -1;
            private HookProc _proc;

            public static MacroHook Start(int perSecond, int seconds)
            {
                MacroHook m = new MacroHook { _perSecond = perSecond, _seconds = seconds };
                m._proc = m.OnInput;
                new Thread(m.Loop) { IsBackground = true, Name = "Antihack macros" }.Start();
                return m;
            }

            private void Loop()
            {
                IntPtr kb = IntPtr.Zero, mouse = IntPtr.Zero;
                try
                {
                    _threadId = GetCurrentThreadId();
                    IntPtr mod = GetModuleHandle(null);
                    kb = SetWindowsHookEx(13, _proc, mod, 0);      // WH_KEYBOARD_LL
                    mouse = SetWindowsHookEx(14, _proc, mod, 0);   // WH_MOUSE_LL
                    MSG msg;
                    while (GetMessage(out msg, IntPtr.Zero, 0, 0) > 0) { }
                }
                catch (Exception ex) { Log.Write("Antihack (macros): " + ex.Message); }
                finally
                {
                    try { if (kb != IntPtr.Zero) UnhookWindowsHookEx(kb); if (mouse != IntPtr.Zero) UnhookWindowsHookEx(mouse); } catch { }
                }
            }

            private IntPtr OnInput(int code, IntPtr wParam, IntPtr lParam)
            {
                try
                {
                    // KBDLLHOOKSTRUCT.flags (8) y MSLLHOOKSTRUCT.flags (12): LLKHF_INJECTED 0x10, LLMHF_INJECTED 0x01
                    bool mouse = (long)wParam >= 0x200 && (long)wParam <= 0x20E;
                    int flags = Marshal.ReadInt32(lParam, mouse ? 12 : 8);
                    if (code >= 0 && (flags & (mouse ? 0x01 : 0x10)) != 0) Count();
                }
                catch { }
                return CallNextHookEx(IntPtr.Zero, code, wParam, lParam);
            }

            private void Count()
            {
                long now = Environment.TickCount / 1000;
                if (now != _second)
                {
                    _run = now == _second + 1 && _count > _perSecond ? _run + 1 : (_count > _perSecond ? 1 : 0);
                    if (_run >= _seconds) { _hit = 1; _run = 0; }
                    _second = now;
                    _count = 0;
                }
                _count++;
            }

            public bool TakeHit() { return Interlocked.Exchange(ref _hit, 0) == 1; }

            public void Stop()
            {
                try { if (_threadId != 0) PostThreadMessage(_threadId, 0x0012, IntPtr.Zero, IntPtr.Zero); } catch { }   // WM_QUIT
            }

            [StructLayout(LayoutKind.Sequential)]
            private struct MSG { public IntPtr hwnd; public uint message; public IntPtr wParam, lParam; public uint time; public int x, y; }
            private delegate IntPtr HookProc(int code, IntPtr wParam, IntPtr lParam);
            [DllImport("user32.dll")] private static extern IntPtr SetWindowsHookEx(int id, HookProc proc, IntPtr mod, int thread);
            [DllImport("user32.dll")] private static extern bool UnhookWindowsHookEx(IntPtr hook);
            [DllImport("user32.dll")] private static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr wParam, IntPtr lParam);
            [DllImport("user32.dll")] private static extern int GetMessage(out MSG msg, IntPtr hwnd, uint min, uint max);
            [DllImport("user32.dll")] private static extern bool PostThreadMessage(int thread, uint msg, IntPtr wParam, IntPtr lParam);
            [DllImport("kernel32.dll")] private static extern int GetCurrentThreadId();
            [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern IntPtr GetModuleHandle(string name);
        }

        private delegate bool EnumProc(IntPtr h, IntPtr l);
        [DllImport("user32.dll")] private static extern bool EnumWindows(EnumProc cb, IntPtr l);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowText(IntPtr h, StringBuilder sb, int max);
        [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr h);
        [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr h, out uint pid);
    }
}
