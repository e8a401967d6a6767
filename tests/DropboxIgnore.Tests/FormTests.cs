/*
 * Drives the find and rules windows through their real WinForms controls, finding buttons by their
 * captions and pumping messages with Application.DoEvents. The main window comes from AppContext,
 * and each test ends with ctx.Quit. One test marks items, waits for the search, then shows and
 * re-syncs rows. The other saves rule text and reloads it with RuleSet.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace DropboxIgnore.Tests
{
    /// <summary>Okna tak, jak je otevírá hlavní okno programu (AppContext -> MainForm).</summary>
    public class FormTests : TempDropbox
    {
        /// <summary>
        /// Walks depth first, yielding each parent before its descendants, so controls nested in
        /// panels are found too.
        /// </summary>
        static IEnumerable<T> All<T>(Control c) where T : Control
        {
            foreach (Control child in c.Controls)
            {
                if (child is T) yield return (T)child;
                foreach (T t in All<T>(child)) yield return t;
            }
        }

        /// <summary>
        /// Single throws when no button or several buttons carry this caption.
        /// </summary>
        static Button ButtonOf(Form f, string text) { return All<Button>(f).Single(b => b.Text == text); }

        MainForm OpenMain(out AppContext ctx)
        {
            // Creating AppContext opens a MainForm; DoEvents lets it register before the newest
            // open one is taken.
            ctx = new AppContext(Root, false);
            Application.DoEvents();
            return Application.OpenForms.OfType<MainForm>().Last();
        }

        [Fact]
        public void FindListsMarkedItemsAndSyncsSelectedAgain()
        {
            string marked = Dir("build_esp32");
            string file = File("docs/notes.tmp");
            File("docs/readme.txt");
            Dir("Projects/app");
            DbxIgnore.SetIgnored(marked);
            DbxIgnore.SetIgnored(file);

            AppContext ctx;
            MainForm main = OpenMain(out ctx);
            using (var find = new FindForm(main, Root))
            {
                find.Show(main);
                Button stop = ButtonOf(find, "Zastavit hledání");
                var clock = Stopwatch.StartNew();
                while (stop.Enabled && clock.ElapsedMilliseconds < 15000) Application.DoEvents();
                Assert.False(stop.Enabled);

                ListView list = All<ListView>(find).Single();
                var rows = list.Items.Cast<ListViewItem>().Select(i => i.Text + "|" + i.SubItems[1].Text).OrderBy(s => s).ToList();
                // Unmarked readme.txt and Projects/app must be absent; rows are sorted because
                // list order is not part of the check.
                Assert.Equal(new[] { "build_esp32|složka", "docs/notes.tmp|soubor" }, rows);

                list.Items.Cast<ListViewItem>().First(i => i.Text == "docs/notes.tmp").Selected = true;
                ButtonOf(find, "Zobrazit ve stromu").PerformClick();
                // Showing a file in the tree selects its parent folder's node.
                Assert.Equal("docs", All<TreeView>(main).Single().SelectedNode.Text);

                list.SelectedItems.Clear();
                list.Items.Cast<ListViewItem>().First(i => i.Text == "build_esp32").Selected = true;
                ButtonOf(find, "Znovu synchronizovat vybrané").PerformClick();
                // Re-syncing clears only the selected item's mark and removes its row.
                Assert.False(DbxIgnore.IsIgnored(marked));
                Assert.True(DbxIgnore.IsIgnored(file));
                Assert.Equal(new[] { "docs/notes.tmp" }, list.Items.Cast<ListViewItem>().Select(i => i.Text));
            }
            ctx.Quit();
        }

        [Fact]
        public void RulesSaveWritesWhatRuleSetLoads()
        {
            AppContext ctx;
            MainForm main = OpenMain(out ctx);
            using (var rules = new RulesForm(main, ctx, Root))
            {
                rules.Show(main);
                Application.DoEvents();
                TextBox text = All<TextBox>(rules).Single();
                // The box starts with the default rules, compared by parsed rule count rather than
                // by text.
                Assert.Equal(RuleSet.Parse(RuleSet.DefaultText).Count, RuleSet.Parse(text.Text).Count);
                text.Text = "# jen soubory\r\n*.tmp\r\n";
                ButtonOf(rules, "Uložit").PerformClick();
                rules.Close();
            }
            RuleSet rs = RuleSet.Load(Root);
            Assert.Equal(1, rs.Count);
            Assert.True(rs.Matches("a/b.tmp", "b.tmp", false));
            ctx.Quit();
        }
    }
}
