namespace SolbeTec.Resources.YYPSerialiser.LinkSwizzle;

internal static class FileCopier
{
	/// <summary>
	/// Copies each listed file to the same relative location under the destination, overwriting
	/// existing files.
	/// </summary>
	public static void CopyAll(
		string sourceRootFolderPath,
		IEnumerable<string> sourceFiles,
		string destinationRootFolderPath)
	{
		// Ensure the source root folder path ends with a directory separator character
		sourceRootFolderPath = Path.GetFullPath(sourceRootFolderPath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
		// A trailing separator makes the prefix check below reject siblings, e.g. "C:\tmp\ab" for
		// root "C:\tmp\a".
		destinationRootFolderPath = Path.GetFullPath(destinationRootFolderPath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;

		foreach (string sourceFile in sourceFiles)
		{
			string fullSourcePath = Path.GetFullPath(sourceFile);

			// Validate that the source file is within the source root folder
			if (!fullSourcePath.StartsWith(sourceRootFolderPath, StringComparison.OrdinalIgnoreCase))
			{
				// A file outside the source root would have no relative path, so it stops the
				// whole copy; files copied earlier stay copied.
				throw new InvalidOperationException($"The file '{sourceFile}' is not located within the source root folder '{sourceRootFolderPath}'.");
			}

			// Calculate the relative path
			string relativePath = fullSourcePath.Substring(sourceRootFolderPath.Length);

			// Construct the destination file path
			string destinationFilePath = Path.Combine(destinationRootFolderPath, relativePath);

			// Ensure the destination directory exists
			string destinationDir = Path.GetDirectoryName(destinationFilePath);
			if (!Directory.Exists(destinationDir))
			{
				Directory.CreateDirectory(destinationDir);
			}

			// Copy the file to the destination
			File.Copy(fullSourcePath, destinationFilePath, overwrite: true);
		}
	}
}
