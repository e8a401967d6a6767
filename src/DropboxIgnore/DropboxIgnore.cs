/*
 * Entry records one listed item and how its sync state was determined: marked itself, inside a
 * marked folder, or only matching a rule. FileSystem provides the shared path helpers. They hide
 * Dropbox and Windows system files from listings, convert absolute paths into the slash-separated
 * relative form that rule matching uses, detect links so tree walks avoid them, and format byte
 * counts. The listing and probe helpers return an empty or false result instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32.SafeHandles;

namespace DropboxIgnore
{
    internal class Entry
    {
        public string FullPath;
        public string Name;
        public bool   IsDir;
        public bool   Ignored;
        public bool   Inherited;
        public bool   RuleMatch; // cesta odpovídá pravidlům, ale zatím není označená

        /// <summary>Opravdu se nesynchronizuje – buď přímo označená, nebo pod označenou složkou.</summary>
        public bool Effective { get { return Ignored || Inherited; } }
    }

    internal static class FileSystem
    {
        public static readonly char[] PathSeparators = { '\\', '/' };

        // systémové položky Dropboxu a Windows (.dropbox*, desktop.ini, thumbs.db) se vynechávají
        public static bool Skip(string name)
        {
            return name.StartsWith(".dropbox", StringComparison.OrdinalIgnoreCase)
                || name.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)
                || name.Equals("thumbs.db", StringComparison.OrdinalIgnoreCase);
        }

        public static string RelativePath(string root, string full)
        {
            // Does not check that full lies under root; it just cuts off root's length. Example:
            // root "D:\Dropbox\" and full "D:\Dropbox\a\b.txt" give "a/b.txt", while the root
            // itself gives an empty string.
            string r = root.TrimEnd(PathSeparators);
            if (full.Length <= r.Length) return string.Empty;
            return full.Substring(r.Length).TrimStart(PathSeparators).Replace('\\', '/');
        }

        public static bool HasSubdirs(string path)
        {
            try
            {
                // Stops at the first subfolder that is not skipped. An access error gives false.
                foreach (string d in Directory.EnumerateDirectories(path))
                    if (!Skip(Path.GetFileName(d))) return true;
            }
            catch { }
            return false;
        }

        public static DirectoryInfo[] ListDirs(string path)
        {
            try
            {
                DirectoryInfo[] all = new DirectoryInfo(path).GetDirectories();
                var list = new List<DirectoryInfo>();
                foreach (DirectoryInfo d in all)
                    if (!Skip(d.Name)) list.Add(d);
                // Sorts by name, case-insensitively under the current culture, matching the order
                // RuleScanner uses.
                list.Sort(delegate(DirectoryInfo a, DirectoryInfo b)
                {
                    return string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase);
                });
                return list.ToArray();
            }
            catch { return new DirectoryInfo[0]; }
        }

        // ReparsePoint = symlink / junction (pozor na smyčky při rekurzi)
        public static bool IsReparse(string path)
        {
            // If the attributes cannot be read, the item counts as a link, so recursive walks do
            // not descend into it.
            try { return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0; }
            catch { return true; }
        }

        /// <summary>
        /// Example: 1536 gives "1.5 kB", and 10485760 gives "10 MB" (two divisions by 1024, and the
        /// result is not under 10). Values stop growing at TB, and the decimal separator follows
        /// the current culture.
        /// </summary>
        public static string FormatSize(long n)
        {
            if (n < 1024) return n + " B";
            double v = n / 1024.0;
            string[] units = { "kB", "MB", "GB", "TB" };
            int i = 0;
            while (v >= 1024 && i < units.Length - 1) { v /= 1024; i++; }
            return v.ToString(v < 10 ? "0.0" : "0") + " " + units[i];
        }
    }
}
