/*
 * Edits the rule file kept in the root folder, lets the user apply those rules at once, and
 * toggles background watching for this computer. The text box starts with the file's content, or
 * the default rules if the file is missing or unreadable. The saved field tracks the last text
 * written, so closing can offer to save changes. Save and apply writes the file, parses it, runs
 * RuleScanner on a worker thread behind a small progress dialog, and asks for confirmation while
 * listing up to twelve matches. It then marks each match through DbxIgnore and has the owner
 * refresh its state.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace DropboxIgnore
{
    /// <summary>Úprava souboru pravidel v kořeni Dropboxu, jejich použití teď a zapnutí hlídání.</summary>
    internal class RulesForm : Form
    {
        private readonly MainForm owner;
        private readonly AppContext ctx;
        private readonly string root;
        private readonly TextBox txt;
        /// <summary>
        /// Text as last loaded or written. Comparing it with the box decides whether closing asks
        /// to save.
        /// </summary>
        private string saved;

        public RulesForm(MainForm owner, AppContext ctx, string root)
        {
            this.owner = owner;
            this.ctx = ctx;
            this.root = root;
            Text = Localization.Translate("Pravidla a hlídání");
            Font = owner.Font;
            Icon = AppContext.AppIcon;
            ClientSize = new Size(owner.ScaleToDpi(720), owner.ScaleToDpi(520));
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            ShowInTaskbar = false;

            var info = new Label
            {
                Dock = DockStyle.Top, Height = owner.ScaleToDpi(64), Padding = new Padding(owner.ScaleToDpi(6)),
                Text = string.Format(Localization.Translate("Pravidla se ukládají do souboru {0} v kořeni Dropboxu, takže je mají všechny počítače.\nSamotná značka „nesynchronizovat“ ale platí jen na počítači, kde se nastaví – proto na KAŽDÉM PC zapněte hlídání: pak se každá nová složka podle pravidel (např. po novém buildu) označí hned, jak vznikne."), RuleSet.FileName)
            };

            string text;
            // Any read error falls back to the default rules instead of keeping the window from
            // opening. Nothing is written until the user saves.
            try { text = File.Exists(RuleSet.PathFor(root)) ? File.ReadAllText(RuleSet.PathFor(root)) : RuleSet.DefaultText; }
            catch { text = RuleSet.DefaultText; }
            txt = new TextBox
            {
                Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.Both, WordWrap = false, AcceptsTab = true,
                Font = new Font(FontFamily.GenericMonospace, 10F), Text = text
            };
            // Set after the box is filled, so a window the user has not edited closes without a
            // prompt.
            saved = txt.Text;

            var watch = new CheckBox
            {
                Dock = DockStyle.Bottom, Height = owner.ScaleToDpi(48), Padding = new Padding(owner.ScaleToDpi(6)),
                Checked = ctx.Watching,
                Text = Localization.Translate("Hlídat na pozadí a spouštět s Windows (ikona v oznamovací oblasti) – na tomto počítači. Při zapnutém hlídání se uložená pravidla použijí automaticky.")
            };
            // Each toggle takes effect immediately through the context, independent of saving the
            // rules.
            watch.CheckedChanged += delegate { ctx.SetWatching(watch.Checked); };

            var bottom = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom, AutoSize = true, Padding = new Padding(owner.ScaleToDpi(6)), WrapContents = false
            };
            var btnApply = owner.MakeButton(Localization.Translate("Uložit a použít teď…"), delegate { SaveAndApply(); });
            btnApply.Font = new Font(Font, FontStyle.Bold);
            bottom.Controls.AddRange(new Control[]
            {
                owner.MakeButton(Localization.Translate("Uložit"), delegate { Save(); }),
                btnApply,
                owner.MakeButton(Localization.Translate("Výchozí pravidla"), delegate { txt.Text = RuleSet.DefaultText; }),
                owner.MakeButton(Localization.Translate("Zavřít"), delegate { Close(); })
            });

            // The Fill text box is added before the docked top and bottom controls, so docking
            // lays those out first and the box gets the remaining space.
            Controls.Add(txt);
            Controls.Add(info);
            Controls.Add(watch);
            Controls.Add(bottom);

            Shown += delegate { txt.Select(0, 0); };   // nic neoznačovat, ať se pravidla omylem nepřepíšou
            FormClosing += delegate(object s, FormClosingEventArgs e)
            {
                if (txt.Text == saved) return;
                DialogResult r = MessageBox.Show(this, Localization.Translate("Uložit změny v pravidlech?"),
                    Localization.Translate("Pravidla"), MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                // Cancel keeps the window open, and so does Yes when saving fails. No closes the
                // window and drops the edits.
                if (r == DialogResult.Cancel || (r == DialogResult.Yes && !Save())) e.Cancel = true;
            };
        }

        private bool Save()
        {
            try
            {
                File.WriteAllText(RuleSet.PathFor(root), txt.Text);
                // saved changes only after a successful write, so a failed save keeps the
                // unsaved-changes prompt.
                saved = txt.Text;
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, Localization.Translate("Pravidla se nepodařilo uložit:\n") + ex.Message,
                    Localization.Translate("Chyba"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        private void SaveAndApply()
        {
            if (!Save()) return;
            // Parses saved, which equals the box text right after a successful Save.
            RuleSet rs = RuleSet.Parse(saved);
            if (rs.IsEmpty)
            {
                MessageBox.Show(this, Localization.Translate("Nejsou zadaná žádná pravidla."), Text,
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var res = new ScanResult();
            // A cancelled scan applies nothing and shows no message.
            if (!Scan(rs, res)) return;
            if (res.Matches.Count == 0)
            {
                MessageBox.Show(this, Localization.Translate("Pravidlům neodpovídá nic dalšího – všechno je už označené."), Text,
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var sb = new StringBuilder();
            // Only the first twelve matches are listed. With 30 matches, the message shows twelve
            // paths plus a line counting the other 18.
            for (int i = 0; i < res.Matches.Count && i < 12; i++) sb.AppendLine("    " + FileSystem.RelativePath(root, res.Matches[i]));
            if (res.Matches.Count > 12) sb.AppendLine(Localization.Translate("    … a dalších ") + (res.Matches.Count - 12));
            string msg = string.Format(Localization.Translate("Podle pravidel se nastaví jako NESYNCHRONIZOVAT ({0}):\n\n{1}\n{2}\n\nPokračovat?"),
                res.Matches.Count, sb, Texts.Warning);
            // The default button is No, so pressing Enter does not mark anything.
            if (MessageBox.Show(this, msg, Localization.Translate("Použít pravidla"), MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;

            var errors = new StringBuilder();
            // Each path is tried on its own so one failure does not stop the rest. Failures are
            // collected and reported together after the refresh.
            foreach (string p in res.Matches)
            {
                try { DbxIgnore.SetIgnored(p); }
                catch (Exception ex) { errors.AppendLine(p + ":  " + ex.Message); }
            }
            owner.RefreshState();
            if (errors.Length > 0)
                MessageBox.Show(this, Localization.Translate("Některé položky se nepodařilo označit:\n\n") + errors,
                    Localization.Translate("Chyba"), MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        /// <summary>Projde Dropbox na pozadí za malým oknem s průběhem. false = zrušeno tlačítkem Storno.</summary>
        private bool Scan(RuleSet rs, ScanResult res)
        {
            // The Storno button sets cancel, and cancel is also forced to true after the dialog
            // closes so the worker's callback reports stop. The worker sets done in a finally
            // block, whether the scan returns normally or not.
            bool cancel = false, done = false;
            using (var dlg = new Form())
            using (var timer = new System.Windows.Forms.Timer { Interval = 200 })
            {
                dlg.Text = Localization.Translate("Prohledávám Dropbox…");
                dlg.Font = Font;
                dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
                dlg.StartPosition = FormStartPosition.CenterParent;
                dlg.ControlBox = false;
                dlg.ShowInTaskbar = false;
                dlg.ClientSize = new Size(owner.ScaleToDpi(360), owner.ScaleToDpi(110));
                var lbl = new Label
                {
                    Text = Localization.Translate("Prohledávám…"), Location = new Point(owner.ScaleToDpi(12), owner.ScaleToDpi(12)),
                    Size = new Size(owner.ScaleToDpi(336), owner.ScaleToDpi(50))
                };
                var btnCancel = owner.MakeButton(Localization.Translate("Storno"), delegate { cancel = true; dlg.Close(); });
                btnCancel.Location = new Point(owner.ScaleToDpi(260), owner.ScaleToDpi(70));
                dlg.Controls.Add(lbl);
                dlg.Controls.Add(btnCancel);

                // Every 200 ms the label shows the counts the scanner writes into res. Once done
                // is set, the tick closes the dialog, which ends ShowDialog.
                timer.Tick += delegate
                {
                    lbl.Text = string.Format(Localization.Translate("Prohledáno složek: {0}\nOdpovídá pravidlům: {1}"), res.Dirs, res.Found);
                    if (done) dlg.Close();
                };
                var worker = new Thread(delegate ()
                {
                    try { RuleScanner.Scan(root, rs, res, delegate { return cancel; }); }
                    finally { done = true; }
                }) { IsBackground = true };
                // The worker and timer start only when the dialog loads, so the progress window
                // exists before any tick tries to update or close it.
                dlg.Load += delegate { worker.Start(); timer.Start(); };
                dlg.ShowDialog(this);
                // cancelled records only a user cancel. Setting cancel afterwards tells a
                // still-running scan to stop, and Join waits for it, so res is final and no worker
                // outlives this call.
                bool cancelled = cancel;
                cancel = true;
                worker.Join();
                return !cancelled;
            }
        }
    }
}
