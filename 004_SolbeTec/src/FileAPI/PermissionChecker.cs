/*
 * Checks that the folders and files the application needs exist and can be used, logging every
 * problem at critical level. ValidateFolders builds a list of path specs, each a macro path ending
 * in _RW, _R or _F, and passes each one to CheckFolder, retrying the failed ones. CheckFolder
 * strips the suffix and expands the path. It then either confirms a file exists, looks for one
 * readable file in a read-only folder, or runs a create/write/read/delete cycle on a test file in
 * the folder and again in a temporary subfolder. Each helper returns NoError or the code of the
 * step that failed, and the first failure ends the sequence. FailedPathList is static state
 * rebuilt on each ValidateFolders call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using SolbeTec.Core.Utils;

namespace SolbeTec.FileAPI
{
    public class PermissionChecker
    {
        /// <summary>
        /// NoError (0) means the check passed; every other value names the step that failed first.
        /// </summary>
        public enum eFolderCheckError
        {
            NoError = 0,
            FolderNotFound = 1,
            CantCreateFolder = 2,
            CantDeleteFolder = 3,
            CantReadFolder = 4,
            CantWrite = 5,
            CantRead = 6,
            CantOpen = 7,
            CantClose = 8,
            CantCreate = 9,
            CantDelete = 10,
            NoFilesFound = 11,
            FileNotFound = 12,
        }

        /// <summary>
        /// A path spec paired with whether its failure makes ValidateFolders set the fatal flag.
        /// </summary>
        private class FolderItem
        {
            public string FolderPath;
            public bool Fatal;

            public FolderItem(string _folderPath, bool _fatal = false)
            {
                FolderPath = _folderPath;
                Fatal = _fatal;
            }
        }

        /// <summary>
        /// Holds the expanded paths that failed in the last pass of ValidateFolders. It is null
        /// until that method first runs.
        /// </summary>
        public static List<string> FailedPathList;

        public PermissionChecker()
        {
        }

        /// <summary>
        /// Creates or overwrites _filename and writes one line to it. A creation failure returns
        /// CantCreate; a failure to write or to close returns CantWrite.
        /// </summary>
        private static eFolderCheckError WriteTest(string _filename, string _ErrorText)
        {
            string folder = Path.GetDirectoryName(_filename);
            StreamWriter writer;
            try
            {
                writer = File.CreateText(_filename);
            }
            catch (Exception createException)
            {
                Log.WriteLine(eLog.Critical, _ErrorText + "Can't create file {0} for writing in folder {1}.  {2}", new object[] { Path.GetFileName(_filename), folder, createException.Message });
                try
                {
                    // This check only makes the log clearer when a directory occupies the file's
                    // name. Its own exceptions are ignored, because CantCreate is returned either
                    // way.
                    if (Directory.Exists(_filename))
                    {
                        Log.WriteLine(eLog.Critical, _ErrorText + "Expected file '{0}' is actually a folder inside folder '{1}'.", new object[] { Path.GetFileName(_filename), folder });
                    }
                }
                catch
                {
                }
                return eFolderCheckError.CantCreate;
            }

            try
            {
                writer.WriteLine("Hello World");
            }
            catch (Exception writeException)
            {
                Log.WriteLine(eLog.Critical, _ErrorText + "Can't write to file in folder {0}.  {1}", new object[] { folder, writeException.Message });
                try
                {
                    // The writer is closed even after a failed write so the file is not left open;
                    // a failure here is only logged, and CantWrite stands.
                    writer.Close();
                }
                catch (Exception closeException)
                {
                    Log.WriteLine(eLog.Critical, _ErrorText + "Can't write to file in folder {0}.  {1}", new object[] { folder, closeException.Message });
                }
                return eFolderCheckError.CantWrite;
            }

            try
            {
                writer.Close();
            }
            catch (Exception closeException)
            {
                Log.WriteLine(eLog.Critical, _ErrorText + "Can't close file after writing in folder {0}.  {1}", new object[] { folder, closeException.Message });
                return eFolderCheckError.CantWrite;
            }
            return eFolderCheckError.NoError;
        }

        /// <summary>
        /// Opens the file and reads a single byte. An empty file still passes, since reading at end
        /// of file returns 0 without throwing.
        /// </summary>
        private static eFolderCheckError ReadTest(string _filename, string _ErrorText)
        {
            string folder = Path.GetDirectoryName(_filename);
            FileStream fileStream;
            byte[] buffer = new byte[1024];
            try
            {
                fileStream = File.OpenRead(_filename);
            }
            catch (Exception openException)
            {
                Log.WriteLine(eLog.Critical, _ErrorText + "Can't open file '{0}' to read in folder '{1}'.  {2}", new object[] { Path.GetFileName(_filename), folder, openException.Message });
                try
                {
                    if (Directory.Exists(_filename))
                    {
                        Log.WriteLine(eLog.Critical, _ErrorText + "Expected file '{0}' is actually a folder inside folder '{1}'.", new object[] { Path.GetFileName(_filename), folder });
                    }
                }
                catch
                {
                }
                return eFolderCheckError.CantOpen;
            }

            try
            {
                fileStream.Read(buffer, 0, 1);
            }
            catch (Exception readException)
            {
                Log.WriteLine(eLog.Critical, _ErrorText + "Can't read from open file in folder {0}.  {1}", new object[] { folder, readException.Message });
                try
                {
                    fileStream.Close();
                }
                catch (Exception closeException)
                {
                    Log.WriteLine(eLog.Critical, _ErrorText + "Can't close open file in folder {0}.  {1}", new object[] { folder, closeException.Message });
                }
                return eFolderCheckError.CantRead;
            }

            try
            {
                fileStream.Close();
            }
            catch (Exception closeException)
            {
                Log.WriteLine(eLog.Critical, _ErrorText + "Can't close open file in folder {0}.  {1}", new object[] { folder, closeException.Message });
                return eFolderCheckError.CantClose;
            }
            return eFolderCheckError.NoError;
        }

        /// <summary>
        /// Requires the file to exist (otherwise FileNotFound), deletes it, then checks again that
        /// it is really gone; a file that still exists returns CantDelete.
        /// </summary>
        private static eFolderCheckError DeleteTest(string _filename, string _ErrorText)
        {
            string folder = Path.GetDirectoryName(_filename);
            try
            {
                if (!File.Exists(_filename))
                {
                    Log.WriteLine(eLog.Critical, _ErrorText + "Can't find expected file for deletion in folder {0}.", new object[] { folder });
                    return eFolderCheckError.FileNotFound;
                }
            }
            catch (Exception existsException)
            {
                Log.WriteLine(eLog.Critical, _ErrorText + "Can't read contents of folder {0}.  {1}", new object[] { folder, existsException.Message });
                return eFolderCheckError.CantReadFolder;
            }

            try
            {
                File.Delete(_filename);
            }
            catch (Exception deleteException)
            {
                Log.WriteLine(eLog.Critical, _ErrorText + "Can't delete file in folder {0}.  {1}", new object[] { folder, deleteException.Message });
                return eFolderCheckError.CantDelete;
            }

            try
            {
                if (File.Exists(_filename))
                {
                    Log.WriteLine(eLog.Critical, _ErrorText + "File can not be deleted in folder {0}.", new object[] { folder });
                    return eFolderCheckError.CantDelete;
                }
            }
            catch (Exception existsException)
            {
                Log.WriteLine(eLog.Critical, _ErrorText + "Can't read contents of folder {0}.  {1}", new object[] { folder, existsException.Message });
                return eFolderCheckError.CantReadFolder;
            }
            return eFolderCheckError.NoError;
        }

        /// <summary>
        /// Removes a test file left behind by an earlier run, using DeleteTest. A missing file
        /// counts as NoError, and a file that cannot be removed returns DeleteTest's code.
        /// </summary>
        private static eFolderCheckError CleanUpFile(string _filename, string _ErrorText)
        {
            string folder = Path.GetDirectoryName(_filename);
            try
            {
                if (File.Exists(_filename))
                {
                    eFolderCheckError deleteResult = DeleteTest(_filename, _ErrorText);
                    if (deleteResult != eFolderCheckError.NoError)
                    {
                        Log.WriteLine(eLog.Critical, _ErrorText + "Previous Test file can not be removed, read only?", new object[0]);
                        return deleteResult;
                    }
                }
            }
            catch (Exception existsException)
            {
                Log.WriteLine(eLog.Critical, _ErrorText + "Can't read contents of folder {0}.  {1}", new object[] { folder, existsException.Message });
                return eFolderCheckError.CantReadFolder;
            }
            return eFolderCheckError.NoError;
        }

        /// <summary>
        /// _expandedPath receives the expanded file path for _F specs and the expanded folder for
        /// all other specs. It is set before any check runs.
        /// </summary>
        public static eFolderCheckError CheckFolder(string _path, out string _expandedPath)
        {
            string errorPrefix = "Critical Error: ";
            string testFileName = "IDE_Test_File.txt";
            string testFolderName = "IDE_Test_Folder";
            string expandedFolder;
            bool readOnly = false;
            bool isFile = false;
            string filePath = "";
            eFolderCheckError result;
            bool folderExists;

            // _R marks a read-only folder and _F a required file, whose folder is its directory;
            // any other spec is handled as _RW. Example: "${temp_directory}_RW" becomes
            // "${temp_directory}".
            if (_path.EndsWith("_R"))
            {
                readOnly = true;
                int suffixIndex = _path.IndexOf("_R");
                _path = _path.Remove(suffixIndex);
            }
            else if (_path.EndsWith("_F"))
            {
                readOnly = true;
                isFile = true;
                int suffixIndex = _path.IndexOf("_F");
                _path = _path.Remove(suffixIndex);
                // filePath keeps the full file path without the suffix, and _path becomes its
                // directory, so the folder checks below apply to the file's parent.
                filePath = _path;
                _path = Path.GetDirectoryName(_path);
            }
            else
            {
                readOnly = false;
                int suffixIndex = _path.IndexOf("_RW");
                _path = _path.Remove(suffixIndex);
            }

            expandedFolder = MacroExpansion.Expand(_path);
            _expandedPath = filePath != string.Empty ? MacroExpansion.Expand(filePath) : expandedFolder;
            // These replacements change only the copy of the path used in the log prefix. Example:
            // "${temp_directory}" becomes "__temp_directory_".
            _path = _path.Replace('$', '_');
            _path = _path.Replace('{', '_');
            _path = _path.Replace('}', '_');
            errorPrefix = errorPrefix + "\"" + _path + "\"    ";

            folderExists = false;
            try
            {
                // An exception from the existence test itself is reported as CantReadFolder rather
                // than as a missing folder.
                folderExists = Directory.Exists(expandedFolder);
            }
            catch (Exception existsException)
            {
                Log.WriteLine(eLog.Critical, errorPrefix + "Can't read contents of folder {0}.  {1}", new object[] { expandedFolder, existsException.Message });
                return eFolderCheckError.CantReadFolder;
            }

            if (!folderExists)
            {
                // A missing folder fails file and read-only specs outright; only read-write specs
                // try to create it.
                if (isFile)
                {
                    Log.WriteLine(eLog.Critical, errorPrefix + "Folder '{0}' not found when looking for file {1}", new object[] { expandedFolder, filePath });
                    return eFolderCheckError.FileNotFound;
                }
                if (readOnly)
                {
                    Log.WriteLine(eLog.Critical, errorPrefix + "Can't find folder {0}", new object[] { expandedFolder });
                    return eFolderCheckError.FolderNotFound;
                }
                try
                {
                    Directory.CreateDirectory(expandedFolder);
                }
                catch (Exception createException)
                {
                    Log.WriteLine(eLog.Critical, errorPrefix + "Can't create folder '{0}'.  {1}", new object[] { expandedFolder, createException.Message });
                    return eFolderCheckError.CantCreateFolder;
                }
            }

            if (isFile)
            {
                try
                {
                    // A file spec passes once the file exists; it is not opened or read.
                    if (!File.Exists(filePath))
                    {
                        Log.WriteLine(eLog.Critical, errorPrefix + "File not found {0}. This file is required.", new object[] { filePath });
                        return eFolderCheckError.FileNotFound;
                    }
                }
                catch (Exception accessException)
                {
                    Log.WriteLine(eLog.Critical, errorPrefix + "Can't access file {0}.  {1}", new object[] { filePath, accessException.Message });
                    return eFolderCheckError.CantReadFolder;
                }
            }
            else
            {
                if (readOnly)
                {
                    string[] files;
                    try
                    {
                        // Any failure to list the folder is mapped to NoFilesFound.
                        files = Directory.GetFiles(expandedFolder);
                    }
                    catch (Exception listException)
                    {
                        Log.WriteLine(eLog.Critical, errorPrefix + "Can't read folder {0}.  {1}", new object[] { expandedFolder, listException.Message });
                        return eFolderCheckError.NoFilesFound;
                    }

                    // The first readable file ends the check with NoError. After five unreadable
                    // files, the check returns the last failure, and an empty folder returns
                    // NoError because readResult starts as NoError.
                    int attemptsLeft = 5;
                    eFolderCheckError readResult = eFolderCheckError.NoError;
                    foreach (string file in files)
                    {
                        // The limit is tested at the top of the next iteration, so exactly five
                        // ReadTest failures happen before giving up.
                        if (attemptsLeft <= 0)
                        {
                            return readResult;
                        }
                        readResult = ReadTest(file, errorPrefix);
                        if (readResult != eFolderCheckError.NoError)
                        {
                            attemptsLeft--;
                        }
                        else
                        {
                            return eFolderCheckError.NoError;
                        }
                    }
                    return readResult;
                }

                string testFile = Path.Combine(expandedFolder, testFileName);
                // A stale test file that cannot be removed fails the check before writing starts,
                // so this step also tests deletion rights.
                result = CleanUpFile(testFile, errorPrefix);
                if (result != eFolderCheckError.NoError)
                {
                    return result;
                }
                result = WriteTest(testFile, errorPrefix);
                if (result != eFolderCheckError.NoError)
                {
                    return result;
                }
                result = ReadTest(testFile, errorPrefix);
                if (result != eFolderCheckError.NoError)
                {
                    return result;
                }
                result = DeleteTest(testFile, errorPrefix);
                if (result != eFolderCheckError.NoError)
                {
                    return result;
                }

                // The same cycle is repeated inside a subfolder to prove that subfolders can be
                // created and used. CreateDirectory does not fail if the folder already exists.
                string testFolder = Path.Combine(expandedFolder, testFolderName);
                try
                {
                    Directory.CreateDirectory(testFolder);
                }
                catch (Exception createException)
                {
                    Log.WriteLine(eLog.Critical, errorPrefix + "Can't create a folder inside folder '{0}'.  {1}", new object[] { expandedFolder, createException.Message });
                    return eFolderCheckError.CantCreateFolder;
                }

                testFile = Path.Combine(testFolder, testFileName);
                result = CleanUpFile(testFile, errorPrefix);
                if (result != eFolderCheckError.NoError)
                {
                    return result;
                }
                result = WriteTest(testFile, errorPrefix);
                if (result != eFolderCheckError.NoError)
                {
                    return result;
                }
                result = ReadTest(testFile, errorPrefix);
                if (result != eFolderCheckError.NoError)
                {
                    return result;
                }
                result = DeleteTest(testFile, errorPrefix);
                if (result != eFolderCheckError.NoError)
                {
                    return result;
                }

                try
                {
                    // A non-recursive Directory.Delete fails on a non-empty folder, so this step
                    // depends on DeleteTest having removed the test file first.
                    Directory.Delete(testFolder);
                }
                catch (Exception deleteException)
                {
                    Log.WriteLine(eLog.Critical, errorPrefix + "Can't delete folder inside folder '{0}'.  {1}", new object[] { expandedFolder, deleteException.Message });
                    return eFolderCheckError.CantDeleteFolder;
                }
                return eFolderCheckError.NoError;
            }
            // Reached only by file specs whose file exists.
            return eFolderCheckError.NoError;
        }

        /// <summary>
        /// Returns the first failure code of the last pass. _fatalError ends true only if an item
        /// marked Fatal failed in that last pass.
        /// </summary>
        public static eFolderCheckError ValidateFolders(ref bool _fatalError)
        {
            eFolderCheckError result = eFolderCheckError.NoError;
            FailedPathList = new List<string>();
            List<FolderItem> folders = new List<FolderItem>();

            if (global::Core.CoreOS.System.Platform.OSType == global::Core.eOSType.Windows)
            {
                string substPath = Path.Combine(Environment.SystemDirectory, "subst.exe");
                // subst.exe is checked as a required file, and only on Windows; its absence is not
                // fatal.
                folders.Add(new FolderItem(substPath + "_F", false));
            }
            // The system, system cache and local directories are fatal when they fail; the other
            // folders are not.
            folders.Add(new FolderItem("${system_directory}_RW", true));
            folders.Add(new FolderItem("${system_cache_directory}_RW", true));
            folders.Add(new FolderItem("${temp_directory}_RW", false));
            folders.Add(new FolderItem("${local_directory}_RW", true));
            folders.Add(new FolderItem("${asset_compiler_cache_directory}_RW", false));
            folders.Add(new FolderItem("${my_projects_directory}_RW", false));
            folders.Add(new FolderItem("${ide_cache_directory}_RW", false));

            int maxAttempts = 3;
            // Up to three passes are made. Each later pass waits 100 ms and rechecks only the
            // items that failed before, so result, _fatalError and FailedPathList describe the
            // latest pass.
            for (int attempt = 0; attempt < maxAttempts; attempt++)
            {
                _fatalError = false;
                result = eFolderCheckError.NoError;
                List<FolderItem> failedFolders = new List<FolderItem>();
                FailedPathList.Clear();
                if (attempt != 0)
                {
                    Log.WriteLine(eLog.Critical, "ValidateFolders retry " + attempt, new object[0]);
                    Thread.Sleep(100);
                }

                foreach (FolderItem folder in folders)
                {
                    string expandedPath;
                    eFolderCheckError folderResult = CheckFolder(folder.FolderPath, out expandedPath);
                    if (folderResult != eFolderCheckError.NoError)
                    {
                        // Only the first failure code in a pass is kept; later failures are still
                        // collected.
                        if (result == eFolderCheckError.NoError)
                        {
                            result = folderResult;
                        }
                        failedFolders.Add(folder);
                        FailedPathList.Add(expandedPath);
                        if (folder.Fatal)
                        {
                            _fatalError = true;
                        }
                    }
                }

                if (result == eFolderCheckError.NoError)
                {
                    return result;
                }
                folders = new List<FolderItem>(failedFolders);
            }
            return result;
        }
    }
}
