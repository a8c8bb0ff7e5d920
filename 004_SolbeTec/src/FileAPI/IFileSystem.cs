using System;
using System.Collections.Generic;
using System.Xml;
using System.IO;
using SolbeTec.Core.Utils;
using Core;
using Core.CoreOS.FileAPI;

namespace SolbeTec.FileAPI
{
    public interface IFileSystem
    {
        //== Monitoring API

        IFileWatcher FileWatcher { get; }

        //== Lifecycle API

        void Quit();

        // Query file operations to check status and call completion callbacks, if any.
        void Tick(bool _applicationIsBackground);

        //== Asynchonous Read API

        IFileRequest ReadText(string _path,
            FileOpCompleteCallback _oncomplete = null,
            FileOpErrorCallback _onerror = null,
            int _priority = FileOpPriority.Normal,
            FileOpUpdateCallback _onupdate = null,
            object _userData = null
            );

        IFileRequest ReadBinary(string _path,
            FileOpCompleteCallback _oncomplete = null,
            FileOpErrorCallback _onerror = null,
            int _priority = FileOpPriority.Normal,
            FileOpUpdateCallback _onupdate = null,
            object _userData = null
            );

        IFileRequest ReadJSON(string _path,
            FileOpCompleteCallback _oncomplete = null,
            FileOpErrorCallback _onerror = null,
            int _priority = FileOpPriority.Normal,
            FileOpUpdateCallback _onupdate = null,
            object _userData = null
            );

        IFileRequest ReadXML(string _path,
            FileOpCompleteCallback _oncomplete = null,
            FileOpErrorCallback _onerror = null,
            int _priority = FileOpPriority.Normal,
            FileOpUpdateCallback _onupdate = null,
            object _userData = null
            );
        IFileRequest ReadIFF(string _path,
                            FileOpCompleteCallback _oncomplete = null,
                            FileOpErrorCallback _onerror = null,
                            int _priority = FileOpPriority.Normal,
                            FileOpUpdateCallback _onupdate = null,
                            object _userData = null
                            );

        /// <summary>
        /// GetStream and the calls below it that take no _onupdate give no progress callbacks; only
        /// the reads, the writes and CopyFile can report updates.
        /// </summary>
        IFileRequest GetStream(string _path,
            FileOpCompleteCallback _oncomplete = null,
            FileOpErrorCallback _onerror = null,
            int _priority = FileOpPriority.Normal,
            object _userData = null
            );

        //== Asynchonous Write API.  

        IFileRequest WriteText(string _path, string _data,
            FileOpCompleteCallback _oncomplete = null,
            FileOpErrorCallback _onerror = null,
            eFileMode _openMode = eFileMode.Create,
            int _priority = FileOpPriority.Normal,
            FileOpUpdateCallback _onupdate = null,
            object _userData = null
            );

        IFileRequest WriteBinary(string _path, byte[] _data,
            FileOpCompleteCallback _oncomplete = null,
            FileOpErrorCallback _onerror = null,
            eFileMode _openMode = eFileMode.Create,
            int _priority = FileOpPriority.Normal,
            FileOpUpdateCallback _onupdate = null,
            object _userData = null
            );

        /// <summary>
        /// JSON data is given as a string keyed dictionary, so the top level of what is written is
        /// always an object and never an array.
        /// </summary>
        IFileRequest WriteJSON(string _path, Dictionary<string, object> _data,
            FileOpCompleteCallback _oncomplete = null,
            FileOpErrorCallback _onerror = null,
            eFileMode _openMode = eFileMode.Create,
            int _priority = FileOpPriority.Normal,
            FileOpUpdateCallback _onupdate = null,
            object _userData = null
            );

        IFileRequest WriteXML(string _path, XmlDocument _data,
            FileOpCompleteCallback _oncomplete = null,
            FileOpErrorCallback _onerror = null,
            eFileMode _openMode = eFileMode.Create,
            int _priority = FileOpPriority.Normal,
            FileOpUpdateCallback _onupdate = null,
            object _userData = null
            );

        //== Asynchonous File API

        IFileRequest DirectoryExists(string _path,
            FileOpCompleteCallback _oncomplete = null,
            FileOpErrorCallback _onerror = null
            );

        IFileRequest FileExists(string _path,
            FileOpCompleteCallback _oncomplete = null,
            FileOpErrorCallback _onerror = null
            );

        IFileRequest CreateDirectory(string _path,
            FileOpCompleteCallback _oncomplete = null,
            FileOpErrorCallback _onerror = null
            );

        /// <summary>
        /// GetDirectoryEntries and GetFiles spell the user data parameter _userdata, not _userData;
        /// callers passing it by name must use that spelling.
        /// </summary>
        IFileRequest GetDirectoryEntries(string _path, string _searchPattern, SearchOption _searchOption,
            FileOpCompleteCallback _oncomplete = null,
            FileOpErrorCallback _onerror = null,
            object _userdata = null
            );

