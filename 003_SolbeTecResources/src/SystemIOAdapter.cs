/*
 * Answers existence and listing queries against the real file system, returning bare entry names
 * with subdirectories listed before files.
 */
using System.IO;
using System.Linq;

namespace SolbeTec.Resources
{
	public sealed class SystemIOAdapter : ISystemIO
	{
		public bool EntryExists(string path) =>
			File.Exists(path) || Directory.Exists(path);

		public string[] GetEntriesNames(string path)
		{
			var directories = Directory.GetDirectories(path);
			var files = Directory.GetFiles(path);
			return directories.Concat(files).Select(entryName => Path.GetFileName(entryName)).ToArray();
		}
	}
}
