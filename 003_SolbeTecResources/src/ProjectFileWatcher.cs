/*
 * Turns file-system events under a project folder into change flags on the project's resources.
 * Each watched resource is registered by its reference folder path in ResourceFolders.
 * ResourceFileUpdated and ResourceFileDeleted map an event path to that folder and buffer the file
 * in UpdatedRefs or DeletedRefs, and Tick later copies those buffers onto the resources as
 * modifiedFiles plus needsRefresh or hasDisappearedFromDisk. Resources can be ignored; an unignore
 * waits out a timer tolerance and then one more Tick before events count again. Registrations made
 * while a project load is running wait in PendingResources until ProcessPendingResources runs.
 */
using System.Diagnostics.CodeAnalysis;
using System.Timers;
using Timer = System.Timers.Timer;

namespace SolbeTec.Resources;

/// <summary>
///     This utility class exists to watch a project for updated resources, and to let us know.
/// </summary>
public class ProjectFileWatcher
{
    /// <summary>
    ///     The time in ms for which we will ignore a resource after a user has requested a reload of it from disk
    /// </summary>
    public int IgnoreToleranceMs = 2000;

    /// <summary>
    ///     Folders which map to resources
    /// </summary>
    private readonly Dictionary<string, ResourceBase>
        ResourceFolders = new( StringComparer.OrdinalIgnoreCase );

    /// <summary>
    /// Resources handed to AddResource while ProjectInfo.IsLoading is true. They get folder entries
    /// only when ProcessPendingResources runs, which the Enabled setter and
    /// ProjectInfo.SetProjectActive call after starting the watch.
    /// </summary>
    private readonly List<ResourceBase> PendingResources = new();

    /// <summary>
    ///     Resources with updated files
    /// </summary>
    private readonly Dictionary<ResourceBase, List<string>> UpdatedRefs = new();

    /// <summary>
    ///     Resources with deleted files
    /// </summary>
    private readonly Dictionary<ResourceBase, List<string>> DeletedRefs = new();

    /// <summary>
    /// Resources whose file events the event handlers drop. Entries leave only through the Tick
    /// that drains ElapsedIgnoredResources, or through ClearAllIgnoredResources.
    /// </summary>
    private readonly List<ResourceBase> IgnoredResources = new();

    /// <summary>
    /// One running tolerance timer per resource being unignored. The timer's Elapsed handler
    /// removes its own entry through RemovePendingUnignore, and IgnoreResource and UnignoreResource
    /// reassign Interval to push the deadline back.
    /// </summary>
    private readonly Dictionary<ResourceBase, Timer> PendingUnignore = new();

    /// <summary>
    /// Resources whose tolerance timer has fired and that are waiting for the next Tick to take
    /// them out of IgnoredResources. This list is filled from timer threads, so every access to it
    /// is under its lock.
    /// </summary>
    private readonly List<ResourceBase> ElapsedIgnoredResources = new();

    private readonly FileWatcher watcher = new();

    /// <summary>
    /// Set by StartWatching and cleared by StopWatching; StartWatching returns early while it is
    /// non-null. Event paths are made project-relative by removing this string.
    /// </summary>
    private string ProjectPath;
    /// <summary>
    /// Not cleared by StopWatching, so turning Enabled back on can restart the watch on the same
    /// project.
    /// </summary>
    private GMProject Project;
    /// <summary>
    /// Gates the extra ignore and unignore debug messages.
    /// </summary>
    private readonly bool ExtraDebug;

    private bool m_bEnabled;

    [ExcludeFromCodeCoverage]
    public List<string> GetWatchedPaths()
    {
        // The keys are copied under the lock, so later adds and removes don't change the caller's
        // list.
        lock ( ResourceFolders )
        {
            return ResourceFolders.Keys.ToList();
        }
    }
    
    [ExcludeFromCodeCoverage]
    public List<ResourceBase> GetIgnoredResources()
    {
        lock ( IgnoredResources )
        {
            return IgnoredResources;
        }
    }

    public bool IsResourceBeingIgnored( ResourceBase _res )
    {
        lock( IgnoredResources )
        {
            return IgnoredResources.Contains( _res );
        }
    }
    
