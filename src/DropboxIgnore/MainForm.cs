/*
 * Main window for browsing a Dropbox folder and marking folders and files so they are not synced.
 * SetRoot normalizes the chosen folder, loads its RuleSet and builds a tree that fills in lazily
 * on expand. Selecting a tree node makes ShowFolder list that folder's contents. Every Entry
 * passes through Evaluate, which reads the ignore mark through DbxIgnore and the rules, and is
 * then drawn by ColorOf, StatusText and IconOf. Actions take their targets from Selected(), which
 * reads either the list or the tree according to listActive, and Apply writes the marks and then
 * re-evaluates every loaded node through RefreshState.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace DropboxIgnore {
    class MainForm : Form {
        /// <summary>
        /// Ratio of the screen DPI to 96, computed once in the constructor; 144 DPI gives 1.5.
        /// ScaleToDpi multiplies every pixel size by it.
        /// </summary>
        public readonly float DpiScale;

        /// <summary>
        /// Shared application object; the form reads Watching, Quitting and Rebuilding from it and
        /// reports root changes and hiding to it.
        /// </summary>
        readonly AppContext ctx;
        TextBox txtRoot;
        TreeView tree;
        ListView list;
        ImageList images;
        SplitContainer split;
        Button btnIgnore, btnUnignore, btnOpen;
        ToolStripStatusLabel status, lblWatch;
        ContextMenuStrip menu;
        ToolStripMenuItem miIgnore, miUnignore, miOpen;

        /// <summary>
        /// Normalized root path with no trailing separator, except a drive root, which keeps it
        /// (for example "E:\"); null until SetRoot accepts a path, and many methods return early
        /// while it is null.
        /// </summary>
        string root;
        /// <summary>
        /// Folder whose contents the list currently shows; ReloadAll uses it to return to the same
        /// place.
        /// </summary>
        Entry current;
        RuleSet rules = new RuleSet();
        /// <summary>
        /// Decides whether Selected() reads the list's selected items or the tree's selected node;
        /// set by each control's Enter event and when the context menu opens.
        /// </summary>
        bool listActive;

        /// <summary>
        /// Maps an icon key (extension plus ignored flag) to its index in images, so each
        /// combination is drawn only once.
        /// </summary>
        readonly Dictionary<string, int> iconIndex = new Dictionary<string, int>();
        /// <summary>
        /// Text of the placeholder child node. It has no Tag, which is how LoadChildren tells it
        /// apart from real folders; it gives a folder an expand glyph before its children are read.
        /// </summary>
        const string Dummy = "\x01";

        public static readonly Color IgnoredColor = Color.FromArgb(190, 40, 40);
        public static readonly Color InheritedColor = Color.FromArgb(150, 150, 150);
        public static readonly Color RuleColor = Color.FromArgb(200, 110, 0);

        public MainForm(AppContext ctx, string initialRoot) {
            this.ctx = ctx;
            // A Graphics for the desktop window handle (IntPtr.Zero) reads the system DPI before
            // any control of this form exists.
            using (var g = Graphics.FromHwnd(IntPtr.Zero)) DpiScale = g.DpiX / 96f;
            Text = Localization.Translate("Dropbox – nesynchronizovat složky a soubory") + "  ·  DropboxIgnore " + App.Version;
            Font = new Font("Segoe UI", 9F);
            ClientSize = new Size(ScaleToDpi(1180), ScaleToDpi(720));
            StartPosition = FormStartPosition.CenterScreen;
            // Lets F5 reach the form's KeyDown handler even while the tree or the list has focus.
            KeyPreview = true;
            Icon = AppContext.AppIcon;

            images = new ImageList { ColorDepth = ColorDepth.Depth32Bit, ImageSize = SystemInformation.SmallIconSize };

            // toolbar
            var top = new TableLayoutPanel {
                Dock = DockStyle.Top, AutoSize = true, ColumnCount = 7, RowCount = 1,
                Padding = new Padding(ScaleToDpi(6))
            };
            // Column 0 holds the label and column 1 the stretching path box; the loop adds the
            // five auto-sized columns 2 to 6 for the buttons.
            top.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            for (int i = 0; i < 5; i++) top.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            var lblRoot = new Label { Text = Localization.Translate("Složka Dropboxu:"), AutoSize = true, Anchor = AnchorStyles.Left };
            txtRoot = new TextBox { ReadOnly = true, Anchor = AnchorStyles.Left | AnchorStyles.Right };
            top.Controls.Add(lblRoot, 0, 0);
            top.Controls.Add(txtRoot, 1, 0);
            top.Controls.Add(MakeButton(Localization.Translate("Změnit…"), delegate { ChooseRoot(); }), 2, 0);
            top.Controls.Add(MakeButton(Localization.Translate("Obnovit (F5)"), delegate { ReloadAll(); }), 3, 0);
            top.Controls.Add(MakeButton(Localization.Translate("Najít všechny nesynchronizované…"), delegate { OpenFind(); }), 4, 0);
            var btnRules = MakeButton(Localization.Translate("Pravidla a hlídání…"), delegate { OpenRules(); });
            btnRules.Font = new Font(Font, FontStyle.Bold);
            top.Controls.Add(btnRules, 5, 0);
            var more = new ContextMenuStrip();
            ctx.AddAppItems(more.Items, this);
            // Declared before it is assigned so the click delegate can capture the variable and
            // open the menu just under the button.
            Button btnMore = null;
            btnMore = MakeButton(Localization.Translate("Více") + " ▾", delegate { more.Show(btnMore, new Point(0, btnMore.Height)); });
            top.Controls.Add(btnMore, 6, 0);

            // split
            split = new SplitContainer { Dock = DockStyle.Fill };
            tree = new TreeView {
                Dock = DockStyle.Fill, ImageList = images, HideSelection = false, ShowNodeToolTips = true
            };
            // Expansion loads the real subfolders; LoadChildren returns at once when the node is
            // already loaded.
            tree.BeforeExpand += delegate(object s, TreeViewCancelEventArgs e) { LoadChildren(e.Node); };
            tree.AfterSelect += delegate(object s, TreeViewEventArgs e) {
                Entry entry = e.Node.Tag as Entry;
                if (entry != null) ShowFolder(entry);
                UpdateButtons();
            };
            tree.NodeMouseClick += delegate(object s, TreeNodeMouseClickEventArgs e) {
                // A right click selects the node first, so the context menu acts on the clicked
                // node and not on the previous selection.
                if (e.Button == MouseButtons.Right) tree.SelectedNode = e.Node;
            };
            tree.Enter += delegate(object s, EventArgs e) { listActive = false; UpdateButtons(); };
            split.Panel1.Controls.Add(tree);

            list = new ListView {
                Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false,
                MultiSelect = true, SmallImageList = images
            };
            list.Columns.Add(Localization.Translate("Název"), ScaleToDpi(340));
            list.Columns.Add(Localization.Translate("Stav"), ScaleToDpi(290));
            list.Columns.Add(Localization.Translate("Velikost"), ScaleToDpi(90), HorizontalAlignment.Right);
            list.Columns.Add(Localization.Translate("Změněno"), ScaleToDpi(130));
            list.ItemActivate += delegate { ActivateItem(); };
            list.SelectedIndexChanged += delegate { UpdateButtons(); };
            // Focusing the list switches button state and actions to the list's multi-selection.
            list.Enter += delegate { listActive = true; UpdateButtons(); };
            split.Panel2.Controls.Add(list);

            // bottom bar
            var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, Padding = new Padding(ScaleToDpi(6)), WrapContents = false };
            btnIgnore = MakeButton(Localization.Translate("Nesynchronizovat"), delegate { DoIgnore(Selected()); });
            btnIgnore.ForeColor = IgnoredColor;
            btnUnignore = MakeButton(Localization.Translate("Znovu synchronizovat"), delegate { DoUnignore(Selected()); });
            btnOpen = MakeButton(Localization.Translate("Otevřít v Průzkumníku"), delegate { OpenInExplorer(Selected()); });
            var hint = new Label {
                AutoSize = true, ForeColor = SystemColors.GrayText,
                Margin = new Padding(ScaleToDpi(14), ScaleToDpi(9), 0, 0),
                Text = Localization.Translate("Červeně = nesynchronizuje se.  Šedě = uvnitř nesynchronizované složky.  Oranžově = odpovídá pravidlu, ještě neoznačeno.")
            };
            bottom.Controls.AddRange(new Control[] { btnIgnore, btnUnignore, btnOpen, hint });

            var strip = new StatusStrip();
            status = new ToolStripStatusLabel { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
            lblWatch = new ToolStripStatusLabel { TextAlign = ContentAlignment.MiddleRight };
            strip.Items.Add(status);
            strip.Items.Add(lblWatch);

            // context menu
            menu = new ContextMenuStrip();
            miIgnore = new ToolStripMenuItem(Localization.Translate("Nesynchronizovat"), null, delegate { DoIgnore(Selected()); });
            miUnignore = new ToolStripMenuItem(Localization.Translate("Znovu synchronizovat"), null, delegate { DoUnignore(Selected()); });
            miOpen = new ToolStripMenuItem(Localization.Translate("Otevřít v Průzkumníku"), null, delegate { OpenInExplorer(Selected()); });
            menu.Items.AddRange(new ToolStripItem[] { miIgnore, miUnignore, new ToolStripSeparator(), miOpen });
            // Derives listActive from whichever control opened the menu, cancels the menu when
            // nothing is selected, and enables items by the same tests as UpdateButtons.
            menu.Opening += delegate(object s, System.ComponentModel.CancelEventArgs e) {
                listActive = ReferenceEquals(menu.SourceControl, list);
                List<Entry> sel = Selected();
                if (sel.Count == 0) { e.Cancel = true; return; }
                miIgnore.Enabled = CanIgnore(sel);
                miUnignore.Enabled = CanUnignore(sel);
                miOpen.Enabled = sel.Count == 1;
            };
            tree.ContextMenuStrip = menu;
            list.ContextMenuStrip = menu;

            // WinForms docks controls in reverse order of the collection, so the Fill split added
            // first gets the space that the top bar, status strip and bottom bar leave over.
            Controls.Add(split);
            Controls.Add(bottom);
            Controls.Add(strip);
            Controls.Add(top);

            KeyDown += delegate(object s, KeyEventArgs e) { if (e.KeyCode == Keys.F5) { ReloadAll(); e.Handled = true; } };
            // While watching is on, a user close only hides the window so the application keeps
            // running; real quits and rebuilds close normally.
            FormClosing += delegate(object s, FormClosingEventArgs e) {
                if (e.CloseReason == CloseReason.UserClosing && ctx.Watching && !ctx.Quitting && !ctx.Rebuilding) {
                    e.Cancel = true;
                    Hide();
                    ctx.NotifyHidden();
                }
            };

            Load += delegate {
                // The splitter distance is set on Load, once the form has its final size.
                split.SplitterDistance = ScaleToDpi(340);
                SetRoot(initialRoot);
                UpdateButtons();
                UpdateWatchLabel();
            };
        }

        /// <summary>
        /// Rounds to the nearest pixel; 340 at a scale of 1.25 gives 425.
        /// </summary>
        public int ScaleToDpi(int v) { return (int)Math.Round(v * DpiScale); }

        public string Root { get { return root; } }

        public Button MakeButton(string text, EventHandler click) {
            // Padding is scaled too, so buttons keep their proportions at high DPI.
            var b = new Button { Text = text, AutoSize = true, Padding = new Padding(ScaleToDpi(6), ScaleToDpi(2), ScaleToDpi(6), ScaleToDpi(2)) };
            b.Click += click;
            return b;
        }

        public void UpdateWatchLabel() {
            // Returns if called before the constructor has created the status strip label.
            if (lblWatch == null) return;
            if (ctx.Watching) {
                // Shows the rule count from the current RuleSet, so it must be called again after
                // rules are reloaded.
                lblWatch.Text = string.Format(Localization.Translate("Hlídání: ZAPNUTO ({0} pravidel)"), rules.Count);
                lblWatch.ForeColor = Color.FromArgb(0, 128, 0);
            } else {
                lblWatch.Text = Localization.Translate("Hlídání: vypnuto");
                lblWatch.ForeColor = SystemColors.GrayText;
            }
        }

        // ---- roots

        void ChooseRoot() {
            using (var dlg = new FolderBrowserDialog()) {
                dlg.Description = Localization.Translate("Vyberte složku Dropboxu");
                if (root != null) dlg.SelectedPath = root;
                if (dlg.ShowDialog(this) == DialogResult.OK) SetRoot(dlg.SelectedPath);
            }
        }

        /// <summary>
        /// An empty or missing path only sets a status message and keeps any previous root.
        /// Otherwise the root is saved, its rules loaded and the context notified before the tree
        /// is rebuilt. Expanding the new node fires BeforeExpand, which loads its children, and
        /// selecting it fires AfterSelect, which fills the list.
        /// </summary>
        void SetRoot(string path) {
            if (string.IsNullOrEmpty(path) || !Directory.Exists(path)) {
                status.Text = Localization.Translate("Složka Dropboxu nebyla nalezena – zvolte ji tlačítkem Změnit…");
                return;
            }
            // Trimming then re-adding for drives makes "D:\Dropbox\" become "D:\Dropbox" and "E:\"
            // stay "E:\", since a bare "E:" means the current directory on that drive.
            root = Path.GetFullPath(path).TrimEnd(FileSystem.PathSeparators);
            if (root.EndsWith(":")) root = root + @"\";
            txtRoot.Text = root;
            Settings.SaveRoot(root);
            rules = RuleSet.Load(root);
            ctx.OnRootChanged(root);
            UpdateWatchLabel();

            tree.BeginUpdate();
            tree.Nodes.Clear();
            var en = new Entry { FullPath = root, Name = root, IsDir = true };
            TreeNode node = MakeNode(en);
            tree.Nodes.Add(node);
            tree.EndUpdate();
            node.Expand();
            tree.SelectedNode = node;
        }

        /// <summary>
        /// Compares both paths without trailing separators and ignoring case, so "E:\" and "E:"
        /// both count as the root.
        /// </summary>
        bool IsRoot(Entry en) { return root != null && string.Equals(en.FullPath.TrimEnd(FileSystem.PathSeparators), root.TrimEnd(FileSystem.PathSeparators), StringComparison.OrdinalIgnoreCase); }

        void Evaluate(Entry en) {
            // The root is never marked. Ignored is assigned first because the next line reads
            // en.Effective, and callers set Inherited beforehand for the same reason.
            en.Ignored = !IsRoot(en) && DbxIgnore.IsIgnored(en.FullPath);
            // Rules are matched against the path relative to root, and only for entries that are
            // not already Effective.
            en.RuleMatch = !en.Effective && !IsRoot(en) && rules.Matches(FileSystem.RelativePath(root, en.FullPath), en.Name, en.IsDir);
        }

        // ---- tree nodes

        TreeNode MakeNode(Entry en) {
            // The dummy child is added only when the folder has subfolders, so leaf folders show
            // no expand glyph.
            Evaluate(en);
            var node = new TreeNode(en.Name) { Tag = en };
            StyleNode(node);
            if (FileSystem.HasSubdirs(en.FullPath)) node.Nodes.Add(new TreeNode(Dummy));
            return node;
        }

        void StyleNode(TreeNode n) {
            Entry en = (Entry)n.Tag;
            n.ImageIndex = n.SelectedImageIndex = IconOf(en);
            n.ForeColor = ColorOf(en);
            n.ToolTipText = StatusText(en);
        }

        void LoadChildren(TreeNode node) {
            // Runs only when the single child is the Tag-less dummy; loaded or empty nodes are
            // left unchanged.
            if (node.Nodes.Count != 1 || node.Nodes[0].Tag != null) return;  // not a dummy
            Entry parent = (Entry)node.Tag;
            tree.BeginUpdate();
            node.Nodes.Clear();
            foreach (DirectoryInfo di in FileSystem.ListDirs(parent.FullPath)) {
                // Each child inherits the parent's Effective state, so the children of an ignored
                // folder show as inherited.
                var child = new Entry { FullPath = di.FullName, Name = di.Name, IsDir = true, Inherited = parent.Effective };
                node.Nodes.Add(MakeNode(child));
            }
            tree.EndUpdate();
        }

        /// <summary>
        /// Walks every loaded node depth first and passes each node's own Effective state down to
        /// its children. After a folder is marked, its loaded descendants turn gray; dummy nodes
        /// have no Tag and are skipped.
        /// </summary>
        void Restyle(TreeNode n, bool parentEffective) {
            Entry en = n.Tag as Entry;
            if (en == null) return;
            en.Inherited = parentEffective;
            Evaluate(en);
            StyleNode(n);
            foreach (TreeNode c in n.Nodes) Restyle(c, en.Effective);
        }

        /// <summary>Re-evaluates every loaded tree node and redraws the current folder.</summary>
        public void RefreshState() {
            if (root == null) return;
            tree.BeginUpdate();
            // Top-level nodes have no parent, so they start with false.
            foreach (TreeNode n in tree.Nodes) Restyle(n, false);
            tree.EndUpdate();
            TreeNode sel = tree.SelectedNode;
            // Re-reads the shown folder with keepSelection so the list selection survives an
            // ignore or unignore.
            if (sel != null && sel.Tag is Entry) ShowFolder((Entry)sel.Tag, true);
            UpdateButtons();
        }

        public void ReloadRules() {
            // Reads the rules from disk for the current root, then re-evaluates every loaded node
            // and updates the rule count in the watch label.
            rules = RuleSet.Load(root);
            RefreshState();
            UpdateWatchLabel();
        }

        void ReloadAll() {
            if (root == null) return;
            // SetRoot rebuilds and collapses the whole tree, so the current folder path is
            // remembered first and selected again afterwards.
            string keep = current != null ? current.FullPath : root;
            SetRoot(root);
            SelectPath(keep);
        }

        /// <summary>Brings the window up, selects the folder and — when path is a file — the file.</summary>
        public void SelectPath(string path) {
            // Walks from the root node one path part at a time, loading each level on demand. For
            // root "D:\Dropbox" and file "D:\Dropbox\A\b.txt", dir is "D:\Dropbox\A", file is
            // "b.txt" and the single part "A" is matched. The walk stops at the first missing
            // part, leaving the nearest existing ancestor selected, and paths outside root select
            // the root node.
            if (root == null || tree.Nodes.Count == 0) return;

            TreeNode node = tree.Nodes[0];
            string dir = path, file = null;
            if (File.Exists(path)) { dir = Path.GetDirectoryName(path); file = Path.GetFileName(path); }
            string rootPrefix = root.TrimEnd(FileSystem.PathSeparators) + Path.DirectorySeparatorChar;

            if (dir.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase)) {
                foreach (string part in dir.Substring(rootPrefix.Length).Split(FileSystem.PathSeparators, StringSplitOptions.RemoveEmptyEntries)) {
                    LoadChildren(node);
                    TreeNode next = null;
                    foreach (TreeNode c in node.Nodes) {
                        Entry ce = c.Tag as Entry;
                        if (ce != null && string.Equals(ce.Name, part, StringComparison.OrdinalIgnoreCase)) { next = c; break; }
                    }
                    if (next == null) break;
                    node.Expand();
                    node = next;
                }
            }
            // AfterSelect does not fire when the node is already selected, so the list is
            // refreshed directly in that case.
            if (ReferenceEquals(tree.SelectedNode, node)) ShowFolder((Entry)node.Tag);
            else tree.SelectedNode = node;
            node.EnsureVisible();

            // ShowFolder has filled the list synchronously by now, so the file can be looked up by
            // name among its items.
            if (file != null) {
                list.SelectedItems.Clear();
                foreach (ListViewItem li in list.Items) {
                    if (string.Equals(((Entry)li.Tag).Name, file, StringComparison.OrdinalIgnoreCase)) {
                        li.Selected = true; li.Focused = true; li.EnsureVisible(); list.Focus();
                        break;
                    }
                }
            }
            // Showing and activating the window lets other parts of the program bring it forward,
            // even when it was hidden on close.
            Show();
            Activate();
        }

        void ShowFolder(Entry folder) { ShowFolder(folder, false); }

        /// <summary>
        /// With keepSelection, the full paths of the selected items are saved before the list is
        /// cleared and matched again while items are rebuilt. Folders are listed before files, each
        /// sorted by name ignoring case in the current culture. Names that FileSystem.Skip accepts
        /// are left out.
        /// </summary>
        void ShowFolder(Entry folder, bool keepSelection) {
            HashSet<string> selected = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (keepSelection) foreach (ListViewItem li in list.SelectedItems) selected.Add(((Entry)li.Tag).FullPath);

            current = folder;
            list.BeginUpdate();
            list.Items.Clear();

            int dirs = 0, files = 0, ignored = 0, ruleCount = 0;
            string error = null;
            try {
                var info = new DirectoryInfo(folder.FullPath);
                DirectoryInfo[] di = info.GetDirectories();
                FileInfo[] fi = info.GetFiles();
                Array.Sort(di, delegate(DirectoryInfo a, DirectoryInfo b) { return string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase); });
                Array.Sort(fi, delegate(FileInfo a, FileInfo b) { return string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase); });

                foreach (DirectoryInfo d in di) {
                    if (FileSystem.Skip(d.Name)) continue;
                    var en = new Entry { FullPath = d.FullName, Name = d.Name, IsDir = true, Inherited = folder.Effective };
                    Evaluate(en);
                    ListViewItem item = MakeItem(en, string.Empty, d.LastWriteTime);
                    if (selected.Contains(en.FullPath)) item.Selected = true;
                    list.Items.Add(item);
                    dirs++;
                    if (en.Ignored) ignored++;
                    if (en.RuleMatch) ruleCount++;
                }
                foreach (FileInfo f in fi) {
                    if (FileSystem.Skip(f.Name)) continue;
                    var en = new Entry { FullPath = f.FullName, Name = f.Name, IsDir = false, Inherited = folder.Effective };
                    Evaluate(en);
                    ListViewItem item = MakeItem(en, FileSystem.FormatSize(f.Length), f.LastWriteTime);
                    if (selected.Contains(en.FullPath)) item.Selected = true;
                    list.Items.Add(item);
                    files++;
                    if (en.Ignored) ignored++;
                    if (en.RuleMatch) ruleCount++;
                }
            } catch (Exception ex) {
                error = Localization.Translate("Chyba při čtení složky: ") + ex.Message;
            }

            list.EndUpdate();
            // The rule part {4} appears only when some items match a rule, and part {5} only when
            // the shown folder itself is Effective.
            status.Text = error ?? string.Format(Localization.Translate("{0}   —   složek: {1}, souborů: {2}, nesynchronizováno: {3}{4}{5}"),
                folder.FullPath, dirs, files, ignored,
                ruleCount > 0 ? Localization.Translate(", čeká podle pravidel: ") + ruleCount : string.Empty,
                folder.Effective ? Localization.Translate("   (celá složka se nesynchronizuje)") : string.Empty);
        }

        ListViewItem MakeItem(Entry en, string size, DateTime modified) {
            // The date format follows the UI language.
            string stamp = modified.ToString(Localization.En ? "yyyy-MM-dd HH:mm" : "d.M.yyyy H:mm");
            var item = new ListViewItem(en.Name, IconOf(en));
            item.SubItems.Add(StatusText(en));
            item.SubItems.Add(size);
            item.SubItems.Add(stamp);
            item.ForeColor = ColorOf(en);
            item.Tag = en;
            return item;
        }

        /// <summary>
        /// Runs on double-click or Enter with exactly one item selected. A folder is opened in the
        /// tree, and a file is opened through the shell with its associated program, with any error
        /// shown in a message box.
        /// </summary>
        void ActivateItem() {
            List<Entry> sel = Selected();
            if (sel.Count != 1) return;
            if (sel[0].IsDir) SelectPath(sel[0].FullPath);
            else {
                try { Process.Start(new ProcessStartInfo(sel[0].FullPath) { UseShellExecute = true }); }
                catch (Exception ex) { MessageBox.Show(this, ex.Message, Localization.Translate("Nelze otevřít"), MessageBoxButtons.OK, MessageBoxIcon.Information); }
            }
        }

        // ---- colors / texts / icons

        static Color ColorOf(Entry en) {
            // Ignored wins over inherited, so an item marked inside an ignored folder still shows
            // red, and a rule match shows only when neither applies.
            if (en.Ignored) return IgnoredColor;
            if (en.Inherited) return InheritedColor;
            if (en.RuleMatch) return RuleColor;
            return SystemColors.WindowText;
        }

        string StatusText(Entry en) {
            // Uses the same order as ColorOf, with the root checked first.
            if (IsRoot(en)) return Localization.Translate("Kořen Dropboxu");
            if (en.Ignored) return Localization.Translate("NESYNCHRONIZUJE SE");
            if (en.Inherited) return Localization.Translate("nesynchronizuje se (nadřazená složka)");
            if (en.RuleMatch) return Localization.Translate("odpovídá pravidlu – zatím se synchronizuje");
            return Localization.Translate("synchronizuje se");
        }

        /// <summary>Small icon = real shell icon (standard folder, file association).
        /// Red circle with a white bar in the corner marks an ignored item.</summary>
        int IconOf(Entry en) {
            // Keys look like "<dir>", ".txt" or ".txt|x" for an ignored text file; a file with no
            // extension gets the key "".
            string ext = en.IsDir ? "<dir>" : (Path.GetExtension(en.Name) ?? string.Empty).ToLowerInvariant();
            string key = ext + (en.Ignored ? "|x" : string.Empty);
            int idx;
            if (iconIndex.TryGetValue(key, out idx)) return idx;

            var bmp = new Bitmap(images.ImageSize.Width, images.ImageSize.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(bmp)) {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

                Native.SHFILEINFO info = new Native.SHFILEINFO();
                // 0x10 = directory attribute, 0x80 = normal file; 0x111 = icon | small icon | use file attributes
                Native.SHGetFileInfoW(en.IsDir ? "folder" : ("file" + ext), en.IsDir ? 0x10u : 0x80u,
                    ref info, (uint)System.Runtime.InteropServices.Marshal.SizeOf(info), 0x111u);
                // The shell icon handle is destroyed after it has been drawn into the bitmap, so
                // it does not leak.
                if (info.hIcon != IntPtr.Zero) {
                    using (Icon ico = Icon.FromHandle(info.hIcon)) g.DrawIcon(ico, new Rectangle(0, 0, bmp.Width, bmp.Height));
                    Native.DestroyIcon(info.hIcon);
                }

                if (en.Ignored) {
                    // For a 16-pixel icon, size is 9 (16 * 0.62 = 9.92, truncated) and the circle
                    // is an 8 by 8 rectangle at (7,7) in the lower right corner. The bar runs
                    // across its middle with a pen at least 1.5 wide.
                    int size = (int)(bmp.Width * 0.62);
                    var rect = new Rectangle(bmp.Width - size, bmp.Height - size, size - 1, size - 1);
                    using (var brush = new SolidBrush(IgnoredColor)) g.FillEllipse(brush, rect);
                    using (var pen = new Pen(Color.White, 1f)) g.DrawEllipse(pen, rect);
                    float y = rect.Top + rect.Height / 2f;
                    using (var pen = new Pen(Color.White, Math.Max(1.5f, size / 6f))) g.DrawLine(pen, rect.Left + size * 0.25f, y, rect.Right - size * 0.25f, y);
                }
            }
            images.Images.Add(key, bmp);
            // The bitmap was just appended, so its index is the last one; it is cached under its
            // key.
            idx = images.Images.Count - 1;
            iconIndex[key] = idx;
            return idx;
        }

        // ---- applying

        List<Entry> Selected() {
            // Returns only one source, never both: every selected list item when the list is
            // active, otherwise the selected tree node if it holds an Entry.
            var sel = new List<Entry>();
            if (listActive) foreach (ListViewItem li in list.SelectedItems) sel.Add((Entry)li.Tag);
            else if (tree.SelectedNode != null && tree.SelectedNode.Tag is Entry) sel.Add((Entry)tree.SelectedNode.Tag);
            return sel;
        }

        /// <summary>
        /// Ignore is offered when at least one item is neither Effective nor the root. Unignore
        /// needs at least one item marked directly, because inherited items carry no mark of their
        /// own.
        /// </summary>
        bool CanIgnore(List<Entry> sel) { return sel.Exists(delegate(Entry x) { return !x.Effective && !IsRoot(x); }); }
        bool CanUnignore(List<Entry> sel) { return sel.Exists(delegate(Entry x) { return x.Ignored; }); }

        void UpdateButtons() {
            // Returns if selection events arrive before the bottom buttons exist.
            if (btnIgnore == null) return;
            List<Entry> sel = Selected();
            btnIgnore.Enabled = CanIgnore(sel);
            btnUnignore.Enabled = CanUnignore(sel);
            btnOpen.Enabled = sel.Count == 1;
        }

        void DoIgnore(List<Entry> sel) {
            // Items that are already Effective and the root are removed before asking. The
            // confirmation lists up to 12 names, with a backslash after folders; with 15 targets
            // it shows 12 names and a line with 3 more. No is the default button.
            List<Entry> targets = sel.FindAll(delegate(Entry x) { return !x.Effective && !IsRoot(x); });
            if (targets.Count == 0) return;

            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < targets.Count && i < 12; i++) sb.AppendLine("    " + targets[i].Name + (targets[i].IsDir ? "\\" : string.Empty));
            if (targets.Count > 12) sb.AppendLine(Localization.Translate("    … a dalších ") + (targets.Count - 12));
            string msg = Localization.Translate("Nastavit jako NESYNCHRONIZOVAT:\n\n") + sb + "\n"
                       + Texts.Warning + Localization.Translate("\n\nPokračovat?");
            if (MessageBox.Show(this, msg, Localization.Translate("Nesynchronizovat"), MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;

            var paths = new List<string>();
            foreach (Entry t in targets) paths.Add(t.FullPath);
            Apply(paths, true);
        }

        void DoUnignore(List<Entry> sel) {
            List<Entry> targets = sel.FindAll(delegate(Entry x) { return x.Ignored; });
            if (targets.Count == 0) return;

            // When watching is on, the user is warned if any target matches the rules, because the
            // next check would mark it again. rules.Matches is tested directly because Evaluate
            // never sets RuleMatch on Effective entries, and directly ignored entries are among
            // them.
            if (targets.Exists(delegate(Entry x) { return x.RuleMatch || rules.Matches(FileSystem.RelativePath(root, x.FullPath), x.Name, x.IsDir); }) && ctx.Watching) {
                if (MessageBox.Show(this, Localization.Translate("Některé položky odpovídají pravidlům a hlídání je zapnuté – při další kontrole by se znovu označily.\n"
                        + "Pokud je chcete synchronizovat trvale, upravte pravidla.\n\nPřesto zrušit značku?"),
                        Localization.Translate("Znovu synchronizovat"), MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            }

            var paths = new List<string>();
            foreach (Entry t in targets) paths.Add(t.FullPath);
            Apply(paths, false);
        }

        /// <summary>
        /// Clears the marks on the given paths without any confirmation.
        /// </summary>
        public void UnignorePaths(List<string> paths) { Apply(paths, false); }

        /// <summary>
        /// Each path is handled separately, so one failure does not stop the rest; errors are
        /// collected and shown together after the tree has been refreshed.
        /// </summary>
        void Apply(List<string> items, bool ignore) {
            var errors = new System.Text.StringBuilder();
            Cursor = Cursors.WaitCursor;
            foreach (string p in items) {
                try {
                    if (ignore) DbxIgnore.SetIgnored(p);
                    else DbxIgnore.Unignore(p);
                } catch (Exception ex) { errors.AppendLine(p + ":  " + ex.Message); }
            }
            Cursor = Cursors.Default;
            RefreshState();
            if (errors.Length > 0) MessageBox.Show(this, Localization.Translate("Některé položky se nepodařilo změnit:\n\n") + errors, Localization.Translate("Chyba"), MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        void OpenInExplorer(List<Entry> sel) {
            if (sel.Count != 1) return;
            // Quotes the path so explorer selects items whose names contain spaces; a failed start
            // is silently ignored.
            try { Process.Start("explorer.exe", "/select,\"" + sel[0].FullPath + "\""); } catch { }
        }

        void OpenFind() {
            if (root == null) return;
            // Opens a non-modal window owned by this form.
            new FindForm(this, root).Show(this);
        }

        void OpenRules() {
            // With no root yet, the user is asked to choose one first. Rules are reloaded after
            // the modal dialog closes, whatever its result.
            if (root == null) { ChooseRoot(); if (root == null) return; }
            using (var f = new RulesForm(this, ctx, root)) f.ShowDialog(this);
            ReloadRules();
        }
    }
}
