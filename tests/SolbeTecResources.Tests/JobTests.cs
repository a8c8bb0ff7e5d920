/*
 * Loads, edits and saves copies of the sample project to check resource linking, option loading,
 * upgrade of older files, and how missing, malformed and mislinked files are handled. The library
 * keeps process-wide state, so the "003" collection runs these tests one at a time. xUnit builds a
 * new instance for each test, so Host.SetUp runs before each one, and each test works in its own
 * copy of the sample.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using SolbeTec.Resources;
using SolbeTec.Resources.YYPSerialiser;
using SolbeTecResources.Example;
using Xunit;

namespace SolbeTecResources.Tests
{
	/// <summary>003 keeps process-wide state (current project, loads in progress): one test at a time.</summary>
	[CollectionDefinition("003", DisableParallelization = true)]
	public class SerialCollection { }

	[Collection("003")]
	public class JobTests
	{
		/// <summary>
		/// Each call gives a new GUID-named folder under one temp parent, so the project copies
		/// never share files.
		/// </summary>
		static string NewFolder() => Path.Combine(Path.GetTempPath(), "solbetecresources-tests", Guid.NewGuid().ToString("N"));

		public JobTests() => Host.SetUp();

		[Fact]
		public void Load_GivesTheLinkedResources()
		{
			string yyp = Host.CopySample(NewFolder());
			GMProject project = Program.LoadWithService(yyp, null);

			// Links must resolve to the loaded objects themselves: the script's parent folder, and
			// the object's sprite as the same instance.
			var script = (GMScript)project.FindResourceByName("scr_hello");
			var obj = (GMObject)project.FindResourceByName("obj_player");
			Assert.Equal("Scripts", script.parent.name);
			Assert.Same(project.FindResourceByName("spr_player"), obj.spriteId);
			Assert.Equal("Create_0.gml", obj.eventList.Single().GetCodePath());
			// Nothing is licensed: the platform's own options and the main options are loaded.
			var options = project.Options.Select(o => o.GetType().Name).OrderBy(n => n).ToList();
			Assert.Contains("GMMainOptions", options);
			// Nothing is licensed, so on Linux the options must be exactly that platform's and the
			// main options. On other systems only the main options are checked.
			if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux)) Assert.Equal(new[] { "GMLinuxOptions", "GMMainOptions" }, options);
			// Loading through the service and the basic load must describe the same project.
			Assert.Equal(Program.Describe(project), Program.Describe(GMProject.LoadProjectBasic(yyp, false)));
		}

		[Fact]
		public void Save_WritesTheChangesAndReadsThemBack()
		{
			string yyp = Host.CopySample(NewFolder());
			GMProject project = GMProject.LoadProjectBasic(yyp, false);
			// Renames the script and replaces its text; after saving, a fresh load must see the
			// new name and text, the old name must be gone, and the .yyp file must point at the
			// new path.
			Program.RenameScript(project, "scr_hello", "scr_greet", "// new text\n");
			Program.Save(project, false);

			GMProject reloaded = GMProject.LoadProjectBasic(yyp, false);
			var greet = (GMScript)reloaded.FindResourceByName("scr_greet");
			Assert.Null(reloaded.FindResourceByName("scr_hello"));
			Assert.Equal("// new text\n", File.ReadAllText(greet.GetFullScriptPath()));
			Assert.Contains("\"scripts/scr_greet/scr_greet.yy\"", File.ReadAllText(yyp));
		}

		[Fact]
		public void OlderVersionFile_IsUpgradedOnLoadAndWrittenBack()
		{
			string folder = NewFolder();
			string yyp = Host.CopySample(folder);
			string file = Path.Combine(folder, "options", "main", "options_main.yy");
			// The older options file overwrites the sample's copy. Loading must upgrade it, keep
			// its legacy flag, and write it back with the v5 tag.
			File.Copy(Path.Combine(Host.OlderVersionFolder, "options_main.yy"), file, true);

			GMProject project = Program.LoadWithService(yyp, null);

			Assert.True(project.Options.OfType<GMMainOptions>().Single().option_legacy_primitive_drawing);
			Assert.Equal("\"$GMMainOptions\":\"v5\"", Program.VersionTag(file));
		}

		[Fact]
		public void MissingFile_IsReportedAndTheRestLoads()
		{
			string folder = NewFolder();
			string yyp = Host.CopySample(folder);
			File.Delete(Path.Combine(folder, "rooms", "rm_start", "rm_start.yy"));
			var reported = new List<string>();

			// The callback records each missing link's name. Returning false lets the load go on
			// without that resource.
			GMProject project = Program.LoadWithService(yyp, m => { reported.Add(m.ResourceSymbolicLink.name); return false; });

			Assert.Contains("rm_start", reported);
			Assert.Null(project.FindResourceByName("rm_start"));
			// Dropping the missing room must not leave an entry with a null id in the resource
			// list.
			Assert.DoesNotContain(project.resources, w => w.id == null);
			Assert.NotNull(project.FindResourceByName("obj_player"));
		}

		[Fact]
		public void MalformedFile_FailsTheLoadWithItsPlace()
		{
			string folder = NewFolder();
			string yyp = Host.CopySample(folder);
			File.WriteAllText(Path.Combine(folder, "objects", "obj_player", "obj_player.yy"), "{\n  \"name\" \"obj_player\",\n}\n");

			var ex = Assert.ThrowsAny<Exception>(() => Program.LoadWithService(yyp, null));

			Assert.Contains("obj_player.yy(2,10): ':' expected", ex.Message);
		}

		[Theory]
		[InlineData("spr_nobody", "sprites/spr_player/spr_player.yy")]
		[InlineData("spr_player", "sprites/spr_nobody/spr_nobody.yy")]
		public void Link_ResolvesOnlyByPathAndName(string name, string path)
		{
			string folder = NewFolder();
			string yyp = Host.CopySample(folder);
			string objFile = Path.Combine(folder, "objects", "obj_player", "obj_player.yy");
			// The search text matches the compact form of the sprite link in the sample file
			// exactly; the replacement puts in the case's name and path.
			File.WriteAllText(objFile, File.ReadAllText(objFile).Replace("{\"name\":\"spr_player\",\"path\":\"sprites/spr_player/spr_player.yy\",}", $"{{\"name\":\"{name}\",\"path\":\"{path}\",}}"));
			var reported = new List<string>();

			GMProject project = Program.LoadWithService(yyp, m => { reported.Add(m.ResourceSymbolicLink.UIString); return false; });

			Assert.Equal(new[] { path + " : " + name }, reported);
			Assert.Null(((GMObject)project.FindResourceByName("obj_player")).spriteId);
		}
	}
}