    /// <summary>
    /// Only a real change of value does anything. Turning it on restarts the watch on the project
    /// last passed to StartWatching, taking the folder from its .yyp path, and then flushes pending
    /// registrations; before any StartWatching, Project is null, so only the flag is set. Turning
    /// it off unhooks the handlers and clears the folder map, but keeps Project and all ignore
    /// state.
    /// </summary>
    public bool Enabled
    {
        get => m_bEnabled;
        set
        {
            if ( value != m_bEnabled )
            {
                m_bEnabled = value;
                if ( m_bEnabled )
                {
                    if ( Project != null )
                    {
                        var projectPath = FileIO.FolderName( Project.pathToYYP );
                        StartWatching( Project, projectPath );
                        ProcessPendingResources();
                    }
                }
                else
                {
                    StopWatching();
                }
            }
        }
    }
    
    /// <summary>
    /// Sets the static handler shared by every watcher instance; OnDataFileError does nothing until
    /// this has run.
    /// </summary>
    public static void Initialise( ILostFilesHandler _lostFilesHandler )
    {
        lostFilesHandler = _lostFilesHandler;
    }

    /// <summary>
    /// Both guards must pass: not already watching, and Enabled true. The method rebuilds the
    /// folder map from the project, each of its resources and each options entry, then subscribes
    /// the handlers and starts the underlying FileWatcher. If ProjectInfo.IsLoading is true at this
    /// point, these registrations go to PendingResources instead, so ProcessPendingResources has to
    /// follow.
    /// </summary>
    public void StartWatching( GMProject _project, string _path )
    {
        if ( ProjectPath != null )
        {
            return;
        }

        if ( !Enabled )
        {
            return;
        }

        Console.WriteLine( "ProjectFileWatcher:StartWatching:" + _path );

        ProjectPath = _path;
        Project = _project;

        lock ( ResourceFolders )
        {
            ResourceFolders.Clear();
        }

        lock ( UpdatedRefs )
        {
            UpdatedRefs.Clear();
        }

        lock ( DeletedRefs )
        {
            DeletedRefs.Clear();
        }

        // Registering the project itself gives it a folder entry like any other resource, which is
        // what lets Tick find it in UpdatedRefs.
        AddResource( Project );

        var resources = _project.GetProjectResources(_res => _res, true);
        foreach ( var res in resources )
        {
            AddResource( res );
        }

        // Add the project options
        foreach ( var opt in _project.Options )
        {
            AddResource( opt );
        }

        // Handlers are attached on each start and detached in StopWatching, so a start followed by
        // a stop leaves no duplicate subscriptions.
        watcher.OnFileModified += ResourceFileUpdated;
        watcher.OnFileDeleted += ResourceFileDeleted;
        watcher.OnFileError += OnDataFileError;
        watcher.Start( _path );
    }

    /// <summary>
    /// Unlike StartWatching it has no guard, so a second call repeats the unsubscribe and the
    /// clears. Ignore lists and pending timers survive a stop.
    /// </summary>
    public void StopWatching()
    {
        Console.WriteLine( "ProjectFileWatcher:StopWatching:" + ProjectPath );

        watcher.OnFileModified -= ResourceFileUpdated;
        watcher.OnFileDeleted -= ResourceFileDeleted;
        watcher.OnFileError -= OnDataFileError;
        watcher.Stop();

        ProjectPath = null;

        lock ( ResourceFolders )
        {
            ResourceFolders.Clear();
        }

        lock ( UpdatedRefs )
        {
            UpdatedRefs.Clear();
        }

        lock ( DeletedRefs )
        {
            DeletedRefs.Clear();
        }
    }

    /// <summary>
    /// The folder entry is removed only if it still maps to this very object, so deleting a stale
    /// resource does not drop a newer one registered at the same path. PendingResources is not
    /// touched.
    /// </summary>
    public void DeleteResource( ResourceBase _res )
    {
        var refPath = FileIO.ResourceReferencePath( _res.GetDirectory() );
        ResourceBase r = null;

        lock ( ResourceFolders )
        {
            if ( ResourceFolders.TryGetValue( refPath, out r ) && r == _res )
            {
                ResourceFolders.Remove( refPath );
            }
        }
    }

