using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using SolbeTec.Resources.Prefabs;
using SolbeTec.Resources.YYPSerialiser.Dynamic;
using SolbeTec.Resources.YYPSerialiser.Editing;
using SolbeTec.Resources.YYPSerialiser.Merging;

namespace SolbeTec.Resources.YYPSerialiser.LinkSwizzle
{
	public record Reference(string TargetLib, string RelativePath, string ResourceName);

	public record ChangeRecord(string SourceFile, Reference NewReference, Reference OriginalReference);

	public record OverrideMergeNeededRecord(string Library, string fromVersion, string toVersion, string RelativePath)
	{
		public string TestFrameworkSerialisation => $"{Library} | {fromVersion} -> {toVersion} | {RelativePath}";
	}


	public class SwizzleFile
	{
		public readonly ChangeRecord[] ChangeRecords;

		internal SwizzleFile(IEnumerable<ChangeRecord> changeRecords)
		{
			// Copied to an array so later changes to the source sequence do not alter the records.
			ChangeRecords = changeRecords.ToArray();
		}

		/// <param name="removeLinesImplyingNoChange">This should be passed false when testing, so the test framework checks that the code's filtering works.</param>
		public static SwizzleFile FromFileLines(string[] fileLines, bool removeLinesImplyingNoChange)
		{
			return SwizzleFileParser.ParseSwizzleFile(fileLines, removeLinesImplyingNoChange);
		}

		public static SwizzleFile FromGame(string yypPath, PrefabCentralPaths prefabCentralPaths, bool removeLinesImplyingNoChange)
		{
			var fileLinesWithFileId = SwizzleFileHarvester.GetSwizzleFileLinesFromGame(yypPath, prefabCentralPaths);
			// Only the line text is kept; the file id paired with each line is dropped.
			var readFileLines = fileLinesWithFileId.Select(x => x.Item2).ToArray();
			return FromFileLines(readFileLines, removeLinesImplyingNoChange);
		}

		public static (string libraryName, string version) SplitLibraryAndVersion(string libraryAndVersion)
		{
			// Splits at the last '-' so hyphens inside the name survive. For example,
			// "com.a-b-1.2" gives ("com.a-b", "1.2"). A trailing '-' gives an empty version, and a
			// string with no '-' throws.
			int libraryNameEnd = libraryAndVersion.LastIndexOf('-');

			if (libraryNameEnd != -1)
			{
				var lhs = libraryAndVersion.Substring(0, libraryNameEnd);
				var rhs = libraryAndVersion.Substring(libraryNameEnd + 1);
				return (lhs, rhs);
			}

			throw new Exception("Invalid library and version syntax: " + libraryAndVersion + ".  Expected '-' to separate library name and its version. eg: com.dinosoft.dinosaurs-1.0");
		}

		public delegate bool OverrideFileExistsDelegate(string libAndVersion, string relPath);

		/// <summary>
		/// Reports a resource only when the change keeps the library and path but moves the
		/// version, the old version has an override and the new one has none. The set removes
		/// duplicates through record value equality.
		/// </summary>
		public OverrideMergeNeededRecord[] GetOverrideMergeNeededRecords(OverrideFileExistsDelegate overrideFileExists)
		{
			HashSet<OverrideMergeNeededRecord> identified = new HashSet<OverrideMergeNeededRecord>();

			foreach (var changeRecord in ChangeRecords)
			{
				var origin = SplitLibraryAndVersion(changeRecord.OriginalReference.TargetLib);
				var target = SplitLibraryAndVersion(changeRecord.NewReference.TargetLib);

				// If a swap was made with a change in *version* of an existing file, it may have been a file that is overridden in the game.
				if (origin.libraryName == target.libraryName &&
					origin.version != target.version &&
					changeRecord.OriginalReference.RelativePath == changeRecord.NewReference.RelativePath &&
					overrideFileExists(changeRecord.OriginalReference.TargetLib, changeRecord.OriginalReference.RelativePath) && // in a growing number of cases, some files are *only* ever imported, and could receive a new import in addition
					!overrideFileExists(changeRecord.NewReference.TargetLib, changeRecord.NewReference.RelativePath)) // since a game cannot have two overrides per library for the same resource - and yet patches add overrides by default
				{
					// Only the library name is stored; the from and to versions go in their own
					// fields.
					string libAndVersion = target.libraryName;
					string relativePath = changeRecord.NewReference.RelativePath;

					OverrideMergeNeededRecord record = new OverrideMergeNeededRecord(libAndVersion, origin.version, target.version, relativePath);
					identified.Add(record);
				}
			}

			return identified.ToArray();
		}
	}
}
