/*
 * Turns file-system notifications for a directory tree into events raised on the thread that calls
 * Tick. Start creates a FileSystemWatcher whose handlers, running on the watcher's own threads,
 * only wrap each notification in a WatcherEvent and push it onto a locked queue. Tick later drains
 * that queue, merges a deletion directly followed by a creation into a modify or rename, drops
 * paths ending in ".new", and raises the public events. Subscribers should be attached before
 * Start, since the optional initial scan raises OnFileCreated straight away.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace SolbeTec.Resources
{
    public class FileWatcher
    {
        private string mWatchedPath = string.Empty;
        private FileSystemWatcher mFileWatcher;

        // Watcher sends events down these two channels, each frame we process them.
        private readonly Queue<WatcherEvent> WatcherEvents = new Queue<WatcherEvent>();
        /// <summary>
        /// Tick moves everything from WatcherEvents into this queue while holding that lock, then
        /// releases it before raising events, so the watcher threads wait only for the copy and
        /// never for subscriber code.
        /// </summary>
        private readonly Queue<WatcherEvent> TickEvents = new Queue<WatcherEvent>();

        public delegate void FileCreatedDelegate( string _path );
        public delegate void FileModifiedDelegate( string _path );
        public delegate void FileRenamedDelegate( string _from, string _to );
        public delegate void FileDeletedDelegate( string _path );
        public delegate void FileErrorDelagate( string _message );

        /// <summary>
        /// Raised from Tick on its caller's thread, except OnFileCreated, which the initial scan in
        /// Start also raises directly.
        /// </summary>
        public event FileCreatedDelegate OnFileCreated;
        public event FileModifiedDelegate OnFileModified;
        public event FileRenamedDelegate OnFileRenamed;
        public event FileDeletedDelegate OnFileDeleted;
        public event FileErrorDelagate OnFileError;

        /// <summary>
        /// When already running, the old watcher is stopped and disposed before a new one is made
        /// for _path. Events the old watcher queued but Tick has not yet processed stay queued and
        /// are delivered along with the new ones.
        /// </summary>
        public void Start( string _path, bool _initialScan = false )
        {
            mWatchedPath = _path;
            if( mFileWatcher != null )
            {
                Stop();
            }

            mFileWatcher = new FileSystemWatcher( mWatchedPath );

            // Each handler only copies the paths it needs into a WatcherEvent; the lock is needed
            // because FileSystemWatcher raises these on its own threads while Tick may be draining
            // the queue.
            mFileWatcher.Created += ( _o, _e ) =>
            {
                lock( WatcherEvents )
                {
                    WatcherEvents.Enqueue( new WatcherEvent( WatcherEvent.EventType.Created, new Dictionary<string, string>() { { "path", _e.FullPath } } ) );
                }
            };
            
            mFileWatcher.Changed += ( _o, _e ) =>
            {
                lock( WatcherEvents )
                {
                    WatcherEvents.Enqueue( new WatcherEvent( WatcherEvent.EventType.Modified, new Dictionary<string, string>() { { "path", _e.FullPath } } ) );
                }
            };
            
            mFileWatcher.Deleted += ( _o, _e ) =>
            {
                lock( WatcherEvents )
                {
                    WatcherEvents.Enqueue( new WatcherEvent( WatcherEvent.EventType.Deleted, new Dictionary<string, string>() { { "path", _e.FullPath } } ) );
                }
            };
            
            mFileWatcher.Renamed += ( _o, _e ) =>
            {
                lock( WatcherEvents )
                {
                    WatcherEvents.Enqueue( new WatcherEvent( WatcherEvent.EventType.Renamed, new Dictionary<string, string>() { { "from", _e.OldFullPath }, { "to", _e.FullPath } } ) );
                }
            };
            
            mFileWatcher.Error += ( _o, _e ) =>
            {
                lock( WatcherEvents )
                {
                    WatcherEvents.Enqueue( new WatcherEvent( WatcherEvent.EventType.Error, new Dictionary<string, string>() { { "message", _e.GetException().Message } } ) );
                }
            };

            // Handlers are attached before raising is enabled, so no notification arrives without
            // a handler; IncludeSubdirectories makes the whole tree below _path report.
            mFileWatcher.IncludeSubdirectories = true;
            mFileWatcher.EnableRaisingEvents = true;

            // The scan runs synchronously after watching has begun, so a file created meanwhile
            // can be reported both by the scan and by a later Tick.
            if( _initialScan )
            {
                DirectoryInfo dirInfo = new DirectoryInfo( mWatchedPath );
                DoDirectoryScan( dirInfo );
            }
        }

        /// <summary>
        /// Must be called repeatedly for watcher events to reach subscribers; nothing is delivered
        /// between calls.
        /// </summary>
        public void Tick()
        {
            // Move events to tick queue
            lock( WatcherEvents )
            {
                while( 0 < WatcherEvents.Count )
                {
                    TickEvents.Enqueue( WatcherEvents.Dequeue() );
                }
            }

            lock( TickEvents )
            {
                while( 0 < TickEvents.Count )
                {
                    WatcherEvent watcherEvent = TickEvents.Dequeue();
                    switch( watcherEvent.mType )
                    {
                        case WatcherEvent.EventType.Created:
                            {
                                // Paths ending in ".new" are suppressed for create, modify and
                                // plain delete, and a rename is dropped if either side ends in it.
                                if( false == watcherEvent.mData[ "path" ].EndsWith( ".new" ) )
                                {
                                    OnFileCreated?.Invoke( watcherEvent.mData[ "path" ] );
                                }
                                break;
                            }
                        case WatcherEvent.EventType.Modified:
                            {
                                if( false == watcherEvent.mData[ "path" ].EndsWith( ".new" ) )
                                {
                                    OnFileModified?.Invoke( watcherEvent.mData[ "path" ] );
                                }
                                break;
                            }
                        case WatcherEvent.EventType.Deleted:
                            {
                                // A deletion immediately followed in the queue by a creation is
                                // merged and the creation is consumed: deleting then creating
                                // "a.txt" raises OnFileModified("a.txt"), while deleting "a.txt"
                                // then creating "b.txt" raises OnFileRenamed("a.txt", "b.txt").
                                // Both must be in this Tick's batch, and only the very next event
                                // is checked.
                                if( 0 < TickEvents.Count && WatcherEvent.EventType.Created == TickEvents.Peek().mType )
                                {
                                    WatcherEvent nextEvent = TickEvents.Dequeue();

                                    if( watcherEvent.mData[ "path" ] == nextEvent.mData[ "path" ] )
                                    {
                                        OnFileModified?.Invoke( watcherEvent.mData[ "path" ] );
                                    }
                                    else
                                    {
                                        OnFileRenamed?.Invoke( watcherEvent.mData[ "path" ], nextEvent.mData[ "path" ] );
                                    }
                                }
                                else
                                {
                                    if( false == watcherEvent.mData[ "path" ].EndsWith( ".new" ) )
                                    {
                                        OnFileDeleted?.Invoke( watcherEvent.mData[ "path" ] );
                                    }
                                }
                                break;
                            }
                        case WatcherEvent.EventType.Renamed:
                            {
                                if( false == watcherEvent.mData[ "from" ].EndsWith( ".new" ) && false == watcherEvent.mData[ "to" ].EndsWith( ".new" ) )
                                {
                                    OnFileRenamed?.Invoke( watcherEvent.mData[ "from" ], watcherEvent.mData[ "to" ] );
                                }
                                break;
                            }
                        case WatcherEvent.EventType.Error:
                            {
                                OnFileError?.Invoke( watcherEvent.mData[ "message" ] );
                                break;
                            }
                    }
                }
            }
        }

        /// <summary>
        /// Does nothing when no watcher exists. The queues are not cleared, so a later Tick still
        /// delivers events already queued.
        /// </summary>
        public void Stop()
        {
            if( mFileWatcher != null )
            {
                mFileWatcher.EnableRaisingEvents = false;
                mFileWatcher.Dispose();
                mFileWatcher = null;
            }
        }

        /// <summary>
        /// Depth-first: subdirectories are scanned before the files of _dir, so files in the
        /// deepest folders are reported first. Directories are still walked when nobody subscribes
        /// to OnFileCreated, but files are listed only when someone does.
        /// </summary>
        private void DoDirectoryScan( DirectoryInfo _dir )
        {
            DirectoryInfo[] subDirs = _dir.GetDirectories();
            foreach( DirectoryInfo subDir in subDirs )
            {
                DoDirectoryScan( subDir );
            }

            if( OnFileCreated != null )
            {
                FileInfo[] fileInfos = _dir.GetFiles();
                foreach( FileInfo fileInfo in fileInfos )
                {
                    OnFileCreated( fileInfo.FullName );
                }
            }
        }

        /// <summary>
        /// A queued notification: its kind plus string data keyed "path", "from" and "to", or
        /// "message" depending on the kind, which Tick reads back by the same keys.
        /// </summary>
        private class WatcherEvent
        {
            public enum EventType
            {
                Created,
                Modified,
                Renamed,
                Deleted,
                Error
            }

            public EventType mType;
            public Dictionary<string, string> mData;

            public WatcherEvent( EventType _type, Dictionary<string, string> _data)
            {
                mType = _type;
                mData = _data;
            }
        };
    }
}