    /// <summary>
    /// While any project load is running, resources are only queued and nulls are skipped.
    /// Otherwise the first resource registered for a folder path keeps it and later ones are
    /// ignored; keys compare case-insensitively, so paths that differ only in case collide.
    /// </summary>
    public void AddResource( ResourceBase _res )
    {
        if ( ProjectInfo.IsLoading )
        {
            lock ( PendingResources )
            {
                if ( _res != null )
                {
                    PendingResources.Add( _res );
                }
            }
        }
        else
        {
            var refPath = FileIO.ResourceReferencePath( _res.GetDirectory() );

            lock ( ResourceFolders )
            {
                if ( !ResourceFolders.ContainsKey( refPath ) )
                {
                    ResourceFolders.Add( refPath, _res );
                }
            }
        }
    }

    /// <summary>
    ///     Tell this watcher to ignore any changes that may arise from the specified resource
    /// </summary>
    /// <param name="_res"></param>
    public void IgnoreResource( IdReference _id ) => IgnoreResource( _id?.resource );
    public void UnignoreResource( IdReference _id ) => UnignoreResource( _id?.resource );
    /// <summary>
    /// An unignore that was already requested is not cancelled: a running timer is only restarted
    /// and still fires afterwards. The resource therefore leaves the list IgnoreToleranceMs after
    /// the last Ignore or Unignore call, plus one Tick.
    /// </summary>
    public void IgnoreResource( ResourceBase _res )
    {
        lock ( IgnoredResources )
        {
            if ( !IgnoredResources.Contains( _res ) )
            {
                if ( ExtraDebug )
                {
                    MessageIO.ShowDebugInfo( "FileWatcher: Ignoring Resource '" + _res.name + "'" );
                }
                IgnoredResources.Add( _res );
            }
            else
            {
                // If a resource is requested to be ignored while being tidied up after an Unignore,
                // remove it from the elapsed list so it stays being ignored
                lock ( ElapsedIgnoredResources )
                {
                    ElapsedIgnoredResources.Remove( _res );
                }
            }
        }

        // If a resource is requested to be ignored during a tolerance period,
        // extend the tolerance time
        lock ( PendingUnignore )
        {
            if ( PendingUnignore.ContainsKey( _res ) )
            {
                // Assigning Interval on a running System.Timers.Timer restarts its count. With the
                // 2000 ms default, a call made 1500 ms after the Unignore moves the fire time to
                // 3500 ms.
                PendingUnignore[_res].Interval = IgnoreToleranceMs;
            }
        }
    }

    /// <summary>
    ///     Tell the watcher to unignore a resource (after a tolerance period)
    /// </summary>
    /// <param name="_res"></param>
    public void UnignoreResource( ResourceBase _res )
    {
        lock ( PendingUnignore )
        {
            if ( !PendingUnignore.ContainsKey( _res ) )
            {
                // IgnoreToleranceMs is read when the timer is created, so changing the field
                // affects only new timers and later Interval resets.
                var timer = new Timer( IgnoreToleranceMs );
                // Runs on a thread-pool thread because no SynchronizingObject is set, which is why
                // RemovePendingUnignore takes locks. Stopping and disposing here makes the timer
                // fire once, even though AutoReset defaults to true.
                timer.Elapsed += delegate( object _sender, ElapsedEventArgs _e )
                {
                    var t = _sender as Timer;
                    RemovePendingUnignore( _res );
                    t.Stop();
                    t.Dispose();
                };
                timer.Start();
                PendingUnignore.Add( _res, timer );
            }
            else
            {
                PendingUnignore[_res].Interval = IgnoreToleranceMs;
            }
        }
    }
    
    /// <summary>
    /// Events for every resource count again straight away, without a tolerance period or a Tick.
    /// </summary>
    public void ClearAllIgnoredResources()
    {
        lock ( PendingUnignore )
        {
            PendingUnignore.Clear();
        }

        lock ( IgnoredResources )
        {
            IgnoredResources.Clear();
        }
    }

