using System;
using System.IO;
using SolbeTec.FileAPI;

namespace SolbeTec.Core.Utils
{
	public class MacroPath
	{
		//Summary:
		///   Combines an array of strings into a path.
		//
		//Parameters:
		///   paths:
		///     An array of parts of the path.
		//
		//Returns:
		///   The combined paths.
		public static string Combine(params string[] _paths)                 { return Path.Combine(_paths); }

		//Summary:
		///   Combines two strings into a path.
		//
		//Parameters:
		///   path1:
		///     The first path to combine.
		//
		///   path2:
		///     The second path to combine.
		//
		//Returns:
		///   The combined paths.
		public static string Combine(string _path1, string _path2)           { return Path.Combine(_path1, _path2); }

		//Summary:
		///   Combines three strings into a path.
		//
		//Parameters:
		///   path1:
		///     The first path to combine.
		//
		///   path2:
		///     The second path to combine.
		//
		///   path3:
		///     The third path to combine.
		//
		//Returns:
		///   The combined paths.
		public static string Combine(string _path1, string _path2, string _path3) { return Path.Combine(_path1, _path2, _path3); }

		public static string Combine(string _path1, string _path2, string _path3, string _path4) { return Path.Combine(_path1, _path2, _path3, _path4); }

		//Summary:
		///   Returns the directory information for the specified path string.
		//
		//Parameters:
		///   path:
		///     The path of a file or directory.
		//
		//Returns:
		///   Directory information for  path, or null if path denotes a root directory.
		///   Returns System.String.Empty if path is null, empty or whitespace, or does not
		///   contain directory information.
		public static string GetDirectoryName(string _path)
		{
			string tidied = FileSystem.PlatformSafePath(MacroExpansion.Expand(_path));
			if (string.IsNullOrWhiteSpace(tidied))
				return "";
			return Path.GetDirectoryName(tidied);
		}

		//Summary:
		///   Returns the file name and extension of the specified path string.
		//
		//Parameters:
		///   path:
		///     The path string from which to obtain the file name and extension.
		//
		//Returns:
		///   The characters after the last directory character in path. If the last character
		///   of path is a directory or volume separator character, this method returns
		///   System.String.Empty. If path is null, this method returns null.
		public static string GetFileName(string _path)
		{
			return Path.GetFileName( FileSystem.PlatformSafePath(MacroExpansion.Expand(_path)) );
		}

		//Summary:
		///   Returns the absolute path for the specified path string.
		//
		//Parameters:
		///   path:
		///     The file or directory for which to obtain absolute path information.
		//
		//Returns:
		///   The fully qualified location of  path, such as "C:\MyFile.txt".
		public static string GetFullPath(string _path)
		{
			return Path.GetFullPath( FileSystem.PlatformSafePath(MacroExpansion.Expand(_path)) );
		}

		//Summary:
		///   Gets the root directory information of the specified path.
		//
		//Parameters:
		///   path:
		///     The path from which to obtain root directory information.
		//
		//Returns:
		///   The root directory of  path, such as "C:\", or null if path is null, or an
		///   empty string if path does not contain root directory information.
		public static string GetPathRoot(string _path)
		{
			return Path.GetPathRoot( FileSystem.PlatformSafePath(MacroExpansion.Expand(_path)) );
		}

		//Summary:
		///   Gets a value indicating whether the specified path string contains a root.
		//
		//Parameters:
		///   path:
		///     The path to test.
		//
		//Returns:
		///   true if  path contains a root; otherwise, false.
		public static bool IsPathRooted(string _path)
		{
			return Path.IsPathRooted( FileSystem.PlatformSafePath(MacroExpansion.Expand(_path)) );
		}

		//Summary:
		///   Returns the file name of the specified path string without the extension.
		//
		//Parameters:
		///   path:
		///     The path of the file.
		//
		//Returns:
		///   The characters returned by System.IO.Path.GetFileName(System.String), minus
		///   the last period (.) and all characters following it.
		public static string GetFileNameWithoutExtension(string _path) { return Path.GetFileNameWithoutExtension( FileSystem.PlatformSafePath(MacroExpansion.Expand(_path)) ); }

