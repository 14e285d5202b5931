/*
 * Hosts the launcher's HTML interface in a borderless WinForms window through WebView2, and
 * connects that page to the updater, the game settings, the server status check and the antihack
 * guard. The page sends JSON commands, which OnWebMessage dispatches. Replies go back as JSON
 * messages built by Post, and callbacks from other threads reach the form only through UI. When
 * the page reports "ready", the form pushes the init data, starts the update check, loads the news
 * and begins polling the server. Play launches only when the latest check allows it; otherwise it
 * queues the launch in _playAfterUpdate. While the guard protects a running game, a close request
 * hides the window to the tray instead, and the launcher really exits once every game has closed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Timer = System.Windows.Forms.Timer;

namespace MuLauncher
{
    internal class MainForm : Form
    {
        /// <summary>
        /// Read once from Program at construction; every other member reads the configuration
        /// through this reference.
        /// </summary>
        private readonly LauncherConfig _cfg;
        /// <summary>
        /// Stays null until OnLoad has created it, and remains null if WebView2 setup fails;
        /// PostDict checks for this, so anything posted before then is dropped.
        /// </summary>
        private WebView2 _web;
        private Updater _updater;
        private GameSettings _settings;
        /// <summary>
        /// Set only when the page sends "ready"; OnResize and RefreshSettings check it so they do
        /// not post to a page that cannot listen yet.
        /// </summary>
        private bool _uiReady;
        /// <summary>
        /// Blocks re-entry into Play from the start of a launch until it succeeds, fails, or all
        /// games close.
        /// </summary>
        private bool _launching;
        private bool _updateOk;
        /// <summary>
        /// True when the last update finished OK or reported the client playable anyway; Play
        /// refuses to launch while it is false.
        /// </summary>
        private bool _canPlay;
        /// <summary>
        /// Created in OnUiReady, so it exists only after the page is ready; disposed in
        /// OnFormClosed.
        /// </summary>
        private Timer _statusTimer;
        // En vez de cerrarse, el launcher se oculta y queda con el antihack activo.
        private NotifyIcon _tray;
        /// <summary>
        /// True while only the tray icon is visible; handlers that show messages check it and bring
        /// the window back first.
        /// </summary>
        private bool _inTray;
        /// <summary>
        /// Set right before a deliberate Close so that OnFormClosing lets the form close even while
        /// the guard is still running.
        /// </summary>
        private bool _exiting;
        /// <summary>
        /// Read and cleared in UpdateFinished, so a queued launch is acted on at most once per
        /// finished check.
        /// </summary>
        private bool _playAfterUpdate; // el jugador pulsó Iniciar mientras se actualizaba

        /// <summary>
        /// Builds the window and wires the updater and guard callbacks. Those callbacks can fire
        /// off the UI thread, so each one goes through UI before it touches the form or the page.
        /// </summary>
        public MainForm()
        {
            _cfg = Program.Config;
            Text = _cfg.Title;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.FromArgb(5, 2, 3);
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            // 1280x720 lógicos, ajustado a la pantalla (con margen para barras y escala).
            float dpi = 1f;
            // The scale is DpiX / 96, so a 144 DPI screen gives 1.5.
            using (Graphics g = CreateGraphics()) dpi = g.DpiX / 96f;
            int baseW = (int)(_cfg.WindowWidth * dpi), baseH = (int)(_cfg.WindowHeight * dpi);
            Rectangle wa = Screen.PrimaryScreen.WorkingArea;
            // k is capped at 1, so the window only shrinks. Example: 1280x720 at scale 1.5 is
            // 1920x1080. On a 1920x1040 working area, k = min(1, 0.94, 977.6/1080 ≈ 0.905), which
            // gives about 1738x977.
            double k = Math.Min(1.0, Math.Min(wa.Width * 0.94 / baseW, wa.Height * 0.94 / baseH));
            ClientSize = new Size((int)(baseW * k), (int)(baseH * k));

            _settings = GameSettings.Load(_cfg);
            // Las opciones del juego se pueden cambiar sin cerrar el launcher: al volver
            // a él se relee el ini y se actualizan en la interfaz.
            Activated += delegate { RefreshSettings(); };

            // Lets another running instance ask this one to come to the front; see OnShowRequest.
            InstanceWindow.OnShow = OnShowRequest;

            _updater = new Updater(_cfg, Program.ClientDir, Program.DataDir);
            // The three updater callbacks feed the page's "status" and "progress" messages and the
            // final UpdateFinished handling; progress is rounded to one decimal place before it is
            // posted.
            _updater.OnStatus = delegate(string t, string s, bool ind)
            { UI(delegate { Post("status", "text", t, "sub", s, "indeterminate", ind); }); };
            _updater.OnProgress = delegate(double p, string s, string sp)
            { UI(delegate { Post("progress", "pct", Math.Round(p, 1), "sub", s, "speed", sp); }); };
            _updater.OnDone = delegate(UpdateResult r) { UI(delegate { UpdateFinished(r); }); };

            // A required update is shown both as the status line and as an error toast, after the
            // window has been restored from the tray or from the minimized state so the player
            // sees it.
            Guard.OnUpdateRequired = delegate(string msg)
            {
                UI(delegate
                {
                    // Si está en la bandeja, el mensaje se pierde: hay que traerlo al frente.
                    if (_inTray) ShowFromTray();
                    else if (WindowState == FormWindowState.Minimized)
                    {
                        WindowState = FormWindowState.Normal;
                        Activate();
                    }
                    Post("status", "text", L.T("Actualización obligatoria"), "sub", msg);
                    Post("toast", "text", msg, "error", true);
                });
            };
            Guard.OnUpdateAvailable = delegate(string msg)
            {
                UI(delegate
                {
                    Post("status", "text", L.T("Hay una actualización"), "sub", msg);
                    Post("toast", "text", msg);
                    // Con el juego abierto no hay nadie mirando el launcher: la novedad se
                    // avisa también por la bandeja para que el jugador la vea al cerrar.
                    if (_inTray && _tray != null)
                    {
                        // A failed balloon is ignored; the toast has already been posted.
                        try { _tray.ShowBalloonTip(15000, _cfg.Title, msg, ToolTipIcon.Info); } catch { }
                    }
                });
            };
        }

        // Ventana sin borde con sombra, botón de minimizar en la barra de tareas y
        // esquinas redondeadas.
        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);
        /// <summary>
        /// The extra style bits are ORed onto the base values instead of replacing them, so the
        /// borderless setup from the constructor is kept.
        /// </summary>
        protected override CreateParams CreateParams
        {
            get { CreateParams cp = base.CreateParams; cp.ClassStyle |= 0x00020000; cp.Style |= 0x00020000; return cp; }
        }
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Runs once the window handle exists; if the DWM call fails or throws, the window
            // keeps its default corners.
            try { int v = 2; DwmSetWindowAttribute(Handle, 33, ref v, 4); } catch { }
        }

        /// <summary>
        /// Any exception anywhere in the WebView2 setup switches to FallbackForm. This form is then
        /// hidden, and closing the fallback closes this form too.
        /// </summary>
        protected override async void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            try
            {
                CoreWebView2EnvironmentOptions opts = new CoreWebView2EnvironmentOptions(
                    "--disable-features=msSmartScreenProtection,msWebOOUI --autoplay-policy=no-user-gesture-required");
                // The profile folder depends on the client folder and on elevation: the first
                // eight characters of Hash.Md5String of the lower-cased client path, plus "A" or
                // "U". Two installs, or an elevated and a normal run, therefore use separate
                // WebView2 profiles.
                bool isAdmin = new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
                string userData = Path.Combine(Program.DataDir, "WebView2", Hash.Md5String(Program.ClientDir.ToLowerInvariant()).Substring(0, 8) + (isAdmin ? "A" : "U"));
                CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, userData, opts);
                _web = new WebView2();
                _web.DefaultBackgroundColor = BackColor;
                _web.Dock = DockStyle.Fill;
                Controls.Add(_web);
                await _web.EnsureCoreWebView2Async(env);

                // These settings make the page behave like an application: no context menu, zoom,
                // autofill, password saving or script dialogs. Dev tools and browser shortcut keys
                // follow _cfg.DevTools.
                CoreWebView2 core = _web.CoreWebView2;
                core.Settings.AreDefaultContextMenusEnabled = false;
                core.Settings.AreDevToolsEnabled = _cfg.DevTools;
                core.Settings.IsStatusBarEnabled = false;
                core.Settings.IsZoomControlEnabled = false;
                core.Settings.AreBrowserAcceleratorKeysEnabled = _cfg.DevTools;
                core.Settings.IsPinchZoomEnabled = false;
                core.Settings.IsSwipeNavigationEnabled = false;
                core.Settings.IsGeneralAutofillEnabled = false;
                core.Settings.IsPasswordAutosaveEnabled = false;
                core.Settings.AreDefaultScriptDialogsEnabled = false;
                core.SetVirtualHostNameToFolderMapping("launcher.app", Program.UiDir, CoreWebView2HostResourceAccessKind.Allow);
                core.WebMessageReceived += OnWebMessage;
                // Popups never open a new WebView window; the target is handed to OpenUrl, which
                // passes only http and https links on to the system browser.
                core.NewWindowRequested += delegate(object s, CoreWebView2NewWindowRequestedEventArgs a)
                { a.Handled = true; OpenUrl(a.Uri); };
                core.NavigationStarting += delegate(object s, CoreWebView2NavigationStartingEventArgs a)
                {
                    if (!a.Uri.StartsWith("https://launcher.app/", StringComparison.OrdinalIgnoreCase))
                    // Un vínculo de noticias o botón es un enlace, no algo que cargar dentro.
                    { a.Cancel = true; OpenUrl(a.Uri); }
                };
                // A failed browser process is only logged; nothing tries to recover from it.
                core.ProcessFailed += delegate(object s, CoreWebView2ProcessFailedEventArgs a)
                { Log.Write("WebView2 ProcessFailed: " + a.ProcessFailedKind); };
                core.Navigate("https://launcher.app/index.html");
                Log.Write("WebView2 listo (" + env.BrowserVersionString + ")");
            }
            catch (Exception ex)
            {
                Log.Write("Fallo WebView2, se usa la interfaz simple: " + ex);
                FallbackForm fb = new FallbackForm(String.Format(L.T("No se pudo cargar la interfaz avanzada ({0})."), ex.Message));
                fb.FormClosed += delegate { Close(); };
                Hide();
                fb.Show();
            }
        }

        /// <summary>
        /// After the page is ready, every resize reports visible=false when the window is minimized
        /// and true otherwise.
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            if (_uiReady) Post("visibility", "visible", WindowState != FormWindowState.Minimized);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Con el antihack armado, cerrar el launcher no apaga la protección: queda de
            // fondo en la bandeja hasta que se cierre el juego. Solo se sale de verdad
            // cuando ya no hay nada que proteger.
            if (!_exiting && Guard.Instance != null && Guard.Instance.Running && Guard.Instance.GameProcesses().Count > 0)
            {
                // Cancelling keeps the form and its guard callbacks alive; HideToTray only hides
                // the window.
                e.Cancel = true;
                HideToTray();
                return;
            }
            base.OnFormClosing(e);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            if (_statusTimer != null) _statusTimer.Dispose();
            // Hiding the icon before disposing it removes it from the notification area.
            if (_tray != null) { _tray.Visible = false; _tray.Dispose(); }
            base.OnFormClosed(e);
        }

        /// <summary>
        /// The tray icon is created on the first hide and then reused; both a left click and the
        /// menu entry call ShowFromTray.
        /// </summary>
        private void HideToTray()
        {
            if (_tray == null)
            {
                _tray = new NotifyIcon();
                _tray.Icon = Icon;
                _tray.Text = _cfg.Title + " - " + L.T("Antihack activo");
                _tray.MouseClick += delegate(object s, MouseEventArgs a)
                { if (a.Button == MouseButtons.Left) ShowFromTray(); };
                ContextMenu menu = new ContextMenu();
                menu.MenuItems.Add(L.T("Abrir launcher"), delegate(object s, EventArgs a) { ShowFromTray(); });
                _tray.ContextMenu = menu;
            }
            // The icon is shown before the window hides, so the launcher can always be reached
            // again.
            _tray.Visible = true;
            _inTray = true;
            Hide();
            // WebView2 no dibuja con la ventana oculta (se queda el último encuadre): se
            // suspende mientras no se ve, que además ahorra CPU/RAM con el juego delante.
            try
            {
                if (_web != null && _web.CoreWebView2 != null)
                {
                    _web.Visible = false;
                    _web.CoreWebView2.TrySuspendAsync();
                }
            }
            catch { }
            // Tells the player that closing did not stop protection and how to get back to the
            // launcher.
            _tray.ShowBalloonTip(3000, _cfg.Title, String.Format(L.T("El antihack sigue activo mientras juegas. Para abrir otro juego, vuelve a pulsar {0}."), _cfg.Title), ToolTipIcon.Info);
        }

        // Llamada desde otra instancia de este mismo exe: hay que traer esta ventana al frente.
        private IntPtr OnShowRequest()
        {
            // Returns Zero when there is no usable window. Otherwise it queues BringBack on the UI
            // thread through BeginInvoke and returns the handle at once, without waiting for the
            // window to appear.
            if (IsDisposed || !IsHandleCreated) return IntPtr.Zero;
            BeginInvoke(new Action(BringBack));
            return Handle;
        }

        private void BringBack()
        {
            if (_inTray) ShowFromTray();
            else if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            // SetForegroundWindow solo funciona si el proceso tiene "derecho de primer
            // plano"; el truco de TopMost sube la ventana aunque no lo tenga.
            TopMost = true;
            TopMost = false;
            Activate();
        }

        /// <summary>
        /// Reverses HideToTray: the WebView is made visible and resumed before Show, so the page
        /// draws fresh content instead of a stale frame. The tray icon is hidden last.
        /// </summary>
        private void ShowFromTray()
        {
            _inTray = false;
            try
            {
                if (_web != null && _web.CoreWebView2 != null)
                {
                    _web.Visible = true;
                    _web.CoreWebView2.Resume();
                }
            }
            catch { }
            Show();
            WindowState = FormWindowState.Normal;
            Activate();
            if (_tray != null) _tray.Visible = false;
        }

        // El GameGuard ha cerrado el juego. Se le dice al jugador; en modo de prueba
        // solo se anota el mensaje en el registro.
        private void OnGuardDetected(string msg)
        {
            UI(delegate
            {
                // Line breaks are flattened to spaces for the one-line toast and the log, but the
                // message box keeps them.
                Post("toast", "text", msg.Replace("\n", " "), "error", true);
                if (Program.TestMode)
                {
                    Log.Write("[TEST] deteccion: " + msg.Replace("\n", " "));
                    return; // el launcher de test no se estorba
                }
                // A hidden 1x1 top-most form owns the message box, so the box appears above other
                // windows even while the launcher sits in the tray; it is disposed once the box is
                // closed.
                Form owner = new Form { TopMost = true, ShowInTaskbar = false, StartPosition = FormStartPosition.CenterScreen, Size = new Size(1, 1) };
                try { owner.Show(); MessageBox.Show(owner, msg, _cfg.Title + " - Antihack", MessageBoxButtons.OK, MessageBoxIcon.Error); }
                finally { owner.Dispose(); }
            });
        }

        // Se han cerrado todos los juegos con el antihack armado. Si el launcher está en
        // la bandeja y no hay actualización obligatoria, se cierra.
        private void OnAllGamesClosed()
        {
            // Passed to Program.StartGuard as the all-games-closed callback, so it can arrive from
            // another thread.
            UI(delegate
            {
                _launching = false;
                if (_inTray && !Updater.ForcedUpdate)
                {
                    _exiting = true;
                    Close();
                    return;
                }
                if (_inTray) ShowFromTray();
                Post("status", "text", Updater.ForcedUpdate ? L.T("Actualización obligatoria") : L.T("Juego cerrado"), "sub", "");
                // Re-reads the ini in case the game changed the options.
                RefreshSettings(); // al guardar las opciones el juego abre y cierra al momento
                if (Updater.PendingManifest > 0 || Updater.ForcedUpdate)
                {
                    // Resetting LastOkUtc marks the last good check as stale before the pending or
                    // forced update is retried.
                    _updater.LastOkUtc = DateTime.MinValue;
                    if (!_updater.Busy) _updater.Start(false);
                }
            });
        }

        // ---------------- comunicación con la interfaz ----------------

        private void UI(Action a)
        {
            // Runs the action inline on the UI thread, or queues it with BeginInvoke without
            // waiting. Disposal races during shutdown are ignored, so late callbacks are simply
            // dropped.
            if (IsDisposed) return;
            try { if (InvokeRequired) BeginInvoke(a); else a(); }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
        }

        /// <summary>
        /// The arguments are alternating key/value pairs: Post("server", "online", true, "load", 3)
        /// sends {"type":"server","online":true,"load":3}. An odd trailing item is skipped because
        /// the loop needs i + 1 &lt; Length, a repeated key keeps its last value, and a key that is
        /// not a string throws at the cast.
        /// </summary>
        private void Post(string type, params object[] kv)
        {
            Dictionary<string, object> d = new Dictionary<string, object>();
            d["type"] = type;
            for (int i = 0; i + 1 < kv.Length; i += 2) d[(string)kv[i]] = kv[i + 1];
            PostDict(d);
        }

        private void PostDict(Dictionary<string, object> d)
        {
            // Does nothing while no WebView exists; serialization or post errors are logged, not
            // thrown.
            if (_web == null || _web.CoreWebView2 == null) return;
            try { _web.CoreWebView2.PostWebMessageAsJson(Json.Serialize(d)); }
            catch (Exception ex) { Log.Write("Post: " + ex.Message); }
        }

        /// <summary>
        /// Messages that fail to parse, and commands that match no case, are ignored; a missing
        /// "cmd" becomes "", which matches nothing.
        /// </summary>
        private void OnWebMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            Dictionary<string, object> m;
            try { m = Json.Parse(e.WebMessageAsJson); }
            catch { return; }
            string cmd = Json.Str(m, "cmd", "");
            switch (cmd)
            {
                case "ready": OnUiReady(); break;
                case "drag":
                    // Mover la ventana sin bordes
                    Native.ReleaseCapture();
                    Native.SendMessage(Handle, Native.WM_NCLBUTTONDOWN, (IntPtr)Native.HTCAPTION, IntPtr.Zero);
                    break;
                case "minimize": WindowState = FormWindowState.Minimized; break;
                // Goes through OnFormClosing, so with a guarded game running this hides the window
                // to the tray.
                case "close": Close(); break;
                case "openUrl": OpenUrl(Json.Str(m, "url", "")); break;
                case "play": Play(); break;
                case "retryUpdate": _updater.Start(false); break;
                // Start(true) asks for a repair; Start(false) is the ordinary check used
                // everywhere else.
                case "repair": _updater.Start(true); break;
                case "saveSettings":
                    try
                    {
                        // If FromDict or Save throws, an error toast shows the exception message;
                        // the language changes only after Save succeeds.
                        _settings = GameSettings.FromDict(Json.Obj(m, "settings"));
                        _settings.Save(_cfg);
                        L.Lang = _settings.Lang; // el launcher puede traducirse sin relanzarlo
                        Post("toast", "text", L.T("Opciones guardadas"));
                    }
                    catch (Exception ex)
                    {
                        Post("toast", "text", String.Format(L.T("No se pudieron guardar: {0}"), ex.Message), "error", true);
                    }
                    break;
            }
        }

        /// <summary>
        /// Sends the init data first, so the page has the settings and links before any status or
        /// news messages arrive.
        /// </summary>
        private void OnUiReady()
        {
            _uiReady = true;
            PostDict(InitMessage());
            Post("guard", "active", _cfg.GuardEnabled);
            // The warning appears only when the game executable is missing and no update URL is
            // configured to fetch it.
            if (!File.Exists(Path.Combine(Program.ClientDir, _cfg.GameExe)) && String.IsNullOrEmpty(_cfg.UpdateUrl))
                Post("toast", "text", String.Format(L.T("No se encuentra {0}. Copia el launcher dentro de la carpeta del juego."), _cfg.GameExe), "error", true);
            // A pending forced-update note is reported with a fixed toast.
            string note = Updater.TakeForcedNote();
            if (note != null) Post("toast", "text", L.T("Se cerraron los juegos para instalar la actualización."), "error", true);
            _updater.Start(false);
            LoadNews();
            CheckServer();
            _statusTimer = new Timer();
            // Polls every 30 seconds; the first check has already been started just above.
            _statusTimer.Interval = 30000;
            _statusTimer.Tick += delegate { CheckServer(); };
            _statusTimer.Start();
        }

        // El jugador pudo cambiar las opciones en el juego sin cerrar el launcher.
        private void RefreshSettings()
        {
            GameSettings cur;
            // Runs on every Activated event and before each launch. A load error is logged and the
            // current settings are kept.
            try { cur = GameSettings.Load(_cfg); }
            catch (Exception ex) { Log.Write("Releer opciones: " + ex.Message); return; }
            // Re-posts the whole init message only when the ini really changed, so reactivating
            // the window without changes sends nothing.
            if (cur.SameAs(_settings)) return;
            _settings = cur;
            if (_uiReady) PostDict(InitMessage());
        }

        private Dictionary<string, object> InitMessage()
        {
            Dictionary<string, object> d = new Dictionary<string, object>();
            d["type"] = "init";
            d["version"] = Program.Version;
            d["serverName"] = _cfg.ServerName;
            d["serverSuffix"] = _cfg.ServerSuffix;
            d["season"] = _cfg.Season;
            d["headline1"] = _cfg.Headline1;
            d["headline2"] = _cfg.Headline2;
            d["subline"] = _cfg.Subline;
            d["headlines"] = _cfg.Headlines;
            var links = new Dictionary<string, object>();
            // Links are copied into a Dictionary<string, object>, the same shape used for every
            // other message.
            foreach (KeyValuePair<string, string> kv in _cfg.Links) links[kv.Key] = kv.Value;
            d["links"] = links;
            d["settings"] = _settings.ToDict();
            return d;
        }

        /// <summary>
        /// Handles three outcomes in this order: a self-update restarts the launcher; MustClose
        /// closes the games and queues a launch; otherwise the result is recorded and a launch may
        /// follow.
        /// </summary>
        private void UpdateFinished(UpdateResult r)
        {
            if (r.SelfUpdated)
            {
                Post("selfUpdate", "text", L.T("Launcher actualizado"), "sub", L.T("Reiniciando..."));
                Program.RestartAfterUpdate();
                return;
            }
            if (r.MustClose)
            {
                // Hay que cerrar el juego para poder actualizar; al terminar se vuelve a
                // comprobar y se abre de nuevo.
                _playAfterUpdate = true;
                if (Guard.Instance != null) Guard.Instance.CloseForUpdate("abrir");
                else
                {
                    Updater.ForcedUpdate = true;
                    // With no guard instance, the games are killed directly and the forced flag is
                    // set here; the check is repeated on a pool thread after the delay, then
                    // handed back to the UI thread.
                    Guard.KillGames(Program.ClientDir, _cfg.GameExe);
                    ThreadPool.QueueUserWorkItem(delegate
                    {
                        Thread.Sleep(2500); // Windows tarda en soltar los archivos
                        UI(delegate { _updater.LastOkUtc = DateTime.MinValue; if (!_updater.Busy) _updater.Start(false); });
                    });
                }
                return;
            }
            _updateOk = r.Ok;
            // A check that did not succeed but still reports CanPlay, for example one that could
            // not finish, leaves the player able to launch.
            _canPlay = r.Ok || r.CanPlay;
            Post("updateDone", "ok", r.Ok, "canPlay", r.CanPlay, "text", r.Text ?? "", "sub", r.Sub ?? "");
            // Consuming the note here means the "installed" toast appears once, after a successful
            // update that was not deferred.
            if (r.Ok && !r.Deferred && Updater.TakeForcedNote() != null)
                Post("toast", "text", L.T("Actualización instalada: ya puedes volver a jugar."));
            // The flag is read and cleared before Play, because Play may set it again.
            bool play = _playAfterUpdate;
            _playAfterUpdate = false;
            // Launches when the client is playable and the player had queued a launch or AutoPlay
            // is on. Passing play as checkedNow skips the age check only for a queued click; an
            // AutoPlay-only launch still goes through it.
            if (_canPlay && (play || Program.AutoPlay))
            {
                // Una actualización obligatoria que no se pudo instalar no se juega ni se reintenta sola.
                if (!Updater.ForcedUpdate || (r.Ok && !r.Deferred)) Play(play);
            }
        }

        private void LoadNews()
        {
            // Runs on a pool thread. The ticks query string avoids a cached copy, and a missing
            // URL, a download error, or an empty or absent "items" array all fall back to
            // DefaultNews.
            ThreadPool.QueueUserWorkItem(delegate
            {
                object[] items = null;
                if (!String.IsNullOrEmpty(_cfg.UpdateUrl))
                {
                    try
                    {
                        string json = Updater.DownloadString(Paths.UrlCombine(_cfg.UpdateUrl, "news.json") + "?t=" + DateTime.UtcNow.Ticks);
                        Dictionary<string, object> d = Json.Parse(json);
                        items = Json.Arr(d, "items");
                    }
                    catch (Exception ex) { Log.Write("Noticias: " + ex.Message); }
                }
                if (items == null || items.Length == 0) items = _cfg.DefaultNews.ToArray();
                UI(delegate { Post("news", "items", items); });
            });
        }

        private void CheckServer()
        {
            // The status check runs off the UI thread; only its result is posted back through UI.
            ThreadPool.QueueUserWorkItem(delegate
            {
                bool online; int load;
                ServerStatus.Check(_cfg.ServerHost, _cfg.ServerPort, out online, out load);
                UI(delegate { Post("server", "online", online, "load", load); });
            });
        }

        // ---------------- jugar ----------------

        private void Play(bool checkedNow = false)
        {
            // Gates apply in order: a launch in progress, a running check, a forced or overdue
            // update, an unplayable client, and a stale check. Each gate either stops or queues
            // the launch.
            if (_launching) return;
            // Con una comprobación en curso, el juego se abre cuando termine.
            if (_updater.Busy) { _playAfterUpdate = true; return; }
            if (Updater.ForcedUpdate || (Guard.Instance != null && (Guard.Instance.UpdateOverdue || Guard.Instance.UpdateKnown)))
            {
                _playAfterUpdate = true;
                if (Guard.Instance != null && Guard.AnyGameRunning(Program.ClientDir, _cfg.GameExe))
                {
                    // Con el juego abierto, el guard lo cierra para poder actualizar.
                    if (Guard.Instance.UpdateOverdue) Guard.Instance.ForceUpdate(0);
                    else Guard.Instance.CloseForUpdate("abrir");
                }
                else
                {
                    // Without a running game, the update is marked forced and a fresh check
                    // starts; the queued launch resumes in UpdateFinished.
                    Updater.ForcedUpdate = true;
                    _updater.LastOkUtc = DateTime.MinValue;
                    _updater.Start(false);
                }
                return;
            }
            // A client that must be updated cannot be launched, so the refusal is posted to the
            // page.
            if (!_canPlay) { Post("launchFailed", "text", L.T("El cliente debe actualizarse antes de jugar")); return; }
            // Si la última comprobación tiene más de dos minutos, se repite antes de
            // abrir el juego (checkedNow: acaba de terminar, aunque fuera sin conexión).
            if (!checkedNow && (DateTime.UtcNow - _updater.LastOkUtc).TotalSeconds > Program.RecheckSeconds)
            {
                _playAfterUpdate = true;
                _updater.Start(false);
                return;
            }

            // From here _launching stays true until a start step fails, the game has started, or
            // all games close.
            _launching = true;
            Program.OpenCheckWindow(); // la ventanilla de protección aparece desde el primer instante
            RefreshSettings(); // por si se guardaron opciones en el juego hace un momento
            // Keeps a local copy so the worker thread saves and checks the settings that were
            // current at launch, even if _settings is replaced meanwhile.
            GameSettings s = _settings;
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    string err;
                    // A failed save is only logged; the launch goes on.
                    try { s.Save(_cfg); } catch (Exception ex) { Log.Write("Guardar opciones: " + ex.Message); }
                    UI(delegate { Post("status", "text", L.T("Iniciando protección antihack..."), "sub", ""); });
                    // The guard, then the antihack, then the game are started in that order; a
                    // non-null error at any step aborts the launch, clears _launching, closes the
                    // check window and posts launchFailed.
                    err = Program.StartGuard(OnGuardDetected, OnAllGamesClosed);
                    if (err != null) { UI(delegate { _launching = false; Program.CloseCheckWindowLater(); Post("launchFailed", "text", err); }); return; }
                    UI(delegate { Post("guard", "active", Guard.Instance != null && Guard.Instance.Running); });
                    err = GameLauncher.StartAntiHack(_cfg, Program.ClientDir);
                    if (err != null) { UI(delegate { _launching = false; Program.CloseCheckWindowLater(); Post("launchFailed", "text", err); }); return; }
                    UI(delegate { Post("status", "text", L.T("Abriendo el juego..."), "sub", _cfg.GameExe); });
                    Process gp = GameLauncher.StartGame(_cfg, Program.ClientDir);
                    // Waits up to 60000 ms for the game window. On a timeout, win is false: the
                    // start is still reported, but the launcher does not close itself.
                    bool win = GameLauncher.WaitForWindow(gp, 60000);
                    UI(delegate
                    {
                        Program.CloseCheckWindowLater(); // el juego ya está: fuera la ventanilla
                        Post("gameStarted");
                        _launching = false;
                        if (win && s.CloseOnPlay)
                        {
                            // After 2.5 seconds, a one-shot tick (the timer stops itself) hides to
                            // the tray if the guard is running, and otherwise exits for real.
                            Timer t = new Timer(); t.Interval = 2500;
                            t.Tick += delegate
                            {
                                t.Stop();
                                // Con el antihack armado el launcher se queda de fondo hasta que se cierre el juego.
                                if (Guard.Instance != null && Guard.Instance.Running) { HideToTray(); return; }
                                _exiting = true;
                                Close();
                            };
                            t.Start();
                        }
                    });
                }
                catch (Exception ex)
                {
                    // Any other exception from the launch steps is logged in full and reported to
                    // the page with its message.
                    Log.Write("Error al iniciar el juego: " + ex);
                    UI(delegate { _launching = false; Program.CloseCheckWindowLater(); Post("launchFailed", "text", ex.Message); });
                }
            });
        }

        private static void OpenUrl(string url)
        {
            // Empty URLs and anything other than http or https, such as file paths, are ignored;
            // valid links open through the shell in the default browser.
            if (String.IsNullOrEmpty(url)) return;
            if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return;
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (Exception ex) { Log.Write("OpenUrl: " + ex.Message); }
        }
    }
}
