using System;
using System.IO;
using System.Collections.Generic;

namespace SolbeTec.Resources
{
    /// <summary>
    /// Copies a folder tree into another folder and skips listed files or folders given relative to
    /// the source.
    /// </summary>
    public static class PartialFolderTreeCopier
    {
        /// <summary>
        /// Both folders must be non-blank and the source must exist, or an exception is thrown
        /// before anything is created. pathsToExclude must not be null, nor hold null entries,
        /// since each entry is trimmed.
        /// </summary>
        public static void CopyPartialTree(
            string sourceFolder,
            string targetFolder,
            IEnumerable<string> pathsToExclude)
        {
            if (string.IsNullOrWhiteSpace(sourceFolder))
            {
                throw new ArgumentException("Source folder must not be null or empty.", nameof(sourceFolder));
            }
            if (string.IsNullOrWhiteSpace(targetFolder))
            {
                throw new ArgumentException("Target folder must not be null or empty.", nameof(targetFolder));
            }

            if (!Directory.Exists(sourceFolder))
            {
                throw new DirectoryNotFoundException($"Source folder '{sourceFolder}' does not exist.");
            }

            // Build a set of "absolute" paths to exclude, for quick lookup.
            // They are stored as full paths and compared case-insensitively.
            var excludeSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Leading separators are trimmed so that a path such as "\bin" stays under the source.
            // A rooted second part would make Path.Combine drop the source folder.
            foreach (var rel in pathsToExclude)
            {
                // Combine source folder with the 'rel' path to get the absolute path
                // to exclude. This is just for matching.
                string absoluteToExclude = Path.GetFullPath(
                    Path.Combine(sourceFolder, rel.TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))
                );
                // Duplicate exclusions, or ones differing only in case, collapse into one entry.
                excludeSet.Add(absoluteToExclude);
            }

            // 1) Create the root of the target folder if it doesn't exist yet.
            Directory.CreateDirectory(targetFolder);

            // 2) Recursively copy, skipping excluded items in excludeSet.
            CopyDirectoryRecursively(sourceFolder, targetFolder, excludeSet);
        }

        private static void CopyDirectoryRecursively(
            string currentSource,
            string currentTarget,
            HashSet<string> excludeSet)
        {
            // (A) Create subdirectories (folders) in the target as needed, skipping those
            //     that match an excluded path.
            string[] dirs = Directory.GetDirectories(currentSource);
            // Subfolders are handled before the files of the current folder. An excluded folder is
            // never created in the target, and its whole subtree is skipped.
            foreach (var dir in dirs)
            {
                // If the directory path is in our exclude set, skip it entirely
                if (excludeSet.Contains(Path.GetFullPath(dir)))
                    continue;

                // Construct corresponding path in the target
                string dirName = Path.GetFileName(dir);
                // The target mirrors the source layout, folder name by folder name.
                string subTargetDir = Path.Combine(currentTarget, dirName);

                // Create subfolder
                Directory.CreateDirectory(subTargetDir);

                // Recurse
                CopyDirectoryRecursively(dir, subTargetDir, excludeSet);
            }

            // (B) Copy files (if not excluded)
            string[] files = Directory.GetFiles(currentSource);
            // Existing target files with the same name are overwritten. Files already in the
            // target that are absent from the source are left in place.
            foreach (var file in files)
            {
                // Skip if it’s in the exclude set
                if (excludeSet.Contains(Path.GetFullPath(file)))
                    continue;

                string fileName = Path.GetFileName(file);
                string targetFile = Path.Combine(currentTarget, fileName);

                // Copy file
                File.Copy(file, targetFile, overwrite: true);
            }
        }
    }
}
