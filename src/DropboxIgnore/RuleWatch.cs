/*
 * RuleSet turns the shared rules file into anchored regexes, matched against either an item's name
 * or its path relative to the Dropbox root. RuleScanner walks the whole tree and collects unmarked
 * items that match. RuleWatcher puts the two together. Start loads the rules, watches for items
 * being created or renamed, checks the rules file's timestamp every 5 s, and runs a full scan at
 * startup, after a rules change and after a watcher error. Every match is marked through
 * DbxIgnore.SetIgnored and then reported in batches through Marked. These callbacks run on
 * thread-pool threads, so the Marked and RulesChanged handlers are not called on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace DropboxIgnore
{
    /// <summary>
    /// Pravidla a hlídání. Smyslem je, že po novém buildu (vzniknou složky jako build_esp32,
    /// build_release, …) se označí samy, ihned po vzniku, bez ruční kontroly.
    /// Samotná značka platí jen na počítači, kde se nastaví – hlídání proto běží na každém PC zvlášť.
    /// </summary>
    class RuleSet
    {
        /// <summary>
        /// Matches always rejects an item with this name, so the rules file itself is never marked.
        /// </summary>
        public const string FileName = "dropbox-ignore-rules.txt";
        /// <summary>
        /// The active rules in both defaults are identical and only the comment lines differ, so
        /// changing the language does not change what the defaults match.
        /// </summary>
        const string DefaultCs =
            "# Pravidla pro DropboxIgnore – co se nemá synchronizovat.\r\n" +
            "# Soubor leží v kořeni Dropboxu, takže ho sdílí všechny počítače.\r\n" +
            "# Jeden vzor na řádek, # = komentář.\r\n" +
            "#\r\n" +
            "#   build/        složka \"build\" kdekoliv (lomítko na konci = jen složky)\r\n" +
            "#   build_*/      složky začínající \"build_\" (build_esp32, build_release …)\r\n" +
            "#   *.tmp         soubory i složky s příponou .tmp\r\n" +
            "#   Projekty/*/build/   vzor s lomítkem uvnitř = cesta od kořene Dropboxu\r\n" +
            "#   * = cokoliv kromě lomítka,  ** = cokoliv i přes podsložky,  ? = jeden znak\r\n" +
            "\r\n" +
            "build/\r\n" +
            "build_*/\r\n" +
            ".pio/\r\n" +
            "# node_modules/\r\n";
        const string DefaultEn =
            "# Rules for DropboxIgnore – what should not sync.\r\n" +
            "# The file is in the root of your Dropbox, so all your computers share it.\r\n" +
            "# One pattern per line, # = comment.\r\n" +
            "#\r\n" +
            "#   build/        a folder named \"build\" anywhere (trailing slash = folders only)\r\n" +
            "#   build_*/      folders starting with \"build_\" (build_esp32, build_release …)\r\n" +
            "#   *.tmp         files and folders ending with .tmp\r\n" +
            "#   Projects/*/build/   a slash inside = path from the Dropbox root\r\n" +
            "#   * = anything except a slash,  ** = anything across subfolders,  ? = one character\r\n" +
            "\r\n" +
            "build/\r\n" +
            "build_*/\r\n" +
            ".pio/\r\n" +
            "# node_modules/\r\n";

        public static string DefaultText { get { return Localization.En ? DefaultEn : DefaultCs; } }

        /// <summary>
        /// DirOnly comes from a trailing slash. ByPath means the regex is tested against the whole
        /// relative path instead of just the item's name.
        /// </summary>
        class Rule
        {
            public Regex Rx;
            public bool  DirOnly;
            public bool  ByPath;
        }

        readonly List<Rule> list = new List<Rule>();
        /// <summary>
        /// True once any rule can apply to files. When it is false, the scan skips listing files
        /// and the watcher ignores file events.
        /// </summary>
        bool hasFileRules;

        public int  Count        { get { return list.Count; } }
        public bool IsEmpty      { get { return list.Count == 0; } }
        public bool HasFileRules { get { return hasFileRules; } }

        public static string PathFor(string root)
        {
            return Path.Combine(root, FileName);
        }

        /// <summary>
        /// A null root, a missing file or a read error all give an empty RuleSet, which turns both
        /// scanning and watching into no-ops.
        /// </summary>
        public static RuleSet Load(string root)
        {
            try
            {
                if (root != null)
                {
                    string p = PathFor(root);
                    if (File.Exists(p)) return Parse(File.ReadAllText(p));
                }
            }
            catch { }
            return new RuleSet();
        }

        public static RuleSet Parse(string text)
        {
            var rs = new RuleSet();
            // Splitting on '\n' followed by Trim also strips the '\r' of CRLF line endings.
            foreach (string raw in text.Split('\n'))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                // Backslashes become slashes, because relative paths from FileSystem.RelativePath
                // always use '/'.
                line = line.Replace('\\', '/');

                var r = new Rule();
                if (line.EndsWith("/")) { r.DirOnly = true; line = line.TrimEnd('/'); }
                if (line.StartsWith("/")) { r.ByPath = true; line = line.TrimStart('/'); }
                if (line.Length == 0) continue;
                if (line.IndexOf('/') >= 0) r.ByPath = true;

                try
                {
                    // The ^…$ anchors make the whole name or path match, case-insensitively. For
                    // example, "build_*" matches "BUILD_esp32" but not "mybuild_x". A pattern that
                    // fails to compile is skipped without any message.
                    r.Rx = new Regex("^" + Glob(line) + "$",
                        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                }
                catch { continue; }

                if (!r.DirOnly) rs.hasFileRules = true;
                rs.list.Add(r);
            }
            return rs;
        }

        static string Glob(string s)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '*')
                {
                    if (i + 1 < s.Length && s[i + 1] == '*')
                    {
                        i++;
                        if (i + 1 < s.Length && s[i + 1] == '/') { i++; sb.Append("(?:.*/)?"); }
                        else sb.Append(".*");
                    }
                    else sb.Append("[^/]*");
                }
                else if (c == '?') sb.Append("[^/]");
                else sb.Append(Regex.Escape(c.ToString()));
            }
            return sb.ToString();
        }

        /// <summary>Odpovídá relativní cesta (lomítka /) pravidlům? Soubor pravidel se vždycky vynechá.</summary>
        public bool Matches(string rel, string name, bool isDir)
        {
            // An empty relative path (the root itself) never matches.
            if (rel.Length == 0) return false;
            if (name.Equals(FileName, StringComparison.OrdinalIgnoreCase)) return false;
            foreach (Rule r in list)
            {
                if (r.DirOnly && !isDir) continue;
                // The first rule that applies decides; the order of rules does not change the
                // result.
                if (r.Rx.IsMatch(r.ByPath ? rel : name)) return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Found is incremented through Interlocked and Matches is locked, so another thread can read
    /// progress while a scan is still running.
    /// </summary>
    class ScanResult
    {
        public int Dirs;
        public int Found;
        public readonly List<string> Matches = new List<string>();
    }

    static class RuleScanner
    {
        /// <summary>
        /// Projde celý Dropbox do hloubky a posbírá neoznačené položky, které odpovídají pravidlům.
        /// Do složek, které pravidlům odpovídají nebo jsou už označené, a do odkazů (reparse) nesestupuje.
        /// Soubory čte jen tehdy, když existují pravidla i pro soubory.
        /// </summary>
        public static void Scan(string root, RuleSet rs, ScanResult res, Func<bool> cancel)
        {
            // With no rules there is no walk at all, and Dirs stays 0.
            if (rs.IsEmpty) return;
            // The depth-first walk uses an explicit stack instead of recursion, so deep trees
            // cannot overflow the call stack.
            var stack = new Stack<string>();
            stack.Push(root);
            while (stack.Count > 0 && !cancel())
            {
                string dir = stack.Pop();
                string[] sub, files = null;
                // A folder that cannot be listed is skipped whole and not counted in Dirs.
                try
                {
                    sub = Directory.GetDirectories(dir);
                    if (rs.HasFileRules) files = Directory.GetFiles(dir);
                }
                catch { continue; }
                res.Dirs++;

                if (files != null)
                    foreach (string f in files)
                    {
                        string fn = Path.GetFileName(f);
                        if (FileSystem.Skip(fn)) continue;
                        if (!rs.Matches(FileSystem.RelativePath(root, f), fn, false)) continue;
                        // The mark is checked only after a rule matches, so the alternate stream
                        // is opened only for candidates.
                        if (DbxIgnore.IsIgnored(f)) continue;
                        lock (res.Matches) res.Matches.Add(f);
                        Interlocked.Increment(ref res.Found);
                    }

                // Subfolders are sorted and then pushed in reverse, so they pop in ascending name
                // order.
                Array.Sort(sub, StringComparer.CurrentCultureIgnoreCase);
                for (int i = sub.Length - 1; i >= 0; i--)
                {
                    string d = sub[i];
                    string name = Path.GetFileName(d);
                    if (FileSystem.Skip(name)) continue;
                    if (DbxIgnore.IsIgnored(d)) continue; // obsah označené složky se nesynchronizuje
                    // A matching folder is collected and not entered, so nothing inside it is
                    // reported on its own.
                    if (rs.Matches(FileSystem.RelativePath(root, d), name, true))
                    {
                        lock (res.Matches) res.Matches.Add(d);
                        Interlocked.Increment(ref res.Found);
                    }
                    else if (!FileSystem.IsReparse(d)) stack.Push(d);
                }
            }
            // The final list is sorted by full path.
            lock (res.Matches) res.Matches.Sort(StringComparer.CurrentCultureIgnoreCase);
        }
    }

    /// <summary>
    /// Marks new items against the rules while running. Start must be called once after
    /// construction, and Dispose stops the watcher, the timers and any scan still in progress.
    /// </summary>
    class RuleWatcher : IDisposable
    {
        readonly string root;
        FileSystemWatcher fsw;
        Timer flushTimer, rulesTimer;
        volatile bool disposed;
        /// <summary>
        /// Replaced as a whole on each reload. Readers copy it into a local variable so that one
        /// check uses a single rule set throughout.
        /// </summary>
        volatile RuleSet rules = new RuleSet();
        readonly object sync = new object();
        /// <summary>
        /// Guarded by sync. Flush swaps it for a fresh list.
        /// </summary>
        List<string> marked = new List<string>();
        /// <summary>
        /// The rules file's last write time as of the last load, or MinValue when the file was
        /// absent.
        /// </summary>
        DateTime rulesStamp = DateTime.MinValue;
        /// <summary>
        /// scanning is 0 or 1 and is set through Interlocked. rescanPending asks the running scan
        /// to make one more pass.
        /// </summary>
        int scanning, rescanPending;

        public RuleWatcher(string root)
        {
            this.root = root;
        }

        public event Action<List<string>> Marked;
        public event Action RulesChanged;

        public int RuleCount { get { return rules.Count; } }

        public void Start()
        {
            // Rules are loaded before the watcher starts, so the first events are checked against
            // current rules.
            LoadRules();
            fsw = new FileSystemWatcher(root);
            fsw.IncludeSubdirectories = true;
            // jen vznik a přejmenování souborů a složek
            fsw.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName;
            // Events that overflow this 64 KB buffer trigger the Error handler, which starts a
            // full rescan.
            fsw.InternalBufferSize = 64 * 1024;
            fsw.Created += delegate(object s, FileSystemEventArgs e) { Handle(e.FullPath); };
            fsw.Renamed += delegate(object s, RenamedEventArgs e) { Handle(e.FullPath); };
            fsw.Error += delegate { StartScan(); }; // přetečení bufferu – projde se znovu celý Dropbox
            fsw.EnableRaisingEvents = true;
            // Created disarmed; Mark arms it. Mark checks it for null, because a watcher event can
            // arrive before this line runs.
            flushTimer = new Timer(Flush, null, Timeout.Infinite, Timeout.Infinite);
            // The first check runs after 5 s and repeats every 5 s.
            rulesTimer = new Timer(CheckRules, null, 5000, 5000);
            // The initial full scan catches items that were created while the app was not running.
            StartScan();
        }

        void LoadRules()
        {
            try
            {
                string p = RuleSet.PathFor(root);
                rulesStamp = File.Exists(p) ? File.GetLastWriteTimeUtc(p) : DateTime.MinValue;
            }
            catch { }
            rules = RuleSet.Load(root);
        }

        void CheckRules(object state)
        {
            if (disposed) return;
            try
            {
                string p = RuleSet.PathFor(root);
                DateTime t = File.Exists(p) ? File.GetLastWriteTimeUtc(p) : DateTime.MinValue;
                // Deleting the rules file also changes the stamp (to MinValue), and reloading then
                // gives empty rules.
                if (t == rulesStamp) return;
                LoadRules();
                // Copying the delegate to a local first means a handler that unsubscribes on
                // another thread cannot cause a null call.
                Action ch = RulesChanged;
                if (ch != null) ch();
                StartScan();
            }
            catch { }
        }

        public void StartScan()
        {
            if (disposed) return;
            // If a scan is already running, only a follow-up is requested. Several requests made
            // during one pass collapse into a single extra pass instead of starting scans side by
            // side.
            if (Interlocked.Exchange(ref scanning, 1) == 1) { rescanPending = 1; return; }
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    do
                    {
                        // Cleared before the pass starts, so a request that arrives during this
                        // pass triggers another one.
                        rescanPending = 0;
                        var res = new ScanResult();
                        // The rules field is read fresh on each pass, so a pass after a reload
                        // uses the new rules. Setting disposed stops the walk early.
                        RuleScanner.Scan(root, rules, res, delegate { return disposed; });
                        foreach (string p in res.Matches) Mark(p);
                    } while (rescanPending == 1 && !disposed);
                }
                catch { }
                finally { scanning = 0; }
            });
        }

        void Handle(string path)
        {
            try
            {
                if (disposed) return;
                // Taking one local copy keeps the rule set from changing partway through handling
                // this event.
                RuleSet rs = rules;
                if (rs.IsEmpty) return;
                string name = Path.GetFileName(path);
                if (FileSystem.Skip(name)) return;
                // An item that has already vanished counts as a file here.
                bool isDir = Directory.Exists(path);
                if (!isDir && !rs.HasFileRules) return;
                if (!rs.Matches(FileSystem.RelativePath(root, path), name, isDir)) return;
                // Items that are already marked, or that sit under a marked folder, are left
                // alone.
                if (DbxIgnore.IsIgnored(path) || AncestorIgnored(path)) return;
                Mark(path);
            }
            catch { }
        }

        bool AncestorIgnored(string path)
        {
            string r = root.TrimEnd(FileSystem.PathSeparators);
            // Walks up from the parent and stops before reaching the root. Example: root
            // D:\Dropbox and path D:\Dropbox\a\b\build check D:\Dropbox\a\b and then D:\Dropbox\a.
            for (string d = Path.GetDirectoryName(path); d != null && d.Length > r.Length; d = Path.GetDirectoryName(d))
                if (DbxIgnore.IsIgnored(d)) return true;
            return false;
        }

        /// <summary>Označí položku. Chyba zápisu se tiše přeskočí; označené položky se hlásí
        ///  hromadně 1,5 s po poslední značce.</summary>
        void Mark(string path)
        {
            if (disposed) return;
            // If writing the mark fails, the item is neither recorded nor reported.
            try { DbxIgnore.SetIgnored(path); }
            catch { return; }
            lock (sync)
            {
                marked.Add(path);
                // Each new mark restarts the 1.5 s delay, so a burst of marks such as a full build
                // output is reported as one batch.
                if (flushTimer != null) flushTimer.Change(1500, Timeout.Infinite);
            }
        }

        void Flush(object state)
        {
            List<string> batch;
            // The list is swapped under the lock, so marks made while the callback runs go into
            // the new list.
            lock (sync) { batch = marked; marked = new List<string>(); }
            Action<List<string>> cb = Marked;
            // When nobody is subscribed, the batch is simply dropped.
            if (batch.Count > 0 && cb != null && !disposed) cb(batch);
        }

        public void Dispose()
        {
            // disposed is set first so that scans, handlers and callbacks already in progress stop
            // at their next check.
            disposed = true;
            if (fsw != null) { fsw.EnableRaisingEvents = false; fsw.Dispose(); fsw = null; }
            // The timer is disposed under the same lock that Mark uses, so Mark cannot call Change
            // on a timer that has already been disposed.
            lock (sync) { if (flushTimer != null) { flushTimer.Dispose(); flushTimer = null; } }
            if (rulesTimer != null) { rulesTimer.Dispose(); rulesTimer = null; }
        }
    }
}
