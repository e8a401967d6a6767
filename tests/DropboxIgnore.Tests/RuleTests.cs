/*
 * Covers parsing and matching of rule lines, the one-off scan of a folder tree, and the live
 * watcher. RuleSetTests feeds single patterns with a relative path, a name and a folder flag to
 * Matches. RuleScannerTests builds a tree that mixes matching, marked and nested items and checks
 * what Scan reports. RuleWatcherTests writes a rules file, starts a watcher and waits for it to
 * mark a new folder.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Xunit;

namespace DropboxIgnore.Tests
{
    public class RuleSetTests
    {
        /// <summary>
        /// A trailing slash limits a rule to folders, and a pattern without an inner slash matches
        /// the name at any depth. A leading or inner slash anchors the pattern at the root. Both *
        /// and ? stay within one segment, and ? matches exactly one character. ** spans zero or
        /// more segments, and the rules file itself never matches.
        /// </summary>
        [Theory]
        [InlineData("build/", "x/build", "build", true, true)]
        [InlineData("build/", "x/build", "build", false, false)]       // lomítko na konci = jen složky
        [InlineData("*.tmp", "a/b.tmp", "b.tmp", false, true)]
        [InlineData("*.tmp", "a/b.tmp", "b.tmp", true, true)]
        [InlineData("build_*/", "build_esp32", "build_esp32", true, true)]
        [InlineData("Projects/*/build/", "Projects/app/build", "build", true, true)]
        [InlineData("Projects/*/build/", "Projects/a/b/build", "build", true, false)] // * nejde přes lomítko
        [InlineData("Projects/*/build/", "x/Projects/app/build", "build", true, false)] // cesta od kořene
        [InlineData("/build/", "build", "build", true, true)]
        [InlineData("/build/", "x/build", "build", true, false)]
        [InlineData("Projects/**/out/", "Projects/a/b/out", "out", true, true)]
        [InlineData("Projects/**/out/", "Projects/out", "out", true, true)]
        [InlineData("log?.txt", "log1.txt", "log1.txt", false, true)]
        [InlineData("log?.txt", "log12.txt", "log12.txt", false, false)]
        [InlineData("# build/", "build", "build", true, false)]        // komentář
        [InlineData("*.txt", RuleSet.FileName, RuleSet.FileName, false, false)] // soubor pravidel nikdy
        public void Matches(string rules, string rel, string name, bool isDir, bool expected)
        {
            Assert.Equal(expected, RuleSet.Parse(rules).Matches(rel, name, isDir));
        }

        [Fact]
        public void ParseSkipsCommentsAndBlankLines()
        {
            RuleSet rs = RuleSet.Parse("# komentář\r\n\r\nbuild/\r\n  *.tmp  \r\n");
            Assert.Equal(2, rs.Count);
            // A set made only of folder patterns, which all end in a slash, reports no file rules.
            Assert.True(rs.HasFileRules);
            Assert.False(RuleSet.Parse("build/\n.pio/").HasFileRules);
        }
    }

    public class RuleScannerTests : TempDropbox
    {
        [Fact]
        public void FindsUnmarkedMatchesAndSkipsMarkedOrMatchingFolders()
        {
            string esp = Dir("build_esp32");
            Dir("build_esp32/build_inner");                 // uvnitř odpovídající složky: nehledá se
            string byPath = Dir("Projects/app/build");
            Dir("Other/app/build");                         // vzor s lomítkem platí jen od kořene
            string tmp = File("docs/a.tmp");
            string marked = File("docs/b.tmp");
            DbxIgnore.SetIgnored(marked);
            DbxIgnore.SetIgnored(Dir("old"));
            Dir("old/build_x");                             // uvnitř označené složky: nehledá se
            File(".dropbox.cache/c.tmp");                   // systémová položka Dropboxu

            var res = new ScanResult();
            RuleScanner.Scan(Root, RuleSet.Parse("build_*/\n*.tmp\nProjects/*/build/"), res, delegate { return false; });

            // build_inner sits inside a matching folder and old/build_x inside a marked one.
            // Neither is reported, and neither are marked b.tmp, unanchored Other/app/build or the
            // .dropbox.cache item.
            var expected = new List<string> { esp, tmp, byPath };
            // Matches is compared as a list sorted by current culture ignoring case.
            expected.Sort(System.StringComparer.CurrentCultureIgnoreCase);
            Assert.Equal(expected, res.Matches);
            Assert.Equal(3, res.Found);
        }
    }

    public class RuleWatcherTests : TempDropbox
    {
        [Fact]
        public void MarksNewMatchingFolderAndRaisesMarked()
        {
            System.IO.File.WriteAllText(RuleSet.PathFor(Root), "build/\n");
            Dir("Projects");
            var marked = new List<string>();
            var raised = new ManualResetEvent(false);
            using (var w = new RuleWatcher(Root))
            {
                // Marked may be raised on another thread, hence the lock and the event that wakes
                // the test.
                w.Marked += delegate(List<string> l) { lock (marked) marked.AddRange(l); raised.Set(); };
                w.Start();
                Assert.Equal(1, w.RuleCount);
                // Gives the watcher time to start watching before the folders appear, so their
                // creation is seen.
                Thread.Sleep(500);
                string build = Dir("Projects/build");
                Dir("Projects/src");
                // Waits up to 15 s for the event. Only build matches build/, so src stays unmarked
                // and the event carries just one path.
                Assert.True(raised.WaitOne(15000));
                Assert.True(DbxIgnore.IsIgnored(build));
                Assert.False(DbxIgnore.IsIgnored(Path.Combine(Root, "Projects/src")));
                lock (marked) Assert.Equal(new[] { build }, marked);
            }
        }
    }
}
