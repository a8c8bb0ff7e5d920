/*
 * Gives the program one static entry point for asynchronous file operations, forwarding each
 * request to a single IFileSystem backend that Initialise installs and Quit releases. Every
 * command that takes a path follows the same route. It returns null when no backend is installed,
 * rejects null or blank paths through VerifyPath, expands macros, converts separators with
 * PlatformSafePath, then hands the call to the backend and returns the backend's IFileRequest. The
 * many overloads of each command only fill in defaults (normal priority, null callbacks, null user
 * data, OpenOrCreate for writes) and all end in one full-argument version. Watcher events and
 * timing settings are read and written straight through to the backend's FileWatcher, and Tick
 * passes the host's background state to the backend on every call.
 */
using System;
using System.IO;
using System.Xml;
using SolbeTec.Core.Utils;
using SolbeTec.FileAPI;
using System.Collections.Generic;
using System.Security.AccessControl;
using System.Security.Principal;

namespace SolbeTec.FileAPI
{
    public static class FileSystem
    {
        /// <summary>
        /// Priority values passed to the backend with each request. PRIORITY_HIGH is the
        /// numerically smallest and PRIORITY_LOW the largest. The convenience overloads and the
        /// default arguments below use PRIORITY_NORMAL, while FileExists gives its locally built
        /// failed request PRIORITY_HIGH.
        /// </summary>
        public const int PRIORITY_NORMAL = 0;
        public const int PRIORITY_HIGH = -999;
        public const int PRIORITY_LOW = 999;

        /// <summary>
        /// The one backend every command forwards to. It is null until Initialise runs and null
        /// again after Quit. While it is null, commands that return IFileRequest return null and
        /// void commands return immediately, so nothing is queued.
        /// </summary>
        private static IFileSystem ms_FileSystem;

        #region FileWatcher event forwarding

        /// <summary>
        /// Reads and writes the backend watcher's field on each access, and nothing is cached here.
        /// Reading returns the watcher's current WeakEvent, and assigning replaces it on the
        /// watcher outright. After Initialise swaps in a different backend, these properties refer
        /// to the new watcher.
        /// </summary>
        public static WeakEvent<FilesChangedCallback> OnFilesChanged
        {
            get { return ms_FileSystem.FileWatcher.OnFilesChanged; }
            set { ms_FileSystem.FileWatcher.OnFilesChanged = value; }
        }

        /// <summary>
        /// Same pass-through as OnFilesChanged, for the watcher's directory-lost notification. It
        /// shares the WatcherErrorCallback delegate type with OnDirectoryReconnected, so the same
        /// handler method can serve both.
        /// </summary>
        public static WeakEvent<WatcherErrorCallback> OnDirectoryLost
        {
            get { return ms_FileSystem.FileWatcher.OnDirectoryLost; }
            set { ms_FileSystem.FileWatcher.OnDirectoryLost = value; }
        }

        public static WeakEvent<WatcherErrorCallback> OnDirectoryReconnected
        {
            get { return ms_FileSystem.FileWatcher.OnDirectoryReconnected; }
            set { ms_FileSystem.FileWatcher.OnDirectoryReconnected = value; }
        }
        #endregion

        /// <summary>
        /// Normalises a path for the running OS and never returns null: null, empty or
        /// all-whitespace input gives an empty string. Surrounding whitespace is removed first,
        /// then trailing backslashes, then trailing forward slashes, and that order matters. For
        /// example, a path ending in a slash then a backslash loses both and becomes "a", but one
        /// ending in a backslash then a slash keeps the backslash, giving "a\" on Windows.
        /// </summary>
        public static string PlatformSafePath(string _path)
        {
            string SafePath = "";
            if (!(String.IsNullOrEmpty(_path)))
            {
                _path = _path.Trim();
                _path = _path.TrimEnd('\\');
                _path = _path.TrimEnd('/');

                // Checked again because trimming can empty the string. For example, "/" or "\"
                // reduces to "" and the method returns "" rather than a root.
                if (!(String.IsNullOrEmpty(_path)))
                {
                    // A drive root such as "C:\" has been trimmed to "C:", which on Windows names
                    // the drive's current directory instead of its root, so a separator is put
                    // back. Traced on Windows: "C:\" becomes "C:", then "C:/", then "C:\".
                    if (_path.EndsWith(":"))
                    {
                        _path += "/";
                    }

                    // Are we on a Windows?
                    if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                    {
                        // The platform is tested on every call. Win32NT gets backslashes, so
                        // "data/sub/file.txt" becomes "data\sub\file.txt". Every other platform
                        // value takes the else branch and gets forward slashes.
                        SafePath = _path.Replace('/', '\\');
                    }
                    else
                    {
                        // We are on a MAC
                        SafePath = _path.Replace('\\', '/');
                    }
                }
            }

            // Returns the empty string for unusable input. The wrappers below never reach that
            // case with null or blank arguments, because VerifyPath throws first. A path whose
            // macro expansion is blank would still arrive here and come back empty.
            return SafePath;
        }

        /// <summary>
        /// Installs the backend. Any previous backend is overwritten without its Quit being called,
        /// so shutting down an old backend is left to the caller.
        /// </summary>
        internal static void Initialise(IFileSystem _fileSystem)
        {
            ms_FileSystem = _fileSystem;
        }

        /// <summary>
        /// Shuts the backend down first and clears the field only afterwards, so the backend's Quit
        /// runs while this class still refers to it. From then on, every null-checked command does
        /// nothing and returns null.
        /// </summary>
        internal static void Quit()
        {
            ms_FileSystem.Quit();
            ms_FileSystem = null;
        }

        /// <summary>
        /// Passes the host's background flag to the backend. The null check lets the host keep
        /// calling Tick before Initialise and after Quit without effect.
        /// </summary>
        internal static void Tick(bool _applicationIsBackground)
        {
            if (ms_FileSystem != null)
            {
                ms_FileSystem.Tick(_applicationIsBackground);
            }
        }

        /// <summary>
        /// Shared guard for the commands that take a path. Null, empty and whitespace-only strings
        /// are logged as Critical with the current stack trace, so the log records which call chain
        /// sent them, and are then rejected with ArgumentException.
        /// </summary>
        private static void VerifyPath(string _path)
        {
            if (string.IsNullOrWhiteSpace(_path))
            {
                SolbeTec.Core.Utils.Log.WriteLine(eLog.Critical, "VerifyPath null path:\n{0}", Environment.StackTrace);
                throw new System.ArgumentException("Paths submitted to the file system should not be null or empty");
            }
        }
        
        #region File Commands
        /// <summary>
        /// The full form that every other ReadText overload ends in. The order of steps matters.
        /// The backend check comes first, so with no backend even an empty path returns null
        /// instead of throwing. The raw path is validated before macro expansion. Normalisation
        /// runs last, so separators produced by expansion are converted too.
        /// </summary>
        public static IFileRequest ReadText(
            string _path,
            global::Core.CoreOS.FileAPI.FileOpCompleteCallback _oncomplete,
            global::Core.CoreOS.FileAPI.FileOpErrorCallback _onerror,
            int _priority,
            global::Core.CoreOS.FileAPI.FileOpUpdateCallback _onupdate,
            System.Object _userData
        )
        {
            if (ms_FileSystem == null)
                return null;

            VerifyPath(_path);
            _path = PlatformSafePath(MacroExpansion.Expand(_path));
            // The IFileRequest returned is the backend's own. The callbacks and user data are
            // forwarded as given, including null, which the shorter overloads pass.
            return ms_FileSystem.ReadText(_path, _oncomplete, _onerror, _priority, _onupdate, _userData); 
        }

