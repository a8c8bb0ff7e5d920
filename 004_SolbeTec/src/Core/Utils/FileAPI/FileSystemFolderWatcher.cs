using System.IO;

namespace SolbeTec.Core.Utils.FileAPI
{
    /// <summary>
    /// Passes on FileSystemWatcher notices directly. The operating system does the work, so the
    /// scan, suspend and ignore members do nothing.
    /// </summary>
    internal class FileSystemFolderWatcher : IFolderWatcher
    {
        #region Properties

        private FileSystemWatcher Watcher { get; set; }

        /// <summary>
        /// The watchers' tick rate as FileWatcher sets it; the OS raises the events, so nothing polls at it.
        /// </summary>
        public static int SleepTimerMS { get; set; }

        /// <summary>
        /// Occurs when a file or directory in the specified <see cref="Path"/> is created.
        /// </summary>
        public event FileSystemEventHandler Created;

        /// <summary>
        /// Occurs when changes are made to file information in a file system directory
        /// </summary>
        public event FileSystemEventHandler Changed;

        /// <summary>
        /// Occurs when a file or directory in the specified <see cref="Path"/> is deleted.
        /// </summary>
        public event FileSystemEventHandler Deleted;

        /// <summary>
        /// Occurs when the system renames a file or directory in a file system directory
        /// </summary>
        public event RenamedEventHandler Renamed;

        /// <summary>
        /// Occurs when the internal buffer overflows
        /// </summary>
        public event ErrorEventHandler Error;

        /// <summary>
        /// Occurs when the Folder Watcher has begun analysing sub directories for change events.
        /// </summary>
        public event System.Action<object, System.EventArgs> OnScanStart;

        /// <summary>
        /// Occurs when the Folder Watcher has completed analysing sub directories for change events.
        /// </summary>
        public event System.Action<object, System.EventArgs> OnScanComplete;

        /// <summary>
        /// Gets the path of the directory to watch.
        /// </summary>
        public string Path { get { return Watcher.Path; } }

        /// <summary>
        /// Gets a value indicating whether the Folder Watcher is raising events.
        /// </summary>
        public bool Active { get { return EnableRaisingEvents; } }

        /// <summary>
        /// Gets or sets a value indicating whether the component is enabled.
        /// </summary>
        public bool EnableRaisingEvents { get { return Watcher.EnableRaisingEvents; } set { Watcher.EnableRaisingEvents = value; } }

        #endregion Properties

        #region Public Methods

        /// <summary>
        /// Initialises the Folder Watcher with the specified parameters.
        /// This must be called before the folder watcher begins.
        /// </summary>
        /// <param name="_path">The directory to be monitored.</param>
        /// <param name="_filter">The filter string to determine what files are in a directory for monitoring.</param>
        /// <param name="_notifyFilters">One of the NotifyFilters values that represents the change to watch for.</param>
        /// <param name="_includeSubDirectories">true to include subdirectories of the _path param value; otherwise, false.</param>
        public void Initialise(string _path, string _filter, NotifyFilters _notifyFilters, bool _includeSubDirectories)
        {
            // Initialise must run before any other member, since they all dereference Watcher.
            Watcher = new FileSystemWatcher();
            Watcher.Path = _path;
            Watcher.Filter = _filter;
            Watcher.NotifyFilter = _notifyFilters;
            // The OS watcher recurses on its own, so no folder maps are kept here.
            Watcher.IncludeSubdirectories = _includeSubDirectories;
            // Handlers are wired before raising is enabled, so no early notice is missed.
            Watcher.Created += OnCreated;
            Watcher.Changed += OnChanged;
            Watcher.Deleted += OnDeleted;
            Watcher.Renamed += OnRenamed;
            Watcher.Error += OnError;
        }

        /// <summary>
        /// Terminates the Folder Watcher.
        /// </summary>
        public void Terminate()
        {
            // Only stops events. Dispose is still needed to release the watcher.
            Watcher.EnableRaisingEvents = false;
        }

        /// <summary>
        /// Ticks the Folder Watcher.
        /// </summary>
        public void Tick()
        {
            // Not needed
        }

        /// <summary>
        /// Disposes of the System.IO.FileSystemWatcher instance.
        /// </summary>
        public void Dispose()
        {
            Watcher.Dispose();
        }

        /// <summary>
        /// Suspends the folder watcher, so that no file events are fired.
        /// </summary>
        /// <param name="_block">Block until suspension is successful.</param>
        public void Suspend(bool _block)
        {
            // Not needed
        }

        /// <summary>
        /// Resumes the Folder Watcher, so that file events will be fired, if the folder watcher is still enabled.
        /// </summary>
        public void Resume()
        {
            // Not needed
        }

        /// <summary>
        /// Prevents the Folder Watcher from generating events for a specific directory.
        /// </summary>
        /// <param name="_path">The path to add.</param>
        /// <param name="_cancelIgnore">True to remove a ignored directory path.</param>
        public void IgnoreDirectory(string _path, bool _cancelIgnore)
        {
            // Not needed
        }

        /// <summary>
        /// Prevents the Folder Watcher from generating events for a specific file.
        /// </summary>
        /// <param name="_path">The path to add.</param>
        /// <param name="_cancelIgnore">True to remove a ignored file path.</param>
        public void IgnoreFile(string _path, bool _cancelIgnore)
        {
            // Not needed
        }

        /// <summary>
        /// Forces the folder watcher to scan the specified directory for change events.
        /// </summary>
        /// <param name="_dir">The directory, relative to the main directory being watched, to perform a scan on.</param>
        public void ScanForChanges(string _dir)
        {
            // Not needed
        }

        #endregion Public Methods

        private void OnCreated(object _sender, FileSystemEventArgs _e)
        {
            // Events are re-raised with this wrapper as the sender instead of the inner watcher.
            // The watcher may call these handlers on a pool thread.
            if (Created != null)
                Created(this, _e);
        }

        private void OnChanged(object _sender, FileSystemEventArgs _e)
        {
            if (Changed != null)
                Changed(this, _e);
        }

        private void OnDeleted(object _sender, FileSystemEventArgs _e)
        {
            if (Deleted != null)
                Deleted(this, _e);
        }

        private void OnRenamed(object sender, RenamedEventArgs _e)
        {
            if (Renamed != null)
                Renamed(this, _e);
        }

        private void OnError(object _sender, ErrorEventArgs _e)
        {
            // A buffer overflow arrives here, and events lost in it are not replayed.
            if (Error != null)
                Error(this, _e);
        }
    }
}
