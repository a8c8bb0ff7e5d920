using System;
using System.Collections.Generic;

using SolbeTec.Core.Utils;

namespace SolbeTec.FileAPI
{
    /// <summary>
    /// File watcher for platforms without a file watching implementation.
    /// </summary>
    class FileWatcher_Unimplemented : IFileWatcher
    {
        /// <summary>
        /// Only the event properties and Shutdown are usable on this watcher; every other member
        /// throws NotSupportedException, so callers must not depend on any watching behaviour when
        /// this type is chosen.
        /// </summary>
        public WeakEvent<FilesChangedCallback> OnFilesChanged { get; set; }

        /// <summary>
        /// Triggered whenever a monitored directory is lost, such as being deleted, suspended, or inaccessible.
        /// </summary>
        public WeakEvent<WatcherErrorCallback> OnDirectoryLost { get; set; }

        /// <summary>
        /// Triggered whenever a directory reconnects after a set amount of time, similar to Handshaking.
        /// <para>This should help determine whether a directory has been suspended or deleted.</para>
        /// </summary>
        public WeakEvent<WatcherErrorCallback> OnDirectoryReconnected { get; set; }

        /// <summary>
        /// File changes are a group of events that are dispatched together based on a tick system.
        /// By default, ticks occur every frame, however in some cases, depending on how events are being dispatched, it might be useful to offset the time between ticks.
        /// </summary>
        /// <param name="_milliseconds">The number of milliseconds of delay to offset file changes</param>
        public void SetEventsDelayTime(uint _milliseconds)
        {
            // The delay is refused rather than stored, so a caller that sets it before registering
            // directories fails here instead of later.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Adjusts how often the filewatcher will scan files.
        /// </summary>
        /// <param name="_tickRate">The duration between file watcher scans</param>
        public void SetFileWatcherTickRate(int _tickRate)
        {
            // Refused like the delay setter; no tick rate is kept, so there is no default interval
            // to read back either.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Initiate a File Change event if the event has elapsed its tick time.
        /// </summary>
        /// <param name="_applicationIsBackground">Boolean which checks whether the application is focused</param>
        public void Tick(bool _applicationIsBackground) { throw new NotSupportedException(); }

        /// <summary>
        /// Shuts down the file watcher. Nothing needs to be released here.
        /// </summary>
        public void Shutdown() { }

        /// <summary>
        /// Registers a directory to be monitored by the File Watcher.
        /// </summary>
        /// <param name="_path">The path to monitor for changes</param>
        public void RegisterMonitoredDirectory(String _path)
        {
            // Registration fails immediately, so no directory is ever tracked and every later
            // per-path call below has nothing to act on.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Toggles whether the directory is active or inactive.
        /// When a directory is inactive, it means it no longer checks changes for any of its sub-directories.
        /// </summary>
        /// <param name="_path">The path of the directory to modify</param>
        /// <param name="_active">Whether the directory should be active or inactive</param>
        public void SetMonitoredDirectoryActive(String _path, Boolean _active)
        {
            // Throws even for paths that were never registered; the exception never depends on the
            // path or flag given.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Sets whether the directory watchdog is suspended.
        /// <para>If true, the watchdog will be suspended.</para>
        /// <para>If false, the watchdog resumes and performs a handshake operation.</para>
        /// </summary>
        /// <param name="_path">The path of the directory to modify</param>
        /// <param name="_block">Whether the directory should be suspended or not</param>
        public void SuspendMonitoredDirectory(String _path, bool _block)
        {
            // Neither the suspend nor the resume direction of _block is accepted.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Resumes the directory by attempting to re-establish a connection.
        /// </summary>
        /// <param name="_path">The directory to resume</param>
        public void ResumeMonitoredDirectory(String _path)
        {
            // No handshake is attempted, so OnDirectoryReconnected can never follow from this
            // call.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Removes a directory from the File Watcher.
        /// Any files that were added or being watched by the directory will be removed on the next tick.
        /// </summary>
        /// <param name="_path">The directory to remove from the file watcher</param>
        public void UnregisterMonitoredDirectory(String _path)
        {
            // Unregistering throws too, so cleanup code that pairs it with registration must not
            // assume it succeeds.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Ignores a particular event to occur on a particular file for this tick.
        /// </summary>
        /// <param name="_path">The path to ignore for file changes</param>
        public void IgnoreFileChanged(String _path)
        {
            // Each Ignore call and its matching Complete call both throw, so a caller wrapping a
            // file write between the pair fails before the write runs.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Completes ignoring changes on a particular file.
        /// </summary>
        /// <param name="_path">The path to ignore for file changes</param>
        public void CompleteIgnoreFileChanged(String _path)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Ignores a particular event to occur on a particular directory for this tick.
        /// </summary>
        /// <param name="_path">The path to ignore for directory creation</param>
        public void IgnoreDirectoryCreated(String _path)
        {
            // Same behaviour for directory creation: the ignore is refused, not recorded for the
            // next tick.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Completes ignoring the creation of a particular directory.
        /// </summary>
        /// <param name="_path">The path to ignore for directory creation</param>
        public void CompleteIgnoreDirectoryCreated(String _path)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Ignores a particular event to occur on a particular file for this tick.
        /// </summary>
        /// <param name="_path">The path to ignore for file deletions</param>
        public void IgnoreFileDeleted(String _path)
        {
            // File deletions cannot be ignored here; the path is never checked or kept.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Completes ignoring the deletion of a particular file.
        /// </summary>
        /// <param name="_path">The path to ignore for file deletions</param>
        public void CompleteIgnoreFileDeleted(String _path)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Ignores a particular event to occur on a particular directory for this tick.
        /// </summary>
        /// <param name="_path">The path to ignore for directory deletion</param>
        public void IgnoreDirectoryDeleted(String _path)
        {
            // Directory deletions are refused in the same way as the other ignore requests.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Completes ignoring the deletion of a particular directory.
        /// </summary>
        /// <param name="_path">The path to ignore for directory deletion</param>
        public void CompleteIgnoreDirectoryDeleted(String _path)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Ignores a directory found within the _parentDirectory for one tick.
        /// </summary>
        /// <param name="_parentDirectory">The parent directory of the directory to ignore</param>
        /// <param name="_subDirectory">The name (not the path) of the directory to ignore</param>
        public void IgnoreSubDirectoryChanges(String _parentDirectory, String _subDirectory)
        {
            // The parent and the name are not combined or validated before throwing.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Cancels ignoring a directory found within the _parentDirectory.
        /// </summary>
        /// <param name="_parentDirectory">The parent directory of the directory to unignore</param>
        /// <param name="_subDirectory">The name (not the path) of the directory to unignore</param>
        public void CancelIgnoreSubDirectoryChanges(String _parentDirectory, String _subDirectory)
        {
            // Cancelling throws even though no ignore could have been set up beforehand.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Ignores a set of files within a given directory.
        /// </summary>
        /// <param name="_parentDirectory">The directory that contains the files, or the files' parent directory.</param>
        /// <param name="_files">List of files to ignore (ONLY the names of each file, not the complete path)</param>
        public void IgnoreFileChanges(String _parentDirectory, List<String> _files)
        {
            // The list is not read, so a null or empty _files still results in
            // NotSupportedException.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Cancels ignoring a set of files within a given directory.
        /// </summary>
        /// <param name="_parentDirectory">The directory that contains the files, or the files' parent directory.</param>
        /// <param name="_files">The list of files to unignore.</param>
        public void CancelIgnoreFileChanges(String _parentDirectory, List<String> _files)
        {
            // As with IgnoreFileChanges, the list contents have no effect on the exception.
            throw new NotSupportedException();
        }
    }
}
