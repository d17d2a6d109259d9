/*
 * A borderless WinForms launcher that reads launcher.json beside its own executable, then
 * downloads, checks, unpacks and starts an app under the user's local application data folder. The
 * form's constructor loads the config and builds the UI. The primary button calls Iniciar, which
 * checks the licence field and hands off to RunInstaller on a background thread. RunInstaller
 * fetches the archive, compares its SHA-256, extracts it, runs any bundled dependency installers,
 * picks the main .exe, makes a desktop shortcut and starts the app. It then schedules removal of
 * the launcher's own files and closes the form; worker-thread UI updates go through SetEstado and
 * SetProgreso.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace EvdaZa
{
    static class Program
    {
        /// <summary>
        /// WinForms needs a single-threaded apartment on the UI thread, and the WScript.Shell COM
        /// object used for shortcuts also relies on it.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new LauncherForm());
        }
    }

    /// <summary>
    /// The form does the whole install flow; the config values read in the constructor stay fixed
    /// for the life of the window.
    /// </summary>
    sealed class LauncherForm : Form
    {
        string _baseDir;
        /// <summary>
        /// Raw launcher.json contents; an empty dictionary when the file is missing or unreadable,
        /// so every lookup through Str falls back to "".
        /// </summary>
        Dictionary<string, object> _cfg;
        string _appId, _appName, _version, _sha, _downloadUrl, _pricing, _iconPath, _site;
        Panel _track, _bar;
        Label _status, _percent, _title;
        Button _close, _primary;
        TextBox _licencia;
        Label _licenciaLabel;
        PictureBox _logo;
        /// <summary>
        /// All three paths come from _appId, so an install lands in the same folder each time and a
        /// reinstall overwrites it.
        /// </summary>
        string _destDir, _zipPath, _appDir;
        /// <summary>
        /// Set from Iniciar until the install fails; while set, the close and cancel buttons do
        /// nothing and a second click cannot start another worker thread.
        /// </summary>
        bool _busy = false;
        bool _drag = false;
        /// <summary>
        /// The mouse position within the title bar at press time, used as the offset while
        /// dragging.
        /// </summary>
        Point _dragStart;

        public LauncherForm()
        {
            _baseDir = Path.GetDirectoryName(Application.ExecutablePath);
            _cfg = LoadConfig(Path.Combine(_baseDir, "launcher.json"));
            _appId = Str(_cfg, "app_id");
            _appName = Str(_cfg, "name");
            // A missing or empty "name" key falls back to a fixed display name.
            if (string.IsNullOrEmpty(_appName)) _appName = "Wendigo App";
            _version = Str(_cfg, "version");
            _sha = Str(_cfg, "sha256");
            _downloadUrl = Str(_cfg, "download_url");
            // Only the exact value "paid" switches the form into licence mode; any other value,
            // including "", installs directly.
            _pricing = Str(_cfg, "pricing");
            _site = Str(_cfg, "web");
            _iconPath = Path.Combine(_baseDir, "icon.ico");
            _destDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WendigoApps", _appId);
            _zipPath = Path.Combine(_destDir, "app.zip");
            _appDir = Path.Combine(_destDir, "app");

            Text = _appName + " Launcher";
            ClientSize = new Size(640, 420);
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.FromArgb(5, 5, 8);
            ForeColor = Color.White;
            DoubleBuffered = true;
            // A missing or unreadable icon is ignored and the default window icon stays.
            try { if (File.Exists(_iconPath)) Icon = new Icon(_iconPath); } catch { }

            // Borde acento rojo
            var top = new Panel { Dock = DockStyle.Top, Height = 3, BackColor = Color.FromArgb(255, 43, 69) };
            Controls.Add(top);

            // Barra superior arrastrable con marca WENDIGO
            var barra = new Panel { Dock = DockStyle.Top, Height = 52, BackColor = Color.FromArgb(12, 8, 12) };
            Controls.Add(barra);
            barra.MouseDown += DragStart;
            barra.MouseMove += DragMove;
            barra.MouseUp += (s, e) => { _drag = false; };

            _logo = new PictureBox { Left = 18, Top = 9, Width = 34, Height = 34, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.Transparent };
            try { if (File.Exists(_iconPath)) _logo.Image = new Icon(_iconPath).ToBitmap(); } catch { }
            barra.Controls.Add(_logo);

            _title = new Label { Text = "WENDIGO  ·  " + _appName, Left = 64, Top = 15, AutoSize = true,
                Font = new Font("Segoe UI", 13, FontStyle.Bold), ForeColor = Color.White };
            barra.Controls.Add(_title);

            _close = new Button { Text = "×", Width = 38, Height = 32, Left = ClientSize.Width - 50, Top = 10,
                FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(12, 8, 12), ForeColor = Color.FromArgb(180, 170, 180),
                Font = new Font("Segoe UI", 16, FontStyle.Bold), TabStop = false };
            _close.FlatAppearance.BorderSize = 0;
            _close.Click += (s, e) => { if (!_busy) Close(); };
            barra.Controls.Add(_close);
            // The form has no border, so this button is the only window close control and is kept
            // anchored to the right edge by hand.
            barra.Resize += (s, e) => { _close.Left = barra.Width - 50; };

            // Tarjeta principal
            var card = new Panel { Left = 26, Top = 78, Width = 588, Height = 316, BackColor = Color.FromArgb(14, 10, 16) };
            Controls.Add(card);

            var sub = new Label { Text = "Instalador oficial de WENDIGO", Left = 26, Top = 18, AutoSize = true,
                Font = new Font("Segoe UI", 9.5f), ForeColor = Color.FromArgb(160, 150, 165) };
            card.Controls.Add(sub);

            var verLbl = new Label { Text = "Versión " + (_version == "" ? "actual" : _version), Left = 26, Top = 42, AutoSize = true,
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), ForeColor = Color.FromArgb(255, 179, 191) };
            card.Controls.Add(verLbl);

            _status = new Label { Text = "Cargando launcher...", Left = 26, Top = 88, Width = 530, Height = 42,
                Font = new Font("Segoe UI", 10.5f), ForeColor = Color.FromArgb(230, 225, 235) };
            card.Controls.Add(_status);

            _track = new Panel { Left = 26, Top = 140, Width = 530, Height = 12, BackColor = Color.FromArgb(40, 28, 36) };
            card.Controls.Add(_track);

            _bar = new Panel { Left = 0, Top = 0, Width = 0, Height = 12, BackColor = Color.FromArgb(255, 43, 69) };
            _track.Controls.Add(_bar);

            _percent = new Label { Text = "0%", Left = 26, Top = 160, Width = 530, Height = 22,
                TextAlign = ContentAlignment.TopRight, Font = new Font("Segoe UI", 9), ForeColor = Color.FromArgb(160, 150, 165) };
            card.Controls.Add(_percent);

            _licenciaLabel = new Label { Text = "Pega tu licencia de compra:", Left = 26, Top = 190, Width = 530, AutoSize = true,
                Font = new Font("Segoe UI", 9.5f), ForeColor = Color.FromArgb(200, 190, 205), Visible = _pricing == "paid" };
            card.Controls.Add(_licenciaLabel);

            _licencia = new TextBox { Left = 26, Top = 213, Width = 360, Font = new Font("Consolas", 10), BackColor = Color.FromArgb(8, 6, 10), ForeColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle, Visible = _pricing == "paid" };
            card.Controls.Add(_licencia);

            _primary = new Button { Text = _pricing == "paid" ? "Validar y continuar" : "Instalar", Left = 26, Top = 258, Width = 190, Height = 38,
                FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(255, 43, 69), ForeColor = Color.White, Font = new Font("Segoe UI", 10, FontStyle.Bold),
                Cursor = Cursors.Hand };
            _primary.FlatAppearance.BorderSize = 0;
            _primary.Click += (s, e) => { Iniciar(); };
            card.Controls.Add(_primary);

            var cancel = new Button { Text = "Cancelar", Left = 226, Top = 258, Width = 120, Height = 38,
                FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(25, 18, 24), ForeColor = Color.FromArgb(190, 180, 195) };
            cancel.FlatAppearance.BorderColor = Color.FromArgb(50, 35, 45);
            cancel.Click += (s, e) => { if (!_busy) Close(); };
            card.Controls.Add(cancel);

            var pie = new Label { Text = "launcher-store.example  ·  WENDIGO", Left = 26, Top = 300, AutoSize = true,
                Font = new Font("Segoe UI", 8.5f), ForeColor = Color.FromArgb(110, 100, 115) };
            card.Controls.Add(pie);

            Paint += PaintBorde;
            // Status text and focus are set on Shown instead of in the constructor, because Focus
            // has no effect before the window is visible.
            Shown += (s, e) => {
                if (_pricing == "paid") { _status.Text = "Esta app es de pago: pega tu licencia y valida."; _licencia.Focus(); }
                else { _status.Text = "Listo para instalar " + _appName + "."; }
            };
        }

        void DragStart(object sender, MouseEventArgs e) { _drag = true; _dragStart = e.Location; }
        /// <summary>
        /// Subtracting the press offset keeps the grabbed point of the bar under the cursor while
        /// the window moves.
        /// </summary>
        void DragMove(object sender, MouseEventArgs e) { if (!_drag) return; Point p = PointToScreen(e.Location); Location = new Point(p.X - _dragStart.X, p.Y - _dragStart.Y); }

        void PaintBorde(object sender, PaintEventArgs e)
        {
            // Drawn one pixel inside the client size so the right and bottom edges are not
            // clipped.
            using (var pen = new Pen(Color.FromArgb(70, 35, 45), 1))
                e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
        }

        static Dictionary<string, object> LoadConfig(string path)
        {
            try
            {
                // JavaScriptSerializer turns JSON objects into Dictionary<string, object>, with
                // numbers and booleans as boxed values that Str then turns into text.
                var ser = new System.Web.Script.Serialization.JavaScriptSerializer();
                // Both a JSON "null" body and any read or parse error give an empty dictionary, so
                // the constructor never throws over a bad config.
                return ser.Deserialize<Dictionary<string, object>>(File.ReadAllText(path, Encoding.UTF8)) ?? new Dictionary<string, object>();
            }
            catch { return new Dictionary<string, object>(); }
        }

        static string Str(Dictionary<string, object> d, string key)
        {
            object v;
            // Missing keys and JSON nulls both give "", and other types go through
            // Convert.ToString, so a numeric version such as 2 becomes "2".
            return d != null && d.TryGetValue(key, out v) && v != null ? Convert.ToString(v) : "";
        }

        void SetEstado(string texto)
        {
            // Called from the worker thread; BeginInvoke posts to the UI thread without blocking
            // the download.
            if (InvokeRequired) { BeginInvoke(new Action<string>(SetEstado), texto); return; }
            _status.Text = texto;
        }

        void SetProgreso(int pct)
        {
            if (InvokeRequired) { BeginInvoke(new Action<int>(SetProgreso), pct); return; }
            // Clamped to 0–100; for example 40% on the 530-pixel track gives a bar 212 pixels
            // wide.
            if (pct < 0) pct = 0;
            if (pct > 100) pct = 100;
            _bar.Width = (int)(_track.Width * (pct / 100.0));
            _percent.Text = pct + "%";
        }

        void Iniciar()
        {
            // _busy is only read and set here on the UI thread, so repeated clicks while a worker
            // runs are dropped.
            if (_busy) return;
            _busy = true;
            _primary.Enabled = false;
            // The licence is read on the UI thread and passed in, since the worker must not touch
            // the TextBox.
            string licencia = _licencia.Text.Trim();
            if (_pricing == "paid")
            {
                // Without a licence, the paid flow restores the button and flag at once, as no
                // worker was started.
                if (licencia == "") { _busy = false; _primary.Enabled = true; SetEstado("Falta la licencia de compra."); return; }
            }
            SetEstado("Preparando instalación...");
            var t = new Thread(delegate() { RunInstaller(licencia); });
            // As a background thread, it is ended when the process exits instead of keeping the
            // launcher alive.
            t.IsBackground = true;
            t.Start();
        }

        void RunInstaller(string licencia)
        {
            try
            {
                string downloadUrl = _downloadUrl;
                // For paid apps the configured download_url is ignored; the server reply must
                // supply its own URL, and an empty one means the licence was refused.
                if (_pricing == "paid")
                {
                    // An empty "web" key falls back to a built-in base address; app id and licence
                    // are URL-escaped so any character survives the query string.
                    string info = DescargarTexto((_site == "" ? "https://launcher-store.example" : _site.TrimEnd('/')) + "/api/launcher/info/" + Uri.EscapeDataString(_appId) + "?licencia=" + Uri.EscapeDataString(licencia));
                    var ser = new System.Web.Script.Serialization.JavaScriptSerializer();
                    var o = ser.Deserialize<Dictionary<string, object>>(info);
                    if (o == null) throw new Exception("No pude validar la licencia.");
                    downloadUrl = Str(o, "download_url");
                    if (downloadUrl == "") throw new Exception("Licencia inválida para esta app.");
                }

                // Catches free apps whose config has no download_url.
                if (downloadUrl == "") throw new Exception("El launcher no tiene URL de descarga.");
                Directory.CreateDirectory(_destDir);
                SetEstado("Descargando " + _appName + "...");
                using (var wc = new WebClient())
                {
                    wc.DownloadProgressChanged += delegate(object s, DownloadProgressChangedEventArgs e) { SetProgreso(e.ProgressPercentage); };
                    var hecho = new ManualResetEvent(false);
                    Exception error = null;
                    // The completion handler records any error and wakes the waiting thread;
                    // cancellation is never requested, so only e.Error matters.
                    wc.DownloadFileCompleted += delegate(object s, System.ComponentModel.AsyncCompletedEventArgs e) { error = e.Error; hecho.Set(); };
                    wc.DownloadFileAsync(new Uri(downloadUrl), _zipPath);
                    // Blocks this worker thread only, turning the async download into a sequential
                    // step while progress events still reach the UI.
                    hecho.WaitOne();
                    if (error != null) throw error;
                }

                // The hash check is skipped when the config has no sha256 value.
                if (!string.IsNullOrEmpty(_sha))
                {
                    SetEstado("Verificando archivo...");
                    string sha = Sha256(_zipPath);
                    // Sha256 returns lowercase hex, so comparison ignores case to accept an
                    // uppercase value in the config.
                    if (!string.Equals(sha, _sha, StringComparison.OrdinalIgnoreCase)) throw new Exception("El archivo no coincide con el original.");
                }

                SetEstado("Descomprimiendo app...");
                // The old app folder is removed first, because ExtractToDirectory throws when a
                // file it writes already exists.
                if (Directory.Exists(_appDir)) Directory.Delete(_appDir, true);
                Directory.CreateDirectory(_appDir);
                System.IO.Compression.ZipFile.ExtractToDirectory(_zipPath, _appDir);

                InstalarDependencias();

                string exe = BuscarExe();
                // An archive with no usable .exe outside the dependencies folder ends the install
                // with this message.
                if (exe == "") throw new Exception("La app no tiene un .exe para ejecutar.");
                CrearAccesoDirecto(exe);

                SetEstado("Abriendo " + _appName + "...");
                SetProgreso(100);
                Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = Path.GetDirectoryName(exe) });
                // The archive is deleted only after the app has started; a failure to delete is
                // ignored.
                try { File.Delete(_zipPath); } catch { }
                // Runs last, since it also closes the form and the launcher files it deletes are
                // no longer needed.
                LimpiarLauncher();
            }
            catch (Exception ex)
            {
                // Any failed step lands here, and the status shows the exception message,
                // including the wrapped messages thrown by Ejecutar.
                SetEstado("Error: " + ex.Message);
                SetProgreso(0);
                // _busy is reset from the worker thread, while the button is re-enabled through
                // BeginInvoke because it is a UI control.
                _busy = false;
                BeginInvoke(new Action(delegate { _primary.Enabled = true; }));
            }
        }

        static string DescargarTexto(string url)
        {
            using (var wc = new WebClient())
            {
                wc.Headers[HttpRequestHeader.UserAgent] = "EvdaZa/1.0";
                // DownloadString throws on HTTP error codes, which RunInstaller's catch reports to
                // the user.
                return wc.DownloadString(url);
            }
        }

        static string Sha256(string path)
        {
            using (var sha = SHA256.Create())
            using (var fs = File.OpenRead(path))
            {
                byte[] h = sha.ComputeHash(fs);
                var sb = new StringBuilder();
                // Each byte becomes two lowercase hex digits, giving a 64-character string for
                // SHA-256.
                foreach (byte b in h) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        void InstalarDependencias()
        {
            string dir = null;
            foreach (string d in Directory.GetDirectories(_appDir))
            {
                // Only a top-level folder named "dependencias" in any letter case counts; the
                // first match is used.
                if (string.Equals(Path.GetFileName(d), "dependencias", StringComparison.OrdinalIgnoreCase)) { dir = d; break; }
            }
            if (dir == null) return;
            SetEstado("Instalando dependencias...");
            // The order is fixed: batch files, then .cmd, then MSI packages, then .exe installers;
            // each runs to completion before the next starts.
            foreach (string bat in Directory.GetFiles(dir, "*.bat")) Ejecutar(bat, "", true);
            foreach (string cmd in Directory.GetFiles(dir, "*.cmd")) Ejecutar(cmd, "", true);
            // MSI packages go through msiexec with no UI and no reboot; the path is quoted to
            // allow spaces.
            foreach (string msi in Directory.GetFiles(dir, "*.msi")) Ejecutar("msiexec.exe", "/i \"" + msi + "\" /qn /norestart", true);
            // Every .exe here is passed /S and waited for like the others.
            foreach (string exe in Directory.GetFiles(dir, "*.exe")) Ejecutar(exe, "/S", true);
        }

        void Ejecutar(string archivo, string args, bool esperar)
        {
            try
            {
                // Runs hidden with no console window, so a script that waits for input will hit
                // the timeout.
                var psi = new ProcessStartInfo(archivo, args) { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden };
                using (Process p = Process.Start(psi))
                {
                    // Waits up to 180000 ms (3 minutes) when asked; a timeout throws but does not
                    // stop the process.
                    if (esperar && p != null && !p.WaitForExit(180000)) throw new Exception("no terminó en 3 minutos.");
                }
            }
            catch (Exception ex) { throw new Exception("No pude instalar " + Path.GetFileName(archivo) + ": " + ex.Message); }
        }

        /// <summary>
        /// Returns the largest .exe found anywhere under the app folder, or "" when none qualifies.
        /// </summary>
        string BuscarExe()
        {
            string principal = "";
            long tam = -1;
            foreach (string exe in Directory.GetFiles(_appDir, "*.exe", SearchOption.AllDirectories))
            {
                string nombre = Path.GetFileName(exe);
                // Skips a copy of the launcher itself that may be shipped inside the archive.
                if (string.Equals(nombre, "EvdaZa.exe", StringComparison.OrdinalIgnoreCase)) continue;
                // The trailing separator makes the prefix match only files inside the dependencies
                // folder, not a sibling such as "dependencias2".
                if (exe.StartsWith(Path.Combine(_appDir, "dependencias") + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) continue;
                long n = new FileInfo(exe).Length;
                // Strict greater-than means that among files of equal size the first one returned
                // by the search is kept.
                if (n > tam) { tam = n; principal = exe; }
            }
            return principal;
        }

        void CrearAccesoDirecto(string exe)
        {
            try
            {
                string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                string lnk = Path.Combine(desktop, _appName + " Launcher.lnk");
                // The .lnk file is written through the WScript.Shell COM object, reached with late
                // binding by dynamic.
                Type shellType = Type.GetTypeFromProgID("WScript.Shell");
                dynamic shell = Activator.CreateInstance(shellType);
                dynamic shortcut = shell.CreateShortcut(lnk);
                shortcut.TargetPath = exe;
                shortcut.WorkingDirectory = Path.GetDirectoryName(exe);
                // ",0" picks the first icon in the .ico file.
                if (File.Exists(_iconPath)) shortcut.IconLocation = _iconPath + ",0";
                shortcut.Save();
            }
            catch { }
        }

        // Limpieza: se ejecuta tras cerrar; quita carpeta del launcher
        void LimpiarLauncher()
        {
            try
            {
                // ping with -n 3 gives roughly a two-second delay so this process can exit before
                // its own executable is deleted; rmdir only removes the folder if nothing else is
                // left in it.
                string cmd = "/c ping 127.0.0.1 -n 3 >nul & del /q \"" + Path.Combine(_baseDir, "EvdaZa.exe") + "\" 2>nul & del /q \"" + Path.Combine(_baseDir, "launcher.json") + "\" 2>nul & del /q \"" + Path.Combine(_baseDir, "icon.ico") + "\" 2>nul & rmdir \"" + _baseDir + "\" 2>nul";
                Process.Start(new ProcessStartInfo("cmd.exe", cmd) { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden });
            }
            catch { }
            // Closes on the UI thread, since this method runs on the installer worker thread.
            BeginInvoke(new Action(delegate { Close(); }));
        }
    }
}