        /// <summary>
        /// With no callbacks, the caller can observe the outcome only through the returned
        /// IFileRequest.
        /// </summary>
        public static IFileRequest ReadText(
            string _path)
        {
            return ReadText(_path, null, null, PRIORITY_NORMAL, null, null);
        }

        /// <summary>
        /// _onerror defaults to null, so this overload also serves the two-argument call
        /// ReadText(path, oncomplete).
        /// </summary>
        public static IFileRequest ReadText(
            string _path,
            global::Core.CoreOS.FileAPI.FileOpCompleteCallback _oncomplete,
            global::Core.CoreOS.FileAPI.FileOpErrorCallback _onerror = null)
        {
            return ReadText(_path, _oncomplete, _onerror, PRIORITY_NORMAL, null, null);
        }

        public static IFileRequest ReadText(
            string _path, 
           global::Core.CoreOS.FileAPI.FileOpCompleteCallback _oncomplete,
           global::Core.CoreOS.FileAPI.FileOpErrorCallback _onerror,
            int _priority)
        {
            // Adds only the caller's priority; the update callback and user data are sent as null.
            return ReadText(_path, _oncomplete, _onerror, _priority, null, null);
        }

        public static IFileRequest ReadText(
            string _path,
           global::Core.CoreOS.FileAPI.FileOpCompleteCallback _oncomplete,
           global::Core.CoreOS.FileAPI.FileOpErrorCallback _onerror,
            int _priority,
            global::Core.CoreOS.FileAPI.FileOpUpdateCallback _onupdate)
        {
            return ReadText(_path, _oncomplete, _onerror, _priority, _onupdate, null);
        }

        /// <summary>
        /// Same guard, validation, expansion and normalisation as the read commands, but without an
        /// update callback. There are no shorter overloads, so callers supply all five arguments.
        /// </summary>
        public static IFileRequest GetStream(string _path, global::Core.CoreOS.FileAPI.FileOpCompleteCallback _oncomplete, global::Core.CoreOS.FileAPI.FileOpErrorCallback _onerror, int _priority, object _userData)
        {
            if (ms_FileSystem == null)
                return null;

            VerifyPath(_path);
	        _path = PlatformSafePath(MacroExpansion.Expand(_path));
	        return ms_FileSystem.GetStream(_path, _oncomplete, _onerror, _priority, _userData);
        }

        /// <summary>
        /// Full form for JSON reads, with the same sequence of steps as ReadText. The shorter
        /// overloads below fill in PRIORITY_NORMAL, then a null update callback, then null user
        /// data, in that order of omission.
        /// </summary>
        public static IFileRequest ReadJSON(
            string _path,
            global::Core.CoreOS.FileAPI.FileOpCompleteCallback _oncomplete,
            global::Core.CoreOS.FileAPI.FileOpErrorCallback _onerror,
            int _priority,
            global::Core.CoreOS.FileAPI.FileOpUpdateCallback _onupdate,
            System.Object _userData
        )
        {
            if (ms_FileSystem == null)
                return null;

            VerifyPath(_path);
            _path = PlatformSafePath(MacroExpansion.Expand(_path));
            return ms_FileSystem.ReadJSON(_path, _oncomplete, _onerror, _priority, _onupdate, _userData); 
        }

        public static IFileRequest ReadJSON(
            string _path)
        {
            return ReadJSON(_path, null, null, PRIORITY_NORMAL, null, null);
        }

        /// <summary>
        /// Unlike the matching ReadText overload, _onerror has no default here, so ReadJSON(path,
        /// oncomplete) matches no overload. The same holds for ReadXML, ReadBinary and ReadIFF.
        /// </summary>
        public static IFileRequest ReadJSON(
            string _path, 
            global::Core.CoreOS.FileAPI.FileOpCompleteCallback _oncomplete,
            global::Core.CoreOS.FileAPI.FileOpErrorCallback _onerror)
        {
            return ReadJSON(_path, _oncomplete, _onerror, PRIORITY_NORMAL, null, null);
        }

        public static IFileRequest ReadJSON(
            string _path, 
            global::Core.CoreOS.FileAPI.FileOpCompleteCallback _oncomplete,
            global::Core.CoreOS.FileAPI.FileOpErrorCallback _onerror,
            int _priority)
        {
            return ReadJSON(_path, _oncomplete, _onerror, _priority, null, null);
        }

        public static IFileRequest ReadJSON(
            string _path, 
            global::Core.CoreOS.FileAPI.FileOpCompleteCallback _oncomplete,
            global::Core.CoreOS.FileAPI.FileOpErrorCallback _onerror,
            int _priority,
            global::Core.CoreOS.FileAPI.FileOpUpdateCallback _onupdate)
        {
            return ReadJSON(_path, _oncomplete, _onerror, _priority, _onupdate, null);
        }

        /// <summary>
        /// Full form for XML reads. The path takes the same guard, validation, expansion and
        /// normalisation route as ReadText before the backend call.
        /// </summary>
        public static IFileRequest ReadXML(
            string _path,
            global::Core.CoreOS.FileAPI.FileOpCompleteCallback _oncomplete,
            global::Core.CoreOS.FileAPI.FileOpErrorCallback _onerror,
            int _priority,
            global::Core.CoreOS.FileAPI.FileOpUpdateCallback _onupdate,
            System.Object _userData
        )
        {
            if (ms_FileSystem == null)
                return null;

            VerifyPath(_path);
            _path = PlatformSafePath(MacroExpansion.Expand(_path));
            return ms_FileSystem.ReadXML(_path, _oncomplete, _onerror, _priority, _onupdate, _userData); 
        }

        public static IFileRequest ReadXML(
            string _path)
        {
            return ReadXML(_path, null, null, PRIORITY_NORMAL, null, null);
        }

        /// <summary>
        /// As with ReadJSON, both callbacks must be given here; pass null explicitly to omit the
        /// error callback.
        /// </summary>
        public static IFileRequest ReadXML(
            string _path, 
            global::Core.CoreOS.FileAPI.FileOpCompleteCallback _oncomplete,
            global::Core.CoreOS.FileAPI.FileOpErrorCallback _onerror)
        {
            return ReadXML(_path, _oncomplete, _onerror, PRIORITY_NORMAL, null, null);
        }

        public static IFileRequest ReadXML(
            string _path, 
            global::Core.CoreOS.FileAPI.FileOpCompleteCallback _oncomplete,
            global::Core.CoreOS.FileAPI.FileOpErrorCallback _onerror,
            int _priority)
        {
            return ReadXML(_path, _oncomplete, _onerror, _priority, null, null);
        }

