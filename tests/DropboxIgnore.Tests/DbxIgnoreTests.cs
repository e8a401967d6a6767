/*
 * Checks the ignore mark that DbxIgnore keeps: a mark can be set on a folder and on a file, read
 * back, and removed from one item without touching the other. A mark stream that holds nothing, or
 * only a BOM with whitespace, must not count as a mark. Each test runs inside its own temporary
 * folder.
 */
using System;
using Xunit;

namespace DropboxIgnore.Tests
{
    public class DbxIgnoreTests : TempDropbox
    {
        [Fact]
        public void MarkIsSetReadBackAndRemoved()
        {
            string dir = Dir("build_esp32"), file = File("a.tmp");
            Assert.False(DbxIgnore.IsIgnored(dir));
            DbxIgnore.SetIgnored(dir);
            DbxIgnore.SetIgnored(file);
            Assert.True(DbxIgnore.IsIgnored(dir));
            Assert.True(DbxIgnore.IsIgnored(file));
            // Removing the folder's mark must leave the file's mark in place.
            DbxIgnore.Unignore(dir);
            Assert.False(DbxIgnore.IsIgnored(dir));
            Assert.True(DbxIgnore.IsIgnored(file));
            DbxIgnore.Unignore(dir); // bez značky: nic se nestane
            Assert.False(DbxIgnore.IsIgnored(dir));
        }

        [Theory]
        [InlineData(new byte[0])]
        [InlineData(new byte[] { 0xEF, 0xBB, 0xBF, 0x20, 0x0D, 0x0A })]
        public void EmptyOrBomOnlyStreamIsNoMark(byte[] content)
        {
            string dir = Dir("d");
            // proud zapsaný stejně jako v DbxIgnore.SetIgnored, jen s jiným obsahem
            using (var h = Native.CreateFileW(@"\\?\" + dir + ":com.dropbox.ignored", 0x40000000u,
                Native.FILE_SHARE_READ, IntPtr.Zero, 2u, 0x80u, IntPtr.Zero))
            {
                uint written;
                Assert.False(h.IsInvalid);
                Assert.True(Native.WriteFile(h, content, (uint)content.Length, out written, IntPtr.Zero));
            }
            // The stream exists, but with only these bytes the item must still read as unmarked.
            Assert.False(DbxIgnore.IsIgnored(dir));
        }
    }
}
