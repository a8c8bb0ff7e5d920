/*
 * Routes every file and path operation through replaceable static delegate hooks, so a host can
 * supply its own storage layer while callers use the static methods. Each public wrapper only
 * invokes its hook, and SetDefaultFileFunctions fills all hooks with System.IO implementations
 * that catch exceptions, print them to the console and return false or null. Hooks must be
 * assigned before first use. The default folder copy calls the folder-exists and create-folder
 * hooks itself, so replacing those changes how it behaves.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SolbeTec.Resources
{
	public static class FileIO
	{
		public delegate bool CheckFileExistsDelegate(string _path);
		public delegate bool CheckFolderExistsDelegate(string _path);
		public delegate string ReadTextFileDelegate(string _path);
		public delegate bool WriteTextFileDelegate(string _path, string _data);
		public delegate byte[] ReadDataFileDelegate(string _path);
		public delegate bool WriteDataFileDelegate(string _path, byte[] _data);
		public delegate bool CopyFileDelegate(string _from, string _to);
		public delegate bool CopyFolderDelegate(string _from, string _to, string _excludeExt);
		public delegate bool MoveFileDelegate(string _from, string _to);
		public delegate bool MoveFolderDelegate(string _from, string _to);
		public delegate bool DeleteFileDelegate(string _path);
		public delegate bool DeleteFolderDelegate(string _path);
		public delegate bool CreateFolderDelegate(string _path);
		public delegate string PlatformSafePathDelegate(string _path);
		public delegate string FolderNameDelegate(string _path);
		public delegate string ChangeExtensionDelegate(string _path, string _extension);
		public delegate string GetExtensionDelegate(string _path);
		public delegate string GetFileNameDelegate(string _path);
		public delegate List<string> GetFileNamesFromFolderDelegate(string _path);
		public delegate void RequestProjectSaveDelegate();
		
		/// <summary>
		/// Each hook is null until the host assigns it or SetDefaultFileFunctions runs; calling the
		/// matching wrapper before then throws NullReferenceException.
		/// </summary>
		public static CheckFileExistsDelegate onFileExists;
		public static CheckFolderExistsDelegate onFolderExists;
		public static ReadTextFileDelegate onReadTextFile;
		public static WriteTextFileDelegate onWriteTextFile;
		public static ReadDataFileDelegate onReadDataFile;
		public static WriteDataFileDelegate onWriteDataFile;
		public static CopyFileDelegate onCopyFile;
		public static CopyFolderDelegate onCopyFolder;
		public static MoveFileDelegate onMoveFile;
		public static MoveFolderDelegate onMoveFolder;
		public static DeleteFileDelegate onDeleteFile;
		public static DeleteFolderDelegate onDeleteFolder;
		public static CreateFolderDelegate onCreateFolder;
		public static PlatformSafePathDelegate onPlatformSafePath;
		public static FolderNameDelegate onFolderName;
		public static ChangeExtensionDelegate onChangeExtension;
		public static GetExtensionDelegate onGetExtension;
		public static GetFileNameDelegate onGetFileName;
		public static GetFileNamesFromFolderDelegate onGetFileNamesFromFolder;
		public static RequestProjectSaveDelegate onRequestProjectSave;
			
		/// <summary>
		/// The wrappers add nothing, so what a result means, and whether a failure throws or
		/// returns false or null, depends entirely on the installed hook.
		/// </summary>
		public static bool CheckFileExists(string _path) => onFileExists(_path);
		public static bool CheckFolderExists(string _path) => onFolderExists(_path);
		
		public static string ReadTextFile(string _path) => onReadTextFile(_path);
		public static bool WriteTextFile(string _path, string _data) => onWriteTextFile(_path, _data);
		public static byte[] ReadDataFile(string _path) => onReadDataFile(_path);
		public static bool WriteDataFile(string _path, byte[] _data) => onWriteDataFile(_path, _data);
		
		public static bool CopyFile(string _from, string _to) => onCopyFile(_from, _to);
		
		/// <summary>
		/// A null _excludeExt copies every file; DirectoryCopy decides how the extension is
		/// matched.
		/// </summary>
		public static bool CopyFolder(string _from, string _to, string _excludeExt = null) => onCopyFolder(_from, _to, _excludeExt);
		
		public static bool MoveFile(string _from, string _to) => onMoveFile(_from, _to);
		public static bool MoveFolder(string _from, string _to) => onMoveFolder(_from, _to);
		
		public static bool DeleteFile(string _path) => onDeleteFile(_path);
		public static bool DeleteFolder(string _path) => onDeleteFolder(_path);
		public static bool CreateFolder(string _path) => onCreateFolder(_path);

		public static string PlatformSafePath(string _path) => onPlatformSafePath(_path);
		public static string FolderName(string _path) => onFolderName(_path);
		public static string ChangeExtension(string _path, string _extension) => onChangeExtension(_path, _extension);
		public static string GetExtension(string _path) => onGetExtension(_path);
		public static string GetFileName(string _path) => onGetFileName(_path);
		public static List<string> GetFileNamesFromFolder(string _path) => onGetFileNamesFromFolder(_path);
		
		/// <summary>
		/// Under the defaults this hook does nothing; the overload below runs the same hook and
		/// then reports (true, null), and its callback is skipped if the hook throws.
		/// </summary>
		public static void RequestProjectSave() => onRequestProjectSave();

		/// <summary>Asks the host to save, then tells the caller (the request handler runs synchronously).</summary>
		public static void RequestProjectSave(Action<bool, Exception> _onDone) { onRequestProjectSave(); _onDone?.Invoke(true, null); }

		/// <summary>The lines of a text file (null when it cannot be read).</summary>
		public static string[] ReadAllLines(string _path) => ReadTextFile(_path)?.Split('\n').Select(l => l.TrimEnd('\r')).ToArray();

		/// <summary>
		/// Joins with a bare newline and adds none at the end, so ["a","b"] is written as "a\nb".
		/// ReadAllLines splits on \n and strips \r, which gives back the same two lines and reads
		/// CRLF files alike.
		/// </summary>
		public static bool WriteAllLines(string _path, IEnumerable<string> _lines) => WriteTextFile(_path, string.Join("\n", _lines));

		/// <summary>Full paths of the folders directly in a folder.</summary>
		public static List<string> GetFolderNamesFromFolder(string _path) => new List<string>(Directory.GetDirectories(_path));
		
		/// <summary>
		/// Appends each component that is not null, empty or whitespace, followed by '/', then
		/// trims trailing slashes and spaces and normalizes through the PlatformSafePath hook. With
		/// the defaults, ("a", " ", "b\c/") builds "a/b\c//", which is trimmed to "a/b\c" and
		/// returned as "a/b/c". Inner doubled slashes are kept.
		/// </summary>
		public static string PathCombine(params string[] _components)
		{
			var ret = "";
			foreach (var component in _components)
			{
				if (!string.IsNullOrWhiteSpace(component))
					ret += component + "/";
			}
			return PlatformSafePath(ret.TrimEnd('/', ' '));
		}
		
		/// <summary>
		/// Unlike PlatformSafePath, this ignores the installed hook and passes null through instead
		/// of throwing.
		/// </summary>
		public static string ResourceReferencePath(string _path)
		{
			return _path?.Replace('\\', '/');
		}

		/// <summary>
		/// Overwrites every hook, including ones the host already set, so custom hooks must be
		/// assigned after this call.
		/// </summary>
		public static void SetDefaultFileFunctions()
		{
			onFileExists = _path =>
			{
				try { return File.Exists(_path); }
				catch (Exception e) { Console.WriteLine(e); return false; }
			};
			
			onFolderExists = _path =>
			{
				try { return Directory.Exists(_path); }
				catch (Exception e) { Console.WriteLine(e); return false; }
			};
			
			onReadTextFile = _path =>
			{
				try
				{
					using (var stream = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.Read))
					{
						using (var reader = new StreamReader(stream))
						{
							return reader.ReadToEnd();
						}
					}
				}
				catch (Exception e)
				{
					Console.WriteLine(e);
					return null;
				}
			};
			
			onWriteTextFile = (_path, _data) =>
			{
				// WriteAllText creates or overwrites the file; a missing parent folder makes it
				// fail and return false.
				try { File.WriteAllText(_path, _data); }
				catch (Exception e) { Console.WriteLine(e); return false;  }
				return true;
			};
			
			onReadDataFile = _path =>
			{
				try { return File.ReadAllBytes(_path); }
				catch (Exception e) { Console.WriteLine(e); return null; }
			};
			
			onWriteDataFile = (_path, _data) =>
			{
				try { File.WriteAllBytes(_path, _data); }
				catch (Exception e) { Console.WriteLine(e); return false; }
				return true;
			};
			
			onCopyFile = (_from, _to) =>
			{
				// The true argument overwrites an existing destination file.
				try { File.Copy(_from, _to, true); }
				catch (Exception e) { Console.WriteLine(e); return false; }
				return true;
			};
			
			onCopyFolder = (_from, _to, _excludeExt) =>
			{
				try { DirectoryCopy(_from, _to, _excludeExt); }
				catch (Exception e) { Console.WriteLine(e); return false; }
				return true;
			};
			
			onMoveFile = (_from, _to) =>
			{
				// File.Move throws when the destination exists, so moving onto an existing file
				// returns false.
				try { File.Move(_from, _to); }
				catch (Exception e) { Console.WriteLine(e); return false; }
				return true;
			};
			
			onMoveFolder = (_from, _to) =>
			{
				try { Directory.Move(_from, _to); }
				catch (Exception e) { Console.WriteLine(e); return false; }
				return true;
			};
			
			onDeleteFile = (_path) =>
			{
				// File.Delete does not throw for a missing file, so deleting an absent file still
				// returns true.
				try { File.Delete(_path); }
				catch (Exception e) { Console.WriteLine(e); return false; }
				return true;
			};
			
			onDeleteFolder = (_path) =>
			{
				// The recursive flag removes all contents; a missing folder throws and returns
				// false.
				try { Directory.Delete(_path, true); }
				catch (Exception e) { Console.WriteLine(e); return false; }
				return true;
			};
			
			onCreateFolder = (_path) =>
			{
				// CreateDirectory also builds missing parent folders and succeeds when the folder
				// already exists.
				try { Directory.CreateDirectory(_path); }
				catch (Exception e) { Console.WriteLine(e); return false; }
				
				return true;
			};
			
			onPlatformSafePath = (_path) =>
			{
				// Unlike the other path defaults, there is no try block here, so a null path
				// throws to the caller.
				return _path.Replace('\\', '/');
			};
			
			onFolderName = (_path) =>
			{
				try { return Path.GetDirectoryName(_path); }
				catch (Exception e) { Console.WriteLine(e); return null; }
			};
			
			onChangeExtension = (_path, _extension) =>
			{
				try { return Path.ChangeExtension(_path, _extension); }
				catch (Exception e) { Console.WriteLine(e); return null; }
			};
			
			onGetExtension = (_path) =>
			{
				try { return Path.GetExtension(_path); }
				catch (Exception e) { Console.WriteLine(e); return null; }
			};
			
			onGetFileName = (_path) =>
			{
				try { return Path.GetFileName(_path); }
				catch (Exception e) { Console.WriteLine(e); return null; }
			};
			
			onGetFileNamesFromFolder = (_path) =>
			{
				// A missing or unreadable folder becomes null here, while calling
				// DefaultGetFileNamesFromFolder directly lets the exception through.
				try { return DefaultGetFileNamesFromFolder(_path); }
				catch (Exception e) { Console.WriteLine(e); return null; }
			};

			onRequestProjectSave = () => { };
		}
		
		/// <summary>
		/// Copies the files of one level, overwriting existing ones, then recurses into each
		/// subfolder with the same exclusion. Exceptions propagate to the onCopyFolder wrapper, and
		/// files copied before a failure stay in place.
		/// </summary>
		private static void DirectoryCopy(string sourceDirName, string destDirName, string _excludeExt = null)
		{
			var dir = new DirectoryInfo(sourceDirName);
			var dirs = dir.GetDirectories();
			
			// If the source directory does not exist, throw an exception.
			if (!dir.Exists)
				throw new DirectoryNotFoundException("Source directory does not exist or could not be found: " + sourceDirName);

			// If the destination directory does not exist, create it.
			if (!onFolderExists(destDirName))
				onCreateFolder(destDirName);

			// Get the file contents of the directory to copy.
			var files = dir.GetFiles();
			foreach (FileInfo file in files)
			{
				// Create the path to the new copy of the file.
				string temppath = Path.Combine(destDirName, file.Name);
				// FileInfo.Extension includes the dot and the comparison is exact and
				// case-sensitive, so ".tmp" skips "x.tmp" but not "x.TMP", and "tmp" skips
				// nothing.
				if (_excludeExt == null || file.Extension != _excludeExt)
				{
					// Copy the file.
					file.CopyTo(temppath, true);
					// Each copy gets the current local time as its last-write time.
					File.SetLastWriteTime(temppath, DateTime.Now);
				}
			}

			foreach (DirectoryInfo subdir in dirs)
			{
				// Create the subdirectory.
				var temppath = Path.Combine(destDirName, subdir.Name);
				
				// Copy the subdirectories.
				DirectoryCopy(subdir.FullName, temppath, _excludeExt);
			}
		}
		
		/// <summary>
		/// Returns full paths of the files directly in the folder, without recursing; a missing
		/// folder throws.
		/// </summary>
		public static List<string> DefaultGetFileNamesFromFolder(string _path)
		{
			var ret = new List<string>();
			var files = new DirectoryInfo(_path).GetFiles();
			foreach (var file in files)
			{
				ret.Add(file.FullName);
			}
			return ret;
		}
	}
}