        public static IFileRequest ReadXML(
            string _path,
            global::Core.CoreOS.FileAPI.FileOpCompleteCallback _oncomplete,
            global::Core.CoreOS.FileAPI.FileOpErrorCallback _onerror,
            int _priority,
            global::Core.CoreOS.FileAPI.FileOpUpdateCallback _onupdate)
        {
            return ReadXML(_path, _oncomplete, _onerror, _priority, _onupdate, null);
        }


        /// <summary>
        /// Full form for binary reads, with path handling identical to the other readers. Only the
        /// backend method differs.
        /// </summary>
        public static IFileRequest ReadBinary(
            string _path,
            global::Core.CoreOS.FileAPI.FileOpCompleteCallback _oncomplete,
            global::Core.CoreOS.FileAPI.FileOpErrorCallback _onerror,
            int _priority,
            global::Core.CoreOS.FileAPI.FileOpUpdateCallback _onupdate,
            System.Object _userData
        )
        {
            if (ms_FileSystem == null)
                return null;

            VerifyPath(_path);
            _path = PlatformSafePath(MacroExpansion.Expand(_path));
            return ms_FileSystem.ReadBinary(_path, _oncomplete, _onerror, _priority, _onupdate, _userData); 
        }

        public static IFileRequest ReadBinary(
            string _path)
        {
            return ReadBinary(_path, null, null, PRIORITY_NORMAL, null, null);
        }

        public static IFileRequest ReadBinary(
            string _path, 
            global::Core.CoreOS.FileAPI.FileOpCompleteCallback _oncomplete,
            global::Core.CoreOS.FileAPI.FileOpErrorCallback _onerror)
        {
            // Normal priority, with no update callback and no user data, matching the defaults of
            // the other reader families.
            return ReadBinary(_path, _oncomplete, _onerror, PRIORITY_NORMAL, null, null);
        }

        public static IFileRequest ReadBinary(
            string _path, 
           global::Core.CoreOS.FileAPI.FileOpCompleteCallback _oncomplete,
           global::Core.CoreOS.FileAPI.FileOpErrorCallback _onerror,
            int _priority)
        {
            return ReadBinary(_path, _oncomplete, _onerror, _priority, null, null);
        }

        public static IFileRequest ReadBinary(
            string _path, 
           global::Core.CoreOS.FileAPI.FileOpCompleteCallback _oncomplete,
           global::Core.CoreOS.FileAPI.FileOpErrorCallback _onerror,
            int _priority,
            global::Core.CoreOS.FileAPI.FileOpUpdateCallback _onupdate)
        {
            return ReadBinary(_path, _oncomplete, _onerror, _priority, _onupdate, null); 
        }

        /// <summary>
        /// Full form for IFF reads, with the same path handling as the other readers.
        /// </summary>
        public static IFileRequest ReadIFF(
            string _path,
            global::Core.CoreOS.FileAPI.FileOpCompleteCallback _oncomplete,
            global::Core.CoreOS.FileAPI.FileOpErrorCallback _onerror,
            int _priority,
            global::Core.CoreOS.FileAPI.FileOpUpdateCallback _onupdate,
            System.Object _userData
        )
        {
            if (ms_FileSystem == null)
                return null;
            VerifyPath(_path);
            _path = PlatformSafePath(MacroExpansion.Expand(_path));
            return ms_FileSystem.ReadIFF(_path, _oncomplete, _onerror, _priority, _onupdate, _userData); 
        }

        public static IFileRequest ReadIFF(
            string _path)
        {
            // With no callbacks, the returned request is the only handle on the outcome.
            return ReadIFF(_path, null, null, PRIORITY_NORMAL, null, null);
        }

        public static IFileRequest ReadIFF(
            string _path,
            global::Core.CoreOS.FileAPI.FileOpCompleteCallback _oncomplete,
            global::Core.CoreOS.FileAPI.FileOpErrorCallback _onerror)
        {
            return ReadIFF(_path, _oncomplete, _onerror, PRIORITY_NORMAL, null, null);
        }

        public static IFileRequest ReadIFF(
            string _path, 
           global::Core.CoreOS.FileAPI.FileOpCompleteCallback _oncomplete,
           global::Core.CoreOS.FileAPI.FileOpErrorCallback _onerror,
            int _priority)
        {
            return ReadIFF(_path, _oncomplete, _onerror, _priority, null, null);
        }

        public static IFileRequest ReadIFF(
            string _path, 
           global::Core.CoreOS.FileAPI.FileOpCompleteCallback _oncomplete,
           global::Core.CoreOS.FileAPI.FileOpErrorCallback _onerror,
            int _priority,
            global::Core.CoreOS.FileAPI.FileOpUpdateCallback _onupdate)
        {
            return ReadIFF(_path, _oncomplete, _onerror, _priority, _onupdate, null);
        }

        /// <summary>
        /// Full form for text writes. Only the path is validated, expanded and normalised; _data is
        /// forwarded untouched, so this method does not check it for null.
        /// </summary>
        public static IFileRequest WriteText(
            string _path,
            string _data,
            global::Core.CoreOS.FileAPI.FileOpCompleteCallback _oncomplete,
            global::Core.CoreOS.FileAPI.FileOpErrorCallback _onerror,
            eFileMode _openMode,
            int _priority,
            global::Core.CoreOS.FileAPI.FileOpUpdateCallback _onupdate,
            System.Object _userData
        )
        {
            if (ms_FileSystem == null)
                return null;

            VerifyPath(_path);
            _path = PlatformSafePath(MacroExpansion.Expand(_path));
            return ms_FileSystem.WriteText(_path, _data, _oncomplete, _onerror, _openMode, _priority, _onupdate, _userData); 
        }

        /// <summary>
        /// Keeps the caller's _openMode but drops both callbacks, so completion is visible only
        /// through the returned request.
        /// </summary>
        public static IFileRequest WriteText(
            string _path, 
           string _data, 
           eFileMode _openMode)
        {
            return WriteText(_path, _data, null, null, _openMode, PRIORITY_NORMAL, null, null);
        }

        public static IFileRequest WriteText(
            string _path, 
           string _data,
           global::Core.CoreOS.FileAPI.FileOpCompleteCallback _oncomplete,
           global::Core.CoreOS.FileAPI.FileOpErrorCallback _onerror)
        {
            // When callbacks are given but no mode, writes default to eFileMode.OpenOrCreate. The
            // JSON, XML and binary writer families use the same default in their matching
            // overloads.
            return WriteText(_path, _data, _oncomplete, _onerror, eFileMode.OpenOrCreate, PRIORITY_NORMAL, null, null);
        }

        public static IFileRequest WriteText(
            string _path, 
           string _data,
           global::Core.CoreOS.FileAPI.FileOpCompleteCallback _oncomplete,
           global::Core.CoreOS.FileAPI.FileOpErrorCallback _onerror,
           eFileMode _openMode)
        {
            return WriteText(_path, _data, _oncomplete, _onerror, _openMode, PRIORITY_NORMAL, null, null);
        }

