using System;
using System.IO;
using SolbeTec.Resources;

namespace SolbeTecResources.Example
{
	/// <summary>
	/// Sets up what the studio host sets up before 003 loads a project: the file and message
	/// functions, the licence-modules source (the stand-in that licenses nothing), and the resource
	/// table with the version step functions and versions (ResourceInfo.FindAllResources registers
	/// both with the VersioningManager). ProjectToolAccessManager is left without a tool: only a
	/// downgrade needs it, and without it a downgrade is refused with the code's own exception.
	/// </summary>
	public static class Host
	{
		static bool ms_started;

		public static void SetUp()
		{
			if (ms_started) return;
			ms_started = true;
			FileIO.SetDefaultFileFunctions();
			MessageIO.SetDefaultMessageFunctions();
			GMProject.LicenseModules = new LicenseModules.NoLicenseModules();
			ResourceInfo.FindAllResources();
		}

		/// <summary>The sample project shipped beside the program.</summary>
		public static string SampleFolder => Path.Combine(AppContext.BaseDirectory, "SampleProject");

		/// <summary>The older-version resource files shipped beside the program.</summary>
		public static string OlderVersionFolder => Path.Combine(AppContext.BaseDirectory, "OlderVersion");

		/// <summary>Copies the sample project into a new folder and gives the path of its .yyp.</summary>
		public static string CopySample(string _toFolder)
		{
			if (Directory.Exists(_toFolder)) Directory.Delete(_toFolder, true);
			foreach (string file in Directory.GetFiles(SampleFolder, "*", SearchOption.AllDirectories))
			{
				string dest = Path.Combine(_toFolder, Path.GetRelativePath(SampleFolder, file));
				Directory.CreateDirectory(Path.GetDirectoryName(dest));
				File.Copy(file, dest);
			}
			return Path.Combine(_toFolder, "Sample.yyp");
		}
	}
}