		//Summary:
		///   Determines whether a path includes a file name extension.
		//
		//Parameters:
		///   path:
		///     The path to search for an extension.
		//
		//Returns:
		///   true if the characters that follow the last directory separator (\\ or /)
		///   or volume separator (:) in the path include a period (.) followed by one
		///   or more characters; otherwise, false.
		public static bool HasExtension(string _path) { return Path.HasExtension( FileSystem.PlatformSafePath(MacroExpansion.Expand(_path)) ); }

		//Summary:
		///   Returns the extension of the specified path string.
		//
		//Parameters:
		///   path:
		///     The path string from which to get the extension.
		//
		//Returns:
		///   The extension of the specified path (including the period "."), or null, or
		///   System.String.Empty. If  path is null, System.IO.Path.GetExtension(System.String)
		///   returns null. If path does not have extension information, System.IO.Path.GetExtension(System.String)
		///   returns System.String.Empty.
		public static string GetExtension(string _path) { return Path.GetExtension( FileSystem.PlatformSafePath(MacroExpansion.Expand(_path)) ); }

		//Summary:
		///   Changes the extension of a path string.
		//
		//Parameters:
		///   path:
		///     The path information to modify. The path cannot contain any of the characters
		///     defined in System.IO.Path.GetInvalidPathChars().
		//
		///   extension:
		///     The new extension (with or without a leading period). Specify null to remove
		///     an existing extension from  path.
		//
		//Returns:
		///   The modified path.
		///
		//Exceptions:
		//  T:System.ArgumentException:
		//    The path parameter contains invalid characters, is empty, or contains only
		//    whitespace.
		///    
		//  T:System.IO.PathTooLongException:
		//    The path parameter is longer than the system-defined maximum length.
		public static string ChangeExtension(string _path, string _extension) { return Path.ChangeExtension( FileSystem.PlatformSafePath(MacroExpansion.Expand(_path)), _extension); }

		//Summary:
		///   Returns the path of the current user's temporary folder.
		//
		//Returns:
		///   The path to the temporary folder, ending with a directory separator.
		public static string GetTempPath() { return Path.GetTempPath(); }

		//Summary:
		///   Gets an array containing the characters that are not allowed in file names.
		//
		//Returns:
		///   An array containing the characters that are not allowed in file names.
		public static char[] GetInvalidFileNameChars() { return Path.GetInvalidFileNameChars(); }

		//Summary:
		///   Provides a platform-specific character used to separate directory
		///   levels in a path string that reflects a hierarchical file system organization.
		public static char DirectorySeparatorChar { get { return Path.DirectorySeparatorChar; } }


		public static string GetLastDirectoryName(string _path)
		{
			// split along the directory separator, last element in split is the last directory section of the path
			string[] split = _path.Split(new string[] { "/", "\\" }, StringSplitOptions.RemoveEmptyEntries);
			return split[split.Length - 1];
		}

		// e.g. printing "/home/there/abc/def/ghi/jkl" as "ghi/jkl" successfully

		/// <summary> Works out a short version of a long path, for compact printing.
        /// e.g. printing "/home/there/abc/def/ghi/jkl" as "ghi/jkl" successfully
        /// </summary>
        /// <param name="_path">The string of Paths to work out.</param>
        /// <param name="_maxSegments">The maximum number of directories to print before cutting off.</param>
        /// <returns>A modified path string.</returns>
		public static string PrettyPrintLongPath(string _path, int _maxSegments = 3)
		{
			// split along the directory separator, last (say) 3 elements in split is our target
			string[] split = _path.Split(new string[] { "/", "\\" }, StringSplitOptions.RemoveEmptyEntries);

			int numSegments = Math.Min(_maxSegments, split.Length);
			string tidied = string.Empty;
			for (int i = split.Length - numSegments; i < split.Length; ++i)
			{
				tidied += split[i];
				if (i < split.Length - 1) tidied += "/";
			}

			if (split.Length > _maxSegments) tidied = "../" + tidied;
			return tidied;
		}

	}
}
