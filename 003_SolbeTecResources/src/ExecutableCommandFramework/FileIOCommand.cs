using System;
using System.Collections.Generic;
using System.Linq;

namespace SolbeTec.Resources.ExecutableCommandFramework;

/// <summary>
/// Command API layer for commands that transform file system state.
/// </summary>
public static class FileIOCommand
{

    /// <summary>
	/// Construct a command that copies a file from one path to an other.
	/// </summary>
	public static IExecutableCommand CopyFile(string from, string to)
	{
		// The paths are captured when the command is built, but the file system is touched only
		// when it is applied.
		return ExecutableCommand.Of(() => $"Copy file from {from} to {to}", () => FileIO.CopyFile(from, to));
	}

	/// <summary>
	/// Constructs a command that copies a whole folder from the inputted source to a destination.
	///
	/// Typically, this command will need to create folders and may overwrite files in the
	/// destination, depending on the underlying implementation.
	/// </summary>
	public static IExecutableCommand CopyFolder(string from, string to) {
		// A null third argument is passed to CopyFolder in this and in CopyFolderTree, so the two
		// commands do the same work.
		return ExecutableCommand.Of(() => $"Copy folder from {from} to {to}", () => FileIO.CopyFolder(from, to, null));
	}


	/// <summary>
	/// Construct a commnd that makes a new folder on the system when the command is invoked.
	/// The method may fail if the folder already exists, or if the parent folder does not exist;
	/// or if there are other difficulties.
	///
	/// Do not create folders before the command is invoked, because the underlying implementations
	/// may be asynchronous.
	/// </summary>
	public static IExecutableCommand CreateFolder(string folderPath)
	{
		// Folder creation is deferred to apply time; nothing is created while the command is being
		// built.
		return ExecutableCommand.Of(() => $"Create folder {folderPath}", () => FileIO.CreateFolder(folderPath));
	}


	/// <summary>
    /// Construct a command that creates a folder when invoked, but does nothing if that path already exists
    /// as an explicitly created folder on the system.
	/// </summary>
    public static IExecutableCommand CreateFolderIfNonExistant(string folderPath)
    {
        // Existence is checked at apply time, not at build time, so folders made by earlier
        // commands in the same run are seen.
        return ExecutableCommand.Of(() => $"Create folder if non-existant: {folderPath}", () => {
                // An existing folder counts as applied, so the command reports true either way.
                if(FileIO.CheckFolderExists(folderPath)) return true;

				FileIO.CreateFolder(folderPath);
				return true;
            });
    }


	/// <summary>
	/// Construct a command that deletes the named file, when invoked, or throws an exception if it
	/// is not possible to do so.
	/// </summary>
	public static IExecutableCommand DeleteFile(string path)
	{
		// The deletion runs only at apply time.
		return ExecutableCommand.Of(() => $"Delete file {path}", () => FileIO.DeleteFile(path));
	}


    /// <summary>
	/// Construct a command that writes a data file to disk at the end of things.
	/// </summary>
	/// <remarks>
	/// GMProject since late 2023 no longer holds raw preprocessed data from the file system except for
    /// lumped configurations like YYP and DotYYSettings.
    ///
    /// The archives for sprites, sounds, resources, etc, no longer exist.
 	///
    /// For these resource types, we hold instead functions that straight-up produce the
    /// source data from the project state.
	///
	/// This permits development and debugger style editing of properties and asset and dependency
	/// graph inspectoring, before issuing a command grouping that is dependency-aware and
	/// handling for definitely state correct writes.
	/// </remarks>
	public static IExecutableCommand WriteDataFile(string savePath, Func<byte[]> getFileImage)
	{
		// getFileImage is called only at apply time, so the bytes reflect project state at that
		// point rather than when the command was built.
		return ExecutableCommand.Of(() => $"Write binary file {savePath}", () => FileIO.WriteDataFile(savePath, getFileImage()));
	}

	/// <summary>
	/// Copy a folder, with all assets, subfolders, deeply embedded assets and empty subfolders.
	/// </summary>
	public static IExecutableCommand CopyFolderTree(string sourcePath, string destinationPath)
	{
		// This performs the same CopyFolder call as CopyFolder, differing only in its description.
		return ExecutableCommand.Of(
			() => $"Copy folder tree from '{sourcePath}' to '{destinationPath}'.",
			() => FileIO.CopyFolder(sourcePath, destinationPath, null));
	}


	/// <summary>
	/// Delete a folder and all its contents, force style.
	/// </summary>
	public static IExecutableCommand DeleteFolderTree(string path) {
		// The deletion runs only at apply time.
		return ExecutableCommand.Of(() => $"Deleting folder tree '{path}'.", () => FileIO.DeleteFolder(path));
	}

	/// <summary>
	/// Construct a command that copies all the contents of a folder to a temporary location.
    /// 
    /// Unwinding the command deletes the folder at `path`.
	/// </summary>
	public static IExecutableCommand CopyFolderWithUnwind(string path, string tempFolderPath)
	{
        // The unwind step deletes `path`, the source of the copy, and not tempFolderPath.
        return UnwindableCommand.Of(
            getDescription: () => $"Making temp copy of '{path}' to '{tempFolderPath}'.",
            apply: () => { FileIO.CopyFolder(path, tempFolderPath, null); },
            unwind: () => { FileIO.DeleteFolder(path); });
	}

    /// <summary>Copy many files, making folders when necessar</summary>
    internal static IEnumerable<IExecutableCommand> CopyFilesMakingFolders(List<(string, string)> sourcesAndDestinations)
    {
        // The folder set is computed lazily from the list each time the sequence is enumerated,
        // with duplicates and empty parent names removed.
        var newFolders = sourcesAndDestinations
            .Select(x => FileIO.FolderName(x.Item2))
            .Where(x => !string.IsNullOrEmpty(x))
            .Distinct();

        // All folder-creation commands are yielded before any copy, so every destination folder
        // exists before files are written into it.
        foreach (var path in newFolders) {
            yield return FileIOCommand.CreateFolderIfNonExistant(path);
        }

        // Copies keep the input order; a duplicate destination is copied again.
        foreach((string source, string to) in sourcesAndDestinations) {
            yield return CopyFile(source, to);
        }
    }
}