        public static IFileRequest WriteText(
            string _path, 
           string _data,
           global::Core.CoreOS.FileAPI.FileOpCompleteCallback _oncomplete,
           global::Core.CoreOS.FileAPI.FileOpErrorCallback _onerror,
           eFileMode _openMode,
            int _priority)
        {
            // Adds only the caller's priority; the update callback and user data stay null.
            return WriteText(_path, _data, _oncomplete, _onerror, _openMode, _priority, null, null);
        }

        public static IFileRequest WriteText(
            string _path, 
           string _data,
           global::Core.CoreOS.FileAPI.FileOpCompleteCallback _oncomplete,
           global::Core.CoreOS.FileAPI.FileOpErrorCallback _onerror,
           eFileMode _openMode,
            int _priority,
            global::Core.CoreOS.FileAPI.FileOpUpdateCallback _onupdate)
        {
            return WriteText(_path, _data, _oncomplete, _onerror, _openMode, _priority, _onupdate, null);
        }

        /// <summary>
        /// Full form for JSON writes. The dictionary reference is handed to the backend as given,
        /// and only the path is verified and normalised here.
        /// </summary>
        public static IFileRequest WriteJSON(
            string _path,
            Dictionary<string, object> _data,
            global::Core.CoreOS.FileAPI.FileOpCompleteCallback _oncomplete,
            global::Core.CoreOS.FileAPI.FileOpErrorCallback _onerror,
            eFileMode _openMode,
            int _priority,
            global::Core.CoreOS.FileAPI.FileOpUpdateCallback _onupdate,
            System.Object _userData
        )
        {
            if (ms_FileSystem == null)
                return null;

            VerifyPath(_path);
            _path = PlatformSafePath(MacroExpansion.Expand(_path));
            return ms_FileSystem.WriteJSON(_path, _data, _oncomplete, _onerror, _openMode, _priority, _onupdate,
                _userData);
        }

        public static IFileRequest WriteJSON(
            string _path, 
           Dictionary<string, object> _data, 
           eFileMode _openMode)
        {
            // Mode is caller-chosen, callbacks are omitted and priority is normal.
            return WriteJSON(_path, _data, null, null, _openMode, PRIORITY_NORMAL, null, null);
        }
        
        public static IFileRequest WriteJSON(
            string _path, 
           Dictionary<string, object> _data,
           global::Core.CoreOS.FileAPI.FileOpCompleteCallback _oncomplete,
           global::Core.CoreOS.FileAPI.FileOpErrorCallback _onerror)
        {
            // Defaults the mode to OpenOrCreate, matching the text and XML writers.
            return WriteJSON(_path, _data, _oncomplete, _onerror, eFileMode.OpenOrCreate, PRIORITY_NORMAL, null, null);
        }

        public static IFileRequest WriteJSON(
            string _path, 
           Dictionary<string, object> _data,
           global::Core.CoreOS.FileAPI.FileOpCompleteCallback _oncomplete,
           global::Core.CoreOS.FileAPI.FileOpErrorCallback _onerror,
           eFileMode _openMode)
        {
            return WriteJSON(_path, _data, _oncomplete, _onerror, _openMode, PRIORITY_NORMAL, null, null);
        }

        public static IFileRequest WriteJSON(
            string _path, 
           Dictionary<string, object> _data,
           global::Core.CoreOS.FileAPI.FileOpCompleteCallback _oncomplete,
           global::Core.CoreOS.FileAPI.FileOpErrorCallback _onerror,
           eFileMode _openMode,
            int _priority)
        {
            return WriteJSON(_path, _data, _oncomplete, _onerror, _openMode, _priority, null, null);
        }

        public static IFileRequest WriteJSON(
            string _path, 
           Dictionary<string, object> _data,
           global::Core.CoreOS.FileAPI.FileOpCompleteCallback _oncomplete,
           global::Core.CoreOS.FileAPI.FileOpErrorCallback _onerror,
           eFileMode _openMode,
            int _priority,
            global::Core.CoreOS.FileAPI.FileOpUpdateCallback _onupdate)
        {
            
            return WriteJSON(_path, _data, _oncomplete, _onerror, _openMode, _priority, _onupdate, null);
        }
        
        
        /// <summary>
        /// Full form for XML writes. The XmlDocument is forwarded as given, and only the path goes
        /// through verification, expansion and normalisation.
        /// </summary>
        public static IFileRequest WriteXML(
            string _path,
            XmlDocument _data,
            global::Core.CoreOS.FileAPI.FileOpCompleteCallback _oncomplete,
            global::Core.CoreOS.FileAPI.FileOpErrorCallback _onerror,
            eFileMode _openMode,
            int _priority,
            global::Core.CoreOS.FileAPI.FileOpUpdateCallback _onupdate,
            System.Object _userData
        )
        {
            if (ms_FileSystem == null)
                return null;

            VerifyPath(_path);
            _path = PlatformSafePath(MacroExpansion.Expand(_path));
            return ms_FileSystem.WriteXML(_path, _data, _oncomplete, _onerror, _openMode, _priority, _onupdate, _userData); 
        }

        public static IFileRequest WriteXML(
            string _path, 
           XmlDocument _data, 
           eFileMode _openMode)
        {
            // No callbacks, so the returned request is the only way to see the result.
            return WriteXML(_path, _data, null, null, _openMode, PRIORITY_NORMAL, null, null);
        }

        public static IFileRequest WriteXML(
            string _path, 
           XmlDocument _data,
           global::Core.CoreOS.FileAPI.FileOpCompleteCallback _oncomplete,
           global::Core.CoreOS.FileAPI.FileOpErrorCallback _onerror)
        {
            // Defaults the mode to OpenOrCreate, like the other writer families.
            return WriteXML(_path, _data, _oncomplete, _onerror, eFileMode.OpenOrCreate, PRIORITY_NORMAL, null, null);
        }

        public static IFileRequest WriteXML(
            string _path, 
           XmlDocument _data,
           global::Core.CoreOS.FileAPI.FileOpCompleteCallback _oncomplete,
           global::Core.CoreOS.FileAPI.FileOpErrorCallback _onerror,
           eFileMode _openMode)
        {
            return WriteXML(_path, _data, _oncomplete, _onerror, _openMode, PRIORITY_NORMAL, null, null);
        }

        public static IFileRequest WriteText(
            string _path, 
           XmlDocument _data,
           global::Core.CoreOS.FileAPI.FileOpCompleteCallback _oncomplete,
           global::Core.CoreOS.FileAPI.FileOpErrorCallback _onerror,
           eFileMode _openMode,
            int _priority)
        {
            return WriteXML(_path, _data, _oncomplete, _onerror, _openMode, _priority, null, null);
        }

        public static IFileRequest WriteXML(
            string _path, 
           XmlDocument _data,
           global::Core.CoreOS.FileAPI.FileOpCompleteCallback _oncomplete,
           global::Core.CoreOS.FileAPI.FileOpErrorCallback _onerror,
           eFileMode _openMode,
            int _priority,
            global::Core.CoreOS.FileAPI.FileOpUpdateCallback _onupdate)
        {
            return WriteXML(_path, _data, _oncomplete, _onerror, _openMode, _priority, _onupdate, null);
        }

