using GMSCJsonLibrary;
using GMSCJsonTree;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Runtime.CompilerServices;
using SolbeTec.Resources.YYPSerialiser;

namespace SolbeTec.Resources
{
	/// <summary>
	/// Represents a root directory that was created by the creation of a new resource that is managed by Asset Library, but was originally created by regular scripting
	/// </summary>
	public class GhostLinkFile
	{
		public readonly SerialiserFileId BackLinkSerialiserFileId;
		public readonly string OldResourceName;

		// Directory is the resource root path like {projectdir}/included_files/Asset name
		public static GhostLinkFile Of(string packageIdAndVersion, string resourceDirectoryRelativeToProject)
		{
			// Check in case user maliciously tries to write a <file path="*/*.yy"> tag...
			if (resourceDirectoryRelativeToProject.EndsWith(".yy"))
				throw new Exception("Ending '.yy' unexpected on ghost link path");
			return new GhostLinkFile(SerialiserFileId.PackageAndRelPath(packageIdAndVersion, resourceDirectoryRelativeToProject));
		}

		public static GhostLinkFile TryLoadFromFolder(string ghostResourceFolder)
		{
			var path = FileIO.PathCombine(ghostResourceFolder, "yy.ghost.origin");
			// A missing origin file means the folder is not a ghost and null is returned; a
			// malformed file throws from the parser instead.
			if (!FileIO.CheckFileExists(path))
				return null;
			return TryLoadFromFileImage(FileIO.ReadDataFile(path), path);
		}

		public static GhostLinkFile TryLoadFromFileImage(byte[] ghostFileImage, String pathToReportIfError)
		{
			var root = GMSCJsonReader.ParseToDynamicTree(ghostFileImage, pathToReportIfError).Record;
			var origin = root.ValueOf("origin").Record;
			var link = origin.ValueOf("link").String;
			var path = origin.ValueOf("path").String;

			// Check in case user maliciously writes a <file path="*/*.yy"> tag...
			if (path.Value.EndsWith(".yy"))
				throw new Exception("Ending '.yy' unexpected on ghost link path");

			return new GhostLinkFile(SerialiserFileId.PackageAndRelPath((string)link, (string)path));
		}

		public GMRecord GetJsonTree()
		{
			var origin = new GMRecord();
			origin.Add("link", GMString.Of(BackLinkSerialiserFileId.PackageIdAndVersionLink));
			origin.Add("path", GMString.Of(BackLinkSerialiserFileId.ResourceRelPath));
			return new GMRecord { { "origin", origin } };
		}

		private GhostLinkFile(SerialiserFileId serialiserFileId)
		{
			this.BackLinkSerialiserFileId = serialiserFileId;
			// The old resource name is the last segment of the relative path, e.g.
			// "included_files/Asset name" gives "Asset name".
			this.OldResourceName = FileIO.GetFileName(serialiserFileId.ResourceRelPath);
		}
	}
}
