/*
 * Runs four jobs, each on a fresh copy of the sample project in its own subfolder of the work
 * folder, and counts the jobs that throw to set the exit code. Host.SetUp must run before the
 * first job so that the file, message and resource registrations exist for every load. Jobs test
 * their results with Check, which throws, and Run turns each throw into a failure. Loads go
 * through LoadWithService, which turns the success and failure callbacks into a return value or an
 * exception. Saves go through Save, which blocks on an event until a save callback fires.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using SolbeTec.Resources;
using SolbeTec.Resources.YYPSerialiser;

namespace SolbeTecResources.Example
{
	/// <summary>
	/// Loads, saves, upgrades and error-checks the sample project through 003:
	/// SolbeTecResources.Example [work folder]. Prints what each job did and exits 0 when all passed.
	/// </summary>
	public static class Program
	{
		/// <summary>
		/// The number of jobs whose delegate threw; Main gives exit code 0 only when it stays at
		/// zero.
		/// </summary>
		static int ms_failed;

		public static int Main(string[] _args)
		{
			// Without an argument, the folder is in the temp path and named with the first 8 hex
			// digits of a new GUID ("N" format has no dashes), e.g.
			// "solbetecresources-example-3f9a0c1e".
			string root = (_args.Length > 0) ? Path.GetFullPath(_args[0]) : Path.Combine(Path.GetTempPath(), "solbetecresources-example-" + Guid.NewGuid().ToString("N").Substring(0, 8));
			Directory.CreateDirectory(root);
			Console.WriteLine("work folder: " + root);
			Host.SetUp();

			Run("1 load", () => LoadJob(Path.Combine(root, "load")));
			Run("2 save", () => SaveJob(Path.Combine(root, "save")));
			Run("3 upgrade", () => UpgradeJob(Path.Combine(root, "upgrade")));
			Run("4 errors", () => ErrorJob(Path.Combine(root, "errors")));

			Console.WriteLine(ms_failed == 0 ? "all jobs passed" : ms_failed + " job(s) failed");
			return ms_failed == 0 ? 0 : 1;
		}

		/// <summary>
		/// Catches every exception, so a failing job does not stop the later ones; a failed Check
		/// arrives here as an ordinary Exception.
		/// </summary>
		static void Run(string _name, Action _job)
		{
			Console.WriteLine("== job " + _name);
			try
			{
				_job();
				Console.WriteLine("ok");
			}
			catch (Exception ex)
			{
				ms_failed++;
				Console.WriteLine("FAILED: " + ex);
			}
		}

		#region the jobs

		/// <summary>
		/// Loads the same copy by two routes, and the two sorted resource lists must match.
		/// </summary>
		static void LoadJob(string _folder)
		{
			string yyp = Host.CopySample(_folder);
			GMProject viaService = LoadWithService(yyp, null);
			Console.WriteLine("Service.LoadNewProject: " + viaService.name);
			foreach (string line in Describe(viaService)) Console.WriteLine("  " + line);

			GMProject basic = GMProject.LoadProjectBasic(yyp, false);
			Console.WriteLine($"GMProject.LoadProjectBasic: {basic.name}, {Describe(basic).Count} resources");
			// Describe sorts ordinally, so SequenceEqual compares kind-and-name strings regardless
			// of the order either load produced them in.
			Check(Describe(basic).SequenceEqual(Describe(viaService)), "both loads give the same resources");
		}

		/// <summary>
		/// First round-trips a FullSave, then renames a script, writes new code and runs
		/// SaveProject, then reloads from disk to check both the new name and the new text.
		/// </summary>
		static void SaveJob(string _folder)
		{
			string yyp = Host.CopySample(_folder);
			GMProject project = GMProject.LoadProjectBasic(yyp, false);
			List<string> before = Describe(project);
			// Save blocks until a callback fires, so the reload below reads the files as written.
			Save(project, true);
			Check(Describe(GMProject.LoadProjectBasic(yyp, false)).SequenceEqual(before), "FullSave then load gives the same resources");

			GMScript script = RenameScript(project, "scr_hello", "scr_greet", "function scr_greet() {\n\treturn \"greetings\";\n}\n");
			Save(project, false);
			Console.WriteLine("renamed scr_hello to scr_greet, new text written, SaveProject done");

			GMProject reloaded = GMProject.LoadProjectBasic(yyp, false);
			var greet = reloaded.FindResourceByName("scr_greet") as GMScript;
			Check(greet != null && reloaded.FindResourceByName("scr_hello") == null, "the renamed script reads back under its new name");
			string text = FileIO.ReadTextFile(greet.GetFullScriptPath());
			// Prints the second line of the file, which is the return line of the text written
			// above.
			Console.WriteLine("scr_greet.gml: " + text.Split('\n')[1].Trim());
			Check(text.Contains("greetings"), "the new script text reads back");
		}

		/// <summary>
		/// Overwrites options_main.yy with the older-version copy, loads with upgrading on, and
		/// checks both the file on disk and the loaded option.
		/// </summary>
		static void UpgradeJob(string _folder)
		{
			string yyp = Host.CopySample(_folder);
			string optionsFile = Path.Combine(_folder, "options", "main", "options_main.yy");
			File.Copy(Path.Combine(Host.OlderVersionFolder, "options_main.yy"), optionsFile, true);
			Console.WriteLine("options_main.yy before: " + VersionTag(optionsFile));

			GMProject project = LoadWithService(yyp, null);
			var main = project.Options.OfType<GMMainOptions>().Single();
			Console.WriteLine("options_main.yy after:  " + VersionTag(optionsFile) + ", option_legacy_primitive_drawing = " + main.option_legacy_primitive_drawing);
			// VersionTag trims each line and drops a trailing comma, so the tag line of the
			// rewritten file compares as "$GMMainOptions":"v5" in quotes.
			Check(VersionTag(optionsFile) == "\"$GMMainOptions\":\"v5\"" && main.option_legacy_primitive_drawing, "v4 options upgraded on load and written back as v5");
		}

		/// <summary>
		/// Tests two faults: a deleted room file, which the callback records without failing the
		/// load, and a truncated room file, which fails the whole load.
		/// </summary>
		static void ErrorJob(string _folder)
		{
			string yyp = Host.CopySample(_folder);
			string roomFile = Path.Combine(_folder, "rooms", "rm_start", "rm_start.yy");

			File.Delete(roomFile);
			var reported = new List<string>();
			// Each unresolved link is recorded; Distinct below prints each message only once.
			GMProject project = LoadWithService(yyp, _message =>
			{
				reported.Add(_message.ReferrerPath + ": cannot resolve " + _message.ResourceSymbolicLink.UIString);
				return false;   // no exception: the link becomes null and the load goes on
			});
			foreach (string line in reported.Distinct()) Console.WriteLine("reported: " + line);
			Console.WriteLine("loaded without the room: " + string.Join(", ", Describe(project)));
			Check(reported.Count > 0 && project.FindResourceByName("rm_start") == null && project.FindResourceByName("obj_player") != null, "a missing file is reported and the rest loads");

			File.WriteAllText(roomFile, "{\n  \"$GMRoom\":\"v1\",\n  \"name\":\n");
			Exception failure = null;
			// Calls the service directly rather than through LoadWithService, so the failure is
			// stored instead of thrown; the success callback ignores the project.
			Service.LoadNewProject(yyp, null, new SerialiserSettings(true, false), false, _ => { }, _failure => failure = _failure.Exception);
			Console.WriteLine("malformed file reported: " + failure?.Message.Replace(Environment.NewLine, " | "));
			Check(failure != null && failure.Message.Contains("rm_start.yy(4,1): Unexpected end of file"), "a malformed file is reported with its place");
		}

		#endregion

		#region helpers the jobs share

		/// <summary>Loads through Service.LoadNewProject, upgrading older files; a failure is thrown.</summary>
		public static GMProject LoadWithService(string _yyp, ChooseExceptionOverNullDelegate _chooseExceptionOverNull)
		{
			// The locals capture whichever callback fires. They are read right after the call, so
			// this method relies on the callbacks having run before LoadNewProject returns.
			GMProject project = null;
			Exception failure = null;
			Service.LoadNewProject(_yyp, null, new SerialiserSettings(true, false, _chooseExceptionOverNull), false,
				_success => project = _success.LoadedObject,
				_failure => failure = _failure.Exception);
			if (failure != null) throw failure;
			return project;
		}

		/// <summary>"Kind name" of every resource of the project (options included), sorted.</summary>
		public static List<string> Describe(GMProject _project) =>
			_project.GetProjectResources(_r => _r, true).Concat(_project.Options)
				.Where(_r => _r != null && _r != _project)
				.Select(_r => _r.GetType().Name + " " + _r.name)
				.OrderBy(_s => _s, StringComparer.Ordinal).ToList();

		/// <summary>Renames a script and writes new text to its code file.</summary>
		public static GMScript RenameScript(GMProject _project, string _from, string _to, string _text)
		{
			ProjectInfo.SetProjectAsCurrent(_project);
			var script = (GMScript)_project.FindResourceByName(_from);
			script.name = _to;
			FileIO.WriteTextFile(script.GetFullScriptPath(), _text);
			return script;
		}

		/// <summary>Runs SaveProject (or FullSave) and waits for it.</summary>
		public static void Save(GMProject _project, bool _full)
		{
			// Both the success and the error callbacks set the event, so Wait returns in either
			// case.
			using var done = new ManualResetEventSlim();
			Exception failure = null;
			// The error callback stores the exception before it sets the event, so the exception
			// is visible once Wait returns.
			var parameters = new ResourceBase.SaveParameters(_ => done.Set(), null, (_, _error) => { failure = _error; done.Set(); });
			if (_full) _project.FullSave(parameters);
			else _project.SaveProject(parameters);
			done.Wait();
			if (failure != null) throw failure;
		}

		/// <summary>
		/// Gives the first trimmed line that starts with a quote and a dollar sign; First throws if
		/// the file has no such line.
		/// </summary>
		public static string VersionTag(string _file) =>
			File.ReadAllLines(_file).Select(_l => _l.Trim().TrimEnd(',')).First(_l => _l.StartsWith("\"$"));

		/// <summary>
		/// Prints yes or NO, then throws on NO, so a job ends at its first failed check.
		/// </summary>
		static void Check(bool _ok, string _what)
		{
			Console.WriteLine((_ok ? "  yes: " : "  NO: ") + _what);
			if (!_ok) throw new Exception("check failed: " + _what);
		}

		#endregion
	}
}
