using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace DropboxIgnore
{
    /// <summary>
    /// Značka Dropboxu „nesynchronizovat“: alternativní datový proud ":com.dropbox.ignored" u položky.
    /// Platí jen neprázdný obsah; prázdný proud nebo jen bílé znaky a BOM se nepočítají.
    /// </summary>
    internal static class DbxIgnore
    {
        private const string StreamSuffix = ":com.dropbox.ignored";
        private const int ERROR_FILE_NOT_FOUND = 2;

        private static string StreamPath(string path)
        {
            // předpona '\\?\' obchází limit MAX_PATH; síťové cesty dostanou '\\?\UNC\'
            string p = path.TrimEnd('\\');
            // The trailing backslash is trimmed first, so "C:\dir\" becomes
            // "\\?\C:\dir:com.dropbox.ignored" and "\\srv\share\x" becomes
            // "\\?\UNC\srv\share\x:com.dropbox.ignored".
            if (!p.StartsWith(@"\\?\"))
                p = p.StartsWith(@"\\") ? @"\\?\UNC\" + p.Substring(2) : @"\\?\" + p;
            return p + StreamSuffix;
        }

        /// <summary>Je cesta označená? Proud se otevře pro čtení; když neexistuje, značka není.
        ///  Když existuje, ale nejde přečíst, počítá se jako značka.</summary>
        public static bool IsIgnored(string path)
        {
            // Any failure to open, whether the stream or item is missing or access is denied,
            // reads as not marked.
            using (var h = Native.CreateFileW(StreamPath(path), 0x80000000u, // GENERIC_READ
                Native.FILE_SHARE_READ | Native.FILE_SHARE_WRITE | Native.FILE_SHARE_DELETE,
                IntPtr.Zero, Native.OPEN_EXISTING, 0, IntPtr.Zero))
            {
                if (h.IsInvalid) return false;
                // Only the first 64 bytes are inspected. A marker whose first meaningful byte
                // comes later counts as empty.
                var buf = new byte[64];
                uint read;
                if (!Native.ReadFile(h, buf, (uint)buf.Length, out read, IntPtr.Zero))
                    return true; // existuje, ale nejde to přečíst
                for (int i = 0; i < read; i++)
                {
                    byte b = buf[i];
                    if (b != 0 && b != 9 && b != 10 && b != 13 && b != 32 &&
                        b != 0xEF && b != 0xBB && b != 0xBF && b != 0xFE && b != 0xFF)
                        return true; // cokoli jiného než prázdný obsah nebo BOM = značka platí
                }
                return false;
            }
        }

        /// <summary>Nastaví značku: proud se vytvoří (nebo přepíše) s jedním znakem '1'.</summary>
        public static void SetIgnored(string path)
        {
            using (var h = Native.CreateFileW(StreamPath(path), 0x40000000u, // GENERIC_WRITE
                Native.FILE_SHARE_READ, IntPtr.Zero, 2u, // CREATE_ALWAYS
                0x80u, IntPtr.Zero)) // FILE_ATTRIBUTE_NORMAL
            {
                // Failures throw Win32Exception, and the caller decides whether to ignore them.
                if (h.IsInvalid) throw new Win32Exception(Marshal.GetLastWin32Error());
                var buf = Encoding.ASCII.GetBytes("1");
                uint written;
                if (!Native.WriteFile(h, buf, (uint)buf.Length, out written, IntPtr.Zero))
                    throw new Win32Exception(Marshal.GetLastWin32Error());
            }
        }

        /// <summary>Odstraní značku. Když proud nejde smazat, vyprázdní ho – prázdná značka neplatí.</summary>
        public static void Unignore(string path)
        {
            string s = StreamPath(path);
            if (Native.DeleteFileW(s)) return;
            int err = Marshal.GetLastWin32Error();
            // No stream means there is no mark to remove.
            if (err == ERROR_FILE_NOT_FOUND) return;

            // Deletion failed for another reason, so the stream is truncated to zero bytes
            // instead, which IsIgnored reads as unmarked. If even that fails, the original delete
            // error is thrown.
            using (var h = Native.CreateFileW(s, 0x40000000u, // GENERIC_WRITE
                Native.FILE_SHARE_READ, IntPtr.Zero, 2u, // CREATE_ALWAYS
                0x80u, IntPtr.Zero)) // FILE_ATTRIBUTE_NORMAL
            {
                if (h.IsInvalid) throw new Win32Exception(err);
            }
        }
    }
}