        IFileRequest GetFiles(string _path, string _searchPattern, SearchOption _searchOption,
            FileOpCompleteCallback _oncomplete = null,
            FileOpErrorCallback _onerror = null,
            object _userdata = null
            );

        IFileRequest CopyFile(string _srcfile, string _destfile,
            FileOpCompleteCallback _oncomplete = null,
            FileOpErrorCallback _onerror = null,
            int _priority = FileOpPriority.Normal,
            FileOpUpdateCallback _onupdate = null,
            object _userData = null
            );
        
        IFileRequest CopyDirectory(string _srcdir, string _destdir,
            FileOpCompleteCallback _oncomplete = null,
            FileOpErrorCallback _onerror = null,
            int _priority = FileOpPriority.Normal,
            object _userData = null
            );

        IFileRequest MoveFile(string _srcfile, string _destfile,
            FileOpCompleteCallback _oncomplete = null,
            FileOpErrorCallback _onerror = null,
            int _priority = FileOpPriority.Normal,
            object _userData = null
            );

        IFileRequest MoveDirectory(string _srcdir, string _destdir,
            FileOpCompleteCallback _oncomplete = null,
            FileOpErrorCallback _onerror = null,
            int _priority = FileOpPriority.Normal,
            object _userData = null
            );

        IFileRequest DeleteFile(string _srcfile,
            FileOpCompleteCallback _oncomplete = null,
            FileOpErrorCallback _onerror = null,
            int _priority = FileOpPriority.Normal,
            object _userData = null
            );

        IFileRequest DeleteDirectory(string _srcdir,
            FileOpCompleteCallback _oncomplete = null,
            FileOpErrorCallback _onerror = null,
            int _priority = FileOpPriority.Normal,
            object _userData = null
            );

        IFileRequest SetWorkingDirectory(string _path,
            FileOpCompleteCallback _oncomplete = null,
            FileOpErrorCallback _onerror = null
            );

        IFileRequest GetFileSize(string _path,
            FileOpCompleteCallback _oncomplete = null,
            FileOpErrorCallback _onerror = null,
            int _priority = FileOpPriority.Normal,
            object _userData = null
            );

        IFileRequest GetFileInfo(string _path,
            FileOpCompleteCallback _oncomplete = null,
            FileOpErrorCallback _onerror = null,
            int _priority = FileOpPriority.Normal,
            object _userData = null
            );

        IFileRequest GetFileAttributes(string _path,
            FileOpCompleteCallback _oncomplete = null,
            FileOpErrorCallback _onerror = null,
            int _priority = FileOpPriority.Normal,
            object _userData = null
            );

        /// <summary>
        /// BeginLongPath and EndLongPath are a pair, so every path mapped by the first should be
        /// ended with the second, using the mapped path it gave back.
        /// </summary>
        IFileRequest BeginLongPath(string _pathToMap,
            FileOpCompleteCallback _oncomplete = null,
            FileOpErrorCallback _onerror = null
            );

        IFileRequest EndLongPath(string _pathMapped,
            FileOpCompleteCallback _oncomplete = null,
            FileOpErrorCallback _onerror = null
            );
        
        /// <summary>
        /// The dialogs are returned through interfaces, so callers depend on IOpenFileDialog and
        /// ISaveFileDialog, not on a Windows Forms type.
        /// </summary>
        IOpenFileDialog OpenFileDialog();

        ISaveFileDialog SaveFileDialog();

        void OpenLocation(string _path);

        void OpenFile(string _path);
    }


    public interface IFileWatcher
    {
        /// <summary>
        /// These are weak events, so a subscriber that only the event refers to can be collected
        /// and then stops getting callbacks; keep a strong reference to any handler that must keep
        /// firing.
        /// </summary>
        WeakEvent<FilesChangedCallback> OnFilesChanged { get; set; }
        WeakEvent<WatcherErrorCallback> OnDirectoryLost { get; set; }
        WeakEvent<WatcherErrorCallback> OnDirectoryReconnected { get; set; }

        //== Lifecycle API
        
        void SetEventsDelayTime(uint _milliseconds);
        
        /// <summary>
        /// The tick rate is a signed int, unlike the uint delay above, so negative values reach the
        /// implementation as they are.
        /// </summary>
        void SetFileWatcherTickRate(int _tickRate);
        
        /// <summary>
        /// The watcher has its own Tick next to IFileSystem.Tick; both take the background flag, so
        /// a host that stops ticking one keeps the other running.
        /// </summary>
        void Tick(bool _applicationIsBackground);
        
        void Shutdown();
        
        //== Monitored Folder API

        void RegisterMonitoredDirectory(string _path);