        /// <summary>
        /// Full form for binary writes. This method forwards the array reference as given and only
        /// transforms the path.
        /// </summary>
        public static IFileRequest WriteBinary(
            string _path,
            byte[] _data,
            global::Core.CoreOS.FileAPI.FileOpCompleteCallback _oncomplete,
            global::Core.CoreOS.FileAPI.FileOpErrorCallback _onerror,
            eFileMode _openMode,
            int _priority,
            global::Core.CoreOS.FileAPI.FileOpUpdateCallback _onupdate,
            System.Object _userData
        )
        {
            if (ms_FileSystem == null)
                return null;

            VerifyPath(_path);
            _path = PlatformSafePath(MacroExpansion.Expand(_path));
            return ms_FileSystem.WriteBinary(_path, _data, _oncomplete, _onerror, _openMode, _priority, _onupdate, _userData); 
        }

        public static IFileRequest WriteBinary(
            string _path, 
           byte[] _data, 
           eFileMode _openMode)
        {
            // Caller-chosen mode with no callbacks; normal priority, no update callback, no user
            // data.
            return WriteBinary(_path, _data, null, null, _openMode, PRIORITY_NORMAL, null, null);
        }

        public static IFileRequest WriteBinary(
            string _path, 
           byte[] _data,
           global::Core.CoreOS.FileAPI.FileOpCompleteCallback _oncomplete,
           global::Core.CoreOS.FileAPI.FileOpErrorCallback _onerror)
        {
            // Defaults the mode to OpenOrCreate, the same as every other writer's callback-only
            // overload.
            return WriteBinary(_path,_data,_oncomplete,_onerror,eFileMode.OpenOrCreate, PRIORITY_NORMAL, null, null);
        }

        public static IFileRequest WriteBinary(
            string _path, 
           byte[] _data,
           global::Core.CoreOS.FileAPI.FileOpCompleteCallback _oncomplete,
           global::Core.CoreOS.FileAPI.FileOpErrorCallback _onerror,
           eFileMode _openMode)
        {
            return WriteBinary(_path, _data, _oncomplete, _onerror, _openMode, PRIORITY_NORMAL, null, null);
        }

        public static IFileRequest WriteBinary(
            string _path, 
           byte[] _data,
           global::Core.CoreOS.FileAPI.FileOpCompleteCallback _oncomplete,
           global::Core.CoreOS.FileAPI.FileOpErrorCallback _onerror,
           eFileMode _openMode,
            int _priority)
        {
            return WriteBinary(_path, _data, _oncomplete, _onerror, _openMode, _priority, null, null);
        }

        public static IFileRequest WriteBinary(
            string _path, 
           byte[] _data,
           global::Core.CoreOS.FileAPI.FileOpCompleteCallback _oncomplete,
           global::Core.CoreOS.FileAPI.FileOpErrorCallback _onerror,
           eFileMode _openMode,
            int _priority,
            global::Core.CoreOS.FileAPI.FileOpUpdateCallback _onupdate)
        {
            return WriteBinary(_path, _data, _oncomplete, _onerror, _openMode, _priority, _onupdate, null);
        }

        /// <summary>
        /// Both callbacks default to null, so CreateDirectory(path) is valid. Unlike the read and
        /// write commands, there is no priority or user data to accept or pass on.
        /// </summary>
        public static IFileRequest CreateDirectory(
            string _path,
            global::Core.CoreOS.FileAPI.FileOpCompleteCallback _oncomplete = null,
            global::Core.CoreOS.FileAPI.FileOpErrorCallback _onerror = null)
        {
            if (ms_FileSystem == null)
                return null;

            VerifyPath(_path);
            _path = PlatformSafePath(MacroExpansion.Expand(_path));
            return ms_FileSystem.CreateDirectory(_path, _oncomplete, _onerror);
        }

        /// <summary>
        /// Same shape as CreateDirectory. The answer comes through the callbacks or the returned
        /// request rather than as a bool.
        /// </summary>
        public static IFileRequest DirectoryExists(
            string _path,
            global::Core.CoreOS.FileAPI.FileOpCompleteCallback _oncomplete = null,
            global::Core.CoreOS.FileAPI.FileOpErrorCallback _onerror = null)
        {
            if (ms_FileSystem == null)
                return null;

            VerifyPath(_path);
            _path = PlatformSafePath(MacroExpansion.Expand(_path));
            return ms_FileSystem.DirectoryExists(_path, _oncomplete, _onerror);
        }

        /// <summary>
        /// Does not call VerifyPath, so a null or empty path produces a failing request instead of
        /// an ArgumentException. A whitespace-only path passes the IsNullOrEmpty test, and
        /// PlatformSafePath trims it to an empty string before it reaches the backend.
        /// </summary>
        public static IFileRequest FileExists(
            string _path,
            global::Core.CoreOS.FileAPI.FileOpCompleteCallback _oncomplete = null,
            global::Core.CoreOS.FileAPI.FileOpErrorCallback _onerror = null)
        {
            if (ms_FileSystem == null)
                return null;

            if (String.IsNullOrEmpty(_path))
            {
                // Built locally with PRIORITY_HIGH and returned directly, never handed to the
                // backend. The caller's callbacks are attached through done.
                FileRequest noFile = new FileRequest(FileSystem.PRIORITY_HIGH);
                noFile.done(_oncomplete, _onerror);

                // The outcome is fixed in advance: Result is preset to RequestFailed, and OnResult
                // completes the request with that stored value.
                noFile.Result = global::Core.CoreOS.FileAPI.FileError.RequestFailed;

                noFile.OnResult = () =>
                {
                    noFile.Complete(noFile.Result);
                };

                // The file operation has an empty body, so there is no file work and the request's
                // outcome is just the preset failure.
                noFile.FileOperation = async () =>
                {
                };

                return noFile;
            }
            else
            {
                // Non-empty paths go through the same macro expansion and normalisation as every
                // other command, with the backend doing the actual existence check.
                _path = PlatformSafePath(MacroExpansion.Expand(_path));
                return ms_FileSystem.FileExists(_path, _oncomplete, _onerror);
            }
        }

        /// <summary>
        /// Return a list containing the full paths of files and directories in the supplied directory
        /// </summary>
        /// <param name="_path">Directory to look for the files in</param>
        /// <param name="_searchPattern">Standard wild card search string (e.g "*.txt")</param>
        /// <param name="_searchOption">Whether to search the sub directories</param>
        /// <param name="_oncomplete">Method to call when the operation completes</param>
        /// <param name="_onerror">Method to call if the operation fails</param>
        /// <returns></returns>
        public static IFileRequest GetDirectoryEntries(
            string _path,
            string _searchPattern,
            SearchOption _searchOption,
            global::Core.CoreOS.FileAPI.FileOpCompleteCallback _oncomplete,
            global::Core.CoreOS.FileAPI.FileOpErrorCallback _onerror,
            object _userdata)
        {
            // Only the directory path is verified, expanded and normalised. _searchPattern,
            // _searchOption and _userdata go to the backend exactly as given, so a pattern
            // containing macros is not expanded.
            if (ms_FileSystem == null)
                return null;

