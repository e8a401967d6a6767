/*
 * Lists every item under the root folder that DbxIgnore reports as ignored, searching on a
 * background thread while the window stays responsive. For each directory, the worker adds its
 * hits to the shared found list under a lock and bumps the dirs, files and count counters. A 200
 * ms UI timer drains that list into the ListView and rewrites the status line. The stop flag, set
 * by the stop button or by closing the form, ends the walk early, and done tells the timer to show
 * the final summary and stop. Selected rows can be shown in the owner's tree or passed back to the
 * owner to clear their mark.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace DropboxIgnore
{
    /// <summary>
    /// Seznam všech označených položek v Dropboxu. Prochází se na pozadí, seznam a stav
    /// se doplňují z GUI vlákna časovačem.
    /// </summary>
    internal class FindForm : Form
    {
        private readonly MainForm owner;
        private readonly string root;
        private readonly ListView list;
        private readonly Label status;
        private readonly Button btnShow, btnUnignore, btnStop;
        private readonly System.Windows.Forms.Timer timer;
        private readonly List<Entry> found = new List<Entry>();   // nalezené, ještě nepřidané do seznamu
        /// <summary>
        /// Both flags are shared between threads: stop is set from the UI thread and read by the
        /// worker, while done is set only by the worker and read by the timer.
        /// </summary>
        private volatile bool stop, done;
        /// <summary>
        /// The worker updates these counters with Interlocked, and the timer reads them for the
        /// status text.
        /// </summary>
        private int dirs, files, count;

        public FindForm(MainForm owner, string root)
        {
            this.owner = owner;
            this.root = root;
            Text = Localization.Translate("Nesynchronizované položky – ") + root;
            Font = owner.Font;
            Icon = AppContext.AppIcon;
            ClientSize = new Size(owner.ScaleToDpi(760), owner.ScaleToDpi(480));
            StartPosition = FormStartPosition.CenterParent;

            list = new ListView
            {
                Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false, MultiSelect = true
            };
            list.Columns.Add(Localization.Translate("Cesta (relativně k Dropboxu)"), owner.ScaleToDpi(560));
            list.Columns.Add(Localization.Translate("Typ"), owner.ScaleToDpi(120));
            list.SelectedIndexChanged += delegate { UpdateButtons(); };
            // Activating a row selects its path in the owner's tree, the same as the show button.
            list.ItemActivate += delegate { ShowInTree(); };

            status = new Label { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(owner.ScaleToDpi(6)) };

            var bottom = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom, AutoSize = true, Padding = new Padding(owner.ScaleToDpi(6)), WrapContents = false
            };
            btnShow = owner.MakeButton(Localization.Translate("Zobrazit ve stromu"), delegate { ShowInTree(); });
            btnUnignore = owner.MakeButton(Localization.Translate("Znovu synchronizovat vybrané"), delegate { UnignoreSelected(); });
            btnStop = owner.MakeButton(Localization.Translate("Zastavit hledání"), delegate { stop = true; });
            bottom.Controls.AddRange(new Control[]
            {
                btnShow, btnUnignore, btnStop, owner.MakeButton(Localization.Translate("Zavřít"), delegate { Close(); })
            });

            Controls.Add(list);
            Controls.Add(status);
            Controls.Add(bottom);

            timer = new System.Windows.Forms.Timer { Interval = 200 };
            timer.Tick += delegate { ShowProgress(); };
            // UpdateButtons runs first so the selection buttons start disabled. ShowProgress is
            // called right away so the status line is filled before the first 200 ms tick.
            Load += delegate
            {
                UpdateButtons();
                var worker = new Thread(Walk) { IsBackground = true };
                worker.Start();
                timer.Start();
                ShowProgress();
            };
            // Setting stop makes the walk end before its next directory, and the timer is disposed
            // together with the window.
            FormClosed += delegate { stop = true; timer.Dispose(); };
        }

        // běží na pozadí: celý Dropbox do hloubky, i uvnitř označených složek; odkazy (reparse) se nesledují
        private void Walk()
        {
            // An explicit stack gives a depth-first walk without recursion, so a very deep tree
            // cannot exhaust the call stack.
            var stack = new Stack<string>();
            stack.Push(root);
            while (stack.Count > 0 && !stop)
            {
                string dir = stack.Pop();
                string[] sub, fs;
                // A directory that cannot be listed is skipped and not counted, and the walk goes
                // on with the next one on the stack.
                try
                {
                    sub = Directory.GetDirectories(dir);
                    fs = Directory.GetFiles(dir);
                }
                catch { continue; }
                Interlocked.Increment(ref dirs);

                // Sorting case-insensitively gives a stable, alphabetical order of results within
                // each folder.
                Array.Sort(sub, StringComparer.CurrentCultureIgnoreCase);
                Array.Sort(fs, StringComparer.CurrentCultureIgnoreCase);
                var here = new List<Entry>();
                foreach (string d in sub)
                {
                    if (FileSystem.Skip(Path.GetFileName(d))) continue;
                    // Ignored folders are recorded here but still descended into below, so marked
                    // items inside them are listed too.
                    if (DbxIgnore.IsIgnored(d)) here.Add(new Entry { FullPath = d, IsDir = true, Ignored = true });
                }
                foreach (string f in fs)
                {
                    if (FileSystem.Skip(Path.GetFileName(f))) continue;
                    Interlocked.Increment(ref files);
                    if (DbxIgnore.IsIgnored(f)) here.Add(new Entry { FullPath = f, IsDir = false, Ignored = true });
                }
                // All hits of one directory are published in a single locked AddRange, which keeps
                // the lock short.
                lock (found) found.AddRange(here);
                Interlocked.Add(ref count, here.Count);

                // Children are pushed in reverse so the alphabetically first subfolder is popped
                // next. For sub a, b, c the stack receives c, b, a, and a is visited first.
                // Reparse points are never pushed, so links and junctions are not followed.
                for (int i = sub.Length - 1; i >= 0; i--)
                    if (!FileSystem.Skip(Path.GetFileName(sub[i])) && !FileSystem.IsReparse(sub[i])) stack.Push(sub[i]);
            }
            done = true;
        }

        private void ShowProgress()
        {
            bool finished = done;   // přečíst dřív než seznam, ať se na konci nic neztratí
            List<Entry> batch;
            // Copying and then clearing under the lock hands a batch to the UI thread while the
            // worker keeps appending to the same list.
            lock (found) { batch = new List<Entry>(found); found.Clear(); }
            if (batch.Count > 0)
            {
                list.BeginUpdate();
                foreach (Entry en in batch)
                {
                    var item = new ListViewItem(FileSystem.RelativePath(root, en.FullPath)) { Tag = en, ForeColor = MainForm.IgnoredColor };
                    item.SubItems.Add(Localization.Translate(en.IsDir ? "složka" : "soubor"));
                    list.Items.Add(item);
                }
                list.EndUpdate();
            }
            // Until the worker sets done, only live counts are shown and the timer keeps running.
            if (!finished)
            {
                status.Text = string.Format(Localization.Translate("Prohledávám…  složek {0}, souborů {1}, nalezeno {2}"), dirs, files, count);
                return;
            }
            timer.Stop();
            btnStop.Enabled = false;
            // The translated prefix tells whether the walk ended because stop was set or ran to
            // completion.
            status.Text = string.Format(Localization.Translate("{0}Prohledáno {1} složek a {2} souborů. Nesynchronizovaných položek: {3}."),
                Localization.Translate(stop ? "Zastaveno. " : "Hotovo. "), dirs, files, count);
        }

        private void UpdateButtons()
        {
            // Showing in the tree needs exactly one selected row, while clearing the mark works on
            // any non-empty selection.
            btnShow.Enabled = list.SelectedItems.Count == 1;
            btnUnignore.Enabled = list.SelectedItems.Count > 0;
        }

        private void ShowInTree()
        {
            if (list.SelectedItems.Count != 1) return;
            owner.SelectPath(((Entry)list.SelectedItems[0].Tag).FullPath);
        }

        private void UnignoreSelected()
        {
            var paths = new List<string>();
            var items = new List<ListViewItem>();
            // Paths and rows are collected first because the loop below removes rows, which would
            // change SelectedItems while it is being read.
            foreach (ListViewItem li in list.SelectedItems)
            {
                paths.Add(((Entry)li.Tag).FullPath);
                items.Add(li);
            }
            if (paths.Count == 0) return;
            owner.UnignorePaths(paths);
            foreach (ListViewItem li in items)
                if (!DbxIgnore.IsIgnored(((Entry)li.Tag).FullPath)) list.Items.Remove(li);
            UpdateButtons();
        }
    }
}
