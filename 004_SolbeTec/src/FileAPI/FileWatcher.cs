/*
 * Collects file-system notifications from one folder watcher per monitored directory, buffers
 * them, and hands batched lists of changed and deleted paths to subscribers once no new event has
 * arrived for a set delay. Watcher callbacks only append to a locked queue and stamp the time of
 * the last change. Tick drains that queue, reduces it to per-path changed and deleted lists, drops
 * paths inside caller-opened ignore windows, and dispatches the lists. Ignore windows open with
 * the Ignore* methods, close with the matching Complete* methods, and are discarded 15 minutes
 * after closing. Watchers that fail or whose drive is removed are queued for disposal and retried
 * every few seconds, which raises the lost and reconnected events.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Core.CoreOS.FileAPI;

using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.FileAPI;

namespace SolbeTec.FileAPI
{
	internal class FileWatcher : IFileWatcher
	{
		/// <summary>
		/// Seconds a directory must stay without a watcher before OnDirectoryLost is raised;
		/// ProcessWatchers measures this from WatcherInfo.Lost.
		/// </summary>
		private const int DirectoryLostTimeoutSecs		= 5;
		/// <summary>
		/// Minimum seconds between reconnect attempts for a lost directory, measured from
		/// WatcherInfo.Checked. Example: a watcher fails at t=0 and is retried on the next Tick,
		/// which fails with no event. The next retry comes just after t=5, and by then the loss
		/// exceeds 5 s, so OnDirectoryLost fires.
		/// </summary>
		private const int DirectoryReconnectAttemptSecs	= 5;

		// The number of milliseconds to wait since the last event before we decide that we should assume
		// that all events have finished coming through and we should process them.  Since the watcher runs
		// on a different thread, we don't want to actually process the events whilst they are arriving.
		private uint FileEventsWaitMS = 5000;

		/// <summary>
		/// ProcessEvents reports Created, Changed and the new path of Renamed as changes. It
		/// reports Deleted and the old path of Renamed as deletions.
		/// </summary>
		private enum FileEventType
		{
			Created, Changed, Deleted, Renamed
		}

		/// <summary>
		/// One queued raw notification. OldFilePath is set only for renames. Timestamp is set only
		/// for deletions whose args are FileEventExArgs; otherwise it is 0, which IgnorePathDeleted
		/// treats as unknown.
		/// </summary>
		private class FileEvent
		{
			public FileEventType Type;
			public string FilePath;
			public string OldFilePath;
			public long Timestamp;

			public FileEvent(FileEventType _type, string _file, string _oldfile = null, long _timestamp = 0	)
			{
				Type = _type;
				FilePath = _file;
				OldFilePath = _oldfile;
				Timestamp = _timestamp;
			}
		}

		/// <summary>
		/// Per-directory state kept in m_watchers. Watcher is null while the directory is lost, and
		/// the entry is kept so ProcessWatchers can retry it.
		/// </summary>
		private class WatcherInfo
		{
			public IFolderWatcher Watcher = null;
			/// <summary>
			/// Makes OnDirectoryLost fire once per loss. Assigning Lost clears it, so each new loss
			/// or reconnect rearms it.
			/// </summary>
			public bool LostEventTriggered = false;
			/// <summary>
			/// Reason for the current loss, passed to both the lost and reconnected callbacks. It
			/// stays NoError while connected.
			/// </summary>
			public WatcherError Error = WatcherError.NoError;

			private DateTime m_lostTime = DateTime.MinValue;
			public DateTime Lost
			{
				get { return m_lostTime; }
				set { m_lostTime = value; LostEventTriggered = false; }
			}

			/// <summary>
			/// Time of the last create or reconnect attempt. Setting it to DateTime.MinValue makes
			/// the elapsed time huge, which forces a retry on the next ProcessWatchers pass.
			/// </summary>
			public DateTime Checked = DateTime.MinValue;

			public WatcherInfo(IFolderWatcher _watcher)
			{
				Watcher = _watcher;
			}
		}

		/// <summary>
		/// Window during which events for a path count as self-caused. The public getters widen the
		/// stored times to whole seconds, flooring the start and ceiling the end, so a file stamp
		/// with one-second resolution still falls inside. The Actual* properties return the
		/// unrounded values.
		/// </summary>
		internal class IgnoreFileData
		{
			private DateTime m_startTime;
			private DateTime m_endTime;

			//ignore API has 1 second limit for filestamp
			private static DateTime Floor(DateTime dateTime, TimeSpan interval)
			{
				// Example: 12:00:03.700 with a one-second interval drops 7,000,000 ticks, giving
				// 12:00:03.000.
				return dateTime.AddTicks(-(dateTime.Ticks % interval.Ticks));
			}

			private static DateTime Ceiling(DateTime dateTime, TimeSpan interval)
			{
				// Example: 12:00:03.200 has 2,000,000 ticks of overflow, so 8,000,000 ticks are
				// added, giving 12:00:04.000. An exact second is unchanged. DateTime.MinValue has
				// 0 ticks and so stays MinValue, which callers test to mean the window is still
				// open.
				var overflow = dateTime.Ticks % interval.Ticks;
				return overflow == 0 ? dateTime : dateTime.AddTicks(interval.Ticks - overflow);
			}

			public DateTime StartTime
			{
				get { return Floor(m_startTime, new TimeSpan(0,0,1)); }
				set { m_startTime = value; }
			}

			internal DateTime ActualStartTime { get { return m_startTime; } }

			public DateTime EndTime
			{
				get { return Ceiling(m_endTime, new TimeSpan(0, 0, 1)); }
				set { m_endTime = value; }
			}

			internal DateTime ActualEndTime { get { return m_endTime; } }

		}

		/// <summary>
		/// Raw events appended from watcher callbacks under this list's own lock; m_lastchange is
		/// written under the same lock. ProcessEvents drains the whole list at once.
		/// </summary>
		List<FileEvent> m_writeList = new List<FileEvent>();

		/// <summary>
		/// Ignore windows keyed by platform-safe path, with each dictionary serving as its own
		/// lock. Changed windows cover files and created directories. Deleted windows match single
		/// files exactly. Directory-deleted windows match every deleted path that starts with the
		/// key.
		/// </summary>
		Dictionary<string, IgnoreFileData> m_ignoreChangedDetails = new Dictionary<string, IgnoreFileData>();
		Dictionary<string, IgnoreFileData> m_ignoreDeletedDetails = new Dictionary<string, IgnoreFileData>();
		Dictionary<string, IgnoreFileData> m_ignoreDirectoryDeletedDetails = new Dictionary<string, IgnoreFileData>();
		/// <summary>
		/// ProcessEvents drops events under these prefixes, or for these exact paths, outright,
		/// with no time window. They are also forwarded to the native watcher.
		/// </summary>
		List<string> m_ignoredSubDirectories = new List<string>();
		List<string> m_ignoredFiles = new List<string>();

		/// <summary>
		/// Time of the most recent queued event. DateTime.MinValue means nothing is pending, so
		/// Tick skips batch processing.
		/// </summary>
		DateTime m_lastchange = DateTime.MinValue;
		/// <summary>
		/// Keyed by platform-safe directory path. The dictionary is also the lock that guards
		/// watcher creation, suspension and every iteration over the watchers.
		/// </summary>
		Dictionary<string, WatcherInfo> m_watchers = new Dictionary<string, FileWatcher.WatcherInfo>();
		/// <summary>
		/// Watchers waiting to be unhooked and disposed by ProcessDisposals. It is filled by the
		/// error and volume-removal callbacks and by UnregisterMonitoredDirectory.
		/// </summary>
		List<IFolderWatcher> Disposals = new List<IFolderWatcher>();
		/// <summary>
		/// Watchers suspended by a non-positive tick rate, remembered so the later resume touches
		/// exactly those. CreateWatcher adds new watchers here while watching is suspended.
		/// </summary>
		List<IFolderWatcher> SuspendedWatchers = new List<IFolderWatcher>();

		bool WatchingSuspended;


		/// <summary>
		/// Filled by each watcher's OnScanStart and OnScanComplete events, and read by
		/// ProcessScansCompleted after a batch has been dispatched.
		/// </summary>
		Dictionary<IFolderWatcher, DateTime> FullScanStartTimes = new Dictionary<IFolderWatcher, DateTime>();
		List<IFolderWatcher> FullScansCompleted = new List<IFolderWatcher>();


		public WeakEvent<FilesChangedCallback> OnFilesChanged { get; set; }
		public WeakEvent<WatcherErrorCallback> OnDirectoryLost { get; set; }
		public WeakEvent<WatcherErrorCallback> OnDirectoryReconnected { get; set; }

		/// <summary>
		/// Without a native interface the volume callbacks are never hooked, so lost watchers are
		/// retried only on the ProcessWatchers timer.
		/// </summary>
		public FileWatcher(global::Core.CoreOS.FileAPI.INativeFileAPI _nativeInterface)
		{
			if (_nativeInterface != null)
			{
				// Add/Remove watchers after VD removal/arrival
				_nativeInterface.VolumeDeviceAdded += OnVolumeDeviceAdded;
				_nativeInterface.VolumeDeviceRemoved += OnVolumeDeviceRemoved;
			}
		}

		/// <summary>
		/// Disposes only the watchers already queued in Disposals; entries still in m_watchers are
		/// left as they are.
		/// </summary>
		public void Shutdown()
		{
			ProcessDisposals();
		}

		public void SetEventsDelayTime(uint _milliseconds)
		{
			FileEventsWaitMS = _milliseconds;
		}

		/// <summary>
		/// A rate of zero or less suspends every live watcher and sets WatchingSuspended; further
		/// such calls while suspended do nothing. A positive rate resumes the remembered watchers
		/// and then writes the rate into the static FileSystemFolderWatcher.SleepTimerMS, which all
		/// watchers share.
		/// </summary>
		public void SetFileWatcherTickRate(int _tickRate)
		{
			if (_tickRate <= 0)
			{
				if (!WatchingSuspended)
				{
					// Suspend all watchers
					lock (m_watchers)
					{
						foreach (var kvp in m_watchers)
						{
							var watcher = kvp.Value.Watcher;
							if (watcher != null)
							{
								watcher.Suspend(false);
								SuspendedWatchers.Add(watcher);
							}
						}
					}
					WatchingSuspended = true;
					return;
				}
			}
			else
			{
				if (WatchingSuspended)
				{
					// Resume all watchers (this should be done before restoring the update rate!)
					WatchingSuspended = false;
					lock (m_watchers)
					{
						foreach (var watcher in SuspendedWatchers)
						{
							watcher.Resume();
						}
					}
					SuspendedWatchers.Clear();
				}

				// Restore the update rate
				if (FileSystemFolderWatcher.SleepTimerMS != _tickRate)
				{
					FileSystemFolderWatcher.SleepTimerMS = _tickRate;
				}
			}
		}

		/// <summary>
		/// Drives the whole class. It disposes queued watchers first so they are not ticked, then
		/// ticks the live watchers. Only once FileEventsWaitMS has passed since the last queued
		/// event does it process and dispatch a batch. Finally it retries lost directories.
		/// Example: with the default 5000 ms, events at 10.0 s and 12.0 s are dispatched together
		/// on the first Tick at or after 17.0 s.
		/// </summary>
		public void Tick(bool _applicationIsBackground)
		{
			ProcessDisposals();
			TickWatchers();

			// Give Windows some time to let the user finish using the drive before we process the events.
			if (m_lastchange != DateTime.MinValue)
			{
				if ((DateTime.Now - m_lastchange).TotalMilliseconds >= FileEventsWaitMS)
				{
					// Reset this so we don't check this every frame
					m_lastchange = DateTime.MinValue;

					// Events are collapsed into these lists, so a path appears at most once and
					// never in both.
					List<string> changedEvents = new List<string>();
					List<string> deletedEvents = new List<string>();

					ProcessEvents(changedEvents, deletedEvents);
					DispatchEvents(changedEvents, deletedEvents);

					// Scan completions and expired ignores are handled only after the batch, so an
					// ignore window is still present while the events it covers are filtered.
					ProcessScansCompleted();
					ProcessElapsedIgnores();
				}
			}

			ProcessWatchers();
		}


		/// <summary>
		/// Collapses all ignore entries to their directories and asks every watcher whose path is a
		/// string prefix of a directory to scan it for changes.
		/// </summary>
		private void ProcessIgnoredPaths()
		{
			var directories = new HashSet<string>();
			// by collapsing the ignores to directories, we can batch up ignored checks on the native watchers
			lock (m_ignoreChangedDetails)
			{
				foreach (var item in m_ignoreChangedDetails)
				{
					// For file entries the parent directory is used. Directory-deleted entries use
					// the key itself.
					var dir = Path.GetDirectoryName(item.Key);
					if (!directories.Contains(dir))
					{
						directories.Add(dir);
					}
				}
			}

			lock (m_ignoreDeletedDetails)
			{
				foreach (var item in m_ignoreDeletedDetails)
				{
					var dir = Path.GetDirectoryName(item.Key);
					if (!directories.Contains(dir))
					{
						directories.Add(dir);
					}
				}
			}

			lock (m_ignoreDirectoryDeletedDetails)
			{
				foreach (var item in m_ignoreDirectoryDeletedDetails)
				{
					var dir = item.Key;
					if (!directories.Contains(dir))
					{
						directories.Add(dir);
					}
				}
			}
			foreach (var dir in directories)
			{
				// lets see if we need to push this to the native API
				lock (m_watchers)
				{
					foreach (var watcher in m_watchers)
					{
						var wpath = watcher.Value.Watcher;
						if ((wpath != null) && (dir.StartsWith(wpath.Path)))
						{
							wpath.ScanForChanges(dir);
						}
					}
				}
			}
		}

		/// <summary>
		/// Removes ignore windows that closed more than 15 minutes ago. Open windows, whose EndTime
		/// is MinValue, are kept. Example: an end of 10:00:00.4 is ceiled to 10:00:01, so the entry
		/// is dropped on the first batch after 10:15:01.
		/// </summary>
		private void ProcessElapsedIgnores()
		{
			var timeBuffer = TimeSpan.FromMinutes(15);
			lock (m_ignoreChangedDetails)
			{
				// The matches are materialised before removal, so the dictionary is not modified
				// while it is being enumerated.
				foreach (var item in ElapsedIgnores(m_ignoreChangedDetails, timeBuffer).ToList())
				{
					m_ignoreChangedDetails.Remove(item.Key);
				}
			}

			lock (m_ignoreDeletedDetails)
			{
				foreach (var item in ElapsedIgnores(m_ignoreDeletedDetails, timeBuffer).ToList())
				{
					m_ignoreDeletedDetails.Remove(item.Key);
				}
			}

			lock (m_ignoreDirectoryDeletedDetails)
			{
				foreach (var item in ElapsedIgnores(m_ignoreDirectoryDeletedDetails, timeBuffer).ToList())
				{
					m_ignoreDirectoryDeletedDetails.Remove(item.Key);
				}
			}
		}
		/// <summary>
		/// Uses the ceiled EndTime. The caller must hold the dictionary's lock.
		/// </summary>
		private List<KeyValuePair<string, IgnoreFileData>> ElapsedIgnores(Dictionary<string, IgnoreFileData> _ignoreDictionary, TimeSpan _timeBuffer)
		{
			return _ignoreDictionary.Where(kvp => kvp.Value.EndTime != DateTime.MinValue && kvp.Value.EndTime + _timeBuffer < DateTime.Now).ToList();
		}

		/// <summary>
		/// Swaps the queue out under its lock and disposes outside it, so callbacks adding to
		/// Disposals are not blocked by a slow dispose. Scan events are unhooked first so a
		/// disposing watcher no longer writes into the scan bookkeeping.
		/// </summary>
		private void ProcessDisposals()
		{
			var disposables = new List<IFolderWatcher>();
			lock (Disposals)
			{
				disposables.AddRange(Disposals);
				Disposals.Clear();
			}

			foreach (var disposable in disposables)
			{
				try
				{
					disposable.OnScanStart -= WatcherScanStarted;
					disposable.OnScanComplete -= WatcherScanComplete;
					disposable.Dispose();
				}
				catch(ObjectDisposedException odex)
				{
					Log.WriteLine(eLog.Developer, "FileWatcher already disposed '{0}'", odex.Message);
				}
				catch (Exception ex)
				{
					Log.WriteLine(eLog.Developer, "FileWatcher disposal failed '{0}'", ex.Message);
				}
			}
		}

		/// <summary>
		/// No zero padding is applied. Example: 9:05:03.070 gives "9:5.3.70".
		/// </summary>
		private string DateTimeString(DateTime _dateTime)
		{
			return _dateTime.Hour + ":" + _dateTime.Minute + "." + _dateTime.Second + "." + _dateTime.Millisecond;
		}

		/// <summary>
		/// Adds the path to the changed list unless it is a directory, falls inside a
		/// changed-ignore window, or its attributes cannot be read. A change cancels an earlier
		/// deletion of the same path in this batch.
		/// </summary>
		private void ProcessChangedFile(string _path, List<string> _changedEvents, List<string> _deletedEvents)
		{
			try
			{
				// Ignore changed events for directories, or ones we're told to ignore――these can be things
				// like data files which we generate
				string path = FileSystem.PlatformSafePath(_path);
				// File.GetAttributes throws if the path no longer exists. A change to a file
				// removed before the batch runs therefore lands in the catch and is dropped.
				if (!File.GetAttributes(path).HasFlag(FileAttributes.Directory))
				{
					if (!IgnorePathChanged(path))
					{
						if (!_changedEvents.Contains(path))
							_changedEvents.Add(path);

						// If we're being told about a change, there's no chance it was deleted too
						if (_deletedEvents.Contains(path))
							_deletedEvents.Remove(path);
					}
				}
			}
			catch (Exception )
			{
				// Can't get file info in all cases, continue and ignore error
			}
		}

		/// <summary>
		/// A deletion cancels an earlier change in this batch. The first deletion of a path in a
		/// batch also discards any changed-ignore window for it, so a later recreation is reported.
		/// </summary>
		private void ProcessDeletedFile(string _path, List<string> _changedEvents, List<string> _deletedEvents, long _timestamp)
		{
			string path = FileSystem.PlatformSafePath(_path);
			if (!IgnorePathDeleted(path, _timestamp))
			{
				if (!_deletedEvents.Contains(path))
				{
					_deletedEvents.Add(path);

					// Remove any data about this being changed
					lock (m_ignoreChangedDetails)
					{
						if (m_ignoreChangedDetails.ContainsKey(path))
							m_ignoreChangedDetails.Remove(path);
					}
				}

				// If the file has been deleted, any change notification should be removed
				if (_changedEvents.Contains(path))
					_changedEvents.Remove(path);
			}
		}


		/// <summary>
		/// Drains the queue even when nobody is subscribed, so events do not pile up. Events are
		/// handled in arrival order, so the later of a change or a deletion decides the list a path
		/// ends in. Example: Changed then Deleted for a.txt leaves it only in deleted; Deleted then
		/// Created leaves it only in changed, provided it exists.
		/// </summary>
		private void ProcessEvents(List<string> _changedEvents, List<string> _deletedEvents)
		{
			List<FileEvent> events = new List<FileEvent>();
			lock (m_writeList)
			{
				events.AddRange(m_writeList);
				m_writeList.Clear();
			}

			// Not dispatching any events so no point continuing
			if (OnFilesChanged == null)
				return;

			foreach (FileEvent evt in events)
			{
				string filepath = evt.FilePath;
				long timestamp = evt.Timestamp;
				// Subdirectory ignores are plain prefix tests and file ignores exact matches. Both
				// run on the raw event path before platform-safe normalisation, and a rename is
				// tested on its new path only.
				if (m_ignoredSubDirectories.FirstOrDefault(d => filepath.StartsWith(d)) != null || m_ignoredFiles.Contains(filepath))
				{
					continue;
				}

				switch (evt.Type)
				{
					// For a created directory, the whole tree under it is enumerated, and each
					// entry goes through ProcessChangedFile, which filters out the directories.
					// This is skipped if the directory itself is in a changed-ignore window.
					case FileEventType.Created:
						// Check if it's a directory and we're not ignoring file changes for it
						try
						{
							if (File.GetAttributes(filepath).HasFlag(FileAttributes.Directory) && !IgnorePathChanged(filepath))
							{
								foreach (string item in Directory.GetFileSystemEntries(filepath, "*.*", SearchOption.AllDirectories))
								{
									ProcessChangedFile(item, _changedEvents, _deletedEvents);
								}
							}
						}
						catch
						{
							// Can't get file info in all cases
						}
						// The created path itself is then treated as a change; for a directory,
						// ProcessChangedFile filters it out.
						ProcessChangedFile(filepath, _changedEvents, _deletedEvents);
						break;
					case FileEventType.Changed:
						ProcessChangedFile(filepath, _changedEvents, _deletedEvents);
						break;

					case FileEventType.Deleted:
						ProcessDeletedFile(filepath, _changedEvents, _deletedEvents, timestamp);
						break;

					// A rename is a change at the new path plus a deletion at the old one.
					case FileEventType.Renamed:
						ProcessChangedFile(filepath, _changedEvents, _deletedEvents);
						ProcessDeletedFile(evt.OldFilePath, _changedEvents, _deletedEvents, timestamp);
						break;
				}
			}
		}

		/// <summary>
		/// Returns true when the file's last write time lies inside its changed window, with
		/// StartTime floored and EndTime ceiled. Example: start 10:00:00.600 and end 10:00:02.100
		/// give a window of 10:00:00 to 10:00:03, so a write stamped 10:00:02.900 is ignored. An
		/// open window ignores every write from its start on.
		/// </summary>
		private bool IgnorePathChanged(string _path)
		{
			string path = FileSystem.PlatformSafePath(_path);

			IgnoreFileData id = null;
			lock (m_ignoreChangedDetails)
			{
				m_ignoreChangedDetails.TryGetValue(path, out id);
			}

			if (id != null)
			{
				// Check the modified date of the file against the time when we
				// started or ended ignoring events for that file.  In the case that
				// it has not been changed since we started ignoring events, the
				// end time will not have been set yet (value will be memory zero)
				var lastWritten = File.GetLastWriteTime(path);
				if (lastWritten >= id.StartTime && (lastWritten <= id.EndTime || id.EndTime == DateTime.MinValue))
					return true;
			}

			// If we're ignoring the file, we shouldn't trigger an event for
			return false;
		}

		/// <summary>
		/// Tries an exact deleted window first, then the first directory-deleted window whose key
		/// prefixes the path. The delete is ignored while the window is open, or when the event's
		/// timestamp is earlier than the ceiled end. A timestamp of 0 cannot match a closed window,
		/// so such deletes are reported once the window is closed.
		/// </summary>
		private bool IgnorePathDeleted(string _path, long _timestamp)
		{
			string path = FileSystem.PlatformSafePath(_path);
			IgnoreFileData id = null;

			lock (m_ignoreDeletedDetails)
			{
				m_ignoreDeletedDetails.TryGetValue(path, out id);
			}

			if (id == null)
			{
				 lock (m_ignoreDirectoryDeletedDetails)
				 {
					 id = (from i in m_ignoreDirectoryDeletedDetails where path.StartsWith(FileSystem.PlatformSafePath(i.Key)) select i.Value).FirstOrDefault();
				 }
			}

			if (id != null)
			{
				var lastWritten = new DateTime(_timestamp, DateTimeKind.Local);
				// Check the modified date of the file against the time when we
				// started or ended ignoring events for that file.  In the case that
				// it has not been changed since we started ignoring events, the
				// end time will not have been set yet (value will be memory zero
				if (((_timestamp != 0) && (_timestamp < id.EndTime.Ticks)) || id.EndTime == DateTime.MinValue)
					return true;
			}

			// If we're ignoring the file, we shouldn't trigger an event for
			return false;
		}

		/// <summary>
		/// When OnFilesChanged is null, ProcessEvents returns before filling the lists, so they are
		/// empty and Throw is not reached.
		/// </summary>
		private void DispatchEvents(List<string> _changedEvents, List<string> _deletedEvents)
		{
			if (_changedEvents.Count > 0 || _deletedEvents.Count > 0)
				OnFilesChanged.Throw(_changedEvents, _deletedEvents);
		}

		/// <summary>
		/// Calls Tick on every live watcher under the m_watchers lock; entries whose watcher is
		/// null are skipped.
		/// </summary>
		private void TickWatchers()
		{
			lock (m_watchers)
			{
				foreach (var kvp in m_watchers)
				{
					var winfo = kvp.Value;
					var watcher = winfo.Watcher;
					if (watcher != null)
						watcher.Tick();
				}
			}
		}

		/// <summary>
		/// Records the latest scan start per watcher, overwriting any earlier one.
		/// </summary>
		private void WatcherScanStarted(object _sender, EventArgs _args)
		{
			IFolderWatcher watcher = _sender as IFolderWatcher;
			lock (FullScanStartTimes)
			{
				FullScanStartTimes[watcher] = DateTime.Now;
			}
		}
		/// <summary>
		/// Adds the watcher at most once until ProcessScansCompleted clears the list.
		/// </summary>
		private void WatcherScanComplete(object _sender, EventArgs _args)
		{
			IFolderWatcher watcher = _sender as IFolderWatcher;
			lock (FullScansCompleted)
			{
				if(!FullScansCompleted.Contains(watcher))
					FullScansCompleted.Add(watcher);
			}
		}
		/// <summary>
		/// For each watcher that finished a scan, takes that watcher's recorded start time, or
		/// MinValue if there is none, then runs the cleanup over all three ignore dictionaries. The
		/// lambda captures scanStartTime by reference, so each call sees the value set just before
		/// it. Inside, it collects keys of closed windows that ended by the scan start and lie
		/// under the watcher's path.
		/// </summary>
		private void ProcessScansCompleted()
		{
			DateTime scanStartTime = DateTime.MinValue;
			// A zero buffer means every closed window counts as elapsed here, unlike the 15-minute
			// buffer in ProcessElapsedIgnores.
			TimeSpan timeBuffer = TimeSpan.FromMilliseconds(0);
			Action<IFolderWatcher, Dictionary<string, IgnoreFileData>> processIgnoreCleanup = (_watcher, _ignores) =>
			{
				lock (_ignores)
				{
					var toRemove = new HashSet<string>();
					foreach (var item in ElapsedIgnores(_ignores, timeBuffer))
					{
						// remove it if it has ended before the scan started, well it may not always get to us from the native API
						if (item.Value.EndTime <= scanStartTime)
						{
							toRemove.Add(item.Key);
						}
					}

					var removeKeys = new List<string>();

					foreach (var ddd in _ignores)
					{
						if (ddd.Key.StartsWith(_watcher.Path, StringComparison.InvariantCulture) && toRemove.Contains(ddd.Key))
						{
							removeKeys.Add(ddd.Key);
						}
					}
				}
			};

			var start = new Dictionary<IFolderWatcher, DateTime>();
			lock (FullScanStartTimes)
			{
				// Start times are copied so FullScanStartTimes is not locked while the completed
				// list and the ignore dictionaries are.
				start = FullScanStartTimes.ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
			}

			lock (FullScansCompleted)
			{
				// remove ignores that have ended
				foreach (var watcher in FullScansCompleted)
				{
					if (start.ContainsKey(watcher))
					{
						scanStartTime = start[watcher];
					}
					else
					{
						scanStartTime = DateTime.MinValue;
					}
					processIgnoreCleanup(watcher, m_ignoreChangedDetails);
					processIgnoreCleanup(watcher, m_ignoreDeletedDetails);
					processIgnoreCleanup(watcher, m_ignoreDirectoryDeletedDetails);
				}

				FullScansCompleted.Clear();
			}
		}

		/// <summary>
		/// For each lost entry whose last attempt is more than DirectoryReconnectAttemptSecs old,
		/// calls CreateWatcher. Success raises OnDirectoryReconnected with how long the directory
		/// was lost. Failure raises OnDirectoryLost once, after the loss passes
		/// DirectoryLostTimeoutSecs.
		/// </summary>
		private void ProcessWatchers()
		{
			DateTime now = DateTime.Now;

			lock (m_watchers)
			{
				foreach (var kvp in m_watchers)
				{
					WatcherInfo info = kvp.Value;
					TimeSpan lastCheck = now - info.Checked;

					if (info.Watcher == null && lastCheck.TotalSeconds > DirectoryReconnectAttemptSecs)
					{
						// Capture the lost stamp since it gets cleared when we create the watcher
						TimeSpan lostTime = now - info.Lost;
						WatcherError error = info.Error;
						// CreateWatcher finds this entry and updates it in place, and the
						// m_watchers lock is re-entrant for this thread, so the dictionary is not
						// changed while it is being enumerated.
						if (CreateWatcher(kvp.Key) != null)
						{
							if (OnDirectoryReconnected != null)
								OnDirectoryReconnected.Throw(kvp.Key, lostTime, error);
						}

						// If we're not connected check for how long we've been unable to connect and broadcast a DirLost event if we're over the timeout
						else if (!info.LostEventTriggered && lostTime.TotalSeconds > DirectoryLostTimeoutSecs)
						{
							info.LostEventTriggered = true;
							if (OnDirectoryLost != null)
								OnDirectoryLost.Throw(kvp.Key, lostTime, error);
						}

						// Store this at the end, so the callbacks know how long this attempt/failure took
						info.Checked = now;
					}
				}
			}
		}

		/// <summary>
		/// Duplicate registrations are ignored. A directory that cannot be watched still gets an
		/// entry with a null watcher, so ProcessWatchers keeps retrying it and may later raise lost
		/// or reconnected events for it.
		/// </summary>
		public void RegisterMonitoredDirectory(string _path)
		{
			string path = FileSystem.PlatformSafePath(_path);
			lock (m_watchers)
			{
				// Only directories that we are not already monitoring
				if (!m_watchers.ContainsKey(path))
					CreateWatcher(path);
			}
		}

		/// <summary>
		/// Runs the action under the m_watchers lock only when the directory is registered and has
		/// a live watcher; otherwise it does nothing.
		/// </summary>
		private void UpdateWatcher(string _path, Action<IFolderWatcher> _activity)
		{
			string path = FileSystem.PlatformSafePath(_path);
			lock (m_watchers)
			{
				WatcherInfo info = null;
				if (m_watchers.TryGetValue(path, out info) && info.Watcher != null)
				{
					_activity(info.Watcher);
				}
			}
		}

		/// <summary>
		/// Failures are logged, not thrown, as with the other UpdateWatcher callers.
		/// </summary>
		public void SetMonitoredDirectoryActive(string _path, bool _active)
		{
			string path = FileSystem.PlatformSafePath(_path);
			// Set the file watching thread to sleep when it gets inactive, otherwise update the sleep time
			UpdateWatcher(path, _watcher =>
			{
				try
				{
					_watcher.EnableRaisingEvents = _active;
					Log.WriteLine(eLog.Verbose, "Setting FolderWatcher '{0}' to {1}", path, _active);
				}
				catch (Exception ex)
				{
					Log.WriteLine(eLog.Developer, "Unable to set FolderWatcher active state for path '{0}' to {1}", path, _active);
					Log.WriteLine(eLog.Developer, ex.ToString());
				}
			});
		}

		public void SuspendMonitoredDirectory(string _path, bool _block)
		{
			string path = FileSystem.PlatformSafePath(_path);
			UpdateWatcher(path, _watcher =>
			{
				try
				{
					_watcher.Suspend(_block);
					Log.WriteLine(eLog.Verbose, "Suspending FolderWatcher at path '{0}'", path);
				}
				catch (Exception ex)
				{
					Log.WriteLine(eLog.Developer, "Unable to suspend FolderWatcher at path '{0}'", path);
					Log.WriteLine(eLog.Developer, ex.ToString());
				}
			});
		}

		public void ResumeMonitoredDirectory(string _path)
		{
			string path = FileSystem.PlatformSafePath(_path);
			UpdateWatcher(path, _watcher =>
			{
				try
				{
					_watcher.Resume();
					Log.WriteLine(eLog.Verbose, "Resuming FolderWatcher at path '{0}'", path);
				}
				catch (Exception ex)
				{
					Log.WriteLine(eLog.Developer, "Unable to resume FolderWatcher at path '{0}'", path);
					Log.WriteLine(eLog.Developer, ex.ToString());
				}
			});
		}

		/// <summary>
		/// Terminates the watcher and removes the entry under the lock, then drops its scan
		/// bookkeeping and queues it for disposal on the next Tick or Shutdown. Events it already
		/// queued in m_writeList are still dispatched.
		/// </summary>
		public void UnregisterMonitoredDirectory(string _path)
		{
			string path = FileSystem.PlatformSafePath(_path);

			WatcherInfo info;
			IFolderWatcher watcher = null;
			lock (m_watchers)
			{
				if (m_watchers.TryGetValue(path, out info))
				{
					if (info.Watcher != null)
					{
						info.Watcher.Terminate();
						watcher = info.Watcher;
					}

					m_watchers.Remove(path);
				}
			}

			if (watcher != null)
			{
				// remove all subscriptions
				lock (FullScansCompleted)
				{
					if (FullScansCompleted.Contains(watcher))
					{
						FullScansCompleted.Remove(watcher);
					}
				}
				lock (FullScanStartTimes)
				{
					if (FullScanStartTimes.ContainsKey(watcher))
					{
						FullScanStartTimes.Remove(watcher);
					}
				}
				lock (Disposals)
				{
					Disposals.Add(watcher);
				}
			}
		}

		/// <summary>
		/// Opens a changed window starting now, but only for paths under a registered directory,
		/// tested as a string prefix. A repeat call while the entry exists keeps the original
		/// start. CompleteIgnoreFileChanged closes the window.
		/// </summary>
		public void IgnoreFileChanged(string _path)
		{
			string path = FileSystem.PlatformSafePath(_path);

			bool shouldIgnore = false;

			lock (m_watchers)
			{
				foreach (var kvp in m_watchers)
				{
					if (path.StartsWith(kvp.Key))
					{
						shouldIgnore = true;
						break;
					}
				}
			}

			if (shouldIgnore)
			{
				lock (m_ignoreChangedDetails)
				{
					if (!m_ignoreChangedDetails.ContainsKey(path))
						m_ignoreChangedDetails.Add(path, new IgnoreFileData { StartTime = DateTime.Now, EndTime = DateTime.MinValue });
				}
			}
		}

		/// <summary>
		/// Closes the window at the later of now and the file's last write time, so a write stamped
		/// slightly ahead of the clock is still covered. If the time cannot be read, now is used.
		/// It does nothing when no window is open.
		/// </summary>
		public void CompleteIgnoreFileChanged(string _path)
		{
			string path = FileSystem.PlatformSafePath(_path);
			lock (m_ignoreChangedDetails)
			{
				IgnoreFileData id = null;
				if (m_ignoreChangedDetails.TryGetValue(path, out id))
				{
					DateTime now = DateTime.Now;
					try
					{
						DateTime lastWritten = File.GetLastWriteTime(path);
						id.EndTime = lastWritten > now ? lastWritten : now;
					}
					catch (Exception)
					{
						id.EndTime = now;
					}
				}
			}
		}

		/// <summary>
		/// Opens changed windows for the path and for each ancestor, up to but not including the
		/// registered directory it falls under. Example: with a watcher on /w and a path of /w/a/b,
		/// entries for /w/a/b and /w/a are added.
		/// </summary>
		public void IgnoreDirectoryCreated(string _path)
		{
			string path = FileSystem.PlatformSafePath(_path);
			List<string> toAdd = new List<string>();
			lock (m_watchers)
			{
				foreach (var kvp in m_watchers)
				{
					if (path.StartsWith(kvp.Key))
					{
						string parent = path;
						while (!String.IsNullOrEmpty(parent) && FileSystem.PlatformSafePath(parent).StartsWith(kvp.Key) && FileSystem.PlatformSafePath(parent) != kvp.Key)
						{
							toAdd.Add(parent);
							parent = MacroPath.GetDirectoryName(parent);
						}
						break;
					}
				}
			}

			lock (m_ignoreChangedDetails)
			{
				foreach (var value in toAdd)
				{
					if (!m_ignoreChangedDetails.ContainsKey(value))
					{
						m_ignoreChangedDetails.Add(value, new IgnoreFileData { StartTime = DateTime.Now, EndTime = DateTime.MinValue });
					}
				}
			}
		}
		/// <summary>
		/// Walks upward from the path, closing each window at now, and stops at the first ancestor
		/// without an entry. For entries added by IgnoreDirectoryCreated, that is the registered
		/// directory.
		/// </summary>
		public void CompleteIgnoreDirectoryCreated(string _path)
		{
			string path = FileSystem.PlatformSafePath(_path);
			lock (m_ignoreChangedDetails)
			{
				IgnoreFileData id;
				while (!string.IsNullOrEmpty(path) && m_ignoreChangedDetails.TryGetValue(path, out id))
				{
					id.EndTime = DateTime.Now;
					path = MacroPath.GetDirectoryName(path);
				}
			}
		}

		/// <summary>
		/// Uses the same registered-directory test as IgnoreFileChanged. The window matches deleted
		/// paths exactly.
		/// </summary>
		public void IgnoreFileDeleted(string _path)
		{
			string path = FileSystem.PlatformSafePath(_path);
			bool shouldIgnore = false;

			lock (m_watchers)
			{
				foreach (var kvp in m_watchers)
				{
					if (path.StartsWith(kvp.Key))
					{
						shouldIgnore = true;
						break;
					}
				}
			}

			if (shouldIgnore)
			{
				lock (m_ignoreDeletedDetails)
				{
					if (!m_ignoreDeletedDetails.ContainsKey(path))
						m_ignoreDeletedDetails.Add(path, new IgnoreFileData { StartTime = DateTime.Now, EndTime = DateTime.MinValue });
				}
			}
		}

		/// <summary>
		/// Closes at now. Deletes whose timestamps fall before the ceiled end second are still
		/// ignored afterwards.
		/// </summary>
		public void CompleteIgnoreFileDeleted(string _path)
		{
			string path = FileSystem.PlatformSafePath(_path);
			lock (m_ignoreDeletedDetails)
			{
				IgnoreFileData id = null;
				if (m_ignoreDeletedDetails.TryGetValue(path, out id))
					id.EndTime = DateTime.Now;
			}
		}

		/// <summary>
		/// The window is keyed by the directory, and IgnorePathDeleted applies it to every deleted
		/// path that starts with it.
		/// </summary>
		public void IgnoreDirectoryDeleted(string _path)
		{
			string path = FileSystem.PlatformSafePath(_path);
			bool shouldIgnore = false;

			lock (m_watchers)
			{
				foreach (var kvp in m_watchers)
				{
					if (path.StartsWith(kvp.Key))
					{
						shouldIgnore = true;
						break;
					}
				}
			}

			if (shouldIgnore)
			{
				lock (m_ignoreDirectoryDeletedDetails)
				{
					if (!m_ignoreDirectoryDeletedDetails.ContainsKey(path))
						m_ignoreDirectoryDeletedDetails.Add(path, new IgnoreFileData { StartTime = DateTime.Now, EndTime = DateTime.MinValue });
				}
			}
		}

		public void CompleteIgnoreDirectoryDeleted(string _path)
		{
			string path = FileSystem.PlatformSafePath(_path);
			lock (m_ignoreDirectoryDeletedDetails)
			{
				IgnoreFileData id = null;
				if (m_ignoreDirectoryDeletedDetails.TryGetValue(path, out id))
					id.EndTime = DateTime.Now;
			}
		}

		/// <summary>
		/// The parent is looked up as given, without normalisation, so the native watcher is told
		/// only when it matches a key exactly. The ignore list is updated either way, and
		/// ProcessEvents applies it. Duplicates are logged and skipped.
		/// </summary>
		public void IgnoreSubDirectoryChanges(string _parentDirectory, string _subDirectory)
		{
			WatcherInfo watcherInfo = null;
			m_watchers.TryGetValue(_parentDirectory, out watcherInfo);

			String subDir = MacroPath.Combine(_parentDirectory, _subDirectory);
			if (!m_ignoredSubDirectories.Contains(subDir))
			{
				m_ignoredSubDirectories.Add(subDir);
				if (watcherInfo != null && watcherInfo.Watcher != null)
					watcherInfo.Watcher.IgnoreDirectory(subDir, false);
			}
			else
			{
				Log.WriteLine(eLog.Developer, "WARNING: FileWatcher already ignoring directory '" + subDir + "'");
			}
		}

		/// <summary>
		/// Reverses IgnoreSubDirectoryChanges with the same lookup rules, calling IgnoreDirectory
		/// with the flag set to true.
		/// </summary>
		public void CancelIgnoreSubDirectoryChanges(string _parentDirectory, string _subDirectory)
		{
			WatcherInfo watcherInfo = null;
			m_watchers.TryGetValue(_parentDirectory, out watcherInfo);

			String subDir = MacroPath.Combine(_parentDirectory, _subDirectory);
			if (m_ignoredSubDirectories.Contains(subDir))
			{
				m_ignoredSubDirectories.Remove(subDir);
				if (watcherInfo != null && watcherInfo.Watcher != null)
					watcherInfo.Watcher.IgnoreDirectory(subDir, true);
			}
			else
			{
				Log.WriteLine(eLog.Developer, "WARNING: FileWatcher is not ignoring directory '" + subDir + "'");
			}
		}

		/// <summary>
		/// Each name is macro-expanded and combined with the parent before it is stored, so
		/// CancelIgnoreFileChanges must be given the same parent and names to match.
		/// </summary>
		public void IgnoreFileChanges(string _parentDirectory, List<string> _files)
		{
			WatcherInfo watcherInfo = null;
			m_watchers.TryGetValue(_parentDirectory, out watcherInfo);
			foreach (string file in _files)
			{
				string expanded = MacroExpansion.Expand(file);
				String subFile = MacroPath.Combine(_parentDirectory, expanded);
				if (!m_ignoredFiles.Contains(subFile))
				{
					m_ignoredFiles.Add(subFile);
					if (watcherInfo != null && watcherInfo.Watcher != null)
						watcherInfo.Watcher.IgnoreFile(subFile, false);
				}
				else
				{
					Log.WriteLine(eLog.Developer, "WARNING: FileWatcher already ignoring file '" + subFile + "'");
				}
			}
		}

		public void CancelIgnoreFileChanges(string _parentDirectory, List<string> _files)
		{
			WatcherInfo watcherInfo = null;
			m_watchers.TryGetValue(_parentDirectory, out watcherInfo);
			foreach (string file in _files)
			{
				string expanded = MacroExpansion.Expand(file);
				String subFile = MacroPath.Combine(_parentDirectory, expanded);
				if (m_ignoredFiles.Contains(subFile))
				{
					m_ignoredFiles.Remove(subFile);
					if (watcherInfo != null && watcherInfo.Watcher != null)
						watcherInfo.Watcher.IgnoreFile(subFile, true);
				}
				else
				{
					Log.WriteLine(eLog.Developer, "WARNING: FileWatcher is not ignoring file '" + subFile + "'");
				}
			}
		}

		/// <summary>
		/// Builds a recursive watcher for all files with name, directory-name and last-write
		/// filters, and hooks every handler. Whether or not that succeeds, the directory gets or
		/// keeps an entry that records the outcome. Success clears Lost and Error. The first
		/// failure stamps Lost and sets DirectoryUnavailable, while later failures keep the
		/// original loss time and error, so the reported lost time keeps growing. Returns null on
		/// failure.
		/// </summary>
		private IFolderWatcher CreateWatcher(string _directory)
		{
			IFolderWatcher watcher = null;
			try
			{
				watcher = new FileSystemFolderWatcher();
				watcher.Initialise(_directory, "*.*", NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite, true);
				watcher.Created += FileWatcher_Created;
				watcher.Renamed += FileWatcher_Renamed;
				watcher.Changed += FileWatcher_Changed;
				watcher.Deleted += FileWatcher_Deleted;
				watcher.Error += FileWatcher_Error;
				watcher.OnScanStart += WatcherScanStarted;
				watcher.OnScanComplete += WatcherScanComplete;
				watcher.EnableRaisingEvents = true;
				Log.WriteLine(eLog.Verbose, "Creating FolderWatcher at '{0}'", _directory);
			}
			catch (Exception ex)
			{
				Log.WriteLine(eLog.Developer, "ERROR: Unable to create file watcher at '{0}'", _directory);
				Log.WriteLine(eLog.Developer, ex.ToString());
				watcher = null;
			}

			WatcherInfo info;
			lock (m_watchers)
			{
				if (!m_watchers.TryGetValue(_directory, out info))
				{
					info = new WatcherInfo(watcher);
					m_watchers[_directory] = info;
				}
			}

			// Update the watcher state
			info.Watcher = watcher;
			// Checked is stamped on every attempt, so ProcessWatchers waits another
			// DirectoryReconnectAttemptSecs before trying again.
			info.Checked = DateTime.Now;

			if (watcher != null)
			{
				info.Lost = DateTime.MinValue;
				info.Error = WatcherError.NoError;
			}
			else if (info.Error == WatcherError.NoError)
			{
				info.Lost = DateTime.Now;
				info.Error = WatcherError.DirectoryUnavailable;
			}

			// A watcher created while watching is suspended is suspended too and remembered, so
			// the resume in SetFileWatcherTickRate covers it.
			if (watcher != null && WatchingSuspended)
			{
				watcher.Suspend(true);
				SuspendedWatchers.Add(watcher);
			}


			return watcher;
		}

		/// <summary>
		/// The handlers only stamp m_lastchange and queue the event. Each new event pushes the
		/// dispatch back by FileEventsWaitMS.
		/// </summary>
		private void FileWatcher_Created(object _sender, FileSystemEventArgs _e)
		{
			lock (m_writeList)
			{
				m_lastchange = DateTime.Now;
				m_writeList.Add(new FileEvent(FileEventType.Created, _e.FullPath));
			}
		}

		private void FileWatcher_Changed(object _sender, FileSystemEventArgs _e)
		{
			lock (m_writeList)
			{
				m_lastchange = DateTime.Now;
				m_writeList.Add(new FileEvent(FileEventType.Changed, _e.FullPath));
			}
		}

		private void FileWatcher_Deleted(object _sender, FileSystemEventArgs _e)
		{
			// Only FileEventExArgs carries a deletion timestamp in ticks; other args give 0.
			long ticks = _e is FileEventExArgs ? ((FileEventExArgs)_e).Timestamp : 0;
			lock (m_writeList)
			{
				m_lastchange = DateTime.Now;
				m_writeList.Add(new FileEvent(FileEventType.Deleted, _e.FullPath, null, ticks));
			}
		}

		private void FileWatcher_Renamed(object _sender, RenamedEventArgs _e)
		{
			lock (m_writeList)
			{
				m_lastchange = DateTime.Now;
				m_writeList.Add(new FileEvent(FileEventType.Renamed, _e.FullPath, _e.OldFullPath));
			}
		}

		/// <summary>
		/// Disables the failing watcher and queues it for disposal. If it is still the current
		/// watcher for its path, the entry is marked lost with Checked at MinValue, so the next
		/// Tick retries it at once. A buffer overflow is recorded as BufferOverflow; anything else
		/// is recorded as DirectoryUnavailable.
		/// </summary>
		private void FileWatcher_Error(object _sender, ErrorEventArgs _e)
		{
			// Mark as dead
			IFolderWatcher watcher = _sender as IFolderWatcher;
			Log.WriteLine(eLog.Verbose, "error: {0} {1}", watcher.Path, _e.GetException().ToString());

			lock (Disposals)
			{
				watcher.EnableRaisingEvents = false;
				Disposals.Add(watcher);
			}

			lock (m_watchers)
			{
				// Update the watcher to null so we're not sending events down
				WatcherInfo info;
				// The identity check keeps an error from an already replaced watcher from clearing
				// its successor.
				if (m_watchers.TryGetValue(watcher.Path, out info) && info.Watcher == watcher)
				{
					info.Watcher = null;
					info.Lost = DateTime.Now;
					info.Checked = DateTime.MinValue;
					info.Error = _e.GetException() is InternalBufferOverflowException ? WatcherError.BufferOverflow : WatcherError.DirectoryUnavailable;
				}
			}
		}


		/// <summary>
		/// Called when a volume device has been added to the system. Any lost watcher whose path root is on one of
		/// the added drives gets its "Checked" time reset so that it is reconnected on the next tick.
		/// </summary>
		private void OnVolumeDeviceAdded(VolumeDeviceEventArgs _e)
		{
			lock (m_watchers)
			{
				foreach (var kvp in m_watchers)
				{
					WatcherInfo info = kvp.Value;
					if (info.Watcher == null)
					{
						// Only the first character of the upper-cased root is compared with the
						// drive letters; for example, "d:\" gives 'D'.
						string driveLetter = MacroPath.GetPathRoot(kvp.Key).ToUpper();
						if (!string.IsNullOrEmpty(driveLetter))
						{
							char id = driveLetter[0];
							foreach (char c in _e.Drives)
							{
								if (c == id)
								{
									info.Checked = DateTime.MinValue;
									break;
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Called when a volume device has been removed from the system. Any active watcher whose path root is on one of
		/// the removed drives is marked as lost and queued for disposal.
		/// </summary>
		private void OnVolumeDeviceRemoved(VolumeDeviceEventArgs _e)
		{
			List<IFolderWatcher> removedWatchers = new List<IFolderWatcher>();

			lock (m_watchers)
			{
				foreach (var kvp in m_watchers)
				{
					WatcherInfo info = kvp.Value;
					IFolderWatcher watcher = info.Watcher;
					if (watcher != null)
					{
						string driveLetter = MacroPath.GetPathRoot(kvp.Key).ToUpper();
						if (!string.IsNullOrEmpty(driveLetter))
						{
							char id = driveLetter[0];
							foreach (char c in _e.Drives)
							{
								if (c == id)
								{
									// Mark the watcher as dead immediately so we don't send any outstanding events to it.
									watcher.EnableRaisingEvents = false;
									removedWatchers.Add(watcher);

									// Mark it as no longer active in the watchers
									info.Watcher = null;
									info.Lost = DateTime.Now;
									info.Checked = DateTime.MinValue;
									info.Error = WatcherError.DirectoryUnavailable;
								}
							}
						}
					}
				}
			}

			// Queue the watchers for disposal
			lock (Disposals)
			{
				// Disposal itself is left to ProcessDisposals on the next Tick or Shutdown.
				Disposals.AddRange(removedWatchers);
			}
		}
	}
}
