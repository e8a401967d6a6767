/*
 * Gives each test its own empty folder under the system temp path, named with a fresh GUID.
 * Helpers create folders and files in it and return their full paths, and Dispose deletes the
 * whole tree.
 */
using System;
using System.IO;

namespace DropboxIgnore.Tests
{
    /// <summary>Dočasná složka Dropboxu pro jeden test.</summary>
    public abstract class TempDropbox : IDisposable
    {
        protected readonly string Root = Path.Combine(Path.GetTempPath(), "dbx-test-" + Guid.NewGuid().ToString("N"));

        protected TempDropbox() { Directory.CreateDirectory(Root); }

        protected string Dir(string rel) { return Directory.CreateDirectory(Path.Combine(Root, rel)).FullName; }

        protected string File(string rel)
        {
            string p = Path.Combine(Root, rel);
            // Parent folders are created first, so nested relative paths such as docs/notes.tmp
            // work in one call.
            Directory.CreateDirectory(Path.GetDirectoryName(p));
            System.IO.File.WriteAllText(p, "x");
            return p;
        }

        public void Dispose() { Directory.Delete(Root, true); }
    }
}
