/*
 * Keeps an in-memory snapshot of one folder's entries, keyed by full path, and turns differences
 * between it and a fresh listing into Changed, Created and Deleted events that gather in lists
 * until ClearEvents. Subdirectories get child maps built recursively at construction.
 * ScanForChanges relists the folder, drops ignored paths and updates the snapshot. When entries
 * appeared or vanished, it reconciles child maps, moving a subdirectory map to a new path when its
 * contents match a new folder. A map whose folder cannot be listed is invalidated, and its later
 * scans return without events.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;


namespace SolbeTec.Core.Utils.FileAPI
{
    internal class DirectoryMap
    {
        #region Properties

        /// <summary>
        /// Setting true empties both dictionaries; setting false rebuilds nothing, so a later scan
        /// would report every listed entry as created.
        /// </summary>
        internal bool Invalidated
        {
            get { return invalidated; }
            set
            {
                invalidated = value;
                if (invalidated)
                {
                    DirectoryEntries.Clear();
                    SubDirectories.Clear();
                }
            }
        }

        internal string Filter { get; set; }
        internal bool IncludeSubDirectories { get; set; }
        internal string DirectoryPath { get; set; }

        #endregion Properties

        /// <summary>
        /// After Rename the keys hold the new paths while the stored FileSystemInfo values still
        /// report the old FullName, so lookups go by key.
        /// </summary>
        internal Dictionary<string, FileSystemInfo> DirectoryEntries = new Dictionary<string, FileSystemInfo>();
        internal Dictionary<string, DirectoryMap> SubDirectories = new Dictionary<string, DirectoryMap>();

        private bool invalidated;
        private HashSet<string> IgnoredFiles = new HashSet<string>();

        /// <summary>
        /// Events accumulate across scans until ClearEvents runs.
        /// </summary>
        internal List<FileSystemEventArgs> ChangedEvents = new List<FileSystemEventArgs>();
        internal List<FileSystemEventArgs> CreatedEvents = new List<FileSystemEventArgs>();
        internal List<FileSystemEventArgs> DeletedEvents = new List<FileSystemEventArgs>();

        internal bool HasEvents { get { return (ChangedEvents.Count != 0 || CreatedEvents.Count != 0 || DeletedEvents.Count != 0); } }

        internal void ClearEvents()
        {
            ChangedEvents.Clear();
            CreatedEvents.Clear();
            DeletedEvents.Clear();
        }

        /// <summary>
        /// Nothing here catches the exception GetFileSystemInfos raises for a missing folder, and
        /// IgnoredFiles is still empty, so every matching entry is recorded.
        /// </summary>
        internal DirectoryMap(string _path, string _filter, bool _includeSubDirectories)
        {
            DirectoryPath = _path;
            Filter = _filter;
            IncludeSubDirectories = _includeSubDirectories;

            DirectoryInfo directoryInfo = new DirectoryInfo(_path);
            // The search pattern applies to directories too, so with a filter of *.txt a subfolder
            // named docs is neither recorded nor mapped.
            foreach (FileSystemInfo fileSystemInfo in directoryInfo.GetFileSystemInfos(Filter))
            {
                DirectoryEntries.Add(fileSystemInfo.FullName, fileSystemInfo);
            }

            if (_includeSubDirectories)
            {
                BuildSubDirectories();
            }
        }

        /// <summary>
        /// Each child map inherits the filter and recursion setting and, through its own
        /// constructor, lists its subtree at once.
        /// </summary>
        private void BuildSubDirectories()
        {
            foreach (KeyValuePair<string, FileSystemInfo> kvp in DirectoryEntries)
            {
                FileSystemInfo fsInfo = kvp.Value;
                if ((fsInfo.Attributes & FileAttributes.Directory) != 0)
                {
                    string fullPath = fsInfo.FullName;
                    SubDirectories.Add(fullPath, new DirectoryMap(fullPath, Filter, IncludeSubDirectories));
                }
            }
        }

        /// <summary>
        /// Compares immediate entries by Name, not path, so maps at different paths with the same
        /// contents are equal, which is what rename detection relies on. Example: {a.txt 10 bytes,
        /// sub} on both sides empties the clone and returns true; with a.txt at 12 bytes on one
        /// side it stays in the clone and the result is false.
        /// </summary>
        private bool Equals(DirectoryMap _map)
        {
            // With equal counts and each match removing a distinct clone entry, an empty clone at
            // the end proves a one-to-one pairing.
            if (_map.DirectoryEntries.Count != DirectoryEntries.Count)
            {
                return false;
            }

            var mapDirEntryClone = new Dictionary<string, FileSystemInfo>(DirectoryEntries);
            foreach (var kvp in _map.DirectoryEntries)
            {
                var fileInfo = kvp.Value;
                string keyToRemove = "";

              
                    foreach (var kvp2 in mapDirEntryClone)
                   {
                        var entry = kvp2.Value;
                        if (entry.Name == fileInfo.Name
                        && entry.CreationTime == fileInfo.CreationTime
                        && entry.Attributes == fileInfo.Attributes)
                       {
                           var attrs = entry.Attributes;

                        // Directories match without a length; any other entry is read as a
                        // FileInfo.
                        if (((attrs & FileAttributes.Directory) != 0) || ((entry as FileInfo).Length == (fileInfo as FileInfo).Length))
                           {
                               keyToRemove = kvp2.Key;
                               break;
                           }
                       }
                    }
               

                if (keyToRemove != "")
                {
                    mapDirEntryClone.Remove(keyToRemove);
                }
            }

            bool empty = mapDirEntryClone.Count == 0;

            return empty;
        }

        /// <summary>
        /// Children are invalidated before the dictionaries are cleared, since clearing first would
        /// leave nothing to recurse into; all Deleted events of one call share a timestamp.
        /// </summary>
        internal void Invalidate(bool _generateEvents, bool _invalidateSubDirs)
        {
            if (_generateEvents)
            {
                long timestamp = DateTime.Now.Ticks;

                List<FileSystemEventArgs> eventLog = new List<FileSystemEventArgs>();
                foreach (var kvp in DirectoryEntries)
                {
                    var path = kvp.Key;
                    eventLog.Add(new FileEventExArgs(WatcherChangeTypes.Deleted, DirectoryPath, Path.GetFileName(path), timestamp));
                }

                DeletedEvents.AddRange(eventLog);
            }

            if (_invalidateSubDirs)
            {
                foreach (var kvp in SubDirectories)
                {
                    kvp.Value.Invalidate(_generateEvents, _invalidateSubDirs);
                }
            }

            DirectoryEntries.Clear();
            SubDirectories.Clear();
            Invalidated = true;
        }

        internal void Invalidate()
        {
            Invalidate(false, true);
        }

        #region Scanning

        /// <summary>
        /// Null here, for an invalidated map or a missing folder, is what ScanForChanges treats as
        /// loss of the folder.
        /// </summary>
        internal FileSystemInfo[] ScanDirectory()
        {
            FileSystemInfo[] fileInfo = null;
            if (Invalidated) return null;

            try
            {
                DirectoryInfo directoryInfo = new DirectoryInfo(DirectoryPath);
                fileInfo = directoryInfo.GetFileSystemInfos(Filter);
            }
            catch (DirectoryNotFoundException)
            {
            }

            return fileInfo;
        }

        internal void ScanForChanges()
        {
            long now = DateTime.Now.Ticks;
            FileSystemInfo[] fileInfo = ScanDirectory();
            ScanForChanges(fileInfo, now);
        }

        /// <summary>
        /// Only this map's own entries are processed; child maps in SubDirectories are not scanned
        /// by this call.
        /// </summary>
        internal void ScanForChanges(FileSystemInfo[] _fileInfo, long _timestamp)
        {
            // The first failed listing invalidates the whole subtree and throws; after that, calls
            // return quietly, so the exception comes once per loss.
            if (_fileInfo == null)
            {
                if (!Invalidated)
                {
                    Invalidate();
                    throw new DirectoryNotFoundException(DirectoryPath);
                }
                return;
            }

            // A path ignored after it was recorded is missing here, so the next scan logs it as
            // Deleted; cancelling the ignore later makes it reappear as Created.
            var currentDirectoryEntries = _fileInfo.Where(f => !IgnoredFiles.Contains(f.FullName)).ToList();

            bool entrySetChanged;
            var changedEvents = GetChangedEvents(currentDirectoryEntries, out entrySetChanged);
            ChangedEvents.AddRange(changedEvents);

            if (entrySetChanged)
            {
                //	For efficiency, we only manually compare the contents of our DirectoryMaps if
                //	the entrySet has detected changes. This will miss changes where series of operations
                //	cancel each other out so the size of the _fileInfo array is the same as our dictionary.
                //	e.g. Delete Empty Directory followed by Create Empty A File with the exact same name.
                //	This could be costly to compare, so is usually done only on deeper checks.

                List<FileSystemEventArgs> deletionEvents = GetDeletionEvents(currentDirectoryEntries, _timestamp);
                DeletedEvents.AddRange(deletionEvents);

                // Runs after the deletion pass has removed vanished keys and adds listed entries
                // not yet keyed, leaving DirectoryEntries equal to the filtered listing.
                List<FileSystemEventArgs> creationEvents = GetCreationEvents(currentDirectoryEntries);
                CreatedEvents.AddRange(creationEvents);

                //	Sub-directories are a special-case. We want to be able to handle renames with internal components
                //	with as few file system operations as possible. Unfortunately, each sub-directory is its own
                //	DirectoryMap object, so we need to detect how their containment structure has changed.
                //	We do this by comparing the contents of sub-directories, stored as DirectoryMap objects.
                //	Please see the DirectoryMap mechanisms above for how this comparison logic is handled.

                List<FileSystemEventArgs> renameEvents = UpdateSubDirectories(creationEvents, deletionEvents);
                CreatedEvents.AddRange(renameEvents);
            }
        }

        /// <summary>
        /// A deleted subdirectory whose contents equal a newly created one is taken as a rename:
        /// its existing map and subtree move to the new path instead of being rebuilt, while the
        /// Deleted and Created events already logged stay. Unmatched deleted maps are invalidated
        /// and dropped; unmatched new folders get a full recursive map.
        /// </summary>
        private List<FileSystemEventArgs> UpdateSubDirectories(List<FileSystemEventArgs> _creations, List<FileSystemEventArgs> _deletions)
        {
            List<FileSystemEventArgs> renameEvents = new List<FileSystemEventArgs>();

            if (IncludeSubDirectories)
            {
                if (_creations.Count != 0 || _deletions.Count != 0)
                {
                    // Important: We build the Sub DirectoryMaps before removing the deleted and moved Directories
                    // This is to ensure that our Comparison Algorithms are correctly handling the data structures
                    string[] subDirectories = new string[0];
                    try
                    {
                        // If the folder is gone the array stays empty, so no new child maps are
                        // made.
                        subDirectories = Directory.GetDirectories(DirectoryPath);
                    }
                    catch (DirectoryNotFoundException)
                    {
                        //	Should be caught elsewhere in the stack
                    }
                    // Keeps only creations that are folders on disk; created files are left out.
                    var newSubDirEvents = _creations.Where(c => subDirectories.Contains(c.FullPath)).ToList();
                    var newSubDirs = new List<DirectoryMap>();
                    foreach (var newSubDir in newSubDirEvents)
                    {
                        // Non-recursive so Equals sees just the immediate entries and no subtree
                        // is listed for a folder that may prove to be a rename.
                        newSubDirs.Add(new DirectoryMap(newSubDir.FullPath, Filter, false));
                    }

                    if (_creations.Count != 0 && _deletions.Count != 0)
                    {
                        foreach (var oldSubDir in _deletions)
                        {
                            DirectoryMap deletedDirMap = null;
                            if (SubDirectories.TryGetValue(oldSubDir.FullPath, out deletedDirMap))
                            {
                                // The first match wins and is removed from newSubDirs, so each new
                                // folder is claimed by at most one deletion.
                                var newMap = newSubDirs.FirstOrDefault(directoryMap => directoryMap.Equals(deletedDirMap));
                                if (newMap != null)
                                {
                                    newSubDirs.Remove(newMap);
                                    SubDirectories.Remove(oldSubDir.FullPath);
                                    // Rename's same-path check cannot trip here, because a path
                                    // cannot be both deleted and created in one scan.
                                    deletedDirMap.Rename(newMap.DirectoryPath);
                                    SubDirectories.Add(newMap.DirectoryPath, deletedDirMap);
                                }
                            }
                        }
                    }

                    foreach (var newSubDir in newSubDirs)
                    {
                        if (IncludeSubDirectories)
                        {
                            newSubDir.IncludeSubDirectories = true;
                            newSubDir.BuildSubDirectories();
                        }
                        SubDirectories.Add(newSubDir.DirectoryPath, newSubDir);
                    }

                    // Must follow matching: a renamed map now sits under its new key, so only
                    // unmatched deletions are still found; in the other order the old map would be
                    // emptied before comparison.
                    var invalidatedEvents = _deletions.Where(d => SubDirectories.ContainsKey(d.FullPath)).ToList();
                    foreach (var invalidatedEvent in invalidatedEvents)
                    {
                        DirectoryMap nextMap;
                        if (SubDirectories.TryGetValue(invalidatedEvent.FullPath, out nextMap))
                        {
                            nextMap.Invalidate();
                            SubDirectories.Remove(invalidatedEvent.FullPath);
                        }
                    }
                }
            }

            return renameEvents;
        }

        internal void IgnoreFile(string _path, bool _cancelIgnore)
        {
            if (_cancelIgnore)
            {
                IgnoredFiles.Remove(_path);
            }
            else
            {
                IgnoredFiles.Add(_path);
            }
        }

        /// <summary>
        /// Re-keys the map and all descendants without touching the disk. Example: a map at /a/x
        /// with child /a/x/y renamed to /a/z gets child key /a/z/y and entry key /a/z/f.txt for
        /// f.txt.
        /// </summary>
        private void Rename(string _newPath)
        {
            if (_newPath == DirectoryPath) throw new ArgumentException("New path must not be the same as the old path");
            DirectoryPath = _newPath;

            var entries = new Dictionary<string, FileSystemInfo>();
            foreach (var kvp in DirectoryEntries)
            {
                var entryPath = Path.Combine(_newPath, kvp.Value.Name);
                entries.Add(entryPath, kvp.Value);
            }

            DirectoryEntries = entries;

            // A copy is enumerated because the loop removes and adds keys in SubDirectories.
            foreach (var kvp in new Dictionary<string, DirectoryMap>(SubDirectories))
            {
                var newSubPath = Path.Combine(_newPath, Path.GetFileName(kvp.Key));
                SubDirectories.Remove(kvp.Key);
                kvp.Value.Rename(newSubPath);
                SubDirectories.Add(newSubPath, kvp.Value);
            }
        }

        #endregion Scanning

        #region New Event Detection

        /// <summary>
        /// The set starts as all old keys, loses each one seen again and gains each new one, so it
        /// is non-empty exactly when a path was added or removed. Example: old {a, b}, current {b,
        /// c} leaves {a, c}, flag true; current {b, a} leaves it empty.
        /// </summary>
        private List<FileSystemEventArgs> GetChangedEvents(List<FileSystemInfo> _currentDirectoryEntries, out bool _entrySetChanged)
        {
            HashSet<string> unfoundLastEntries = new HashSet<string>(DirectoryEntries.Keys);
            var changedEvents = new List<FileSystemEventArgs>();

            foreach (var fsInfo in _currentDirectoryEntries)
            {
                string path = fsInfo.FullName;

                FileSystemInfo previousFsInfo;
                if (DirectoryEntries.TryGetValue(path, out previousFsInfo))
                {
                    //	We need to check if the file/directory has written changes.
                    //	LastWriteTime is the least costly method.
                    if (fsInfo.LastWriteTime != previousFsInfo.LastWriteTime)
                    {
                        // Folders count too, so a folder whose own write time moves yields
                        // Changed.
                        changedEvents.Add(new FileSystemEventArgs(WatcherChangeTypes.Changed, DirectoryPath, previousFsInfo.Name));
                        DirectoryEntries[path] = fsInfo;
                    }
                    unfoundLastEntries.Remove(path);
                }
                else
                {
                    unfoundLastEntries.Add(fsInfo.FullName);
                }
            }

            _entrySetChanged = unfoundLastEntries.Count != 0;
            return changedEvents;
        }

        private List<FileSystemEventArgs> GetCreationEvents(List<FileSystemInfo> _currentDirectoryEntries)
        {
            List<FileSystemEventArgs> creationEvents = new List<FileSystemEventArgs>();

            var newEntries = from e in _currentDirectoryEntries where !DirectoryEntries.ContainsKey(e.FullName) select e;
            var newEntriesClone = newEntries.ToList();

            foreach (var creation in newEntriesClone)
            {
                creationEvents.Add(new FileSystemEventArgs(WatcherChangeTypes.Created, DirectoryPath, creation.Name));
                DirectoryEntries[creation.FullName] = creation;
            }
            return creationEvents;
        }

        /// <summary>
        /// Each key is searched linearly in the listing, so cost grows with the product of both
        /// sizes.
        /// </summary>
        private List<FileSystemEventArgs> GetDeletionEvents(List<FileSystemInfo> _currentDirectoryEntries, long _timestamp)
        {
            List<FileSystemEventArgs> deletionEvents = new List<FileSystemEventArgs>();

            var deletedEntries =
                from kvp in DirectoryEntries
                where _currentDirectoryEntries.FirstOrDefault(e => e.FullName == kvp.Key) == null
                select kvp;

            // Materialised first, since removing from DirectoryEntries while the query still
            // enumerates it would throw.
            var deletedEntriesClone = deletedEntries.ToList();
            foreach (var deletion in deletedEntriesClone)
            {
                deletionEvents.Add(new FileEventExArgs(WatcherChangeTypes.Deleted, DirectoryPath, deletion.Value.Name, _timestamp));
                DirectoryEntries.Remove(deletion.Key);
            }
            return deletionEvents;
        }

        #endregion New Event Detection
    }
}
