/*
 * Carries the usual file-system change details plus a long timestamp the caller supplies, fixed
 * once at construction.
 */
using System.IO;

namespace SolbeTec.Core.Utils.FileAPI {
	class FileEventExArgs : FileSystemEventArgs {
		public FileEventExArgs(WatcherChangeTypes changeType, string directory, string name, long _timestamp) : base(changeType, directory, name) {
			Timestamp = _timestamp;
		}
		public long Timestamp {
			get;
			private set;
		}
	}
}