            VerifyPath(_path);
            _path = PlatformSafePath(MacroExpansion.Expand(_path));
            return ms_FileSystem.GetDirectoryEntries(_path, _searchPattern, _searchOption, _oncomplete, _onerror, _userdata);
        }
		
		/// <summary>
        /// Return a list containing the full paths of files and directories in the supplied directory
        /// </summary>
        /// <param name="_path">Directory to look for the files in</param>
        /// <param name="_searchPattern">Standard wild card search string (e.g "*.txt")</param>
        /// <param name="_searchOption">Whether to search the sub directories</param>
        /// <param name="_oncomplete">Method to call when the operation completes</param>
        /// <param name="_onerror">Method to call if the operation fails</param>
        /// <returns></returns>
        public static IFileRequest GetDirectoryEntries(
            string _path,
            string _searchPattern,
            SearchOption _searchOption,
            global::Core.CoreOS.FileAPI.FileOpCompleteCallback _oncomplete,
            global::Core.CoreOS.FileAPI.FileOpErrorCallback _onerror)
        {
            // Supplies null user data and otherwise keeps the caller's arguments.
            return GetDirectoryEntries(_path, _searchPattern, _searchOption, _oncomplete, _onerror, null);
        }

        public static IFileRequest GetDirectoryEntries(
            string _path,
            global::Core.CoreOS.FileAPI.FileOpCompleteCallback _oncomplete,
            global::Core.CoreOS.FileAPI.FileOpErrorCallback _onerror)
        {
            // Defaults to the pattern "*.*" and TopDirectoryOnly, so only the directory's
            // immediate entries are requested. The call then passes through the five-argument
            // overload, which adds null user data.
            return GetDirectoryEntries(_path, "*.*", SearchOption.TopDirectoryOnly, _oncomplete, _onerror);
        }

        public static IFileRequest GetDirectoryEntries(
            string _path,
            string _searchPattern,
            global::Core.CoreOS.FileAPI.FileOpCompleteCallback _oncomplete,
            global::Core.CoreOS.FileAPI.FileOpErrorCallback _onerror)
        {
            // Keeps the caller's pattern but limits the search to the top directory.
            return GetDirectoryEntries(_path, _searchPattern, SearchOption.TopDirectoryOnly, _oncomplete, _onerror);
        }

        public static IFileRequest GetDirectoryEntries(
            string _path,
            SearchOption _searchOption,
            global::Core.CoreOS.FileAPI.FileOpCompleteCallback _oncomplete,
            global::Core.CoreOS.FileAPI.FileOpErrorCallback _onerror)
        {
            // Keeps the caller's search option with the "*.*" pattern, so a recursive search with
            // this overload requests every entry at every depth.
            return GetDirectoryEntries(_path, "*.*", _searchOption, _oncomplete, _onerror);
        }
	    
        /// <summary>
        /// Return a list containing the full paths of all the files in a directory
        /// </summary>
        /// <param name="_path">Directory to look for the files in</param>
        /// <param name="_searchPattern">Standard wild card search string (e.g "*.txt")</param>
        /// <param name="_searchOption">Whether to search sub directories</param>
        /// <param name="_oncomplete">Method to call when the operation completes</param>
        /// <param name="_onerror">Method to call if the operation fails</param>
        /// <returns></returns>
        public static IFileRequest GetFiles(
            string _path,
            string _searchPattern,
            SearchOption _searchOption,
            global::Core.CoreOS.FileAPI.FileOpCompleteCallback _oncomplete,
            global::Core.CoreOS.FileAPI.FileOpErrorCallback _onerror,
            object _userdata)
        {
            // Same argument handling as GetDirectoryEntries: only _path is verified, expanded and
            // normalised, and the pattern, option and user data pass through unchanged.
            if (ms_FileSystem == null)
                return null;

            VerifyPath(_path);
            _path = PlatformSafePath(MacroExpansion.Expand(_path));
            return ms_FileSystem.GetFiles(_path, _searchPattern, _searchOption, _oncomplete, _onerror, _userdata);
        }
		
		/// <summary>
        /// Return a list containing the full paths of all the files in a directory
        /// </summary>
        /// <param name="_path">Directory to look for the files in</param>
        /// <param name="_searchPattern">Standard wild card search string (e.g "*.txt")</param>
        /// <param name="_searchOption">Whether to search sub directories</param>
        /// <param name="_oncomplete">Method to call when the operation completes</param>
        /// <param name="_onerror">Method to call if the operation fails</param>
        /// <returns></returns>
		public static IFileRequest GetFiles(
            string _path,
            string _searchPattern,
            SearchOption _searchOption,
            global::Core.CoreOS.FileAPI.FileOpCompleteCallback _oncomplete,
            global::Core.CoreOS.FileAPI.FileOpErrorCallback _onerror)
        {
            // Supplies null user data; everything else is the caller's.
            return GetFiles(_path, _searchPattern, _searchOption, _oncomplete, _onerror, null);
        }

        public static IFileRequest GetFiles(
            string _path,
            global::Core.CoreOS.FileAPI.FileOpCompleteCallback _oncomplete,
            global::Core.CoreOS.FileAPI.FileOpErrorCallback _onerror)
        {
            // Defaults to "*.*" and TopDirectoryOnly, then passes through the five-argument
            // overload for null user data.
            return GetFiles(_path, "*.*", SearchOption.TopDirectoryOnly, _oncomplete, _onerror);
        }

        public static IFileRequest GetFiles(
            string _path,
            string _searchPattern,
            global::Core.CoreOS.FileAPI.FileOpCompleteCallback _oncomplete,
            global::Core.CoreOS.FileAPI.FileOpErrorCallback _onerror)
        {
            // Caller's pattern, top directory only.
            return GetFiles(_path, _searchPattern, SearchOption.TopDirectoryOnly, _oncomplete, _onerror);
        }

        public static IFileRequest GetFiles(
            string _path,
            SearchOption _searchOption,
            global::Core.CoreOS.FileAPI.FileOpCompleteCallback _oncomplete,
            global::Core.CoreOS.FileAPI.FileOpErrorCallback _onerror)
        {
            // Caller's search option, with the "*.*" pattern.
            return GetFiles(_path, "*.*", _searchOption, _oncomplete, _onerror);
        }

        /// <summary>
        /// Copies a single file from one location to another, with optional progress notification.
        /// </summary>
        public static IFileRequest CopyFile(
            string _srcfile,
            string _destfile,
            global::Core.CoreOS.FileAPI.FileOpCompleteCallback _oncomplete,
            global::Core.CoreOS.FileAPI.FileOpErrorCallback _onerror,
            int _priority,
            global::Core.CoreOS.FileAPI.FileOpUpdateCallback _onupdate,
            System.Object _userData
        )
        {
            if (ms_FileSystem == null)
                return null;

            // Both paths are verified before either is expanded, so a blank destination throws
            // before any expansion or backend work happens, even when the source is valid.
            VerifyPath(_srcfile);
            VerifyPath(_destfile);

            _srcfile = PlatformSafePath(MacroExpansion.Expand(_srcfile));
            _destfile = PlatformSafePath(MacroExpansion.Expand(_destfile));

            return ms_FileSystem.CopyFile(
                _srcfile, 
                _destfile, 
                _oncomplete, 
                _onerror, 
                _priority,
                _onupdate,
                _userData
);
        }

