/*
 * Drives the DnD maker end to end as a console check script. It starts the maker in a work folder
 * and confirms that no start command or shortcut exists. It then makes, saves, localises, reloads,
 * edits, exports and evaluates a one-action library. Every step goes through Check, which runs a
 * predicate, counts failures in the shared ms_failed counter and prints one line. Later steps read
 * the files that earlier steps wrote, so the order of the calls matters, and the exit code is 0
 * only when no check failed.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using SolbeTec.GUI;
using SolbeTec.GUI.Input;
using SolbeTec.IDE;
using SolbeTec.Plugins;

namespace DnDMaker.Example
{
    /// <summary>
    /// Plays the studio for the DnD maker: DnDMaker.Example [work folder]. Loads DnDMaker.dll
    /// from its folder as the studio does. The studio's user is not an internal developer, so the
    /// plug-in registers no start_dnd_maker command; the maker is started directly. Then a user
    /// makes a library, saves it, adds a language, loads it back, edits a translation, saves and
    /// exports it, one line per step. Exit 0 when all passed.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Count of failed checks, raised only by Check and read at the end of Main to pick the
        /// exit code and the summary line.
        /// </summary>
        static int ms_failed;

        public static int Main(string[] _args)
        {
            // With no argument the work folder is a fresh temp subfolder named with the first 8 of
            // the 32 hex digits that format "N" gives, so separate runs do not share files;
            // GetFullPath turns a relative argument into an absolute path.
            string root = Path.GetFullPath(_args.Length > 0 ? _args[0] : Path.Combine(Path.GetTempPath(), "dndmaker-example-" + Guid.NewGuid().ToString("N").Substring(0, 8)));
            Console.WriteLine("work folder: " + root);
            Maker.Start(root);

            // Passes only when no command named start_dnd_maker is registered and pressing
            // CTRL+SHIFT+Q yields nothing; the label shows the gate flag and the registered
            // command names, so a failure shows what was found.
            Check("account gate: internal developer " + CurrentUser.InternalDeveloper + ", commands: [" + string.Join(", ", Maker.Config.Commands.Select(c => c.Name)) + "]",
                () => !Maker.Config.Commands.Any(c => c.Name == "start_dnd_maker") && Keyboard.Press("CTRL+SHIFT+Q").Count == 0);

            // The following steps need the maker window that this call makes available, as the
            // next check confirms.
            Maker.StartDirectly();
            Check("maker started directly", () => Maker.MakerWindow != null);

            // The three names become a library, a section and an action, nested as the expected
            // tree paths below show.
            Maker.MakeLibrary("Platformer", "Movement", "Jump");
            Check("library made: " + string.Join(" ", Maker.TreePaths()), () => Maker.TreePaths().SequenceEqual(new[] { "Platformer", "Platformer/Movement", "Platformer/Movement/Jump" }));

            Maker.Save();
            string folder = Maker.LibraryFolder("Platformer");
            string json = Path.Combine(folder, "Platformer.json");
            string layout = Path.Combine(folder, "Layouts", "layout.xml");
            Check("saved " + json, () => File.Exists(json) && File.Exists(layout));
            // Walks the saved JSON as sections, Movement, actions, Jump; the values found there
            // feed the printed line and the layout check that follows.
            JObject action = (JObject)JObject.Parse(File.ReadAllText(json))["sections"]["Movement"]["actions"]["Jump"];
            Console.WriteLine("       Jump: display name " + action["displayName"] + " (a new action's, from the language file), namespace " + action["namespace"] + ", layout " + action["layoutName"] + ", code " + action["codes"]["gml"]["entry"]);
            // The layout file must name the same layout the JSON points to and hold a TagName of
            // height for the action's argument.
            Check("layout.xml holds the Jump layout with its argument",
                () => File.ReadAllText(layout).Contains((string)action["layoutName"]) && File.ReadAllText(layout).Contains("TagName=\"height\""));

            string source = Path.Combine(root, "english-source.csv");
            // Two CSV rows keyed DnD_Jump_Story and DnD_Jump_Name, each with a text, an empty
            // quoted column, an empty column and a note; the later check shows the third column
            // filled with the edited text after saving.
            File.WriteAllText(source, "DnD_Jump_Story,\"Jump by %1\",\"\",,story of Jump\nDnD_Jump_Name,\"Jump\",\"\",,name of Jump\n");
            string csv = Maker.AddLanguage("Platformer", "english", source);
            Check("language file expanded into " + csv, () => File.Exists(csv));

            // Loading the saved JSON must rebuild the same three tree paths and raise no pop-up;
            // the label also lists the entries under the menu_translations bar entry.
            Maker.Load(json);
            Check("loaded back: " + string.Join(" ", Maker.TreePaths()) + ", translations: " + string.Join(",", Maker.Find<SolbeTec.GUI.Gadgets.MenuBarEntry>("menu_translations").ContextMenu.ChildGadgets.Select(g => g.Name)),
                () => Maker.TreePaths().SequenceEqual(new[] { "Platformer", "Platformer/Movement", "Platformer/Movement/Jump" }) && Maker.PopUp() == null);

            Maker.EditTranslation("english", "DnD_Jump_Story", "Jump up by %1");
            Maker.Save();
            // Reads back the first CSV row whose key is DnD_Jump_Story; after the edit and save
            // both text columns must hold the new text, and the note column must be kept.
            string story = File.ReadLines(csv).First(l => l.StartsWith("DnD_Jump_Story"));
            Check("saved again: " + csv + ": " + story, () => story == "DnD_Jump_Story,\"Jump up by %1\",\"Jump up by %1\",,story of Jump");

            string export = Path.Combine(root, "export");
            // The export folder must receive the JSON and Layouts/layout.xml; the label lists
            // every file found there, relative to that folder.
            Maker.Export(export);
            Check("exported: " + string.Join(", ", Directory.GetFiles(export, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(export, f))),
                () => File.Exists(Path.Combine(export, "Platformer.json")) && File.Exists(Path.Combine(export, "Layouts", "layout.xml")));

            // Selects the Jump node, which is the first child of the first child of the first root
            // node, and presses Enter before asking the maker to evaluate it.
            Maker.LibraryTree.Click(Maker.LibraryTree.Nodes[0].Nodes[0].Nodes[0]);
            Keyboard.Press("Enter");
            string code = Maker.Evaluate();
            Check("Jump evaluates to: " + code.Replace("\n", " | ").Trim(), () => code.Contains("y -= 32;"));

            Maker.Close();
            Console.WriteLine(ms_failed == 0 ? "all jobs passed" : ms_failed + " job(s) failed");
            return ms_failed == 0 ? 0 : 1;
        }

        /// <summary>
        /// Any exception from the predicate counts as a failure and its type and message are
        /// appended to the label, so one broken step does not stop the later ones; both prefixes
        /// are 7 characters wide, so the labels line up.
        /// </summary>
        static void Check(string _what, Func<bool> _ok)
        {
            bool ok;
            try
            {
                ok = _ok();
            }
            catch (Exception e)
            {
                ok = false;
                _what += " (" + e.GetType().Name + ": " + e.Message + ")";
            }
            if (!ok)
                ++ms_failed;
            Console.WriteLine((ok ? "ok     " : "FAILED ") + _what);
        }
    }
}
