/*
 * Keeps the application running as a WinForms application context that ties together a rule
 * watcher, a tray icon and the main window. The constructor restarts watching when the saved
 * Autostart flag is set, and shows the window unless it was started in tray mode with a running
 * watcher. The tray icon exists only while watching: StartWatching creates it after the watcher
 * starts, and StopWatching removes it together with the watcher. Watcher events are posted through
 * a hidden control to the GUI thread, where they refresh the window or show a balloon. The message
 * loop ends when the window closes with nothing to watch, or on Quit.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;

namespace DropboxIgnore
{
    // Neviditelný kontejner okna: vlastní ikonu v systrayi, hlídač pravidel a hlavní okno.
    // Při zapnutém hlídání zavření hlavního okna aplikaci neukončí. Zůstává v systrayi,
    // dokud se explicitně nezvolí Ukončit.
    internal class AppContext : ApplicationContext
    {
        /// <summary>
        /// Its handle is created in the constructor, so BeginInvoke posts to the thread that built
        /// this context; it must therefore be constructed on the thread that runs the message loop.
        /// </summary>
        private readonly Control ui;            // kanál do GUI vlákna (BeginInvoke náhrada)
        private NotifyIcon tray;
        private RuleWatcher watcher;
        private MainForm form;
        private string root;
        private bool hiddenTipShown;
        /// <summary>
        /// Set by Quit before the window is closed, so the FormClosed handler ends the loop instead
        /// of leaving the app in the tray.
        /// </summary>
        public bool Quitting;
        public bool Rebuilding;                 // přestavba UI kvůli změně jazyka - ApplicationContext nemá žít z vyhozeného okna

        /// <summary>
        /// Built once for the whole type and reused by every tray icon instance.
        /// </summary>
        public static Icon AppIcon = MakeIcon();

        public AppContext(string root, bool trayMode)
        {
            ui = new Control();
            ui.CreateControl();                 // jen vytvoří handle na GUI vlákně
            this.root = root;
            if (Settings.Autostart)             // naposled zapnuté se při spuštění znovu nastartuje
                StartWatching();
            // Example: a tray-mode start with Autostart on and an existing folder shows only the
            // tray icon; if StartWatching bailed out because of a missing folder or a start error,
            // Watching is false and the window opens, so the app never runs with neither a window
            // nor a tray icon.
            if (!trayMode || !Watching)         // tichý start se neukazuje, když má co hlídat
                ShowMain();
        }

        public bool Watching { get { return watcher != null; } }
        public int RuleCount { get { return watcher != null ? watcher.RuleCount : 0; } }

        // Vyvolání z cizího vlákna (IPC pipe) na GUI vlákně.
        public void InvokeShow()
        {
            // If BeginInvoke throws, for example because the control's handle no longer exists,
            // the request is dropped.
            try { ui.BeginInvoke((Action)ShowMain); }
            catch { }
        }

        public void ShowMain()
        {
            // A window is built only when none exists or the last one was disposed; otherwise the
            // existing one is shown, restored from minimized and activated.
            if (form == null || form.IsDisposed)
            {
                form = new MainForm(this, root);
                form.FormClosed += delegate
                {
                    if (Rebuilding)             // přestavba jazyka - nezabít ApplicationContext
                        return;
                    // Clearing the field lets the next ShowMain build a fresh window while the app
                    // keeps running in the tray.
                    form = null;
                    if (!Watching || Quitting)  // bez hlídače není co v tray dělat -> konec
                        ExitThread();
                };
            }
            form.Show();
            if (form.WindowState == FormWindowState.Minimized)
                form.WindowState = FormWindowState.Normal;
            form.Activate();
        }

        public void SetWatching(bool on)
        {
            // The flag is saved before starting, so a failed start still leaves Autostart on and
            // the next launch tries again.
            Settings.Autostart = on;
            if (on) StartWatching();
            else StopWatching();
            if (form != null) form.UpdateWatchLabel();
        }

        // Dropbox změnil svou složku -> přepočítat všechno.
        public void OnRootChanged(string newRoot)
        {
            // A same-folder call falls through only when Autostart is on but no watcher runs, so a
            // folder that was missing earlier gets a new start attempt.
            if (string.Equals(root, newRoot, StringComparison.OrdinalIgnoreCase)
                && (watcher != null || !Settings.Autostart))
                return;                         // nic se nezměnilo
            root = newRoot;
            // A restart is required because RuleWatcher takes the root only in its constructor;
            // StopWatching also drops the tray icon, and StartWatching recreates it.
            if (Settings.Autostart) { StopWatching(); StartWatching(); }
        }

        public void Rescan() { if (watcher != null) watcher.StartScan(); }

        public void SetLanguage(string setting)
        {
            Settings.SaveLang(setting);
            Localization.Apply(setting);
            if (tray != null)                   // tooltip a menu v tray postavené za letu -> dohnat jazyk
            {
                // The old icon is hidden and disposed, and EnsureTray then builds a new one whose
                // tooltip and menu use the new language.
                tray.Visible = false;
                tray.Dispose();
                tray = null;
                EnsureTray();
            }
            if (form != null && !form.IsDisposed)
            {
                bool was = form.Visible;        // texty se nastavují při stavbě UI -> okno postavit znovu
                MainForm closing = form;
                Rebuilding = true;              // Close() v ApplicationContextu jinak spustí ukončení aplikace
                // The finally block resets the flag even if Close or Dispose throws, so later
                // window closes can still end the application.
                try { closing.Close(); closing.Dispose(); }
                finally { Rebuilding = false; }
                form = null;
                if (was) ShowMain();            // novou instanci řídí její FormClosed teprve odsud
            }
        }

        // Položky jazyka a příspěvků - do okna i do systray menu. Owner = vlastník dialogu O aplikaci
        // (null = bez vlastníka).
        public void AddAppItems(ToolStripItemCollection items, IWin32Window owner)
        {
            ToolStripMenuItem lang = new ToolStripMenuItem("Jazyk · Language");
            Action<string, string> AddLang = delegate(string label, string v)
            {
                ToolStripMenuItem it = new ToolStripMenuItem(label, null,
                    delegate { SetLanguage(v); });
                // Only the entry whose value equals the current Localization.Setting gets a check
                // mark.
                it.Checked = Localization.Setting == v;
                lang.DropDownItems.Add(it);
            };
            AddLang("Podle Windows · System", "");
            AddLang("Čeština", "cs");
            AddLang("English", "en");
            items.Add(lang);
            items.Add(new ToolStripMenuItem(Localization.Translate("Nahlásit chybu nebo nápad…"), null,
                delegate { App.OpenUrl(App.FeedbackUrl); }));
            // The tray menu passes a null owner, so the About dialog opened from there has no
            // owner window.
            items.Add(new ToolStripMenuItem(Localization.Translate("O aplikaci…"), null,
                delegate { AboutForm.ShowAbout(owner); }));
        }

        private void StartWatching()
        {
            // Returns without a watcher or tray icon when already watching, when there is no root,
            // or when the folder does not exist, so Watching stays false.
            if (watcher != null || root == null || !Directory.Exists(root))
                return;
            watcher = new RuleWatcher(root);
            // Both handlers only post work to the GUI thread through ui, so the window and the
            // tray icon are touched only there.
            watcher.Marked += delegate(List<string> l)
            {
                try { ui.BeginInvoke((Action)(() => OnMarked(l))); }
                catch { }  // okno už může být pryč
            };
            watcher.RulesChanged += delegate
            {
                try { ui.BeginInvoke((Action)OnRulesChanged); }
                catch { }
            };
            try { watcher.Start(); }
            catch (Exception ex)
            {
                // On a start error the watcher is disposed and cleared, so no tray icon is created
                // and Watching reports false.
                watcher.Dispose();
                watcher = null;
                MessageBox.Show(Localization.Translate("Hlídání se nepodařilo spustit:\n") + ex.Message, "DropboxIgnore",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            EnsureTray();
        }

        private void StopWatching()
        {
            if (watcher != null) { watcher.Dispose(); watcher = null; }
            if (tray != null) { tray.Visible = false; tray.Dispose(); tray = null; }
        }

        private void EnsureTray()
        {
            if (tray != null) return;
            tray = new NotifyIcon();
            tray.Icon = AppIcon;
            tray.Text = Localization.Translate("DropboxIgnore – hlídá pravidla");
            ContextMenuStrip m = new ContextMenuStrip();
            ToolStripMenuItem open = new ToolStripMenuItem(Localization.Translate("Otevřít"), null,
                delegate { ShowMain(); });
            // Bold marks Open as the default action, the same one a double click on the icon runs.
            open.Font = new Font(open.Font, FontStyle.Bold);
            m.Items.Add(open);
            m.Items.Add(new ToolStripMenuItem(Localization.Translate("Projít Dropbox podle pravidel teď"), null,
                delegate { Rescan(); }));
            m.Items.Add(new ToolStripSeparator());
            AddAppItems(m.Items, null);
            m.Items.Add(new ToolStripSeparator());
            m.Items.Add(new ToolStripMenuItem(Localization.Translate("Ukončit (při příštím přihlášení se spustí znovu)"), null,
                delegate { Quit(); }));
            tray.ContextMenuStrip = m;
            tray.DoubleClick += delegate { ShowMain(); };
            tray.Visible = true;
        }

        private void OnMarked(List<string> l)
        {
            if (form != null && !form.IsDisposed) form.RefreshState();
            if (tray == null) return;
            // Expects at least one path; only the first is shown, relative to the root and with
            // backslashes.
            string shown = FileSystem.RelativePath(root, l[0]).Replace('/', '\\');
            string text = l.Count == 1
                ? shown
                : string.Format(Localization.Translate("{0} položek, např. {1}"), l.Count, shown);
            // Example: a 300-character text keeps its last 249 characters behind an ellipsis, 250
            // in total, so the end of the path stays visible.
            if (text.Length > 250) text = "…" + text.Substring(text.Length - 249);   // limit textu tooltipu
            tray.ShowBalloonTip(4000, Localization.Translate("Nastaveno: nesynchronizovat"), text, ToolTipIcon.Info);
        }

        private void OnRulesChanged()
        {
            if (form != null && !form.IsDisposed) form.ReloadRules();
        }

        public void NotifyHidden()
        {
            // The hint appears at most once per run, and only while a tray icon exists to point
            // to.
            if (hiddenTipShown || tray == null) return;
            hiddenTipShown = true;
            tray.ShowBalloonTip(4000, Localization.Translate("DropboxIgnore běží dál"),
                Localization.Translate("Hlídá pravidla na pozadí. Otevřít: dvojklik na ikonu. Ukončit: pravé tlačítko na ikoně."),
                ToolTipIcon.Info);
        }

        public void Quit()
        {
            Quitting = true;
            StopWatching();
            // With the watcher already stopped, closing the window ends the loop through its
            // FormClosed handler; the direct ExitThread below covers the case where no window is
            // open.
            if (form != null && !form.IsDisposed) form.Close();
            ExitThread();
        }

        // Ikona generovaná za běhu - není odkud brát .ico soubor (exe je jeden sám o sobě).
        private static Icon MakeIcon()
        {
            try
            {
                // Draws a 32×32 folder with a round badge in the lower right corner.
                Bitmap bmp = new Bitmap(32, 32, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    using (GraphicsPath p = new GraphicsPath())
                    {
                        // The outline is a folder: a tab from x 2 to 12 at the top, a slope down
                        // to y 11, then the body out to x 29 and down to y 27.
                        p.AddLine(2, 8, 12, 8);
                        p.AddLine(12, 8, 15, 11);
                        p.AddLine(15, 11, 29, 11);
                        p.AddLine(29, 11, 29, 27);
                        p.AddLine(29, 27, 2, 27);
                        p.CloseFigure();
                        using (SolidBrush sb = new SolidBrush(Color.FromArgb(40, 110, 220)))
                            g.FillPath(sb, p);
                    }
                    // A 16×16 circle filled with MainForm.IgnoredColor, with a white rim and a
                    // white horizontal bar across it.
                    Rectangle dot = new Rectangle(15, 15, 16, 16);
                    using (SolidBrush sb = new SolidBrush(DropboxIgnore.MainForm.IgnoredColor))
                        g.FillEllipse(sb, dot);
                    using (Pen pen = new Pen(Color.White, 1.5f))
                        g.DrawEllipse(pen, dot);
                    using (Pen pen = new Pen(Color.White, 3))   // vodorovná čárka = nesynchronizovat
                        g.DrawLine(pen, 19, 23, 27, 23);
                }
                return Icon.FromHandle(bmp.GetHicon());
            }
            catch
            {
                // If drawing or icon creation throws, the standard application icon is used
                // instead.
                return SystemIcons.Application;
            }
        }
    }
}