        public static IFileRequest CopyFile(
            string _srcfile,
            string _destfile,
            global::Core.CoreOS.FileAPI.FileOpCompleteCallback _oncomplete,
            global::Core.CoreOS.FileAPI.FileOpErrorCallback _onerror)
        {
            // Short form with normal priority, no progress callback and no user data.
            return CopyFile(_srcfile, _destfile, _oncomplete, _onerror, PRIORITY_NORMAL, null, null);
        }

        /// <summary>
        /// Copies a directory, and all files inside it into another directory
        /// </summary>
        public static IFileRequest CopyDirectory(
            string _srcdir,
            string _destdir,
            global::Core.CoreOS.FileAPI.FileOpCompleteCallback _oncomplete = null,
            global::Core.CoreOS.FileAPI.FileOpErrorCallback _onerror = null,
            int _priority = PRIORITY_NORMAL,
            System.Object _userData = null
        )
        {
            // Unlike CopyFile, every argument after the two paths has a default, and there is no
            // progress callback parameter. The two directory paths are checked and normalised in
            // the same order as in CopyFile.
            if (ms_FileSystem == null)
                return null;

            VerifyPath(_srcdir);
            VerifyPath(_destdir);

            _srcdir = PlatformSafePath(MacroExpansion.Expand(_srcdir));
            _destdir = PlatformSafePath(MacroExpansion.Expand(_destdir));

            return ms_FileSystem.CopyDirectory(_srcdir, _destdir, _oncomplete, _onerror, _priority, _userData);
        }

        public static IFileRequest MoveFile(
            string _srcfile,
            string _destfile,
            global::Core.CoreOS.FileAPI.FileOpCompleteCallback _oncomplete = null,
            global::Core.CoreOS.FileAPI.FileOpErrorCallback _onerror = null,
            int _priority = PRIORITY_NORMAL,
            System.Object _userData = null
        )
        {
            // Checks and transforms source and destination in the same order as CopyFile; the move
            // itself is performed by the backend.
            if (ms_FileSystem == null)
                return null;

            VerifyPath(_srcfile);
            VerifyPath(_destfile);

            _srcfile = PlatformSafePath(MacroExpansion.Expand(_srcfile));
            _destfile = PlatformSafePath(MacroExpansion.Expand(_destfile));

            return ms_FileSystem.MoveFile(_srcfile, _destfile, _oncomplete, _onerror, _priority, _userData);
        }

        public static IFileRequest MoveDirectory(
            string _srcdir,
            string _destdir,
            global::Core.CoreOS.FileAPI.FileOpCompleteCallback _oncomplete = null,
            global::Core.CoreOS.FileAPI.FileOpErrorCallback _onerror = null,
            int _priority = PRIORITY_NORMAL,
            System.Object _userData = null
        )
        {
            // Same two-path sequence as MoveFile, forwarded to the backend's directory move.
            if (ms_FileSystem == null)
                return null;

            VerifyPath(_srcdir);
            VerifyPath(_destdir);

            _srcdir = PlatformSafePath(MacroExpansion.Expand(_srcdir));
            _destdir = PlatformSafePath(MacroExpansion.Expand(_destdir));

            return ms_FileSystem.MoveDirectory(_srcdir, _destdir, _oncomplete, _onerror, _priority, _userData);
        }

        /// <summary>
        /// Deletes a single file
        /// </summary>
        public static IFileRequest DeleteFile(
            string _srcfile,
            global::Core.CoreOS.FileAPI.FileOpCompleteCallback _oncomplete = null,
            global::Core.CoreOS.FileAPI.FileOpErrorCallback _onerror = null,
            int _priority = PRIORITY_NORMAL,
            System.Object _userData = null
        )
        {
            if (ms_FileSystem == null)
                return null;

            // A blank path throws here instead of being normalised to an empty string, so a blank
            // argument never reaches the backend's delete as "".
            VerifyPath(_srcfile);

            _srcfile = PlatformSafePath(MacroExpansion.Expand(_srcfile));

            return ms_FileSystem.DeleteFile(_srcfile, _oncomplete, _onerror, _priority, _userData);
        }

        /// <summary>
        /// Deletes a directory and all its sub directories no matter what
        /// </summary>
        public static IFileRequest DeleteDirectory(
            string _srcdir,
            global::Core.CoreOS.FileAPI.FileOpCompleteCallback _oncomplete = null,
            global::Core.CoreOS.FileAPI.FileOpErrorCallback _onerror = null,
            int _priority = PRIORITY_NORMAL,
            System.Object _userData = null
        )
        {
            if (ms_FileSystem == null)
                return null;

            // The same blank-path guard comes before the backend's recursive delete, so an empty
            // argument throws here.
            VerifyPath(_srcdir);

            _srcdir = PlatformSafePath(MacroExpansion.Expand(_srcdir));

            return ms_FileSystem.DeleteDirectory(_srcdir, _oncomplete, _onerror, _priority, _userData);
        }

        /// <summary>
        /// Displays the OS open file dialog
        /// This method is a bit useless for IDEs, use the FileDialog class instead
        /// </summary>
        public static global::Core.CoreOS.FileAPI.IOpenFileDialog OpenFileDialog()
        {
            return ms_FileSystem.OpenFileDialog();
        }

        /// <summary>
        /// Displays the OS save file dialog
        /// This method is a bit useless for IDEs, use the FileDialog class instead
        /// </summary>
        public static global::Core.CoreOS.FileAPI.ISaveFileDialog SaveFileDialog()
        {
            return ms_FileSystem.SaveFileDialog();
        }

        public static void OpenLocation(
            string _path)
        {
            // With no backend installed, this returns without doing anything, and there is no
            // request object to report it.
            if (ms_FileSystem == null)
                return;

            VerifyPath(_path);
            _path = PlatformSafePath(MacroExpansion.Expand(_path));
            ms_FileSystem.OpenLocation(_path);
        }

        public static void OpenFile(
            string _path)
        {
            // Same silent return and path handling as OpenLocation, forwarded to the backend's
            // OpenFile.
            if (ms_FileSystem == null)
                return;

            VerifyPath(_path);
            _path = PlatformSafePath(MacroExpansion.Expand(_path));
            ms_FileSystem.OpenFile(_path);
        }
        #endregion

        #region Folder monitor commands

        public static void SetWatcherEventsDelay(uint _millisecondWait)
        {
            // Forwards the delay in milliseconds to the backend watcher. The uint parameter rules
            // out negative values at the type level. Without a backend, the value is dropped, not
            // stored for later.
            if (ms_FileSystem == null)
                return;

            ms_FileSystem.FileWatcher.SetEventsDelayTime(_millisecondWait);
        }

        public static void RegisterMonitoredDirectory(string _path)
        {
        }

        public static void SetMonitoredDirectoryActive(string _path, bool _active)
        {
        }

        public static void SuspendMonitoredDirectory(string _path, bool _block = true)
        {
        }

        public static void ResumeMonitoredDirectory(string _path)
        {
        }

        public static void UnregisterMonitoredDirectory(string _path)
        {
        }

