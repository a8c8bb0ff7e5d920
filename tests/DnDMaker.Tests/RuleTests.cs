/*
 * Rules of the maker's library model and files: how saved JSON nests sections and namespaces, and
 * how a layout is rebuilt from the wizard rows kept for an action. Also how CSV translation
 * entries are written, parsed and sorted, and how save and load behave with no library, with two
 * libraries and on reopening. The UI tests start the maker directly and close it in a finally
 * block. The CSV tests use plain objects and files in the shared temporary folder.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DnDMaker.Example;
using Newtonsoft.Json.Linq;
using SolbeTec.DnD;
using SolbeTec.DnD.Arguments;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Input;
using SolbeTec.Plugins;
using Xunit;

namespace DnDMaker.Tests
{
    [Collection("maker")]
    public class RuleTests
    {
        public RuleTests()
        {
            Studio.Start();
        }

        [Fact]
        public void LibraryJson_NestsSectionsWithTheirNamespaces_AndLooseActionsGoToDefault()
        {
            Maker.StartDirectly();
            try
            {
                Maker.MakeLibrary("Rules", "Move", "Walk");
                TreeView tree = Maker.LibraryTree;
                // Selecting the Move node makes it the parent of the next section, so Jump and its
                // action Hop are saved under Move's own sections.
                tree.Click(tree.Nodes[0].Nodes[0]);
                Maker.Click(Maker.MakerWindow, "btn_addsection");
                Maker.TypeNodeName("Jump");
                Maker.NewAction("Hop");
                // With the library root selected, the new action belongs to no section. Saving
                // puts it in a section named Default, written after Move.
                tree.Click(tree.Nodes[0]);
                Maker.NewAction("Loose");
                Maker.Save();

                JObject sections = (JObject)JObject.Parse(File.ReadAllText(Path.Combine(Maker.LibraryFolder("Rules"), "Rules.json")))["sections"];
                Assert.Equal(new[] { "Move", "Default" }, sections.Properties().Select(p => p.Name));
                // A namespace is the library name followed by the section path, joined with dots:
                // Rules.Move, Rules.Move.Jump, Rules.Default.
                Assert.Equal("Rules.Move", (string)sections["Move"]["actions"]["Walk"]["namespace"]);
                Assert.Equal("Rules.Move.Jump", (string)sections["Move"]["sections"]["Jump"]["actions"]["Hop"]["namespace"]);
                Assert.Equal("Rules.Default", (string)sections["Default"]["actions"]["Loose"]["namespace"]);
            }
            finally
            {
                Maker.Close();
            }
        }

        [Fact]
        public void RegenerateLayout_RebuildsTheLayoutFromTheWizardRowsKeptForTheAction()
        {
            Maker.StartDirectly();
            try
            {
                Maker.MakeLibrary("Regen", "Move", "Jump");
                // Delete empties the preview. The regenerate command rebuilds it from the rows
                // kept for Jump, height (caption Height, value 32) and height_relative, without
                // opening the layout wizard.
                Keyboard.Press("Delete");
                Assert.Empty(Arguments());

                Command.execute("dndmaker_regeneratelayout");

                List<DnDArgumentGadget> arguments = Arguments();
                Assert.Equal(new[] { "height", "height_relative" }, arguments.Select(a => a.TagName));
                Assert.Equal("Height", arguments[0].Caption);
                Assert.Equal("32", ((DnDExpressionInput)arguments[0]).Value);
                Assert.Null(Maker.Shown("DnDMaker_LayoutWizard"));
            }
            finally
            {
                Maker.Close();
            }
        }

        private static List<DnDArgumentGadget> Arguments()
        {
            return Maker.Descendants(Maker.Find<GUIBase>("preview_panel")).OfType<DnDArgumentGadget>().ToList();
        }

        [Fact]
        public void Save_WithoutALibrary_OnlyTellsTheUser()
        {
            Maker.StartDirectly();
            try
            {
                // With no library, CTRL+S only raises the MustMakeLibrary pop-up, which the
                // close-pop-up command dismisses.
                Keyboard.Press("CTRL+S");
                Assert.Equal("DnDMaker_MustMakeLibrary", Maker.PopUp());
                Command.execute("dndmaker_closepopup");
            }
            finally
            {
                Maker.Close();
            }
        }

        [Fact]
        public void CsvEntry_QuotesEnglishAndTranslationOnly_AndReadsBack()
        {
            // Only the English text and translation are quoted, with inner quotes doubled. Name,
            // restrictions and description stay bare, so empty restrictions is just two commas.
            var entry = new CSVEntry { Name = "DnD_Say", EnglishVersion = "Say \"hi\", then wait", Translation = "", Restrictions = "", Description = "speech" };
            string line = entry.ToString();
            Assert.Equal("DnD_Say,\"Say \"\"hi\"\", then wait\",\"\",,speech", line);

            var back = new CSVEntry();
            Assert.True(back.ParseFromString(line));
            Assert.Equal("DnD_Say", back.Name);
            Assert.Equal("speech", back.Description);
            // A three-field line is rejected rather than read in part.
            Assert.False(new CSVEntry().ParseFromString("only,three,fields"));
        }

        [Fact]
        public void CsvFile_DropsLinesThatAreNotEntries_AndSortsLikeTheLibrary()
        {
            string path = Path.Combine(Studio.Root, "sort.csv");
            // The blank line and the line without fields are dropped, and the rest keep file
            // order. After sorting, Other, which no action uses, comes first, then A_Story and
            // B_Story in the order their actions were added.
            File.WriteAllText(path, "B_Story,\"b\",\"\",,\n\nbroken line\nA_Story,\"a\",\"\",,\nOther,\"o\",\"\",,\n");
            var file = new CSVFile();
            file.Load(path);
            Assert.Equal(new[] { "B_Story", "A_Story", "Other" }, file.Entries.Select(e => e.Name));

            var library = new DnD.DnDLibrary("Sort");
            var section = new DnD.DnDSection("S", "S");
            section.AddAction(new DnD.DnDAction("A") { Story = "A_Story" });
            section.AddAction(new DnD.DnDAction("B") { Story = "B_Story" });
            library.AddSection(section);
            file.SortLikeLibrary(library);

            // ToString ends each entry with the platform newline, hence the Replace on the
            // expected text.
            Assert.Equal("Other,\"o\",\"\",,\r\nA_Story,\"a\",\"\",,\r\nB_Story,\"b\",\"\",,\r\n".Replace("\r\n", System.Environment.NewLine), file.ToString());
        }

        [Fact]
        public void CsvEntry_DescriptionWithACommaReadsBack()
        {
            // The description is the last field and unquoted, yet a comma inside it must still
            // read back whole.
            var entry = new CSVEntry { Name = "DnD_Say", EnglishVersion = "Say", Translation = "", Restrictions = "", Description = "speech, then wait" };
            var back = new CSVEntry();
            Assert.True(back.ParseFromString(entry.ToString()));
            Assert.Equal("speech, then wait", back.Description);
        }

        [Fact]
        public void Load_OfASecondLibrary_ListsOnlyItsTranslations()
        {
            Maker.StartDirectly();
            try
            {
                string source = Path.Combine(Studio.Root, "two.csv");
                File.WriteAllText(source, "DnD_Walk_Story,\"Walk\",\"\",,story\n");
                foreach (string library in new[] { "First", "Second" })
                {
                    Maker.MakeLibrary(library, "Move", "Walk");
                    Maker.Save();
                    // Each library gets its own language from the same CSV. After Second is
                    // loaded, the translations menu lists only french, not First's english.
                    Maker.AddLanguage(library, library == "First" ? "english" : "french", source);
                    Maker.Load(Path.Combine(Maker.LibraryFolder(library), library + ".json"));
                }
                Assert.Equal(new[] { "french" }, Maker.Find<MenuBarEntry>("menu_translations").ContextMenu.ChildGadgets.Select(g => g.Name));
            }
            finally
            {
                Maker.Close();
            }
        }

        [Fact]
        public void Load_AnsweringYesSavesAndOpensTheLibrary()
        {
            Maker.StartDirectly();
            try
            {
                Maker.MakeLibrary("Reopen", "Move", "Walk");
                Maker.Save();

                SolbeTec.FileAPI.FileDialogs.Answer(Path.Combine(Maker.LibraryFolder("Reopen"), "Reopen.json"));
                Keyboard.Press("CTRL+O");
                Maker.Answer(ConfirmDialog.eResult.ACCEPT);
                // The first confirmation is answered ACCEPT, which should save and open the file.
                // A dialog still open means the maker asked again; it is cancelled before the
                // assert so Close finds none.
                bool askedAgain = WindowManager.Main.Windows.OfType<ConfirmDialog>().Any(d => !d.Closing && !d.Closed);
                if (askedAgain)
                    Maker.Answer(ConfirmDialog.eResult.CANCEL);
                // Two frames let the load finish before the tree is read.
                Maker.Frames(2);
                Assert.False(askedAgain);
                Assert.Equal(new[] { "Reopen", "Reopen/Move", "Reopen/Move/Walk" }, Maker.TreePaths());
            }
            finally
            {
                Maker.Close();
            }
        }
    }
}