        void SetMonitoredDirectoryActive(string _path, bool _active);

        /// <summary>
        /// Unlike ResumeMonitoredDirectory this takes a flag, so the two calls do not take the same
        /// arguments; whoever suspends a directory has to resume it or it stays suspended.
        /// </summary>
        void SuspendMonitoredDirectory(string _path, bool _block);

        void ResumeMonitoredDirectory(string _path);

        void UnregisterMonitoredDirectory(string _path);

        /// <summary>
        /// Each Ignore call here has a Complete or Cancel partner taking the same path; a path that
        /// is ignored and never completed keeps its changes hidden from OnFilesChanged.
        /// </summary>
        void IgnoreFileChanged(string _path);

        void CompleteIgnoreFileChanged(string _path);

        void IgnoreDirectoryCreated(string _path);

        void CompleteIgnoreDirectoryCreated(string _path);

        void IgnoreFileDeleted(string _path);

        void CompleteIgnoreFileDeleted(string _path);

        void IgnoreDirectoryDeleted(string _path);

        void CompleteIgnoreDirectoryDeleted(string _path);

        /// <summary>
        /// The subdirectory and file names are given together with their parent directory, so a
        /// cancel call has to pass the same parent as the ignore call.
        /// </summary>
        void IgnoreSubDirectoryChanges(string _parentDirectory, string _subDirectory);

        void CancelIgnoreSubDirectoryChanges(string _parentDirectory, string _subDirectory);

        /// <summary>
        /// The whole list is passed again on cancel, so the caller should keep the list it ignored.
        /// </summary>
        void IgnoreFileChanges(string _parentDirectory, List<string> _files);

        void CancelIgnoreFileChanges(string _parentDirectory, List<string> _files);
    }

    /// <summary>
    /// These delegates carry a description and the caller's user data, the same object passed in
    /// when the action was requested.
    /// </summary>
    public delegate void SourceControlActionComplete(string _description, object _userdata);
    public delegate void SourceControlActionError(string _description, object _userdata);
    public delegate void RequestResult();
    /// <summary>
    /// The first argument is one string even though it names the lost directories, so a callback
    /// has to split it itself when more than one directory is reported.
    /// </summary>
    public delegate void WatcherErrorCallback(string _errordirectories, TimeSpan _outage, WatcherError _reason);

    /// <summary>
    /// Values 1 to 6 match System.IO.FileMode member for member, so a cast between the two keeps
    /// the meaning; renumbering any member breaks that match.
    /// </summary>
    public enum eFileMode
    {
        //Specifies that the operating system should create a new file.
        //This requires System.Security.Permissions.FileIOPermissionAccess.Write permission.
        CreateNew = 1,

        //Specifies that the operating system should create a new file.
        //If the file already exists, it will be overwritten.This requires System.Security.Permissions.FileIOPermissionAccess.Write permission.
        //FileMode.Create is equivalent to requesting that if the file does not exist, use CreateNew; otherwise, use Truncate.If the file already
        //exists but is a hidden file, an UnauthorizedAccessException exception is thrown.
        Create = 2,
        WRITE = Create,
        COMPUTER = Create,

        //Specifies that the operating system should open an existing file.
        //Requires System.Security.Permissions.FileIOPermissionAccess.Read or System.Security.Permissions.FileIOPermissionAccess.Write
        //or System.Security.Permissions.FileIOPermissionAccess.Append permission.
        Open = 3,

        //Specifies that the operating system should open a file if it exists; otherwise,
        //a new file should be created.
        //If the file is opened with FileAccess.Read, System.Security.Permissions.FileIOPermissionAccess.Read
        //permission is required.If the file access is FileAccess.Write, System.Security.Permissions.FileIOPermissionAccess.Write
        //permission is required.If the file is opened with FileAccess.Append, System.Security.Permissions.FileIOPermissionAccess.Append
        //permission is required.
        OpenOrCreate = 4,

        //Specifies that the operating system should open an existing file. Once opened, the file should be truncated so that its size is zero bytes.
        //This requires System.Security.Permissions.FileIOPermissionAccess.Write permission.Attempts to read from a file opened with
        //FileMode.Truncate cause an System.ArgumentException exception.
        Truncate = 5,

        //Opens the file if it exists and seeks to the end of the file, or creates a new file.
        //This requires System.Security.Permissions.FileIOPermissionAccess.Append permission.Can only be combined with FileAccess.Write.
        //Attempts to seek to a position before the end of the file throw an System.IO.IOException exception, and any attempt to read fails and throws a NotSupportedException exception.
        Append = 6
    }

    /// <summary>
    /// NoError is the first member and so the default value, which a WatcherErrorCallback reason
    /// holds when nothing failed.
    /// </summary>
    public enum WatcherError { NoError, DirectoryUnavailable, BufferOverflow };
}
