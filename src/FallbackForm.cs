using System;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace MuLauncher
{
    // Interfaz simple, sin WebView2: estado, progreso, JUGAR y REPARAR. Hace lo mismo que MainForm con
    // las mismas piezas (Updater, Program.StartGuard, GameLauncher).
    internal class FallbackForm : Form
    {
        private readonly LauncherConfig _cfg;
        private readonly Updater _updater;
        private readonly Label _status;
        private readonly Label _sub;
        private readonly ProgressBar _bar;
        private readonly Button _play;
        private readonly Button _repair;
        private bool _launching;
        private bool _canPlay;
        private bool _playAfterUpdate;
        private bool _closeLater;
        private UpdateResult _last;

        public FallbackForm(string why)
        {
            _cfg = Program.Config;
            Text = _cfg.Title;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(460, 224);
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            _status = new Label { Text = L.T("Iniciando..."), Location = new Point(16, 12), Size = new Size(428, 40), Font = new Font(Font, FontStyle.Bold) };
            _sub = new Label { Location = new Point(16, 54), Size = new Size(428, 20) };
            _bar = new ProgressBar { Location = new Point(16, 78), Size = new Size(428, 20), Maximum = 100 };
            _play = new Button { Text = L.T("JUGAR"), Location = new Point(16, 108), Size = new Size(206, 40), Enabled = false };
            _repair = new Button { Text = L.T("REPARAR"), Location = new Point(238, 108), Size = new Size(206, 40) };
            Label reason = new Label { Text = why ?? "", Location = new Point(16, 156), Size = new Size(428, 36), ForeColor = Color.DimGray };
            LinkLabel link = new LinkLabel { Text = L.T("Instalar Microsoft WebView2 para ver el launcher completo"), Location = new Point(16, 196), Size = new Size(428, 20) };
            link.LinkClicked += delegate
            {
                try { Process.Start(new ProcessStartInfo("https://developer.microsoft.com/microsoft-edge/webview2/") { UseShellExecute = true }); }
                catch (Exception ex) { Log.Write("OpenUrl: " + ex.Message); }
            };
            Controls.AddRange(new Control[] { _status, _sub, _bar, _play, _repair, reason, link });
            _play.Click += delegate { Play(); };
            _repair.Click += delegate { _play.Enabled = false; _updater.Start(true); };

            _updater = new Updater(_cfg, Program.ClientDir, Program.DataDir);
            _updater.OnStatus = delegate(string t, string s, bool ind)
            {
                UI(delegate { _status.Text = t; _sub.Text = s; _bar.Style = ind ? ProgressBarStyle.Marquee : ProgressBarStyle.Continuous; });
            };
            _updater.OnProgress = delegate(double p, string s, string sp)
            {
                UI(delegate
                {
                    _bar.Style = ProgressBarStyle.Continuous;
                    _bar.Value = (int)Math.Max(0, Math.Min(100, p));
                    _sub.Text = string.IsNullOrEmpty(sp) ? s : s + "  ·  " + sp;
                });
            };
            _updater.OnDone = delegate(UpdateResult r) { UI(delegate { UpdateFinished(r); }); };

            InstanceWindow.OnShow = delegate
            {
                if (IsDisposed || !IsHandleCreated) return IntPtr.Zero;
                BeginInvoke(new Action(delegate
                {
                    if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
                    TopMost = true;
                    TopMost = false;
                    Activate();
                }));
                return Handle;
            };
            Guard.OnUpdateRequired = delegate(string msg)
            {
                UI(delegate
                {
                    if (WindowState == FormWindowState.Minimized) { WindowState = FormWindowState.Normal; Activate(); }
                    _status.Text = L.T("Actualización obligatoria");
                    _sub.Text = msg;
                });
            };
            Guard.OnUpdateAvailable = delegate(string msg) { UI(delegate { _status.Text = L.T("Hay una actualización"); _sub.Text = msg; }); };
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            _updater.Start(false);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Como MainForm: con el antihack armado y juegos abiertos el launcher sigue de fondo (minimizado).
            if (Guard.Instance != null && Guard.Instance.Running && Guard.Instance.GameProcesses().Count > 0)
            {
                e.Cancel = true;
                _closeLater = true;
                WindowState = FormWindowState.Minimized;
                return;
            }
            base.OnFormClosing(e);
        }

        private void UI(Action a)
        {
            if (IsDisposed) return;
            try { if (InvokeRequired) BeginInvoke(a); else a(); }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
        }

        private void UpdateFinished(UpdateResult r)
        {
            if (r.SelfUpdated)
            {
                _status.Text = L.T("Launcher actualizado");
                _sub.Text = L.T("Reiniciando...");
                Program.RestartAfterUpdate();
                return;
            }
            if (r.MustClose)
            {
                // Hay que cerrar los juegos para actualizar; despues se vuelve a comprobar.
                _playAfterUpdate = true;
                if (Guard.Instance != null) Guard.Instance.CloseForUpdate("abrir");
                else
                {
                    Updater.ForcedUpdate = true;
                    Guard.KillGames(Program.ClientDir, _cfg.GameExe);
                    ThreadPool.QueueUserWorkItem(delegate
                    {
                        Thread.Sleep(2500); // Windows tarda en soltar los archivos
                        UI(delegate { _updater.LastOkUtc = DateTime.MinValue; if (!_updater.Busy) _updater.Start(false); });
                    });
                }
                return;
            }
            _last = r;
            _canPlay = r.Ok || r.CanPlay;
            _status.Text = r.Text ?? "";
            _sub.Text = r.Sub ?? "";
            _bar.Style = ProgressBarStyle.Continuous;
            if (r.Ok) _bar.Value = 100;
            _play.Enabled = _canPlay && !_launching;
            bool play = _playAfterUpdate;
            _playAfterUpdate = false;
            // Una actualización obligatoria que no se pudo instalar no se juega ni se reintenta sin fin.
            if (_canPlay && (play || Program.AutoPlay) && (r.Ok || !Updater.ForcedUpdate)) Play(play);
        }

        private void Play(bool checkedNow = false)
        {
            if (_launching) return;
            if (_updater.Busy) { _playAfterUpdate = true; return; }
            if (Updater.ForcedUpdate || (Guard.Instance != null && (Guard.Instance.UpdateOverdue || Guard.Instance.UpdateKnown)))
            {
                _playAfterUpdate = true;
                if (Guard.Instance != null && Guard.AnyGameRunning(Program.ClientDir, _cfg.GameExe))
                {
                    if (Guard.Instance.UpdateOverdue) Guard.Instance.ForceUpdate(0);
                    else Guard.Instance.CloseForUpdate("abrir");
                }
                else
                {
                    Updater.ForcedUpdate = true;
                    _updater.LastOkUtc = DateTime.MinValue;
                    _updater.Start(false);
                }
                return;
            }
            if (!_canPlay) return;
            // Si la última comprobación tiene más de dos minutos, se repite y se juega al terminar
            // (checkedNow: acaba de terminar, aunque fuera sin conexión).
            if (!checkedNow && (DateTime.UtcNow - _updater.LastOkUtc).TotalSeconds > Program.RecheckSeconds)
            {
                _playAfterUpdate = true;
                _updater.Start(false);
                return;
            }
            _launching = true;
            _play.Enabled = false;
            Program.OpenCheckWindow();
            GameSettings s = GameSettings.Load(_cfg);
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    UI(delegate { _status.Text = L.T("Iniciando protección antihack..."); _sub.Text = ""; });
                    string err = Program.StartGuard(OnDetected, OnAllGamesClosed);
                    if (err == null) err = GameLauncher.StartAntiHack(_cfg, Program.ClientDir);
                    if (err != null) { UI(delegate { Failed(err); }); return; }
                    UI(delegate { _status.Text = L.T("Abriendo el juego..."); _sub.Text = _cfg.GameExe; });
                    Process gp = GameLauncher.StartGame(_cfg, Program.ClientDir);
                    bool win = GameLauncher.WaitForWindow(gp, 60000);
                    UI(delegate
                    {
                        _status.Text = L.T("Juego iniciado - antihack activo");
                        _sub.Text = "";
                        Program.CloseCheckWindowLater();
                        _launching = false;
                        _play.Enabled = true;
                        if (!win || !s.CloseOnPlay) return;
                        // Con el antihack armado el launcher se queda minimizado hasta que se cierre el juego.
                        if (Guard.Instance != null && Guard.Instance.Running) WindowState = FormWindowState.Minimized;
                        else Close();
                    });
                }
                catch (Exception ex)
                {
                    Log.Write("Error al iniciar el juego: " + ex);
                    UI(delegate { Failed(ex.Message); });
                }
            });
        }

        private void Failed(string err)
        {
            _launching = false;
            Program.CloseCheckWindowLater();
            _status.Text = err;
            _sub.Text = "";
            _play.Enabled = _canPlay;
        }

        private void OnDetected(string msg)
        {
            UI(delegate { MessageBox.Show(this, msg, _cfg.Title + " - Antihack", MessageBoxButtons.OK, MessageBoxIcon.Error); });
        }

        private void OnAllGamesClosed()
        {
            UI(delegate
            {
                _launching = false;
                _play.Enabled = _canPlay;
                if (_closeLater && WindowState == FormWindowState.Minimized && !Updater.ForcedUpdate) { Close(); return; }
                if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
                if (_last != null) { _status.Text = _last.Text ?? ""; _sub.Text = _last.Sub ?? ""; }
                if (Updater.PendingManifest > 0 || Updater.ForcedUpdate)
                {
                    _updater.LastOkUtc = DateTime.MinValue;
                    if (!_updater.Busy) _updater.Start(false);
                }
            });
        }
    }
}
