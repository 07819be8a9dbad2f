/*
 * A borderless window that drives either a fresh install or an update of the game through an
 * Updater. The constructor stacks controls with a running y offset and picks the control set by
 * Mode, while OnLoad fills the update texts from the prepared remote manifest. MainClicked
 * validates the target and starts Work on a background thread. In Install mode Work downloads the
 * manifest and calls Compare, then Run reports progress back through BeginInvoke. The busy,
 * finished and running fields, shared by the UI thread, the worker and OnClosing, block double
 * starts, ask before cancelling, and turn the main button into a close or play button at the end.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace PelneTor
{
    internal sealed class MainForm : Form
    {
        public enum Mode { Install, Update }
        private readonly Mode mode;
        /// <summary>
        /// selfDir is the program's own folder: the target in Update mode, and the source of
        /// update-url.txt in Install mode. baseUrl is only used to build a new Updater in Install
        /// mode.
        /// </summary>
        private readonly string selfDir, baseUrl;

        // Update: bereits vorab geladenes/berechnetes Update (vom Start-Check).
        // Install: das geladene Server-Manifest.
        public Updater Prepared;
        private Updater running;   // das aktuell laufende Update – zum Abbrechen
        /// <summary>
        /// busy is true from the click until the worker reports back on the UI thread. finished is
        /// set in Done, so the next main click closes the window.
        /// </summary>
        private bool finished, busy;

        /// <summary>
        /// card is the client area inset by 10 pixels. left and width describe the column inside
        /// it, inset 24 pixels more. For a 440-pixel install window, the card is 420 wide, left is
        /// 34 and width is 372.
        /// </summary>
        private readonly Rectangle card;
        private readonly int left;
        private readonly int width;

        // WM_NCLBUTTONDOWN + HTCAPTION: Fenster ohne Rahmen per Ziehen verschieben
        [DllImport("user32.dll")] private static extern bool ReleaseCapture();
        [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr h, int msg, IntPtr w, IntPtr l);

        private readonly Label caption = new Label();
        private readonly Label title = new Label();
        private readonly Label info = new Label();
        private readonly Label notes = new Label();
        private readonly Label dirLabel = new Label();
        private readonly Label status = new Label();
        private readonly FlatBar bar = new FlatBar();
        private readonly FlatField dirField = new FlatField();
        private readonly FlatButton browse = new FlatButton(FlatButton.Kind.Field);
        private readonly FlatCheck desktop = new FlatCheck();
        private readonly FlatCheck startMenu = new FlatCheck();
        private readonly FlatButton main = new FlatButton(FlatButton.Kind.Main);
        private readonly FlatButton close = new FlatButton(FlatButton.Kind.Close);

        public MainForm(Mode mode, string selfDir, string baseUrl, string installTo)
        {
            this.mode = mode;
            this.selfDir = selfDir;
            this.baseUrl = baseUrl;
            bool inst = mode == Mode.Install;
            Text = inst ? "Brick-Force Remastered Setup" : "Brick-Force Remastered";
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = true;
            ClientSize = inst ? new Size(440, 300) : new Size(380, 272);
            Font = Theme.Ui(9f);
            BackColor = Theme.Back;
            ForeColor = Theme.Text;
            KeyPreview = true;
            DoubleBuffered = true;
            // If the icon cannot be taken from the executable, the form keeps its default icon.
            try { Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            card = new Rectangle(10, 10, ClientSize.Width - 20, ClientSize.Height - 20);
            left = card.X + 24;
            width = card.Width - 48;

            // Kopfzeile: Überschrift links, Schließen rechts
            close.SetBounds(card.Right - 34, card.Y + 8, 26, 26);
            close.BackColor = Theme.Card;
            close.Click += delegate { Close(); };

            // y advances past each row, so inserting a row shifts everything below it.
            int y = card.Y + 22;
            AddLabel(caption, y, 16, Theme.Ui(8f, FontStyle.Bold), Theme.Orange);
            caption.Text = inst ? "SETUP" : "NEUE VERSION";
            y += 16;
            AddLabel(title, y, 32, Theme.Bold(inst ? 16f : 15f), Theme.Text);
            title.Text = inst ? "Brick-Force Remastered" : "Update verfügbar";
            // A 36 by 2 orange bar sits just under the title.
            var accent = new Panel { Bounds = new Rectangle(left + 2, y + 34, 36, 2), BackColor = Theme.Orange };
            Controls.Add(accent);
            y += 46;

            if (inst)
            {
                AddLabel(dirLabel, y, 18, Theme.Ui(8.5f), Theme.Muted);
                dirLabel.Text = "Installationsordner";
                y += 20;
                // The field leaves 42 pixels: 36 for the browse button and a 6-pixel gap.
                dirField.SetBounds(left, y, width - 42, 30);
                // With no folder passed in, Setup.DefaultDir supplies the starting path.
                dirField.Box.Text = installTo ?? Setup.DefaultDir();
                browse.SetBounds(left + width - 36, y, 36, 30);
                browse.Text = "…";
                browse.Click += delegate { PickFolder(); };
                y += 40;
                desktop.SetBounds(left, y, 206, 22);
                desktop.Text = "Verknüpfung auf dem Desktop";
                desktop.BackColor = Theme.Card;
                // The second check box starts 8 pixels after the 206-pixel first one and takes the
                // rest of the width.
                startMenu.SetBounds(left + 214, y, width - 214, 22);
                startMenu.Text = "Eintrag im Startmenü";
                startMenu.BackColor = Theme.Card;
                Controls.AddRange(new Control[] { dirField, browse, desktop, startMenu });
                y += 32;
                main.Text = "INSTALLIEREN";
            }
            else
            {
                AddLabel(info, y, 34, Theme.Ui(9f), Theme.Text);
                y += 36;
                AddLabel(notes, y, 44, Theme.Ui(8.5f), Theme.Muted);
                notes.AutoEllipsis = true;
                y += 46;
                main.Text = "UPDATE LADEN";
            }

            AddLabel(status, y, 18, Theme.Ui(8.5f), Theme.Muted);
            y += 20;
            bar.SetBounds(left, y, width, 5);
            y += 14;

            main.SetBounds(left, y, width, 36);
            main.Click += delegate { MainClicked(); };
            // As AcceptButton, main is clicked by Enter through PerformClick, which does nothing
            // while it is disabled.
            AcceptButton = main;
            Controls.AddRange(new Control[] { bar, main, close });
            FormClosing += OnClosing;
            // KeyPreview lets the form see Escape even when a child control has focus.
            KeyDown += delegate(object s, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Escape) Close();
            };
            MouseDown += DragWindow;
            // Shown runs after OnLoad has filled the texts. Clearing the selection stops the
            // folder path from appearing highlighted, and in Auto mode the run starts with no user
            // input.
            Shown += delegate
            {
                main.Focus();
                dirField.Box.Select(0, 0);
                if (mode == Mode.Update && Prepared != null)
                    status.Text = "Download: " + Program.Mb(Prepared.NeededBytes) + " (" + Prepared.Needed.Count + (Prepared.Needed.Count == 1 ? " Datei)" : " Dateien)");
                if (Program.Auto) MainClicked();
            };
        }

        /// <summary>Label einheitlich einrichten: Transparenz tötet AutoEllipsis.</summary>
        private void AddLabel(Label l, int y, int h, Font f, Color c)
        {
            // All labels share the inner column and the card colour, and they forward mouse-down
            // for dragging.
            l.SetBounds(left, y, width, h);
            l.Font = f;
            l.ForeColor = c;
            l.BackColor = Theme.Card;
            l.AutoEllipsis = true;
            l.UseMnemonic = false;     // "&" im Text bleibt ein Zeichen
            l.MouseDown += DragWindow;   // so kann man am Text ziehen
            Controls.Add(l);
        }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                cp.ClassStyle |= 0x20000;   // CS_DROPSHADOW – den Schatten schon bei der Fensteranlage
                cp.Style |= 0x00020000;      // WS_MINIMIZEBOX – über die Taskleiste minimierbar
                return cp;
            }
        }

        private void DragWindow(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left) return;
            // Capture is released first so that the caption-hit message can start the system's
            // window move.
            ReleaseCapture();
            SendMessage(Handle, 0xA1, (IntPtr)2, IntPtr.Zero);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            using (Pen border = new Pen(Theme.Line)) g.DrawRectangle(border, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
            using (SolidBrush cardFill = new SolidBrush(Theme.Card)) g.FillRectangle(cardFill, card);
            // Orange Eckmarken um die Karte
            using (SolidBrush o = new SolidBrush(Theme.Orange))
            {
                // The corner marks sit on the card inflated by 4 pixels. Each corner gets one
                // horizontal and one vertical 16 by 2 bar forming an L.
                Rectangle r = Rectangle.Inflate(card, 4, 4);
                int s = 16, t = 2;
                g.FillRectangle(o, r.Left, r.Top, s, t);
                g.FillRectangle(o, r.Left, r.Top, t, s);
                g.FillRectangle(o, r.Right - s, r.Top, s, t);
                g.FillRectangle(o, r.Right - t, r.Top, t, s);
                g.FillRectangle(o, r.Left, r.Bottom - t, s, t);
                g.FillRectangle(o, r.Left, r.Bottom - s, t, s);
                g.FillRectangle(o, r.Right - s, r.Bottom - t, s, t);
                g.FillRectangle(o, r.Right - t, r.Bottom - s, t, s);
            }
        }

        private Manifest PreparedRemote()
        {
            // With no prepared Updater the result is null, which OnLoad shows as "?" and empty
            // notes.
            return Prepared == null ? null : Prepared.Remote;
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            if (mode == Mode.Update)
            {
                Manifest local = Manifest.LoadLocal(selfDir);
                Manifest remote = PreparedRemote();
                string newVersion = remote != null ? remote.DisplayVersion : "?";
                string stamp = remote != null ? remote.ReleaseStamp : "";
                // For example: "Version 1.2 vom <stamp> ist da (installiert: 1.1). Nach dem Update
                // startet das Spiel." The date part and the installed part are dropped when
                // unknown.
                info.Text = "Version " + newVersion + (stamp.Length > 0 ? " vom " + stamp : "") + " ist da" + (local != null ? " (installiert: " + local.DisplayVersion + ")" : "") + ". Nach dem Update startet das Spiel.";
                notes.Text = remote != null ? remote.ReleaseNotes : "";
            }
        }

        private void PickFolder()
        {
            using (FolderBrowserDialog d = new FolderBrowserDialog())
            {
                d.Description = "Wo soll Brick-Force Remastered installiert werden?";
                if (d.ShowDialog(this) != DialogResult.OK) return;
                // The trailing backslash is trimmed so GetFileName returns the last folder name.
                // Choosing D:\Games yields D:\Games\Brick-Force Remastered.
                string p = d.SelectedPath;
                // keinen Ordner verschachteln: wählt man schon "...\Brick-Force Remastered", bleibt der Pfad so
                if (System.IO.Path.GetFileName(p.TrimEnd('\\')).Equals("Brick-Force Remastered", StringComparison.OrdinalIgnoreCase))
                    dirField.Box.Text = p;
                else
                    dirField.Box.Text = System.IO.Path.Combine(p, "Brick-Force Remastered");
            }
        }

        /// <summary>Während des Downloads erst nachfragen; bei Bestätigung wird das laufende
        /// Update abgebrochen. Nach "Fertig" ohne Nachfrage.</summary>
        private void OnClosing(object sender, FormClosingEventArgs e)
        {
            // With no run in progress, the window closes without asking.
            if (!busy || running == null) return;
            // Answering No sets e.Cancel and keeps both the window and the download going.
            if (MessageBox.Show(this, "Download abbrechen? Bereits geladene Dateien bleiben für den nächsten Versuch.", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) { e.Cancel = true; return; }
            // Only a flag on the Updater is set. The window still closes now, so the worker may
            // later find it disposed.
            running.Cancel = true;
        }

        private void SetInputs(bool on)
        {
            // The path field is made read-only rather than disabled, so it keeps its colours
            // during the run.
            dirField.Box.ReadOnly = !on;
            browse.Enabled = desktop.Enabled = startMenu.Enabled = on;
        }

        private void MainClicked()
        {
            // A second click, or Enter, while the worker runs is ignored.
            if (busy) return;
            // After a successful run the main button only closes the window.
            if (finished) { Close(); return; }

            string dir;
            Updater up;
            if (mode == Mode.Install)
            {
                // GetFullPath throws on malformed paths, and that is reported as an invalid
                // folder.
                try { dir = System.IO.Path.GetFullPath(dirField.Box.Text.Trim()); }
                catch { MessageBox.Show(this, "Ungültiger Ordner.", Text); return; }
                // A drive root is rejected: for "D:\", both sides trim to "D:" and match.
                if (string.Equals(dir.TrimEnd('\\'), System.IO.Path.GetPathRoot(dir).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                { MessageBox.Show(this, "Bitte einen Unterordner wählen, nicht ein ganzes Laufwerk.", Text); return; }
                // Schon mal installiert? Dann stört ein nicht-leerer Ordner nicht
                if (!System.IO.File.Exists(System.IO.Path.Combine(dir, "syrorio-installed.txt"))
                    && System.IO.Directory.Exists(dir) && System.IO.Directory.GetFileSystemEntries(dir).Length > 0
                    && MessageBox.Show(this, "Der Ordner ist nicht leer:\n" + dir + "\n\nTrotzdem dorthin installieren?", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                { return; }
                // Each install attempt builds a fresh Updater, so a retry after an error starts
                // from a new object.
                up = new Updater(dir, baseUrl);
            }
            else
            {
                dir = selfDir;
                up = Prepared;
            }
            // The run is refused while the game process is running.
            if (up.GameRunning())
            {
                MessageBox.Show(this, "Das Spiel läuft noch. Bitte zuerst schließen.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            running = up;
            busy = true;
            main.Enabled = false;
            SetInputs(false);
            // Check box states are read here on the UI thread, so the worker never touches
            // controls. They only matter in Install mode.
            bool wantDesktop = desktop.Checked, wantStart = startMenu.Checked;
            // A background thread does not keep the process alive after the window closes.
            new Thread(delegate() { Work(up, dir, wantDesktop, wantStart); }) { IsBackground = true }.Start();
        }

        private void Work(Updater up, string dir, bool wantDesktop, bool wantStart)
        {
            try
            {
                if (mode == Mode.Install)
                {
                    Ui("Verbinde mit dem Server …", 0);
                    // The target folder is created before the manifest download.
                    System.IO.Directory.CreateDirectory(dir);
                    up.Remote = Manifest.Download(up.BaseUrl);
                    string src = System.IO.Path.Combine(selfDir, "update-url.txt");
                    // update-url.txt is copied, overwriting any older copy, unless the install
                    // target is the program's own folder.
                    if (System.IO.File.Exists(src) && !string.Equals(selfDir, dir, StringComparison.OrdinalIgnoreCase))
                        System.IO.File.Copy(src, System.IO.Path.Combine(dir, "update-url.txt"), true);
                    // Compare needs Remote to be set first, which is why the manifest is assigned
                    // just above.
                    up.Compare();
                }
                System.Diagnostics.Stopwatch watch = System.Diagnostics.Stopwatch.StartNew();
                // Starting at -1000 lets the very first progress callback pass the throttle.
                long lastUi = -1000;
                up.Run(delegate(long done, long total, string file)
                {
                    long ms = watch.ElapsedMilliseconds;
                    // UI updates are limited to one per 100 ms, but the final callback with done
                    // equal to total always gets through.
                    if (ms - lastUi < 100 && done < total) return;
                    lastUi = ms;
                    // Speed is shown only after 500 ms. For example, 10485760 bytes after 2000 ms
                    // is 5242880 bytes per second, shown as 5.0 MB/s.
                    double rate = ms > 500 ? done / (ms / 1000.0) : 0;
                    string meter = Program.Mb(done) + " von " + Program.Mb(total) + (rate > 0
                        ? "  ·  " + (rate / 1048576).ToString("0.0") + " MB/s" : "");
                    // Progress is in thousandths: 3 of 4 bytes gives 750. A zero total shows a
                    // full bar instead of dividing by zero.
                    Ui(meter, total > 0 ? (int)(done * 1000 / total) : 1000);
                });
                up.EnsureHostIp();
                // Shortcuts and setup steps run only for installs, using the check box values
                // taken on the UI thread.
                if (mode == Mode.Install) Setup.Finish(dir, wantDesktop, wantStart);
                // Done must run on the UI thread because it changes controls.
                BeginInvoke((Action)delegate { Done(dir); });
            }
            // A confirmed close may have disposed the window before the worker gets here; then
            // BeginInvoke throws InvalidOperationException and there is nothing left to show.
            catch (OperationCanceledException)
            {
                // der Nutzer hat selbst geschlossen – kein Fehlerdialog
                try { BeginInvoke((Action)delegate { busy = false; Close(); }); }
                catch (InvalidOperationException) { }
            }
            catch (Exception ex)
            {
                try
                {
                    BeginInvoke((Action)delegate
                    {
                        // busy is cleared first, so closing from the error dialog no longer asks
                        // about cancelling.
                        busy = false;
                        status.Text = "Fehler.";
                        MessageBox.Show(this, "Download fehlgeschlagen:\n" + ex.Message + "\n\nPrüfe deine Internetverbindung und versuche es nochmal.", Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                        // The main button is re-enabled for a retry. running keeps the failed
                        // Updater until the next click replaces it.
                        main.Enabled = true;
                        main.Text = "NOCHMAL VERSUCHEN";
                        if (mode == Mode.Install) SetInputs(true);
                    });
                }
                catch (InvalidOperationException) { }
            }
        }

        private void Ui(string text, int value)
        {
            // BeginInvoke does not wait, so the worker continues while the UI catches up.
            BeginInvoke((Action)delegate { status.Text = text; bar.Value = value; });
        }

        private void Done(string dir)
        {
            // With busy cleared, closing no longer prompts.
            busy = false;
            finished = true;
            bar.Value = 1000;
            if (mode == Mode.Install)
            {
                caption.Text = "FERTIG";
                title.Text = "Installation abgeschlossen";
                status.Text = "Installiert in " + dir;
                main.Text = "SPIELEN";
                main.Enabled = true;
                // This handler is added after MainClicked's. On the next click, MainClicked sees
                // finished and closes the window, and then this handler starts the game.
                main.Click += delegate { Program.StartGame(dir); };
                // In Auto mode the installer closes without starting the game.
                if (Program.Auto) Close();
            }
            else
            {
                status.Text = "Update installiert. Das Spiel startet …";
                // After an update the game starts at once and the window closes.
                Program.StartGame(dir);
                Close();
            }
        }
    }
}