        public static void IgnoreSubDirectoryChanges(string _parentDirectory, string _subDirectory)
        {
        }

        public static void CancelIgnoreSubDirectoryChanges(string _parentDirectory, string _subDirectory)
        {
        }

        public static void IgnoreFileChanges(string _parentDirectory, List<string> _files)
        {
        }

        public static void CancelIgnoreFileChanges(string _parentDirectory, List<string> _files)
        {
        }

        #endregion

        /// <summary>
        /// Sets the working directory of the file system
        /// </summary>
        public static IFileRequest SetWorkingDirectory(
            string _path,
            global::Core.CoreOS.FileAPI.FileOpCompleteCallback _oncomplete,
            global::Core.CoreOS.FileAPI.FileOpErrorCallback _onerror)
        {
            // No working-directory state is kept in this class; the backend receives the expanded,
            // normalised path and holds it.
            if (ms_FileSystem == null)
                return null;

            VerifyPath(_path);
            _path = PlatformSafePath(MacroExpansion.Expand(_path));
            return ms_FileSystem.SetWorkingDirectory(_path, _oncomplete, _onerror);
        }

        /// <summary>
        /// Get the size of an abitrary file
        /// </summary>
        public static IFileRequest GetFileSize(
            string _path,
            global::Core.CoreOS.FileAPI.FileOpCompleteCallback _oncomplete,
            global::Core.CoreOS.FileAPI.FileOpErrorCallback _onerror,
            int _priority = 0,
            object _userData = null)
        {
            // _priority defaults to the literal 0, which equals PRIORITY_NORMAL.
            if (ms_FileSystem == null)
                return null;

            VerifyPath(_path);
            _path = PlatformSafePath(MacroExpansion.Expand(_path));
            return ms_FileSystem.GetFileSize(_path, _oncomplete, _onerror, _priority, _userData);
        }

        /// <summary>
        /// Get information about the specified file/directory
        /// </summary>
        public static IFileRequest GetFileInfo(
            string _path,
            global::Core.CoreOS.FileAPI.FileOpCompleteCallback _oncomplete,
            global::Core.CoreOS.FileAPI.FileOpErrorCallback _onerror,
            int _priority = 0,
            object _userData = null)
        {
            // Same defaults as GetFileSize: priority 0 and null user data.
            if (ms_FileSystem == null)
                return null;

            VerifyPath(_path);
            _path = PlatformSafePath(MacroExpansion.Expand(_path));
            return ms_FileSystem.GetFileInfo(_path, _oncomplete, _onerror, _priority, _userData);
        }

        /// <summary>
        /// Get the attributes of the specified file/directory
        /// </summary>
        public static IFileRequest GetFileAttributes(
            string _path,
            global::Core.CoreOS.FileAPI.FileOpCompleteCallback _oncomplete,
            global::Core.CoreOS.FileAPI.FileOpErrorCallback _onerror,
            int _priority = 0,
            object _userData = null)
        {
            // Same path handling and defaults as GetFileInfo, forwarded to the backend's attribute
            // query.
            if (ms_FileSystem == null)
                return null;

            VerifyPath(_path);
            _path = PlatformSafePath(MacroExpansion.Expand(_path));
            return ms_FileSystem.GetFileAttributes(_path, _oncomplete, _onerror, _priority, _userData);
        }

        /// <summary>
        /// Grants EveryOne write access to the specified directory.
        /// This function exists because we need to grant other processes write access to the directory.
        /// Based on the example at http://msdn.microsoft.com/en-us/library/system.io.directorysecurity.aspx
        /// </summary>
        public static bool GrantEveryoneAccess(string _fullPath)
        {
            // Works on the directory immediately and synchronously, bypassing the backend. The
            // path is not checked by VerifyPath, not macro-expanded and not converted by
            // PlatformSafePath, so it must already be a full native path. Only
            // PlatformNotSupportedException is caught, and any other exception propagates to the
            // caller.
            try
            {
                // Create a new directory security instance
                DirectoryInfo info = new DirectoryInfo(_fullPath);
                // Reads the directory's current access control list, so the new rule is added
                // alongside the existing entries rather than replacing them.
                DirectorySecurity sec = info.GetAccessControl();

                // Using this instance to create a SecurityIdentifier object.
                SecurityIdentifier everyoneSID = new SecurityIdentifier(WellKnownSidType.WorldSid, null);

                // Using this instance to add an access rule for the SecurityIdentifier object.
                sec.AddAccessRule(new FileSystemAccessRule(everyoneSID,
                    FileSystemRights.Modify, InheritanceFlags.ContainerInherit |
                    InheritanceFlags.ObjectInherit, PropagationFlags.NoPropagateInherit,
                    AccessControlType.Allow));

                // Writes the modified list back. The rule added above grants Modify to the world
                // SID, the built-in Everyone group, for both subfolders and files.
                // NoPropagateInherit limits that inheritance to the directory's immediate
                // children.
                info.SetAccessControl(sec);
            }
            catch (PlatformNotSupportedException e)
            {
                // The platform exception is reported on the console, not through Log, and
                // execution continues to the return.
                Console.WriteLine("PlatformNotSupportedException: {0}", e.Message);
            }

            // Reached both after success and after the platform exception was caught, so true
            // means only that no other exception escaped.
            return true;
        }

        public static IFileRequest BeginLongPath(string _pathToMap, global::Core.CoreOS.FileAPI.FileOpCompleteCallback _oncomplete, global::Core.CoreOS.FileAPI.FileOpErrorCallback _onerror)
        {
            if (ms_FileSystem == null)
                return null;

            // Validated, expanded and normalised like the other commands. EndLongPath takes its
            // argument without any of these steps.
            VerifyPath(_pathToMap);
            _pathToMap = PlatformSafePath(MacroExpansion.Expand(_pathToMap));
            return ms_FileSystem.BeginLongPath(_pathToMap, _oncomplete, _onerror);
        }

        public static IFileRequest EndLongPath(string _pathMapped, global::Core.CoreOS.FileAPI.FileOpCompleteCallback _oncomplete, global::Core.CoreOS.FileAPI.FileOpErrorCallback _onerror)
        {
            if (ms_FileSystem == null)
                return null;

            // _pathMapped is passed through exactly as given: no VerifyPath, no macro expansion
            // and no separator conversion. Only the backend null check applies.
            return ms_FileSystem.EndLongPath(_pathMapped, _oncomplete, _onerror);
        }

        /// <summary>
        /// Adjusts the delay between file watcher updates. This setting is useful to increase if the watcher 
        /// is triggering lots of "FilesChanged" events with each change to a directory, e.g. when 
        /// copying large chunks of files into a directory.
        /// </summary>
        /// <param name="_tickRate">Desired update milliseconds tick rate</param>
        public static void SetFileWatcherTickRate(int _tickRate)
        {
            // Forwards to the backend watcher when one is installed. Otherwise the rate is dropped
            // rather than kept for a later backend, so it has to be set again after Initialise.
            if (ms_FileSystem != null)
                ms_FileSystem.FileWatcher.SetFileWatcherTickRate(_tickRate);
        }
    }
}
