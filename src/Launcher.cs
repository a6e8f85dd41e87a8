/*
 * A borderless Windows Forms launcher that keeps a game client folder in step with a patch server
 * over plain HTTP and then starts the game. When the form is first shown, it deletes the leftover
 * of an earlier self-update and loads release notes in the background. It then compares its own
 * SHA-256 with the server's and may replace and restart itself; only after that does the /auto
 * switch start the main run. The main run uses one background thread: it offers a full zip install
 * when the client executable is missing, fetches a tab-separated file list, checks local files by
 * size and cached or fresh hash, downloads mismatches through a temporary ".teil" file, patches
 * Config.ini, places a desktop shortcut once and launches the game. Worker code reaches controls
 * only through Invoke or BeginInvoke, mostly via the Sag, Status, Fortschritt and Knoepfe helpers.
 * Settings, hash cache and logs live as files beside the launcher executable.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Text;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.IO.Compression;
using System.Collections.Generic;
using System.Globalization;

namespace Dragonica
{
    /// <summary>
    /// The form is both the UI and the whole update engine; Main further down is the process entry
    /// point and creates exactly one instance.
    /// </summary>
    public class Launcher : Form
    {
        /// <summary>
        /// Defaults for server, patch port and game port; EinstellungenLesen overwrites them from
        /// launcher.ini, and EinstellungenSchreiben persists whatever is current.
        /// </summary>
        private string _server = "203.0.113.10";
        private int _patchPort = 8090;
        private int _spielPort = 11002;
        /// <summary>
        /// Game client folder, the one that should contain Release\Dragonica_Internal.exe; it
        /// starts empty and is filled from the ini, by OrdnerBestimmen, by the text field or by the
        /// folder dialog.
        /// </summary>
        private string _ordner = "";
        /// <summary>
        /// Folder of the running executable; the ini, hash cache, logs and shortcut marker are all
        /// kept here, independent of the game folder.
        /// </summary>
        private readonly string _eigenerOrdner;
        private readonly string _iniDatei;
        private readonly string _zwischenspeicher;

        private Label _status;
        private Label _versionZeile;
        private ProgressBar _balken;
        private TextBox _protokoll;
        private TextBox _ordnerFeld;
        private TextBox _notizen;
        private Button _spielen;
        private Button _ordnerWaehlen;
        /// <summary>
        /// Background thread running Arbeiten; a new one is created per click of the play button.
        /// </summary>
        private Thread _arbeit;
        /// <summary>
        /// Volatile because the UI thread sets it in SpielenKlick while the worker clears it in
        /// Fertig, and each side must see the other's write.
        /// </summary>
        private volatile bool _laeuft;
        /// <summary>
        /// Set once by Main from the command line before the form exists; _auto starts the run
        /// without a click and accepts a self-update without asking, _nostart stops after updating.
        /// </summary>
        private static bool _auto, _nostart;

        public Launcher()
        {
            // Application.ExecutablePath is a full path, so GetDirectoryName yields its folder;
            // every later file of the launcher is built from this.
            _eigenerOrdner = Path.GetDirectoryName(Application.ExecutablePath);
            _iniDatei = Path.Combine(_eigenerOrdner, "launcher.ini");
            _zwischenspeicher = Path.Combine(_eigenerOrdner, "launcher-cache.txt");

            Text = "Dragonica Nostalgia";
            ClientSize = new Size(680, 516);
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.FromArgb(18, 20, 28);
            try
            {
                // The background comes from a helper class; any failure there is swallowed so the
                // form still opens with the plain BackColor.
                BackgroundImage = Hintergrund.Bild();
                BackgroundImageLayout = ImageLayout.Stretch;
            }
            catch { }
            // Double buffering with user painting reduces flicker when the stretched background
            // image is redrawn.
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer, true);
            // With FormBorderStyle.None there is no title bar, so pressing the left mouse button
            // on the form (and on the version label below) is routed to FensterZiehen to move the
            // window.
            MouseDown += FensterZiehen;
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            // Schliessen-Knopf oben rechts
            var schliessen = new Button();
            // Button without text at the top right; being the only close control on a borderless
            // form, its Click just closes the form.
            schliessen.SetBounds(632, 12, 38, 34);
            schliessen.FlatStyle = FlatStyle.Flat;
            schliessen.FlatAppearance.BorderSize = 0;
            schliessen.FlatAppearance.MouseOverBackColor = Color.FromArgb(60, 255, 255, 255);
            schliessen.FlatAppearance.MouseDownBackColor = Color.FromArgb(90, 255, 255, 255);
            schliessen.BackColor = Color.Transparent;
            schliessen.TabStop = false;
            schliessen.Click += delegate { Close(); };
            Controls.Add(schliessen);

            _versionZeile = new Label();
            _versionZeile.Text = "";
            _versionZeile.Font = new Font("Segoe UI", 9.0f, FontStyle.Bold);
            _versionZeile.ForeColor = Color.FromArgb(224, 185, 95);
            _versionZeile.BackColor = Color.Transparent;
            _versionZeile.TextAlign = ContentAlignment.MiddleRight;
            _versionZeile.SetBounds(420, 18, 200, 20);
            _versionZeile.MouseDown += FensterZiehen;
            Controls.Add(_versionZeile);

            var notizenTitel = new Label();
            notizenTitel.Text = "Update-Notizen";
            notizenTitel.Font = new Font("Segoe UI", 9.0f, FontStyle.Bold);
            notizenTitel.ForeColor = Color.FromArgb(74, 48, 92);
            notizenTitel.BackColor = Color.Transparent;
            notizenTitel.SetBounds(52, 150, 200, 17);
            Controls.Add(notizenTitel);

            // Read-only box filled by NotizenLaden with the server's release notes.
            _notizen = new TextBox();
            _notizen.Multiline = true;
            _notizen.ReadOnly = true;
            _notizen.ScrollBars = ScrollBars.Vertical;
            _notizen.BackColor = Color.FromArgb(36, 24, 48);
            _notizen.ForeColor = Color.FromArgb(232, 223, 242);
            _notizen.Font = new Font("Segoe UI", 8.75f);
            _notizen.BorderStyle = BorderStyle.FixedSingle;
            _notizen.SetBounds(52, 169, 234, 158);
            Controls.Add(_notizen);

            var verlaufTitel = new Label();
            verlaufTitel.Text = "Verlauf";
            verlaufTitel.Font = new Font("Segoe UI", 9.0f, FontStyle.Bold);
            verlaufTitel.ForeColor = Color.FromArgb(74, 48, 92);
            verlaufTitel.BackColor = Color.Transparent;
            verlaufTitel.SetBounds(52, 336, 140, 17);
            Controls.Add(verlaufTitel);

            // Run log; Sag appends timestamped lines here and ProtokollSichern writes its full
            // text to launcher.log.
            _protokoll = new TextBox();
            _protokoll.Multiline = true;
            _protokoll.ReadOnly = true;
            _protokoll.ScrollBars = ScrollBars.Vertical;
            _protokoll.BackColor = Color.FromArgb(36, 24, 48);
            _protokoll.ForeColor = Color.FromArgb(184, 168, 204);
            _protokoll.Font = new Font("Consolas", 8.0f);
            _protokoll.BorderStyle = BorderStyle.FixedSingle;
            _protokoll.SetBounds(52, 355, 234, 96);
            Controls.Add(_protokoll);

            // Pfad zum Spielordner - von Hand eintippen
            var ordnerBeschriftung = new Label();
            ordnerBeschriftung.Text = "Spielordner";
            ordnerBeschriftung.Font = new Font("Segoe UI", 8.5f);
            ordnerBeschriftung.ForeColor = Color.FromArgb(240, 232, 248);
            ordnerBeschriftung.BackColor = Color.Transparent;
            ordnerBeschriftung.SetBounds(306, 366, 100, 16);
            Controls.Add(ordnerBeschriftung);

            _ordnerFeld = new TextBox();
            _ordnerFeld.SetBounds(306, 384, 350, 22);
            _ordnerFeld.BackColor = Color.FromArgb(36, 24, 48);
            _ordnerFeld.ForeColor = Color.FromArgb(220, 210, 235);
            _ordnerFeld.BorderStyle = BorderStyle.FixedSingle;
            _ordnerFeld.Font = new Font("Consolas", 8.5f);
            // Runs when focus leaves the path box, so a typed path takes effect without pressing a
            // button.
            _ordnerFeld.Leave += delegate
            {
                // Surrounding whitespace and double quotes are removed so a path pasted in quotes
                // is accepted.
                string p = _ordnerFeld.Text.Trim().Trim('"');
                // An empty box or an unchanged path leaves _ordner and the ini alone; clearing the
                // field therefore does not clear the saved folder.
                if (p.Length > 0 && p != _ordner)
                {
                    _ordner = OrdnerNormalisieren(p);
                    _ordnerFeld.Text = _ordner;
                    EinstellungenSchreiben();
                    Sag("Spielordner: " + _ordner);
                }
            };
            Controls.Add(_ordnerFeld);

            _status = new Label();
            _status.Text = "Bereit.";
            _status.Font = new Font("Segoe UI", 9.0f);
            _status.ForeColor = Color.FromArgb(240, 232, 248);
            _status.BackColor = Color.Transparent;
            _status.SetBounds(306, 412, 350, 20);
            Controls.Add(_status);

            _balken = new ProgressBar();
            _balken.SetBounds(306, 436, 350, 12);
            // Maximum 1000 gives per-mille resolution; Fortschritt scales a 0..1 fraction onto it.
            _balken.Maximum = 1000;
            Controls.Add(_balken);

            _ordnerWaehlen = new Button();
            _ordnerWaehlen.Text = "Spielordner wählen";
            _ordnerWaehlen.SetBounds(306, 458, 150, 36);
            _ordnerWaehlen.FlatStyle = FlatStyle.Flat;
            _ordnerWaehlen.FlatAppearance.BorderColor = Color.FromArgb(110, 82, 140);
            _ordnerWaehlen.BackColor = Color.FromArgb(58, 43, 74);
            _ordnerWaehlen.ForeColor = Color.FromArgb(232, 223, 242);
            _ordnerWaehlen.Click += OrdnerWaehlenKlick;
            Controls.Add(_ordnerWaehlen);

            _spielen = new Button();
            _spielen.Text = "Aktualisieren und spielen";
            _spielen.SetBounds(466, 452, 190, 42);
            _spielen.FlatStyle = FlatStyle.Flat;
            _spielen.FlatAppearance.BorderColor = Color.FromArgb(243, 214, 143);
            _spielen.BackColor = Color.FromArgb(201, 162, 74);
            _spielen.ForeColor = Color.FromArgb(18, 20, 28);
            _spielen.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
            _spielen.Click += SpielenKlick;
            Controls.Add(_spielen);

            // Order matters: the ini must be read first so OrdnerBestimmen can keep a saved folder
            // that already holds the client and only search when it does not.
            EinstellungenLesen();
            OrdnerBestimmen();
            _ordnerFeld.Text = _ordner;
            Sag("Spielordner: " + _ordner);
            Sag("Server: " + _server);
            // Only a hint in the log; the actual decision to offer a full install is taken later
            // in Arbeiten.
            if (!IstClient(_ordner))
                Sag("Dort liegt noch kein Spiel. Pfad oben eintragen oder Ordner wählen.");
        }

        private void Sag(string text)
        {
            // Called from the worker thread too; off the UI thread the call is re-posted
            // asynchronously with BeginInvoke so the worker never waits for the UI.
            if (InvokeRequired) { BeginInvoke(new Action<string>(Sag), text); return; }
            _protokoll.AppendText(DateTime.Now.ToString("HH:mm:ss") + "  " + text + Environment.NewLine);
        }

        private void Status(string text)
        {
            if (InvokeRequired) { BeginInvoke(new Action<string>(Status), text); return; }
            _status.Text = text;
        }

        /// <summary>
        /// Converts a fraction to bar units and clamps it, e.g. 0.25 becomes 250 of 1000, while
        /// -0.1 becomes 0 and 1.3 becomes 1000, so Value never throws for out-of-range input.
        /// </summary>
        private void Fortschritt(double anteil)
        {
            if (InvokeRequired) { BeginInvoke(new Action<double>(Fortschritt), anteil); return; }
            int wert = (int)(anteil * _balken.Maximum);
            if (wert < 0) wert = 0;
            if (wert > _balken.Maximum) wert = _balken.Maximum;
            _balken.Value = wert;
        }

        /// <summary>
        /// Disables or re-enables the play button, the folder button and the path box together, so
        /// the folder cannot change while a run uses it.
        /// </summary>
        private void Knoepfe(bool an)
        {
            if (InvokeRequired) { BeginInvoke(new Action<bool>(Knoepfe), an); return; }
            _spielen.Enabled = an;
            _ordnerWaehlen.Enabled = an;
            _ordnerFeld.Enabled = an;
        }

        /// <summary>
        /// Root for every patch-server request (/liste, /datei/, /vollpaket.zip, /spielversion,
        /// /launcher-version, /launcher.exe); it is rebuilt on each use, so ini changes to server
        /// or port apply at once.
        /// </summary>
        private string BasisUrl { get { return "http://" + _server + ":" + _patchPort; } }

        // ---------------- Einstellungen ----------------

        private void EinstellungenLesen()
        {
            // Simple key=value reader: keys are trimmed and compared case-insensitively, lines
            // without '=' or starting with '=' are skipped, later lines override earlier ones, and
            // ports that do not parse as integers keep their previous value. Read errors are not
            // caught here; in the constructor they reach the try in Main.
            if (!File.Exists(_iniDatei)) return;
            foreach (string zeile in File.ReadAllLines(_iniDatei))
            {
                int gleich = zeile.IndexOf('=');
                if (gleich <= 0) continue;
                string schluessel = zeile.Substring(0, gleich).Trim().ToLowerInvariant();
                string wert = zeile.Substring(gleich + 1).Trim();
                // Unknown keys are ignored, and EinstellungenSchreiben only writes these four keys
                // back.
                if (schluessel == "ordner") _ordner = wert;
                else if (schluessel == "server") _server = wert;
                else if (schluessel == "patchport") { int port; if (int.TryParse(wert, out port)) _patchPort = port; }
                else if (schluessel == "spielport") { int port; if (int.TryParse(wert, out port)) _spielPort = port; }
            }
        }

        /// <summary>
        /// Rewrites the whole ini from the current fields, so reader and writer use the same four
        /// keys; write failures are ignored and the in-memory values stay in effect.
        /// </summary>
        private void EinstellungenSchreiben()
        {
            try
            {
                File.WriteAllText(_iniDatei,
                    "Ordner=" + _ordner + Environment.NewLine +
                    "Server=" + _server + Environment.NewLine +
                    "PatchPort=" + _patchPort + Environment.NewLine +
                    "SpielPort=" + _spielPort + Environment.NewLine, Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>
        /// Accepts either the client folder itself or its parent: if p lacks the executable but
        /// p\Client has it, p\Client is returned. For example D:\Games becomes D:\Games\Client when
        /// only D:\Games\Client\Release\Dragonica_Internal.exe exists; otherwise p is returned
        /// unchanged, also when a path error is thrown.
        /// </summary>
        private static string OrdnerNormalisieren(string p)
        {
            try
            {
                if (!File.Exists(Path.Combine(p, "Release\\Dragonica_Internal.exe")) &&
                    File.Exists(Path.Combine(Path.Combine(p, "Client"), "Release\\Dragonica_Internal.exe")))
                    return Path.Combine(p, "Client");
            }
            catch { }
            return p;
        }

        /// <summary>
        /// A folder counts as a client only when the Release executable exists; null, empty or
        /// malformed paths give false instead of an exception.
        /// </summary>
        private static bool IstClient(string p)
        {
            try { return p != null && File.Exists(Path.Combine(p, "Release\\Dragonica_Internal.exe")); }
            catch { return false; }
        }

        /// <summary>
        /// Searches for an existing client in a fixed order and takes the first hit: the launcher
        /// folder's Client subfolder, the launcher folder, the same two for its parent, then each
        /// name below the desktop, the user profile, C:\ and D:\, both directly and with a Client
        /// subfolder.
        /// </summary>
        private void OrdnerBestimmen()
        {
            // A saved folder that already holds the client wins over every candidate.
            if (IstClient(_ordner)) return;
            var kandidaten = new List<string>();
            kandidaten.Add(Path.Combine(_eigenerOrdner, "Client"));
            kandidaten.Add(_eigenerOrdner);
            string eltern = Path.GetDirectoryName(_eigenerOrdner);
            if (eltern != null)
            {
                kandidaten.Add(Path.Combine(eltern, "Client"));
                kandidaten.Add(eltern);
            }
            // GetFolderPath can return an empty string, which the loop below skips.
            string[] wurzeln = { Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                                 Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                                 "C:\\", "D:\\" };
            string[] namen = { "Dragonica", "DragonicaNostalgia", "Dragonica Nostalgia",
                               "DragonSaga", "DragonSagaNostalgia", "Dragon Saga Nostalgia" };
            foreach (string w in wurzeln)
            {
                if (string.IsNullOrEmpty(w)) continue;
                foreach (string n in namen)
                {
                    kandidaten.Add(Path.Combine(w, n));
                    kandidaten.Add(Path.Combine(Path.Combine(w, n), "Client"));
                }
            }
            // IstClient swallows path errors, so an unusable candidate is simply passed over.
            foreach (string p in kandidaten)
                if (IstClient(p)) { _ordner = p; return; }
            // If nothing is found, a folder already saved in the ini is kept as it is, and only an
            // empty one falls back to <launcher folder>\Client as the install target.
            if (_ordner.Length == 0) _ordner = Path.Combine(_eigenerOrdner, "Client");
        }

        // ---------------- Bedienung ----------------

        [DllImport("user32.dll")] private static extern bool ReleaseCapture();
        [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr hWnd, int msg, int wParam, int lParam);

        /// <summary>
        /// Only the left button starts the move. Mouse capture is released first, then a message is
        /// sent to the form's own handle so that Windows carries out the drag.
        /// </summary>
        private void FensterZiehen(object s, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left) return;
            ReleaseCapture();
            SendMessage(Handle, 0xA1, 2, 0);
        }

        private void OrdnerWaehlenKlick(object s, EventArgs e)
        {
            // The chosen folder goes through OrdnerNormalisieren, so choosing the parent of an
            // installed Client folder also works.
            var dialog = new FolderBrowserDialog();
            dialog.Description = "Ordner wählen, in dem das Spiel liegt oder installiert werden soll";
            // Starts the dialog at the current folder only when that folder exists.
            if (Directory.Exists(_ordner)) dialog.SelectedPath = _ordner;
            if (dialog.ShowDialog(this) == DialogResult.OK)
            {
                _ordner = OrdnerNormalisieren(dialog.SelectedPath);
                _ordnerFeld.Text = _ordner;
                EinstellungenSchreiben();
                Sag("Spielordner: " + _ordner);
            }
        }

        /// <summary>
        /// Entry point of a run, used by the play button and by OnShown for /auto.
        /// </summary>
        private void SpielenKlick(object s, EventArgs e)
        {
            // Guards against a second run while one is active; the UI-thread check plus the
            // disabled buttons keep a single worker.
            if (_laeuft) return;
            _laeuft = true;
            Knoepfe(false);
            // A background thread does not keep the process alive, so closing the form ends a run
            // in progress.
            _arbeit = new Thread(Arbeiten);
            _arbeit.IsBackground = true;
            _arbeit.Start();
        }

        // ---------------- Ablauf ----------------

        private void Arbeiten()
        {
            // The worker pipeline. Any early exit calls Fertig and returns; every other path,
            // including exceptions, ends with saving the log and the final Fertig below.
            try
            {
                // Persists the folder and server before work starts, so a crash mid-run still
                // leaves the chosen settings in the ini.
                EinstellungenSchreiben();

                bool vorhanden = File.Exists(Path.Combine(_ordner, "Release\\Dragonica_Internal.exe"));
                if (!vorhanden)
                {
                    DialogResult antwort = DialogResult.No;
                    // Invoke, not BeginInvoke: the message box must run on the UI thread, and the
                    // worker needs the answer before it continues; the lambda stores it in the
                    // captured local.
                    Invoke((Action)(() =>
                        antwort = MessageBox.Show(this,
                            "In diesem Ordner wurde kein Spiel gefunden:\n\n" + _ordner +
                            "\n\nSoll das Spiel dorthin neu geladen werden? Das sind rund 2,9 GB.\n\n" +
                            "Ist das Spiel schon woanders installiert, hier auf \"Nein\" klicken und den Ordner über \"Spielordner wählen\" angeben.",
                            "Neu installieren?",
                            MessageBoxButtons.YesNo, MessageBoxIcon.Question)));
                    if (antwort != DialogResult.Yes)
                    {
                        Sag("Abgebrochen. Bitte den Spielordner wählen.");
                        Status("Kein Spielordner festgelegt.");
                        Fertig();
                        return;
                    }
                    Sag("Keine Installation gefunden - hole das Vollpaket (rund 2,9 GB).");
                    // Only reached after an explicit Yes; a failed download or extraction ends the
                    // run without touching the update step.
                    if (!Erstinstallation()) { Fertig(); return; }
                }

                // Aktualisieren returns false only when the file list cannot be fetched; failed
                // single-file downloads still return true so the game can start.
                if (!Aktualisieren()) { Fertig(); return; }

                // Config.ini is patched after the update, so a server copy just downloaded is
                // patched before the game reads it.
                ConfigSchreiben();
                VerknuepfungAnlegen();
                if (_nostart)
                {
                    Sag("Fertig. Spielstart übersprungen (/nostart).");
                    Status("Aktualisierung abgeschlossen.");
                    // Posted to the UI thread because Close and reading the log box must happen
                    // there; without /auto the window stays open after /nostart.
                    this.BeginInvoke(new Action(() => { ProtokollSichern(); if (_auto) Close(); }));
                }
                else Spielstarten();
            }
            catch (Exception e)
            {
                // Exceptions go to launcher-fehler.log with full stack and only their message to
                // the visible log.
                FehlerSchreiben("Arbeiten", e);
                Sag("FEHLER: " + e.Message);
                Status("Abgebrochen.");
            }
            // May be posted after the form was already asked to close; the try keeps a failing
            // BeginInvoke from skipping Fertig.
            try { this.BeginInvoke(new Action(ProtokollSichern)); } catch { }
            Fertig();
        }

        /// <summary>
        /// Called from the worker; the button change marshals itself through Knoepfe.
        /// </summary>
        private void Fertig()
        {
            _laeuft = false;
            Knoepfe(true);
        }

        /// <summary>
        /// Downloads the full client zip into the temp folder with live progress and extracts it.
        /// On success _ordner is normalised, saved and shown; returns false on download or
        /// extraction failure.
        /// </summary>
        private bool Erstinstallation()
        {
            // Fixed file name, so each run writes over an older zip in the temp folder.
            string zip = Path.Combine(Path.GetTempPath(), "DragonicaNostalgia-Client.zip");
            Status("Lade Vollpaket...");
            if (!DateiHolen(BasisUrl + "/vollpaket.zip", zip, true)) return false;

            Status("Entpacke...");
            Sag("Entpacke nach " + _ordner);
            Fortschritt(0);
            try
            {
                // Das Paket bringt den Ordner Client mit: ein Ordner dieses Namens wird über seinen
                // Elternordner gefüllt, jeder andere gewählte Ordner erhält Client darin
                string ziel = Directory.GetParent(_ordner) != null &&
                    string.Equals(Path.GetFileName(_ordner), "Client", StringComparison.OrdinalIgnoreCase)
                    ? Directory.GetParent(_ordner).FullName : _ordner;
                // Example: for _ordner D:\Games\Client the target is D:\Games, and the Client
                // folder in the zip lands as D:\Games\Client; for D:\Games the target stays
                // D:\Games.
                Directory.CreateDirectory(ziel);
                // This overload does not overwrite existing files; such an IOException lands in
                // the catch below and the install counts as failed.
                ZipFile.ExtractToDirectory(zip, ziel);
                // After extracting into a parent folder, this switches _ordner to its new Client
                // subfolder when the executable is found there.
                _ordner = OrdnerNormalisieren(_ordner);
                EinstellungenSchreiben();
                BeginInvoke(new Action(() => _ordnerFeld.Text = _ordner));
            }
            catch (Exception e)
            {
                Sag("Entpacken fehlgeschlagen: " + e.Message);
                return false;
            }
            // The zip is deleted only after a successful extraction.
            try { File.Delete(zip); } catch { }
            Sag("Entpackt.");
            return true;
        }

        /// <summary>
        /// Brings the client in line with the server list. Each entry is checked by size, then by
        /// SHA-256 (taken from the cache when path, size and write time are unchanged); mismatching
        /// files are downloaded. Returns false only when the list is unreachable.
        /// </summary>
        private bool Aktualisieren()
        {
            // Dateiverzeichnis vom Server holen
            Status("Hole Dateiverzeichnis...");
            string roh;
            try
            {
                using (var web = new WebClient())
                {
                    web.Encoding = Encoding.UTF8;
                    // The list is plain text: lines starting with '#' are comments that may carry
                    // version=, every other line is path TAB size TAB hash.
                    roh = web.DownloadString(BasisUrl + "/liste");
                }
            }
            catch (Exception e)
            {
                Sag("Server nicht erreichbar: " + e.Message);
                Sag("Läuft der Patch-Server auf " + _server + "? Seid ihr im selben WLAN?");
                Status("Server nicht erreichbar.");
                return false;
            }

            var verzeichnis = new List<Eintrag>();
            string version = "?";
            // Splits on '\n' and trims a trailing '\r', so both line-ending styles work.
            foreach (string rohzeile in roh.Split('\n'))
            {
                string zeile = rohzeile.TrimEnd('\r');
                if (zeile.Length == 0) continue;
                if (zeile[0] == '#')
                {
                    int v = zeile.IndexOf("version=");
                    if (v >= 0)
                    {
                        int ende = zeile.IndexOf(' ', v);
                        // Takes the text after "version=" up to the next space or line end; for "#
                        // version=1.4 build" v points at 'v', ende at the space after "1.4", and
                        // 1.4 is extracted.
                        version = ende > v ? zeile.Substring(v + 8, ende - v - 8) : zeile.Substring(v + 8);
                    }
                    continue;
                }
                string[] teile = zeile.Split('\t');
                // Lines with fewer than three tab fields are skipped; extra fields are ignored.
                if (teile.Length < 3) continue;
                var e = new Eintrag();
                e.Pfad = teile[0];
                // A size that fails to parse leaves Groesse at 0, which then makes a non-empty
                // local file count as missing.
                long.TryParse(teile[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out e.Groesse);
                e.Hash = teile[2];
                verzeichnis.Add(e);
            }
            Sag("Serverstand: Version " + version + ", " + verzeichnis.Count + " Dateien.");

            // Old cache maps path|length|ticks keys to a hash; a fresh map collects only entries
            // seen in this run, so stale keys disappear when it is saved.
            Dictionary<string, string> zwischenspeicher = CacheLesen();
            var neuerZwischenspeicher = new Dictionary<string, string>();

            Status("Prüfe lokale Dateien...");
            var fehlt = new List<Eintrag>();
            long fehltBytes = 0;
            int geprueft = 0;

            using (var sha = SHA256.Create())
            {
                foreach (Eintrag e in verzeichnis)
                {
                    geprueft++;
                    // Updates the bar once every 2000 entries, so large lists do not flood the UI
                    // thread with posts.
                    if (geprueft % 2000 == 0) Fortschritt((double)geprueft / verzeichnis.Count);

                    // Eigene Einstellungen und Ränge werden nie überschrieben
                    if (IstEigeneDatei(e.Pfad)) continue;

                    // A list path that escapes the game folder is logged and never written.
                    string ziel = ZielPfad(e.Pfad);
                    if (ziel == null)
                    {
                        Sag("Übersprungen (Pfad außerhalb des Spielordners): " + e.Pfad);
                        continue;
                    }
                    var info = new FileInfo(ziel);
                    // Missing files and size mismatches are queued without hashing, as they cannot
                    // match.
                    if (!info.Exists || info.Length != e.Groesse)
                    {
                        fehlt.Add(e);
                        fehltBytes += e.Groesse;
                        continue;
                    }
                    // Größe stimmt - Hash aus dem Zwischenspeicher nehmen, wenn Zeit und Größe gleich sind
                    string kennung = e.Pfad + "|" + info.Length + "|" + info.LastWriteTimeUtc.Ticks;
                    string hash;
                    // The key includes size and write-time ticks, so any change to the file on
                    // disk misses the cache and forces a rehash.
                    if (!zwischenspeicher.TryGetValue(kennung, out hash))
                    {
                        try
                        {
                            // One SHA256 instance serves the whole loop; hashes are uppercase hex
                            // without dashes and compared to the list case-insensitively.
                            using (FileStream f = info.OpenRead())
                                hash = BitConverter.ToString(sha.ComputeHash(f)).Replace("-", "");
                        }
                        catch { fehlt.Add(e); fehltBytes += e.Groesse; continue; }
                    }
                    // Recorded even when the hash differs from the list, so an unchanged
                    // mismatching file is not rehashed on the next run.
                    neuerZwischenspeicher[kennung] = hash;
                    if (!string.Equals(hash, e.Hash, StringComparison.OrdinalIgnoreCase))
                    {
                        fehlt.Add(e);
                        fehltBytes += e.Groesse;
                    }
                }
            }
            Fortschritt(1.0);

            // The cache is saved only on these two success paths, not when the list could not be
            // fetched.
            if (fehlt.Count == 0)
            {
                Sag("Alles aktuell, nichts zu laden.");
                CacheSchreiben(neuerZwischenspeicher);
                return true;
            }

            // Queued bytes shown in MiB, e.g. 3670016 bytes gives 3.5 MB.
            Sag(fehlt.Count + " Datei(en) zu laden, " + (fehltBytes / 1048576.0).ToString("N1") + " MB.");
            Status("Lade herunter...");

            // Counters for the summary; ladeBytes adds each queued file's listed size whether it
            // succeeded or not, so the bar reaches the end even with failures.
            int erledigt = 0, fehlgeschlagen = 0;
            long ladeBytes = 0;

            using (var web = new WebClient())
            {
                foreach (Eintrag e in fehlt)
                {
                    string ziel = ZielPfad(e.Pfad);
                    if (ziel == null) continue;
                    // Downloading into a side file keeps the existing target intact until the new
                    // content has passed its hash check.
                    string teil = ziel + ".teil";
                    try
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(ziel));
                        // Each path segment is escaped separately so '/' stays a separator while
                        // spaces and other special characters are encoded.
                        string url = BasisUrl + "/datei/" + PfadKodieren(e.Pfad);
                        web.DownloadFile(url, teil);

                        string hash;
                        using (var sha = SHA256.Create())
                        using (FileStream f = File.OpenRead(teil))
                            hash = BitConverter.ToString(sha.ComputeHash(f)).Replace("-", "");
                        // A mismatch is thrown and counted as a failure; the side file is then
                        // removed in finally and the old file stays.
                        if (!string.Equals(hash, e.Hash, StringComparison.OrdinalIgnoreCase))
                            throw new Exception("Pruefsumme weicht ab");

                        // File.Move does not overwrite, so the old target is deleted first.
                        if (File.Exists(ziel)) File.Delete(ziel);
                        File.Move(teil, ziel);
                        erledigt++;
                    }
                    catch (Exception e2)
                    {
                        fehlgeschlagen++;
                        // Only the first ten failures are logged one by one; the total appears in
                        // the summary.
                        if (fehlgeschlagen <= 10) Sag("Fehlgeschlagen: " + e.Pfad + " (" + e2.Message + ")");
                    }
                    finally
                    {
                        // Runs on every path: after a successful move the side file is already
                        // gone, after a failure the partial file is removed.
                        try { if (File.Exists(teil)) File.Delete(teil); } catch { }
                    }
                    ladeBytes += e.Groesse;
                    // Math.Max avoids division by zero when every queued file has a listed size of
                    // 0.
                    Fortschritt((double)ladeBytes / Math.Max(1, fehltBytes));
                    // The counter refreshes whenever completed downloads are a multiple of 25,
                    // which also holds while it is still 0.
                    if (erledigt % 25 == 0) Status("Lade herunter... " + erledigt + " / " + fehlt.Count);
                }
            }

            Sag("Geladen: " + erledigt + ", fehlgeschlagen: " + fehlgeschlagen + ".");
            // Downloaded files are not in the new cache, so the next run hashes them once and then
            // caches them.
            CacheSchreiben(neuerZwischenspeicher);
            if (fehlgeschlagen > 0) Sag("Einige Dateien fehlen noch - Launcher erneut ausführen.");
            return true;
        }

        // Diese Dateien sind auf dem Server verändert, dürfen lokal aber nie überschrieben werden
        private static bool IstEigeneDatei(string p)
        {
            // Matching is case-insensitive and works on either separator, e.g.
            // "Release\Config.XML" becomes "release/config.xml" and is skipped.
            string k = p.Replace('\\', '/').ToLowerInvariant();
            if (k == "release/config.xml") return true;   // Auflösung, Grafikeinstellungen
            if (k == "release/rank.dat") return true;     // Rangliste
            if (k.StartsWith("shader/generated/")) return true;
            if (k.EndsWith(".log")) return true;
            return false;
        }

        // Liefert den vollen Pfad im Spielordner oder null, wenn er aus dem Ordner hinausführt
        private string ZielPfad(string relativ)
        {
            try
            {
                // Base is the full folder path with exactly one trailing separator; an empty
                // folder resolves relative to the current directory.
                string basis = Path.GetFullPath(_ordner.Length == 0 ? "." : _ordner).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
                string ziel = Path.GetFullPath(Path.Combine(basis, relativ.Replace('/', '\\')));
                // Example: base C:\Games\Client\ with "Release/a.dll" gives
                // C:\Games\Client\Release\a.dll and is returned; "../b.txt" resolves to
                // C:\Games\b.txt, fails the prefix test and gives null. Path errors also give
                // null.
                return ziel.StartsWith(basis, StringComparison.OrdinalIgnoreCase) ? ziel : null;
            }
            catch { return null; }
        }

        private static string PfadKodieren(string p)
        {
            // Splits on '/' only, so the server paths are expected to use forward slashes.
            string[] teile = p.Split('/');
            for (int i = 0; i < teile.Length; i++)
                teile[i] = Uri.EscapeDataString(teile[i]);
            return string.Join("/", teile);
        }

        // ---------------- Zwischenspeicher ----------------

        private Dictionary<string, string> CacheLesen()
        {
            // Reads tab-separated key/hash lines; a missing or unreadable file yields an empty
            // map, so every file is hashed again.
            var d = new Dictionary<string, string>();
            if (!File.Exists(_zwischenspeicher)) return d;
            try
            {
                foreach (string zeile in File.ReadAllLines(_zwischenspeicher))
                {
                    // The last tab separates key and hash, so a tab inside the path part of the
                    // key cannot break the split; duplicate keys keep the later line.
                    int tab = zeile.LastIndexOf('\t');
                    if (tab > 0) d[zeile.Substring(0, tab)] = zeile.Substring(tab + 1);
                }
            }
            catch { }
            return d;
        }

        /// <summary>
        /// Writes the map back in the format CacheLesen reads; failures are ignored, losing only
        /// the speed-up.
        /// </summary>
        private void CacheSchreiben(Dictionary<string, string> d)
        {
            try
            {
                var sb = new StringBuilder();
                foreach (KeyValuePair<string, string> e in d)
                    sb.Append(e.Key).Append('\t').Append(e.Value).Append('\n');
                File.WriteAllText(_zwischenspeicher, sb.ToString(), Encoding.UTF8);
            }
            catch { }
        }

        private bool DateiHolen(string url, string ziel, bool mitFortschritt)
        {
            try
            {
                // Streams a URL to a file in chunks, optionally reporting progress; returns false
                // and logs on any failure.
                HttpWebRequest anfrage = (HttpWebRequest)WebRequest.Create(url);
                // 30000 ms limit for the request in milliseconds.
                anfrage.Timeout = 30000;
                using (HttpWebResponse antwort = (HttpWebResponse)anfrage.GetResponse())
                using (Stream quelle = antwort.GetResponseStream())
                using (FileStream datei = File.Create(ziel))
                {
                    long gesamt = antwort.ContentLength;
                    // 256 KiB buffer per read.
                    byte[] puffer = new byte[262144];
                    long erhalten = 0;
                    DateTime letztes = DateTime.MinValue;
                    int n;
                    // Read returns 0 only at the end of the stream, which ends the loop.
                    while ((n = quelle.Read(puffer, 0, puffer.Length)) > 0)
                    {
                        datei.Write(puffer, 0, n);
                        erhalten += n;
                        if (mitFortschritt && gesamt > 0)
                        {
                            Fortschritt((double)erhalten / gesamt);
                            // The bar moves on every chunk, but the MB text is refreshed at most
                            // once per second; letztes starts at MinValue so the first chunk
                            // updates it at once.
                            if ((DateTime.Now - letztes).TotalSeconds >= 1)
                            {
                                letztes = DateTime.Now;
                                Status(string.Format("Lade Vollpaket... {0:N0} / {1:N0} MB",
                                    erhalten / 1048576L, gesamt / 1048576L));
                            }
                        }
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                Sag("Download fehlgeschlagen: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Points the client's Config.ini at the configured server, editing lines in place. Only
        /// existing keys are changed and nothing is added; a missing file is left alone.
        /// </summary>
        private void ConfigSchreiben()
        {
            string datei = Path.Combine(_ordner, "Config.ini");
            if (!File.Exists(datei)) return;
            try
            {
                string[] zeilen = File.ReadAllLines(datei);
                bool geaendert = false;
                bool imServer = false;
                // Port 8080 is fixed here and not taken from the ini.
                string basis = "http://" + _server + ":8080";
                for (int i = 0; i < zeilen.Length; i++)
                {
                    string z = zeilen[i].Trim();
                    // Any line starting with '[' opens a section; only [SERVER] (any case) sets
                    // the flag, and every other header clears it.
                    if (z.StartsWith("[")) imServer = z.Equals("[SERVER]", StringComparison.OrdinalIgnoreCase);
                    string neu = null;
                    if (imServer)
                    {
                        // Inside [SERVER], lines beginning with IP or PORT that contain '=' are
                        // replaced with the current server and game port.
                        if (z.StartsWith("IP", StringComparison.OrdinalIgnoreCase) && z.Contains("=")) neu = "IP = " + _server;
                        else if (z.StartsWith("PORT", StringComparison.OrdinalIgnoreCase) && z.Contains("=")) neu = "PORT = " + _spielPort;
                        else if (z.StartsWith("RANK_URL", StringComparison.OrdinalIgnoreCase))
                            neu = "RANK_URL = " + basis + "/XmlRanking.asp?Type=%d&Class=%d&RealmNo=%d";
                    }
                    // CashChargeURL is rewritten in every section, not only in [SERVER].
                    if (z.StartsWith("CashChargeURL", StringComparison.OrdinalIgnoreCase))
                        neu = "CashChargeURL = " + basis + "/cash";
                    // A line is written back only when its trimmed text differs, so an already
                    // correct file is not rewritten.
                    if (neu != null && !string.Equals(zeilen[i].Trim(), neu, StringComparison.Ordinal))
                    {
                        zeilen[i] = neu;
                        geaendert = true;
                    }
                }
                if (geaendert)
                {
                    // Written to a side file first and moved into place only after the size check,
                    // so a failed write leaves the original intact.
                    string neueDatei = datei + ".neu";
                    File.WriteAllLines(neueDatei, zeilen);
                    // Eine kleine Datei wäre ein Hinweis auf einen Fehlschlag - nicht übernehmen
                    if (new FileInfo(neueDatei).Length < 100) throw new Exception("Neue Config.ini waere verdaechtig klein - verworfen.");
                    // File.Move does not overwrite, so the original is deleted before the side
                    // file takes its name.
                    File.Delete(datei);
                    File.Move(neueDatei, datei);
                    Sag("Config.ini angepasst: IP " + _server + ", Port " + _spielPort);
                }
            }
            catch (Exception e) { Sag("Config.ini nicht anpassbar: " + e.Message); }
        }

        private void Spielstarten()
        {
            // The working directory is set to the Release folder, so the game resolves relative
            // files from there.
            string exe = Path.Combine(_ordner, "Release\\Dragonica_Internal.exe");
            if (!File.Exists(exe))
            {
                Sag("Spieldatei nicht gefunden: " + exe);
                Status("Spiel nicht gefunden.");
                return;
            }
            Status("Starte das Spiel...");
            Sag("Starte " + exe);
            try
            {
                Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = Path.GetDirectoryName(exe) });
                // The worker waits 2.5 seconds after the start before the form saves the log and
                // closes.
                Thread.Sleep(2500);
                this.BeginInvoke(new Action(() => { ProtokollSichern(); Close(); }));
            }
            catch (Exception e)
            {
                Sag("Start fehlgeschlagen: " + e.Message);
                Sag("Fehlt eine DLL, das Visual C++ 2005 Redistributable nachinstallieren.");
                Status("Start fehlgeschlagen.");
            }
        }

        private void NotizenLaden()
        {
            // Fire-and-forget background fetch; every failure is swallowed, leaving the title,
            // version label and notes as they were.
            new Thread(delegate ()
            {
                try
                {
                    string roh;
                    using (var web = new WebClient())
                    {
                        web.Encoding = Encoding.UTF8;
                        roh = web.DownloadString(BasisUrl + "/spielversion");
                    }
                    // First line is the version and every following line is note text.
                    string[] zeilen = roh.Replace("\r", "").Split('\n');
                    if (zeilen.Length == 0) return;
                    string version = zeilen[0].Trim();
                    var sb = new StringBuilder();
                    for (int i = 1; i < zeilen.Length; i++)
                    {
                        if (sb.Length > 0) sb.Append(Environment.NewLine);
                        sb.Append(zeilen[i]);
                    }
                    // Controls are changed on the UI thread; an empty version line leaves the
                    // title and label untouched.
                    this.BeginInvoke(new Action(() =>
                    {
                        if (version.Length > 0)
                        {
                            this.Text = "Dragonica Nostalgia  –  Version " + version;
                            _versionZeile.Text = "Version " + version;
                        }
                        _notizen.Text = sb.ToString().Trim();
                    }));
                }
                catch { }
            }) { IsBackground = true }.Start();
        }

        // ---------------- Verknüpfung ----------------

        private void VerknuepfungAnlegen()
        {
            try
            {
                // Nur ein Mal ablegen - danach liegen lassen, damit sie gelöscht
                // werden kann, ohne dass bei jedem Start eine neue erscheint
                string vermerk = Path.Combine(_eigenerOrdner, "launcher-verknuepfung.txt");
                // The marker file in the launcher folder means the shortcut is handled; while it
                // exists, nothing is created again.
                if (File.Exists(vermerk)) return;
                string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                // No usable desktop folder means no shortcut and no marker, so a later run tries
                // again.
                if (string.IsNullOrEmpty(desktop) || !Directory.Exists(desktop)) return;
                string verknuepfung = Path.Combine(desktop, "Dragonica Nostalgia.lnk");
                // An existing shortcut with the same name is kept, but the marker is still written
                // below.
                if (!File.Exists(verknuepfung))
                {
                    // Bewusst spät aufgelöst: Die Verknüpfung wird nur benutzt, wenn man sie
                    // wirklich anlegen lässt - sonst entsteht keine Abhängigkeit von der Scripting-Schnittstelle
                    Type typ = Type.GetTypeFromProgID("WScript.Shell");
                    // The COM class is looked up by ProgID at run time; if it is not registered,
                    // the method returns without a marker.
                    if (typ == null) return;
                    object shell = Activator.CreateInstance(typ);
                    object link = typ.InvokeMember("CreateShortcut",
                        System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { verknuepfung });
                    Type t = link.GetType();
                    t.InvokeMember("TargetPath", System.Reflection.BindingFlags.SetProperty, null, link,
                        new object[] { Application.ExecutablePath });
                    // The shortcut passes /auto, so starting from the desktop updates and launches
                    // without a click.
                    t.InvokeMember("Arguments", System.Reflection.BindingFlags.SetProperty, null, link,
                        new object[] { "/auto" });
                    t.InvokeMember("WorkingDirectory", System.Reflection.BindingFlags.SetProperty, null, link,
                        new object[] { _eigenerOrdner });
                    t.InvokeMember("IconLocation", System.Reflection.BindingFlags.SetProperty, null, link,
                        new object[] { Application.ExecutablePath + ",0" });
                    t.InvokeMember("Description", System.Reflection.BindingFlags.SetProperty, null, link,
                        new object[] { "Dragonica Nostalgia starten" });
                    t.InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, link, null);
                    Sag("Verknüpfung auf dem Desktop angelegt: Dragonica Nostalgia");
                }
                // Written only after success or when the shortcut already existed; exceptions land
                // in the catch and skip it.
                File.WriteAllText(vermerk,
                    "Diese Datei merkt sich, dass die Desktop-Verknüpfung einmal" + Environment.NewLine +
                    "angelegt wurde. Löschen, wenn sie neu erstellt werden soll." + Environment.NewLine);
            }
            catch (Exception e)
            {
                Sag("Verknüpfung nicht angelegt: " + e.Message);
            }
        }

        /// <summary>
        /// Runs once the window is visible, so message boxes have an owner and the log can be seen.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Must come before the update check, because a new self-update would again create the
            // .alt file.
            AufraeumenNachSelbstUpdate();
            NotizenLaden();
            // If a new launcher was started, this instance is closing and must not start a run.
            if (SelbstUpdatePruefen()) return;
            // Passing null as sender is fine because SpielenKlick does not use its arguments.
            if (_auto) SpielenKlick(null, EventArgs.Empty);
        }

        // ------------- Selbstaktualisierung des Launchers -------------

        private string AltDatei { get { return Application.ExecutablePath + ".alt"; } }

        /// <summary>
        /// After a self-update the old executable was renamed to .alt; the restarted process
        /// deletes it here once the old one has exited. If it is still locked, the next start tries
        /// again.
        /// </summary>
        private void AufraeumenNachSelbstUpdate()
        {
            try { if (File.Exists(AltDatei)) File.Delete(AltDatei); }
            catch { }
        }

        /// <summary>
        /// Same hex format as the update checks: uppercase, no dashes; errors are passed to the
        /// caller.
        /// </summary>
        private static string DateiPruefsumme(string pfad)
        {
            using (var sha = SHA256.Create())
            using (FileStream f = File.OpenRead(pfad))
                return BitConverter.ToString(sha.ComputeHash(f)).Replace("-", "");
        }

        // Prüft /launcher-version; bei neuer Fassung wird die Datei geholt und das Programm
        // neu gestartet. Gibt true zurück, wenn ein Neustart passiert - dann hier aufhören.
        private bool SelbstUpdatePruefen()
        {
            // Runs on the UI thread from OnShown, so Sag and Status write directly and the window
            // waits while files download.
            string url = BasisUrl + "/launcher-version";
            string hash, stand;
            try
            {
                string roh;
                using (var web = new WebClient()) { web.Encoding = Encoding.UTF8; roh = web.DownloadString(url); }
                // Expected reply is hash TAB build text; without a tab the build text is empty.
                string[] teile = roh.Trim().Split('\t');
                hash = teile[0];
                stand = teile.Length > 1 ? teile[1] : "";
            }
            catch
            {
                // Server nicht erreichbar: mit der vorhandenen Fassung weitermachen
                return false;
            }

            string eigen;
            // If the own file cannot be read, updating is skipped rather than risked.
            try { eigen = DateiPruefsumme(Application.ExecutablePath); }
            catch { return false; }

            // The check is by content only: any hash difference, newer or older, counts as a new
            // version.
            if (string.Equals(eigen, hash, StringComparison.OrdinalIgnoreCase))
            {
                Sag("Launcher ist aktuell.");
                return false;
            }

            Sag("Neue Launcher-Fassung auf dem Server (Stand " + stand + ").");

            // /auto accepts without asking, so a desktop start updates silently.
            DialogResult antwort = _auto
                ? DialogResult.Yes
                : MessageBox.Show(this,
                    "Es gibt eine neue Fassung des Launchers.\n\nStand auf dem Server: " + stand +
                    "\n\nJetzt aktualisieren? Das dauert wenige Sekunden, danach startet der Launcher neu.",
                    "Aktualisierung verfügbar", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (antwort != DialogResult.Yes)
            {
                Sag("Aktualisierung übersprungen - es wird mit der alten Fassung weitergearbeitet.");
                return false;
            }

            // Downloaded beside the executable so both renames stay on the same drive.
            string neueDatei = Application.ExecutablePath + ".neu";
            try
            {
                Status("Lade neue Launcher-Fassung...");
                using (var web = new WebClient())
                    web.DownloadFile(BasisUrl + "/launcher.exe", neueDatei);

                // The file is swapped in only when its hash equals the one announced by the
                // server.
                if (!string.Equals(DateiPruefsumme(neueDatei), hash, StringComparison.OrdinalIgnoreCase))
                    throw new Exception("Prüfsumme der heruntergeladenen Datei stimmt nicht");

                // Windows erlaubt nicht, die laufende Datei zu überschreiben -
                // umbenennen funktioniert, das Löschen später
                if (File.Exists(AltDatei)) File.Delete(AltDatei);
                // Renames the running executable to .alt, then moves the new file into its place;
                // if the second move fails, the catch below moves .alt back.
                File.Move(Application.ExecutablePath, AltDatei);
                File.Move(neueDatei, Application.ExecutablePath);

                // Restarts with the original arguments joined by spaces, so /auto and /nostart
                // carry over to the new process.
                Process.Start(new ProcessStartInfo(Application.ExecutablePath)
                {
                    WorkingDirectory = _eigenerOrdner,
                    Arguments = string.Join(" ", _startArgumente)
                });
                // Closing here and returning true makes OnShown stop before it could start a run.
                Close();
                return true;
            }
            catch (Exception e)
            {
                Sag("Aktualisierung fehlgeschlagen: " + e.Message);
                Sag("Es wird mit der bisherigen Fassung weitergearbeitet.");
                try { if (File.Exists(neueDatei)) File.Delete(neueDatei); } catch { }
                // Falls der Tausch zur Hälfte erfolgt ist, alte Fassung wiederherstellen
                try
                {
                    // Restores only when the executable path is empty and the backup exists, so a
                    // finished swap is never undone.
                    if (!File.Exists(Application.ExecutablePath) && File.Exists(AltDatei))
                        File.Move(AltDatei, Application.ExecutablePath);
                }
                catch { }
                Status("Bereit.");
                return false;
            }
        }

        /// <summary>
        /// Overwrites launcher.log with the whole visible log each time; it reads a control, so
        /// callers post it to the UI thread.
        /// </summary>
        private void ProtokollSichern()
        {
            try { File.WriteAllText(Path.Combine(_eigenerOrdner, "launcher.log"), _protokoll.Text, Encoding.UTF8); }
            catch { }
        }

        /// <summary>
        /// Static and needs no form, so the exception handlers in Main can call it even when
        /// constructing the form fails; it appends, so earlier errors are kept.
        /// </summary>
        private static void FehlerSchreiben(string woher, Exception ex)
        {
            try
            {
                string ordner = Path.GetDirectoryName(Application.ExecutablePath);
                File.AppendAllText(Path.Combine(ordner, "launcher-fehler.log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + woher + Environment.NewLine +
                    (ex == null ? "(unbekannt)" : ex.ToString()) + Environment.NewLine + Environment.NewLine, Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>
        /// Kept for the restart after a self-update.
        /// </summary>
        private static string[] _startArgumente = new string[0];

        /// <summary>
        /// The STA thread is needed for the folder dialog, message boxes and the COM shortcut call.
        /// </summary>
        [STAThread]
        private static void Main(string[] args)
        {
            // Flags are set before the form is created, so the constructor and OnShown already see
            // them.
            _startArgumente = args;
            foreach (string a in args)
            {
                // Leading '-' and '/' are stripped and case ignored, so /auto, -AUTO and --auto
                // all match; unknown arguments are ignored but still passed on at a restart.
                string kurz = a.TrimStart('-', '/').ToLowerInvariant();
                if (kurz == "auto") _auto = true;
                else if (kurz == "nostart") _nostart = true;
            }

            // Fehler nie stillschweigend verschlucken - sie landen in launcher-fehler.log
            AppDomain.CurrentDomain.UnhandledException += delegate (object s, UnhandledExceptionEventArgs e)
            { FehlerSchreiben("UnhandledException", e.ExceptionObject as Exception); };
            // Catches exceptions thrown in UI event handlers, logs them and shows a message
            // instead of ending the process.
            Application.ThreadException += delegate (object s, ThreadExceptionEventArgs e)
            {
                FehlerSchreiben("ThreadException", e.Exception);
                MessageBox.Show("Fehler: " + e.Exception.Message, "Dragonica Nostalgia", MessageBoxButtons.OK, MessageBoxIcon.Error);
            };

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Raises the number of parallel HTTP connections per host to 8, since the notes thread
            // and the update can request at the same time.
            ServicePointManager.DefaultConnectionLimit = 8;
            // Errors from constructing or running the form are logged and then rethrown.
            try { Application.Run(new Launcher()); }
            catch (Exception e) { FehlerSchreiben("Application.Run", e); throw; }
        }
    }
}
