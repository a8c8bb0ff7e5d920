/*
 * Serves the serialiser's file reads and writes from three layers: virtualised contents passed in
 * at construction, then an in-memory buffer of saved images used only when the file system is
 * read-only, then disk through the path provider and IO redirect. Reads and writes check these
 * layers in the same order. Saves also record whether any of them was caused by a version change.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SolbeTec.Resources.Json;

namespace SolbeTec.Resources.YYPSerialiser
{
    // Filename -> Content
    using FileDictionary = Dictionary<SerialiserFileId, SerialiserFileIdAndContent>;
    public class SerialiserFileSystemAccessor
    {
        FileDictionary VirtualisedFiles;

        /// <summary>
        /// Abstraction layer for file IO.
        /// </summary>
        public readonly SerialiserFileIORedirect FileIORedirect;

        public readonly SerialiserFilePathProvider PathProvider;

        public bool WasVersionChanged { get; protected set; }

        public readonly bool ReadOnlyFileSystem;

        /// <summary>
        /// Only filled while ReadOnlyFileSystem is set, so in writable mode reads skip it and go to
        /// disk.
        /// </summary>
        ConcurrentDictionary<SerialiserFileId, byte[]> FileImages = new ConcurrentDictionary<SerialiserFileId, byte[]>();

        public SerialiserFileSystemAccessor(SerialiserFilePathProvider serialiserFilePathProvider, bool readOnlyFileSystem, SerialiserFileIdAndContent[] virtualisedFiles)
        {
            FileIORedirect = serialiserFilePathProvider.FileIORedirect;
            PathProvider = serialiserFilePathProvider;
            // The dictionary is keyed by file id, so ToDictionary throws if two supplied entries
            // share an id or if the array is null.
            VirtualisedFiles = virtualisedFiles.ToDictionary(x => x.SerialiserFileId);
            ReadOnlyFileSystem = readOnlyFileSystem;
        }

        public byte[] loadFileFunction(SerialiserFileId fileId)
        {
            // Overridden file content?
            if (VirtualisedFiles.TryGetValue(fileId, out var virtualisedFile))
            {                
                return virtualisedFile.JsonFileContent;
            }

            // Except in edge cases (undo) we "do not see" the written files
            if (ReadOnlyFileSystem && FileImages.ContainsKey(fileId))
            {
                return FileImages[fileId];
            }

            // File path
            var pathStr = PathProvider.GetFileSystemPathFor(fileId);
            // A missing file gives null instead of an exception, so callers must treat null as
            // absent.
            if (!FileIORedirect.CheckFileExists(pathStr))
            {
                return null;
            }

            // Read the file
            return FileIORedirect.ReadDataFile(pathStr);
        }

        /// <summary>Version changes touch the disk only when the file system is writable.</summary>
        public GMSCJsonLibrary.Versioning.VersionChangeApplyMode ApplyModeFor(SerialiserFileId fileId) =>
            ReadOnlyFileSystem ? GMSCJsonLibrary.Versioning.VersionChangeApplyMode.InMemoryOnly : GMSCJsonLibrary.Versioning.VersionChangeApplyMode.ToFile;

        public void saveFileFunction(SerialiserFileId fileId, byte[] fileImage, bool saveBecauseOfVersionChange)
        {
            // The compound OR makes the flag sticky: one version-change save keeps it true, and
            // this method never clears it.
            WasVersionChanged |= saveBecauseOfVersionChange;

            // Only ids supplied at construction are replaced here, and the next loadFileFunction
            // returns the new image; other ids never join this set.
            if (VirtualisedFiles.ContainsKey(fileId))
            {
                VirtualisedFiles[fileId] = new SerialiserFileIdAndContent(fileId, fileImage);
                return;
            }

            if (ReadOnlyFileSystem)
            {
                // The image is buffered instead of written, and later loads of this id return it.
                FileImages[fileId] = fileImage;
                return;
            }

            // File path
            var pathStr = PathProvider.GetFileSystemPathFor(fileId);

            // Write the file
            FileIORedirect.WriteDataFile(pathStr, fileImage);
        }
    }
}
