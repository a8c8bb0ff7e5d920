/*
 * Acceptance tests that drive the maker through the studio's commands and keys. An internal
 * developer registers the plug-in, then builds, saves, reloads, translates and exports a library;
 * a second test checks that a key chord reaches its command. Each test's constructor starts the
 * studio in one shared temporary folder, and each test closes the maker in a finally block.
 */
using System;
using System.IO;
using System.Linq;
using DnDMaker.Example;
using Newtonsoft.Json.Linq;
using SolbeTec.GUI;
using SolbeTec.GUI.Input;
using SolbeTec.IDE;
using SolbeTec.Plugins;
using Xunit;

namespace DnDMaker.Tests
{
    /// <summary>
    /// Tests in this collection run one after another because they share one studio and one maker.
    /// </summary>
    [CollectionDefinition("maker", DisableParallelization = true)]
    public class MakerCollection
    {
    }

    /// <summary>The studio (once per run) in a temporary folder; each test closes the maker it started.</summary>
    public static class Studio
    {
        /// <summary>
        /// Eight characters of a new GUID make the folder name unique to this run.
        /// </summary>
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "dndmaker-tests-" + Guid.NewGuid().ToString("N").Substring(0, 8));

        public static void Start()
        {
            Maker.Start(Root);
        }
    }

    [Collection("maker")]
    public class JobTests
    {
        public JobTests()
        {
            Studio.Start();
        }

        [Fact]
        public void Job2_InternalDeveloperMakesSavesLoadsAndExportsALibrary()
        {
            // Without the developer flag the maker's configuration has no start_dnd_maker. A fresh
            // plug-in registered with the flag set must add it.
            Assert.DoesNotContain(Maker.Config.Commands, c => c.Name == "start_dnd_maker");
            CurrentUser.InternalDeveloper = true;
            try
            {
                PluginConfig config = PluginManager.Register((IPlugin)Activator.CreateInstance(Maker.Plugin.GetType("DnDMaker.DnDMakerPlugin")));
                Assert.Contains(config.Commands, c => c.Name == "start_dnd_maker");
                Command.execute("start_dnd_maker");
                Assert.NotNull(Maker.MakerWindow);

                Maker.MakeLibrary("Job2", "Movement", "Jump");
                Maker.Save();
                string json = Path.Combine(Maker.LibraryFolder("Job2"), "Job2.json");
                JObject jump = (JObject)JObject.Parse(File.ReadAllText(json))["sections"]["Movement"]["actions"]["Jump"];
                Assert.Equal("y -= $(height);", (string)jump["codes"]["gml"]["entry"]);
                Assert.Contains("TagName=\"height\"", File.ReadAllText(Path.Combine(Maker.LibraryFolder("Job2"), "Layouts", "layout.xml")));
                // Reloading a library saved before any language was added must raise no pop-up.
                Maker.Load(json); // saved with no language yet
                Assert.Null(Maker.PopUp());

                string source = Path.Combine(Studio.Root, "job2.csv");
                // The row has five fields: name, English text, empty translation, empty
                // restrictions and description. After EditTranslation for english and Save, both
                // text fields hold the edited text.
                File.WriteAllText(source, "DnD_Jump_Story,\"Jump by %1\",\"\",,story\n");
                string csv = Maker.AddLanguage("Job2", "english", source);
                Maker.Load(json);
                Assert.Equal(new[] { "Job2", "Job2/Movement", "Job2/Movement/Jump" }, Maker.TreePaths());

                Maker.EditTranslation("english", "DnD_Jump_Story", "Leap by %1");
                Maker.Save();
                Assert.Equal("DnD_Jump_Story,\"Leap by %1\",\"Leap by %1\",,story", File.ReadAllLines(csv)[0]);

                string export = Path.Combine(Studio.Root, "job2-export");
                Maker.Export(export);
                Assert.True(File.Exists(Path.Combine(export, "Job2.json")));
                Assert.True(File.Exists(Path.Combine(export, "Layouts", "layout.xml")));
            }
            finally
            {
                CurrentUser.InternalDeveloper = false;
                Maker.Close();
            }
        }

        [Fact]
        public void Job3_AKeyReachesItsFunction()
        {
            Maker.StartDirectly();
            try
            {
                // Press returns the names of the commands the chord ran. The wizard it opens is
                // cancelled before the maker closes.
                Assert.Contains("dndmaker_newlibrary", Keyboard.Press("ctrl+shift+n"));
                Assert.NotNull(Maker.Shown("DnDMaker_LibraryWizard"));
                Maker.Click(Maker.Shown("DnDMaker_LibraryWizard"), "btn_cancel");
            }
            finally
            {
                Maker.Close();
            }
        }
    }
}
