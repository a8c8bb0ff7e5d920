/*
 * Declares the contract for a folder watcher set up through Initialise with a path, filter,
 * NotifyFilters and subdirectory flag, which exposes the same Created, Changed, Deleted, Renamed
 * and Error events as FileSystemWatcher. It adds Suspend and Resume, IgnoreDirectory and
 * IgnoreFile with a cancel flag, Tick, and ScanForChanges with scan start and scan complete
 * events.
 */
using System;
using System.IO;

namespace SolbeTec.Core.Utils.FileAPI
{
    interface IFolderWatcher
    {
        string Path { get; }
        bool EnableRaisingEvents { get; set; }
        bool Active { get; }

        void Initialise(string _path, string _filter, NotifyFilters _notifyFilters, bool _includeSubDirectories);
        void Terminate();
        void Tick();
        void Dispose();

        void Suspend(bool _block);
        void Resume();
        void IgnoreDirectory(string _path, bool _cancelIgnore=false);
        void IgnoreFile(string _path, bool _cancelIgnore=false);
        void ScanForChanges(string _path);

        event FileSystemEventHandler Created;
        event FileSystemEventHandler Changed;
        event FileSystemEventHandler Deleted;
        event RenamedEventHandler Renamed;
        event ErrorEventHandler Error;
        
        event Action<object, EventArgs> OnScanStart;
        event Action<object, EventArgs> OnScanComplete;
    }
}