    private void RemovePendingUnignore( ResourceBase _res )
    {
        lock ( PendingUnignore )
        {
            PendingUnignore.Remove( _res );
        }

        if ( ExtraDebug )
        {
            MessageIO.ShowDebugInfo( "FileWatcher: Unignoring Resource '" + _res.name + "'" );
        }

        // Can't remove from IgnoredResources until a Tick boundary as file modification tend to get
        // triggered multiple times, so we mark it as pending removal when all of those have passed.
        // We then remove them on the next Tick.
        lock ( ElapsedIgnoredResources )
        {
            ElapsedIgnoredResources.Add( _res );
        }
    }

    /// <summary>
    /// Drops the event when disabled, while the project is saving, for anything under the datafiles
    /// folder, or when the file no longer exists. The path is made project-relative with forward
    /// slashes, and the resource is found by its first two segments: for example
    /// '&lt;ProjectPath&gt;/objects/obj_a/obj_a.yy' becomes 'objects/obj_a/obj_a.yy' and looks up
    /// the reference path of 'objects/obj_a'. A one-segment path falls back to its folder name.
    /// </summary>
    public void ResourceFileUpdated( string _file )
    {
        if ( !Enabled )
        {
            return;
        }

        if ( Project?.isSaving == true )
        {
            return;
        }

        if ( _file.StartsWith( Path.Combine( ProjectPath, "datafiles" ) ) )
        {
            return;
        }

        if ( !FileIO.CheckFileExists( _file ) )
        {
            return;
        }

        _file = _file.Replace( ProjectPath, "" );
        _file = _file.Replace( '\\', '/' );
        _file = _file.Trim( '/' );

        var pathParts = _file.Split( '/' );
        var folderPathToWatch = FileIO.ResourceReferencePath( FileIO.FolderName( _file ) );
        if ( 2 <= pathParts.Length )
        {
            folderPathToWatch = FileIO.ResourceReferencePath( FileIO.PathCombine(pathParts[0], pathParts[1] ));
        }

        // Locks nest as folders, then buffered refs, then the ignore list, the same order
        // ResourceFileDeleted uses.
        lock ( ResourceFolders )
        {
            if ( ResourceFolders.TryGetValue( folderPathToWatch, out var res ) )
            {
                lock ( UpdatedRefs )
                {
                    if ( !UpdatedRefs.TryGetValue( res, out var files ) )
                    {
                        files = new List<string>();
                    }

                    lock( IgnoredResources )
                    {
                        if( !IgnoredResources.Contains( res ) )
                        {
                            MessageIO.ShowDebugInfo( "FileWatcher: Modified '" + _file + "' as part of Resource '" + res.name + "'" );
                            files.Add( _file );
                        }
                    }
                    
                    // A new list is stored only if the file passed the ignore check, so an ignored
                    // resource never gains an empty entry that Tick would act on.
                    if ( 0 < files.Count )
                    {
                        UpdatedRefs[res] = files;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Same filtering and folder lookup as ResourceFileUpdated, minus the existence check, since
    /// the file is gone; matches land in DeletedRefs.
    /// </summary>
    public void ResourceFileDeleted( string _file )
    {
        if ( !Enabled )
        {
            return;
        }

        if ( Project?.isSaving == true )
        {
            return;
        }

        if ( _file.StartsWith( Path.Combine( ProjectPath, "datafiles" ) ) )
        {
            return;
        }

        _file = _file.Replace( ProjectPath, "" );
        _file = _file.Replace( '\\', '/' );
        _file = _file.Trim( '/' );

        var pathParts = _file.Split( '/' );
        var folderPathToWatch = FileIO.ResourceReferencePath( FileIO.FolderName( _file ) );
        if ( 2 <= pathParts.Length )
        {
            folderPathToWatch = FileIO.ResourceReferencePath( FileIO.PathCombine(pathParts[0], pathParts[1] ));
        }

        lock ( ResourceFolders )
        {
            if ( ResourceFolders.TryGetValue( folderPathToWatch, out var res ) )
            {
                lock ( DeletedRefs )
                {
                    if ( !DeletedRefs.TryGetValue( res, out var files ) )
                    {
                        files = new List<string>();
                    }

                    lock( IgnoredResources )
                    {
                        if( !IgnoredResources.Contains( res ) )
                        {
                            MessageIO.ShowDebugInfo( "FileWatcher: Deleted '" + _file + "' as part of Resource '" + res.name + "'" );
                            files.Add( _file );
                        }
                    }
                    
                    if ( 0 < files.Count )
                    {
                        DeletedRefs[res] = files;
                    }
                }
            }
        }
    }

    private static ILostFilesHandler lostFilesHandler;

    /// <summary>
    /// The watcher's message is discarded; the handler receives the project folder and a null
    /// second argument.
    /// </summary>
    private void OnDataFileError( string _message )
    {
        lostFilesHandler?.OnDataFileError( ProjectPath, null );
    }

    /// <summary>
    /// Registers queued resources with the same first-wins rule as AddResource, then empties the
    /// queue. It does not check IsLoading itself; ProjectInfo.SetProjectActive calls it after its
    /// save, once the load count has dropped.
    /// </summary>
    public void ProcessPendingResources()
    {
        foreach ( var res in PendingResources )
        {
            var refPath = FileIO.ResourceReferencePath( res.GetDirectory() );

            lock ( ResourceFolders )
            {
                if ( !ResourceFolders.ContainsKey( refPath ) )
                {
                    ResourceFolders.Add( refPath, res );
                }
            }
        }

        PendingResources.Clear();
    }

    /// <summary>
    ///     Tick this every update to make sure we are reporting right
    /// </summary>
    public void Tick()
    {
        // The underlying watcher is ticked before the enabled and saving checks. Each pass then
        // does three things in order: keeps only the current project's updates when it has any,
        // copies the buffered files onto each resource and sets its flag, and finally removes
        // elapsed resources from the ignore list.
        watcher.Tick();

        if ( !Enabled )
        {
            return;
        }

        if ( Project?.isSaving == true )
        {
            return;
        }

        lock ( UpdatedRefs )
        {
            var proj = ProjectInfo.Current;
            // When the project itself has changes, all other buffered changes are discarded. For
            // example, UpdatedRefs {project:[a], sprite:[b]} and DeletedRefs {room:[c]} become
            // {project:[a]} and {}.
            if ( proj != null && UpdatedRefs.ContainsKey( proj ) )
            {
                var files = UpdatedRefs[proj];
                UpdatedRefs.Clear();
                UpdatedRefs.Add( proj, files );
                lock ( DeletedRefs )
                {
                    DeletedRefs.Clear();
                }
            }
        }

        lock ( UpdatedRefs )
        {
            if ( 0 < UpdatedRefs.Count )
            {
                // Run through the list of changed files and add to the file list
                foreach ( var res in UpdatedRefs.ToList() )
                {
                    // Union keeps files recorded in earlier ticks and drops repeats, so [x.yy]
                    // merged with [x.yy, y.png] gives [x.yy, y.png]. The flags are only ever set
                    // here, never cleared.
                    res.Key.modifiedFiles = res.Key.modifiedFiles.Union( res.Value ).Distinct().ToList();
                    res.Key.needsRefresh = true;
                }

                UpdatedRefs.Clear();
            }
        }

        lock ( DeletedRefs )
        {
            if ( 0 < DeletedRefs.Count )
            {
                // Run through the list of changed files and add to the file list      
                foreach ( var res in DeletedRefs.ToList() )
                {
                    // Deleted files go into the same modifiedFiles list as updated ones; only the
                    // flag tells them apart.
                    res.Key.modifiedFiles = res.Key.modifiedFiles.Union( res.Value ).Distinct().ToList();
                    res.Key.hasDisappearedFromDisk = true;
                }

                DeletedRefs.Clear();
            }
        }

        // As file watch event processing can take a while, we mark resources to be unignored and
        // then remove them at the next Tick boundary so we arne't chasing down reinstanciated Resources in memory
        lock ( IgnoredResources )
        {
            lock ( ElapsedIgnoredResources )
            {
                // Both locks are held, ignored then elapsed, matching the order used in
                // IgnoreResource to keep the two lists consistent.
                foreach ( var res in ElapsedIgnoredResources )
                {
                    IgnoredResources.Remove( res );
                }

                ElapsedIgnoredResources.Clear();
            }
        }
    }
}
