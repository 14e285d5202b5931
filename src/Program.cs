/*
 * Main is the entry point of a WinForms launcher. It registers loading of the WebView2 assemblies
 * from embedded bytes, then loads the config from the exe's folder and opens a per-user data
 * folder and log. Watchdog mode leaves at that point; otherwise it renames a legacy-named exe,
 * cleans up old files, checks the master marker and allows one instance per client folder through
 * a named mutex. It then writes shortcuts and folders and runs either the WebView2 form or a
 * fallback form. The static fields set in Main (Config, ClientDir, DataDir, UiDir, MasterClient)
 * are read by every other method here, so Config must be loaded before any of them runs.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Collections.Generic;
using System.Threading;
using System.Diagnostics;
using System.Windows.Forms;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Net;
using System.Text;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using MomGuardCore;

namespace MuLauncher
{
    internal static class Program
    {
        /// <summary>
        /// Compared with the registry value IconosVersion in RefreshShellIcons, so the Explorer
        /// icon refresh runs once for each distinct value.
        /// </summary>
        public const string Version = "1.8.5";
        public const int RecheckSeconds = 120;
        /// <summary>
        /// File name of the master marker, looked up directly inside ClientDir by
        /// DetectMasterClient.
        /// </summary>
        public const string MasterMarker = ".maestro";

        /// <summary>
        /// Loaded in Main from ClientDir before any method below reads it.
        /// </summary>
        public static LauncherConfig Config;
        public static string ClientDir;
        /// <summary>
        /// LocalApplicationData\&lt;AppId with invalid file-name characters replaced&gt;\Launcher;
        /// holds the log, the extracted UI, the loader copy and the game shortcut.
        /// </summary>
        public static string DataDir;
        /// <summary>
        /// Set by PrepareWebView2 to the folder named by the UI zip's hash, even when that method
        /// later returns false; stays null if the zip is missing.
        /// </summary>
        public static string UiDir;
        public static string GameShortcut;      // acceso directo del juego
        /// <summary>
        /// True when "--autoplay" appears anywhere in the arguments, not only first.
        /// </summary>
        public static bool AutoPlay;
        /// <summary>
        /// True only when the variable is exactly "1".
        /// </summary>
        public static bool TestMode;
        /// <summary>
        /// Set once in Main; when true, StartGuard skips ClientShield.BeforeLaunch.
        /// </summary>
        public static bool MasterClient;        // este PC es el cliente maestro (marca .maestro, firmada por el servidor)
        // Nombres antiguos del launcher: se borran, pero SOLO si son otra vez nuestro launcher; jamas el software de otro.
        private static readonly string[] LegacyExeNames = new[] { "Launcher.exe" };
        // Titulos antiguos de accesos directos del escritorio: se borran si apuntan a nuestro launcher.
        private static readonly string[] LegacyTitles = new[] { "Realmgate.example" };

        /// <summary>
        /// Returns true only after this exe has been moved to Config.ExeName (or a newer existing
        /// copy kept) and that exe started, telling Main to exit. Returns false when ExeName is
        /// empty, the current name is not legacy, the paths already match, or anything throws. If
        /// the target exists and this copy is not newer, the target is left untouched but is still
        /// the one launched.
        /// </summary>
        private static bool MigrateExeName(string[] args)
        {
            // Si este ejecutable lleva un nombre antiguo, se RENOMBRA al exe actual y se relanza.
            // Solo se pasa a llamar "ExeName" a si mismo; jamas a un exe ajeno.
            string myPath = Application.ExecutablePath;
            if (string.IsNullOrEmpty(Config.ExeName) || !IsLegacyName(Path.GetFileName(myPath))) return false;
            string newPath = Path.Combine(ClientDir, Config.ExeName);
            if (newPath.Equals(myPath, StringComparison.OrdinalIgnoreCase)) return false;
            try
            {
                if (File.Exists(newPath))
                {   // ya esta el exe nuevo: solo se reemplaza si este es de una VERSION MAYOR
                    if (CompareFileVersions(myPath, newPath) > 0)
                    {
                        File.Delete(newPath);
                        File.Move(myPath, newPath);
                    }
                }
                else File.Move(myPath, newPath);
                Log.Write("Launcher renombrado: " + Path.GetFileName(myPath) + " -> " + Config.ExeName);
                StringBuilder argsSb = new StringBuilder();
                // Rebuilds the command line, quoting only arguments that contain a space, e.g. {
                // "--autoplay", "C:\My Dir" } becomes --autoplay "C:\My Dir".
                foreach (string a in args) argsSb.Append(argsSb.Length > 0 ? " " : "").Append(a.IndexOf(' ') >= 0 ? "\"" + a + "\"" : a);
                Process.Start(new ProcessStartInfo(newPath, argsSb.ToString()) { WorkingDirectory = ClientDir, UseShellExecute = true });
                return true;
            }
            catch (Exception ex)
            {
                Log.Write("No se pudo renombrar el launcher: " + ex.Message);
                return false;
            }
        }

        // Version de los metadatos del exe (formato X.Y.Z) para saber cual es mas nuevo.
        private static int CompareFileVersions(string a, string b)
        {
            try
            {
                Version va = new Version(FileVersionInfo.GetVersionInfo(a).FileVersion);
                Version vb = new Version(FileVersionInfo.GetVersionInfo(b).FileVersion);
                return va.CompareTo(vb);
            }
            catch { return 0; }
        }

        // ¿este ejecutable ES nuestro launcher? (su nombre de producto lo dice)
        private static bool IsOurLauncher(string path)
        {
            try
            {
                string p = FileVersionInfo.GetVersionInfo(path).ProductName ?? "";
                return p.IndexOf("Realmgate.example", StringComparison.OrdinalIgnoreCase) >= 0 ||
                       p.Equals(Config.Title, StringComparison.OrdinalIgnoreCase) ||
                       p.Equals("Play Game", StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>
        /// Taken as owner in Main and held for the whole process; RestartAfterUpdate releases it so
        /// the relaunched process can own it.
        /// </summary>
        private static Mutex _mutex;
        private static InstanceWindow _instance;     // ventana para que el escritorio traiga el launcher ya abierto
        private static CheckWindow _check;           // ventana de comprobacion mientras el launcher está en uso
        /// <summary>
        /// Incremented by every OpenCheckWindow call, even when no window gets created, and
        /// decremented by each CloseCheckWindowLater timer. Each open must therefore be paired with
        /// one delayed close.
        /// </summary>
        private static int _checkUsers;              // varios a la vez: la última en cerrar la cierra

        // Abre (o reutiliza) la ventana de comprobacion.
        public static void OpenCheckWindow()
        {
            _checkUsers++;
            // An empty CheckWindowTitle disables the window but the count still rises; a failed
            // construction only logs and leaves _check null.
            if (_check != null || string.IsNullOrEmpty(Config.CheckWindowTitle)) return;
            try { _check = new CheckWindow(Config.CheckWindowTitle); } catch (Exception ex) { Log.Write("CheckWindow: " + ex.Message); }
        }
        public static void CloseCheckWindowLater()
        {
            // A one-shot WinForms timer that disposes itself on its first tick, 30 seconds after
            // the call; each call gets its own timer.
            System.Windows.Forms.Timer t = new System.Windows.Forms.Timer { Interval = 30000 };
            // Example: two opens and two closes give a count of 1 at the first tick and 0 at the
            // second, and only the second tick disposes the window.
            t.Tick += delegate { t.Stop(); t.Dispose(); if (_checkUsers > 0) _checkUsers--; if (_checkUsers > 0 || _check == null) return; try { _check.Dispose(); } catch { } _check = null; };
            t.Start();
        }

        // Server-side signed marker = this PC is the master client: it skips the
        // integrity shield. The marker is hardware-id bound: a copied marker is
        // ignored, and the signature is verified against the embedded
        // "parches.pub.xml" key.
        private static bool DetectMasterClient()
        {
            try
            {
                // Any exception while reading or verifying is logged and returns false, so the
                // shield is only skipped on a positive verification.
                string path = Path.Combine(ClientDir, MasterMarker);
                if (!File.Exists(path)) return false;
                string hw = Guard.HardwareId(), host = null, sig = null;
                // Later lines with the same key overwrite earlier ones; unknown lines are ignored.
                foreach (string line in File.ReadAllLines(path))
                {
                    string l = line.Trim();
                    // Substring(7) and Substring(6) drop the "Equipo=" and "Firma=" prefixes.
                    if (l.StartsWith("Equipo=", StringComparison.OrdinalIgnoreCase)) host = l.Substring(7).Trim();
                    else if (l.StartsWith("Firma=", StringComparison.OrdinalIgnoreCase)) sig = l.Substring(6).Trim();
                }
                if (host == null || !host.Equals(hw, StringComparison.OrdinalIgnoreCase))
                {
                    Log.Write("Marca de cliente maestro de otro PC: se ignora");
                    return false;
                }
                // The signed body is built from this machine's own id, uppercased, so the
                // signature must cover exactly "maestro|" plus that id in UTF-8.
                byte[] cuerpo = Encoding.UTF8.GetBytes("maestro|" + hw.ToUpperInvariant());
                if (sig != null && PatchSign.Verify(cuerpo, sig, Res.Text("parches.pub.xml"))) return true;
                Log.Write("Marca de cliente maestro sin firma valida del servidor: se ignora");
            }
            catch (Exception ex) { Log.Write("Marca de cliente maestro: " + ex.Message); }
            return false;
        }

        /// <summary>
        /// WinForms and the late-bound WScript.Shell COM calls below need a single-threaded
        /// apartment.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            // Registered before any WebView2 type is touched, so those assemblies can be served
            // from embedded bytes.
            AppDomain.CurrentDomain.AssemblyResolve += OnResolve;
            // Adds TLS 1.1 and 1.2 to the enabled protocols without removing the others; a failure
            // is ignored.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12; } catch { }
            // Must run before any form or control is created.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            ClientDir = Path.GetDirectoryName(Application.ExecutablePath);
            AutoPlay = Array.IndexOf(args, "--autoplay") >= 0;
            TestMode = Environment.GetEnvironmentVariable("MULAUNCHER_TEST") == "1";
            Config = LauncherConfig.Load(ClientDir);
            // SafeName keeps characters that are illegal in a path segment out of the folder name.
            DataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), SafeName(Config.AppId), "Launcher");
            Log.Init(DataDir);
            // Loaded before the watchdog branch so both modes have it; a failure is only logged
            // here, and StartGuard later refuses to play.
            MomCrypto.LoadEmbedded("MomCore64.dll", "MomCore32.dll", DataDir);
            if (MomCrypto.Ready) Log.Write("MomCore listo (clave " + MomCrypto.KeyId + ")");
            else Log.Write("Componente de seguridad: " + MomCrypto.Error);
            // On any failure the language keeps its default.
            try { L.Lang = GameSettings.Load(Config).Lang; } catch { }

            // Watchdog mode returns Guard.RunWatchdog's exit code right away, before the instance
            // mutex, so it can run beside a launcher on the same folder.
            if (args.Length > 0 && args[0] == "--watchdog") return Guard.RunWatchdog(args, Config, ClientDir);

            Log.Write("==== Launcher " + Version + " en " + ClientDir + " ====");
            // si el ejecutable se arranca con un nombre antiguo, se renombra al actual (MigrateExeName)
            if (MigrateExeName(args)) return 0;
            // Runs before the mutex check, so a second launch also performs this cleanup.
            CleanupOldFiles();
            MasterClient = DetectMasterClient();
            if (MasterClient) Log.Write("Cliente MAESTRO de este PC: no se descargan parches en esta carpeta");

            bool created;
            // The MD5 of the lowercased folder makes two launches of the same folder (any letter
            // case) collide, while different client folders each get their own instance.
            string instanceName = "MuLauncher_" + Hash.Md5String(ClientDir.ToLowerInvariant());
            _mutex = new Mutex(true, instanceName, out created);
            // created is false when another process already owns the mutex; this one then
            // activates that process and exits.
            if (!created)
            {
                ActivateExisting(instanceName);
                return 0;
            }
            // Ventana de instancia con nombre FIJO (segun la carpeta del cliente): una segunda instancia la encuentra
            // aunque cambie el titulo de la ventana principal.
            try { _instance = new InstanceWindow(instanceName); }
            catch (Exception ex) { Log.Write("Ventana de instancia: " + ex.Message); }
            // Installed only after the single-instance check; both route to Fatal, which logs and
            // shows a message box.
            Application.ThreadException += delegate(object s, ThreadExceptionEventArgs e) { Fatal(e.Exception); };
            AppDomain.CurrentDomain.UnhandledException += delegate(object s, UnhandledExceptionEventArgs e) { Fatal(e.ExceptionObject as Exception); };

            // The desktop shortcut is written before RefreshShellIcons, which looks for that same
            // link.
            CreateDesktopShortcut();
            RefreshShellIcons();        // fuerza a Windows a mostrar los iconos nuevos
            GameShortcut = PrepareGameShortcut();   // acceso directo bonito del juego
            EnsureFolders();
            GameIcon.Start(ClientDir, Config.GameExe);

            Form form;
            string why;
            // On failure the fallback form receives the reason text that was also logged.
            if (PrepareWebView2(out why))
            {
                form = CreateMainForm();
            }
            else
            {
                Log.Write("Interfaz simple: " + why);
                form = new FallbackForm(why);
            }
            Application.Run(form);

            // Runs after the message loop ends: stops the guard and disposes a check window still
            // open.
            if (Guard.Instance != null) Guard.Instance.Stop();
            if (_check != null) _check.Dispose();
            GC.KeepAlive(_mutex);
            return 0;
        }

        // MainForm depende de WebView2: se crea en un metodo aparte para que Main no dependa de ese tipo.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static Form CreateMainForm()
        {
            return new MainForm();
        }

        // Arranca la proteccion antes de lanzar el juego; devuelve el motivo si no se puede jugar.
        public static string StartGuard(Action<string> onDetected, Action onAllClosed)
        {
            if (!MomCrypto.Ready) return L.T("Falta el componente de seguridad del launcher (MomCore). Usa REPARAR CLIENTE.");
            // With the guard disabled, only the keeper is started for the game exe's full path and
            // play is allowed.
            if (!Config.GuardEnabled)
            {
                GuardModule.StartKeeper(Path.GetFullPath(Path.Combine(ClientDir, Config.GameExe)));
                return null;
            }
            // The Guard is created once and reused; the callbacks are set only on that first
            // creation, so later calls' handlers are not stored.
            if (Guard.Instance == null)
            {
                Guard.Instance = new Guard(Config, ClientDir);
                Guard.Instance.OnDetected = onDetected;
                Guard.Instance.OnAllGamesClosed = onAllClosed;
            }
            string err = Guard.Instance.Start();
            if (err != null) return err;
            // The master client skips the client shield; a non-null result from either step blocks
            // play.
            if (!MasterClient) err = ClientShield.BeforeLaunch(ClientDir, Guard.Instance.IntegrityList);
            return err;
        }

        // Las DLL de WebView2 van embebidas en el ejecutable.
        private static Assembly OnResolve(object sender, ResolveEventArgs e)
        {
            // Only the simple name is compared, so any requested version of these two assemblies
            // gets the embedded copy; null for anything else leaves the normal failure in place.
            string name = new AssemblyName(e.Name).Name;
            if (name == "Microsoft.Web.WebView2.Core" || name == "Microsoft.Web.WebView2.WinForms")
            {
                byte[] dll = Res.Bytes(name + ".dll");
                if (dll != null) return Assembly.Load(dll);
            }
            return null;
        }

        // Extrae la interfaz embebida (ui.zip) a una carpeta por contenido y prepara el cargador de WebView2.
        private static bool PrepareWebView2(out string why)
        {
            why = null;
            try
            {
                byte[] zip = Res.Bytes("ui.zip");
                if (zip == null) { why = L.T("Interfaz no incluida en el ejecutable"); return false; }
                // The first 12 hex characters of the zip's MD5 name the folder, so changed UI
                // content lands in a new folder and unchanged content is reused without extracting
                // again.
                string hash = Hash.Md5Bytes(zip).Substring(0, 12);
                string uiRoot = Path.Combine(DataDir, "ui");
                UiDir = Path.Combine(uiRoot, hash);
                // index.html is the sign of a finished extraction.
                if (!File.Exists(Path.Combine(UiDir, "index.html")))
                {
                    // Extracting into a .tmp folder and moving it only when done means a
                    // half-written extraction never carries the final name.
                    string tmp = UiDir + ".tmp";
                    if (Directory.Exists(tmp)) Directory.Delete(tmp, true);
                    Directory.CreateDirectory(tmp);
                    using (ZipArchive za = new ZipArchive(new MemoryStream(zip), ZipArchiveMode.Read))
                    {
                        foreach (ZipArchiveEntry en in za.Entries)
                        {
                            // Entries with an empty Name are directory entries and have no data to
                            // extract.
                            if (string.IsNullOrEmpty(en.Name)) continue;
                            string dest = Paths.Combine(tmp, en.FullName);
                            Directory.CreateDirectory(Path.GetDirectoryName(dest));
                            en.ExtractToFile(dest, true);
                        }
                    }
                    // An existing folder without index.html is incomplete; it is removed because
                    // Directory.Move fails when the destination exists.
                    if (Directory.Exists(UiDir)) Directory.Delete(UiDir, true);
                    Directory.Move(tmp, UiDir);
                }
                // Other hashed folders, including stray .tmp ones, are deleted only when last
                // written more than 3 days ago; folders that cannot be deleted are skipped.
                foreach (string old in Directory.GetDirectories(uiRoot))
                {
                    if (old.Equals(UiDir, StringComparison.OrdinalIgnoreCase)) continue;
                    if (Directory.GetLastWriteTimeUtc(old) < DateTime.UtcNow.AddDays(-3))
                        try { Directory.Delete(old, true); } catch { }
                }
                // Checked after extraction, so UiDir is still set when the fallback form is used.
                if (!Environment.Is64BitProcess) { why = L.T("Windows de 32 bits"); return false; }

                byte[] loader = Res.Bytes("WebView2Loader.dll");
                if (loader == null) { why = L.T("Falta WebView2Loader"); return false; }
                // The loader goes to runtime\<first 12 hex of its MD5> and is rewritten when
                // missing or when the file on disk hashes differently.
                string loaderDir = Path.Combine(DataDir, "runtime", Hash.Md5Bytes(loader).Substring(0, 12));
                Directory.CreateDirectory(loaderDir);
                string loaderPath = Path.Combine(loaderDir, "WebView2Loader.dll");
                if (!File.Exists(loaderPath) || !Hash.Md5File(loaderPath).Equals(Hash.Md5Bytes(loader), StringComparison.OrdinalIgnoreCase))
                    File.WriteAllBytes(loaderPath, loader);
                // Loads the loader from its full path into the process before any WebView2 call is
                // made.
                if (Native.LoadLibrary(loaderPath) == IntPtr.Zero) { why = L.T("No se pudo cargar WebView2Loader"); return false; }
                string runtime = RuntimeVersion(loaderDir);
                if (string.IsNullOrEmpty(runtime)) { why = L.T("Microsoft WebView2 Runtime no está instalado"); return false; }
                Log.Write("WebView2 Runtime " + runtime);
                return true;
            }
            catch (Exception ex)
            {
                why = ex.Message;
                Log.Write("PrepareWebView2: " + ex);
                return false;
            }
        }

        /// <summary>
        /// Kept out of line, like CreateMainForm, so CoreWebView2Environment is only resolved when
        /// this method runs.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string RuntimeVersion(string loaderDir)
        {
            try
            {
                // A failure to set the folder is ignored and the version lookup is still tried.
                try { CoreWebView2Environment.SetLoaderDllFolderPath(loaderDir); } catch { }
                // An empty or null result makes PrepareWebView2 report that the runtime is
                // missing.
                return CoreWebView2Environment.GetAvailableBrowserVersionString(null, null);
            }
            catch (Exception ex)
            {
                Log.Write("Runtime WebView2: " + ex.Message);
                return null;
            }
        }

        // Acceso directo del escritorio. Los accesos directos con un titulo antiguo que apuntan a nuestro launcher
        // se borran. El actual se crea si no apunta a este exe, salvo que el usuario lo haya borrado a proposito
        // (no existe y el exe recordado es este mismo).
        private static void CreateDesktopShortcut()
        {
            try
            {
                string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                string exe = Application.ExecutablePath;
                string lnk = Path.Combine(desktop, Config.Title + ".lnk");
                foreach (string title in LegacyTitles)
                {
                    string old = Path.Combine(desktop, title + ".lnk");
                    // Skipped when the legacy link is the current link's own path or does not
                    // exist.
                    if (old.Equals(lnk, StringComparison.OrdinalIgnoreCase) || !File.Exists(old)) continue;
                    string target = ShortcutTarget(old);
                    string targetName = string.IsNullOrEmpty(target) ? "" : Path.GetFileName(target);
                    // A link with an unreadable target gives an empty name, which matches no
                    // legacy name.
                    if (IsLegacyName(targetName) || targetName.Equals(Config.ExeName, StringComparison.OrdinalIgnoreCase))
                    {
                        File.Delete(old);
                        Log.Write("Acceso directo antiguo eliminado: " + old + " (apuntaba a " + target + ")");
                    }
                }
                // The key HKCU\Software\<AppId>\Launcher is shared with RefreshShellIcons.
                using (RegistryKey ck = Registry.CurrentUser.CreateSubKey("Software\\" + Config.AppId + "\\Launcher"))
                {
                    string current = File.Exists(lnk) ? ShortcutTarget(lnk) : null;
                    string remembered = ck.GetValue("ShortcutExe") as string;
                    bool pointsHere = current != null && current.Equals(exe, StringComparison.OrdinalIgnoreCase);
                    // Example: the user deletes the link; next run current is null and remembered
                    // equals this exe, so nothing is written. If the exe has moved, remembered
                    // differs and the link is recreated.
                    bool removedByUser = current == null && exe.Equals(remembered, StringComparison.OrdinalIgnoreCase);
                    if (!pointsHere && !removedByUser)
                    {
                        WriteShortcut(lnk, exe);
                        Log.Write("Acceso directo creado: " + lnk);
                    }
                    // Recorded on every run, whether or not a link was written.
                    ck.SetValue("ShortcutExe", exe);
                }
            }
            catch (Exception ex) { Log.Write("Acceso directo: " + ex.Message); }
        }

        // Una vez por version: refresca la cache de iconos del Explorador para este exe y sus accesos directos
        // (escritorio y barra de tareas).
        private static void RefreshShellIcons()
        {
            try
            {
                using (RegistryKey ck = Registry.CurrentUser.CreateSubKey("Software\\" + Config.AppId + "\\Launcher"))
                    if (Version == ck.GetValue("IconosVersion") as string) return; else ck.SetValue("IconosVersion", Version);
                string exe = Application.ExecutablePath;
                int idx = Native.Shell_GetCachedImageIndex(exe, 0, 0);
                // A negative index means the exe is not in the image cache, so only the
                // notifications below are sent.
                if (idx >= 0) Native.SHUpdateImage(exe, 0, 0, idx);
                List<string> lnks = new List<string>();
                string lnk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Config.Title + ".lnk");
                if (File.Exists(lnk)) lnks.Add(lnk);
                // Taskbar-pinned links are included only when they target this exact exe.
                string ql = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Microsoft\Internet Explorer\Quick Launch\User Pinned\TaskBar");
                if (Directory.Exists(ql))
                    foreach (string f in Directory.GetFiles(ql, "*.lnk"))
                    {
                        string t = ShortcutTarget(f);
                        if (t != null && t.Equals(exe, StringComparison.OrdinalIgnoreCase)) lnks.Add(f);
                    }
                foreach (string l in lnks) Native.SHChangeNotifyPath(Native.SHCNE_UPDATEITEM, Native.SHCNF_PATHW | Native.SHCNF_FLUSHNOWAIT, l, null);
                // After the per-link updates, a global association-change notice asks Explorer to
                // refresh icons in general.
                Native.SHChangeNotify(Native.SHCNE_ASSOCCHANGED, 0, IntPtr.Zero, IntPtr.Zero);
                Log.Write("Iconos del Explorador refrescados (version " + Version + ", indice " + idx + ", accesos directos " + lnks.Count + ")");
            }
            catch (Exception ex) { Log.Write("Iconos del Explorador: " + ex.Message); }
        }

        /// <summary>
        /// Late-bound WScript.Shell CreateShortcut: it opens the link if it exists or builds a new
        /// one in memory; nothing is written until Save. Exceptions reach the caller.
        /// </summary>
        private static object ShortcutFor(string lnk)
        {
            Type T = Type.GetTypeFromProgID("WScript.Shell");
            object sh = Activator.CreateInstance(T);
            return T.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, sh, new object[] { lnk });
        }
        /// <summary>
        /// Null on any failure, including a file that is not a valid link.
        /// </summary>
        private static string ShortcutTarget(string lnk)
        {
            try
            {
                object sc = ShortcutFor(lnk);
                return GetProperty(sc, "TargetPath") as string;
            }
            catch { return null; }
        }
        /// <summary>
        /// Uses icon index 0 of the launcher exe; throws on failure, which CreateDesktopShortcut
        /// catches and logs.
        /// </summary>
        private static void WriteShortcut(string lnk, string exe)
        {
            object sc = ShortcutFor(lnk);
            Type T = sc.GetType();
            T.InvokeMember("TargetPath", BindingFlags.SetProperty, null, sc, new object[] { exe });
            T.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, sc, new object[] { ClientDir });
            T.InvokeMember("IconLocation", BindingFlags.SetProperty, null, sc, new object[] { exe + ",0" });
            T.InvokeMember("Description", BindingFlags.SetProperty, null, sc, new object[] { Config.Title });
            T.InvokeMember("Save", BindingFlags.InvokeMethod, null, sc, null);
        }

        // Acceso directo del JUEGO con icono propio (juego.ico, embebido en el launcher).
        private static string PrepareGameShortcut()
        {
            // Returns null, and no link is written, when the embedded icon or the game exe is
            // missing.
            try
            {
                byte[] ico = Res.Bytes("juego.ico");
                string gamePath = Path.GetFullPath(Path.Combine(ClientDir, Config.GameExe));
                if (ico == null || !File.Exists(gamePath)) return null;
                // The icon file is named after 8 hex characters of its MD5 and rewritten when its
                // size differs from the embedded bytes.
                string icoPath = Path.Combine(DataDir, "juego-" + Hash.Md5Bytes(ico).Substring(0, 8) + ".ico");
                if (!File.Exists(icoPath) || new FileInfo(icoPath).Length != ico.Length) File.WriteAllBytes(icoPath, ico);
                // One subfolder per client folder (hash of the lowercased path), so two installs
                // do not overwrite each other's link.
                string dir = Path.Combine(DataDir, "Juego", Hash.Md5String(ClientDir.ToLowerInvariant()).Substring(0, 8));
                Directory.CreateDirectory(dir);
                string lnk = Path.Combine(dir, SafeName(Config.AppId) + ".lnk");
                // The link is rewritten on every start, so changes to GameExe or GameArgs take
                // effect.
                object sh = ShortcutFor(lnk);
                Type T = sh.GetType();
                T.InvokeMember("TargetPath", BindingFlags.SetProperty, null, sh, new object[] { gamePath });
                T.InvokeMember("Arguments", BindingFlags.SetProperty, null, sh, new object[] { Config.GameArgs ?? "" });
                T.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, sh, new object[] { ClientDir });
                T.InvokeMember("IconLocation", BindingFlags.SetProperty, null, sh, new object[] { icoPath + ",0" });
                T.InvokeMember("Description", BindingFlags.SetProperty, null, sh, new object[] { Config.AppId });
                T.InvokeMember("Save", BindingFlags.InvokeMethod, null, sh, null);
                return lnk;
            }
            catch (Exception ex) { Log.Write("Acceso directo del juego: " + ex.Message); return null; }
        }

        /// <summary>
        /// Late-bound property read for the COM shortcut object.
        /// </summary>
        private static object GetProperty(object o, string n)
        {
            return o.GetType().InvokeMember(n, BindingFlags.GetProperty, null, o, null);
        }

        private static void EnsureFolders()
        {
            // Each folder is created if missing; errors are ignored per folder.
            foreach (string d in new[] { "ScreenShots", "Logs" })
                try { Directory.CreateDirectory(Path.Combine(ClientDir, d)); } catch { }
        }

        private static bool IsLegacyName(string fileName)
        {
            // Case-insensitive exact match on the file name only, with no path.
            foreach (string n in LegacyExeNames)
                if (n.Equals(fileName, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        // Una segunda instancia pide a la primera que enseñe su ventana; si no lo consigue, restaura y trae al
        // frente la ventana con el titulo del launcher.
        private static void ActivateExisting(string instanceName)
        {
            if (InstanceWindow.ShowExisting(instanceName)) {
                Log.Write("Play Game ya estaba abierto: se le pide que enseñe su ventana");
                return;
            }
            // Needs an exact title match; when nothing is found, this second instance simply
            // exits.
            IntPtr h = Native.FindWindow(null, Config.Title);
            if (h != IntPtr.Zero) { if (Native.IsIconic(h)) Native.ShowWindow(h, Native.SW_RESTORE); Native.SetForegroundWindow(h); }
        }

        private static void CleanupOldFiles()
        {
            try
            {
                // A leftover "<exe>.old" beside the running exe is removed after a 300 ms wait;
                // any failure is ignored.
                string leftover = Application.ExecutablePath + ".old";
                if (File.Exists(leftover)) { Thread.Sleep(300); File.Delete(leftover); }
            }
            catch { }
            // Si este ejecutable lleva un nombre antiguo no se borra nada aqui.
            if (IsLegacyName(Path.GetFileName(Application.ExecutablePath))) return;
            // Ejecutables con nombres antiguos: se borran solo si son nuestro launcher (software de otro publisher
            // que se llame "Launcher.exe" jamas se toca); uno en uso se deja para otra sesion.
            foreach (string name in LegacyExeNames)
            {
                string path = Path.Combine(ClientDir, name);
                try
                {
                    // The legacy exe is deleted only when its product name proves it is this
                    // launcher.
                    if (File.Exists(path) && IsOurLauncher(path))
                    {
                        File.Delete(path);
                        Log.Write("Eliminado el launcher antiguo " + name);
                    }
                    // The legacy name's .old file is removed without the ownership check.
                    if (File.Exists(path + ".old")) File.Delete(path + ".old");
                }
                catch (Exception ex)
                {
                    Log.Write("No se pudo borrar " + name + " (" + ex.Message + "); se intentara la proxima vez");
                }
            }
        }

        // Tras aplicar la actualizacion se relanza el ejecutable.
        public static void RestartAfterUpdate()
        {
            // The check window, the instance window and the mutex are released before the new
            // process starts, or its mutex check would find this process and only activate it.
            try
            {
                if (_check != null) { _check.Dispose(); _check = null; }
                if (_instance != null) { _instance.DestroyHandle(); _instance = null; }   // libera el nombre fijo antes de relanzarse
                // ReleaseMutex throws unless it is called on the thread that owns the mutex
                // (Main's thread); the exception is logged and the process still exits.
                _mutex.ReleaseMutex();
                Process.Start(new ProcessStartInfo(Application.ExecutablePath) { WorkingDirectory = ClientDir, UseShellExecute = true });
            }
            catch (Exception ex) { Log.Write("Reinicio tras actualizar: " + ex.Message); }
            // Exits even when the relaunch failed.
            Environment.Exit(0);
        }

        private static void Fatal(Exception ex)
        {
            Log.Write("ERROR FATAL: " + ex);
            try
            {
                // ex can be null when the unhandled object is not an Exception, giving "?".
                MessageBox.Show(L.T("Error inesperado en el launcher:") + "\n\n" + (ex != null ? ex.Message : "?"),
                    Config != null ? Config.Title : "Launcher", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
            catch { }
        }

        /// <summary>
        /// Replaces each invalid file-name character with '_', e.g. "My:Game" becomes "My_Game".
        /// </summary>
        private static string SafeName(string s)
        {
            foreach (char c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
            return s;
        }
    }
}
