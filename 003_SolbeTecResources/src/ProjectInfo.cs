/*
 * Holds process-wide project state: the set of loaded GMProject instances, the Current one, the
 * load-mode flags and the default script type. LoadProjectOnTask runs loads on the thread pool but
 * lets only one proceed at a time, using s_countOfLoadsInProgress and LoadingQueue. That counter
 * also drives IsLoading, which ProjectFileWatcher reads to defer resource registration. After a
 * successful load with _setActive, SetProjectActive makes the project current and, after a save,
 * enables and starts its file watcher. The PauseFileWatcher helpers switch the current project's
 * watcher off and back on around other work.
 */
using System.Collections.Concurrent;
using SolbeTec.Resources.Collections;
using SolbeTec.Resources.Prefabs;
using SolbeTec.Resources.YYPSerialiser;

namespace SolbeTec.Resources;

/// <summary>
///     The main class which stores everything related to a project
/// </summary>
public static class ProjectInfo
{
    private static ConcurrentHashSet<GMProject> Projects { get; } = new();

    public static GMProject Current = null;

    public static PrefabCentralPaths PrefabCentralPaths;

    /// <summary>
    ///     A static source for random numbers across saving/loading etc
    /// </summary>
    public static readonly Random RandomNumber = new( Guid.NewGuid().GetHashCode() );

    /// <summary>
    /// When no project is current, falls back to a project in the set that is not a prefab project,
    /// whichever the set's dictionary yields first, or null when there is none.
    /// </summary>
    public static GMProject UserProject => Current ?? Projects._dict.FirstOrDefault( x => !x.Key.IsPrefabProject() ).Key;

    /// <summary>A resource of the current project by name and path (null when there is no current project).</summary>
    public static ResourceBase FindResource( string _name, string _path ) => Current?.FindResource( _name, _path );

    public static bool SerialiserDeveloperLeniencyMode = false;

    public static bool IsIDE = false;

    /// <summary>
    /// True while any load is counted as running, including during the _onSuccess callback, since
    /// the count drops only after it. It is also briefly true while a second caller is enqueueing
    /// itself.
    /// </summary>
    public static bool IsLoading => Volatile.Read(ref s_countOfLoadsInProgress) > 0;

    /// <summary>
    ///     Is the user converting a project
    /// </summary>
    public static bool Converting = false;

    /// <summary>
    ///     Is this process also exporting a project
    /// </summary>
    public static bool Exporting = false;

    /// <summary>
    ///     Is this process loading a project for import (e.g. importing a zip)
    /// </summary>
    public static bool ImportLoad = false;

    /// <summary>
    ///     Is this process importing a zip
    /// </summary>
    public static bool Importing = false;

    /// <summary>
    ///     Add this project to the projects list if it isn't already in there
    /// </summary>
    /// <param name="_project"></param>
    public static void AddProject( GMProject _project )
    {
        // TryAdd ignores a project that is already present.
        Projects.TryAdd( _project );
    }

    /// <summary>
    ///     Set the project to the current one, but again, does nothing if project isn't already in the list
    /// </summary>
    /// <param name="_project"></param>
    public static void SetProjectAsCurrent( GMProject _project )
    {
        if ( Projects.Contains( _project ) )
        {
            Current = _project;
        }
    }

    /// <summary>
    /// Only removes the project from the set; Current and the project's watcher are left as they
    /// are.
    /// </summary>
    public static bool CloseProject( GMProject _project )
    {
        return Projects.TryRemove( _project );
    }

    /// <summary>
    /// Read by SetProjectActive when it turns on a newly active project's watcher; changing it
    /// later does not affect a watcher that is already running.
    /// </summary>
    public static bool EnableFileWatcher
    {
        get;
        set;
    } = true;

    /// <summary>
    /// Has no effect without a current project or its watcher. Otherwise it toggles
    /// Watcher.Enabled, which stops watching on pause and restarts it on resume.
    /// </summary>
    public static void PauseFileWatcher( bool _paused )
    {
        if ( Current != null && Current.Watcher != null )
        {
            Current.Watcher.Enabled = !_paused;
        }
    }

    public static void PauseFileWatcherAndDo( Action a )
    {
        // The watcher is paused only if it is on now, so a disabled watcher is not switched on
        // afterwards; the finally re-enables it even if the action throws.
        if( Current?.Watcher?.Enabled == true )
        {
            try
            {
                PauseFileWatcher( true );
                a();
            }
            finally
            {
                PauseFileWatcher( false );
            }
        }
        else
        {
            a();
        }
    }

    /// <summary>
    /// Returns at once. The task can complete before the project is loaded, because a load arriving
    /// during another is only queued, so completion is reported through the callbacks.
    /// </summary>
    public static Task LoadProjectOnTask( string _path, bool _setActive, SerialiserSettings serialiserSettings, bool readOnlyFileSystem,
      ResourceBase.OnLoadSuccess _onSuccess, ResourceBase.OnProgressBarUpdate _onUpdate,
      ResourceBase.OnLoadFailed _onFailed )
    {
        return Task.Run( () => LoadProjectInternal(_path, _setActive, serialiserSettings, readOnlyFileSystem, _onSuccess, _onUpdate, _onFailed ) );
    }
    
    /// <summary>
    /// Holds the arguments of one LoadProjectInternal call until the running load's callback
    /// replays it.
    /// </summary>
    private class QueuedProject 
    {
        public QueuedProject(string _path, bool _setActive, SerialiserSettings _serialiserSettings, bool _readOnlyFileSystem,
            ResourceBase.OnLoadSuccess _onSuccess, ResourceBase.OnProgressBarUpdate _onUpdate, ResourceBase.OnLoadFailed _onFailed )
        {
            path = _path;
            setActive = _setActive;
            serialiserSettings = _serialiserSettings;
            readOnlyFileSystem = _readOnlyFileSystem;
            onSuccess = _onSuccess;
            onUpdate = _onUpdate;
            onFailed = _onFailed;
        }
        
        public readonly string path;
        public readonly bool setActive;
        public readonly SerialiserSettings serialiserSettings;
        public readonly bool readOnlyFileSystem;
        public readonly ResourceBase.OnLoadSuccess onSuccess;
        public readonly ResourceBase.OnProgressBarUpdate onUpdate;
        public readonly ResourceBase.OnLoadFailed onFailed;
    }

    private static ConcurrentQueue<QueuedProject> LoadingQueue = new();
    /// <summary>
    /// Number of loads counted as running. The caller whose Increment returned 1 keeps its count
    /// until its success or failure callback.
    /// </summary>
    private static int s_countOfLoadsInProgress = 0;
    
    private static void LoadProjectInternal( string _path, bool _setActive, SerialiserSettings serialiserSettings, bool readOnlyFileSystem,
      ResourceBase.OnLoadSuccess _onSuccess, ResourceBase.OnProgressBarUpdate _onUpdate,
      ResourceBase.OnLoadFailed _onFailed )
    {
        // For example, load A is running with the count at 1. B increments it to 2, queues itself,
        // decrements to 1 and returns. A's callback later decrements to 0 and dequeues B, which
        // increments to 1 and runs.
        if( Interlocked.Increment(ref s_countOfLoadsInProgress) > 1 )
        {
            LoadingQueue.Enqueue( new QueuedProject( _path, _setActive, serialiserSettings, readOnlyFileSystem, _onSuccess, _onUpdate, _onFailed ) );
            Interlocked.Decrement(ref s_countOfLoadsInProgress);
            // If the running load finished before the enqueue above, nothing else drains the queue.
            if( Volatile.Read(ref s_countOfLoadsInProgress) == 0 && LoadingQueue.TryDequeue( out QueuedProject queuedProject ) )
            {
                LoadProjectInternal( queuedProject.path, queuedProject.setActive, queuedProject.serialiserSettings, queuedProject.readOnlyFileSystem, queuedProject.onSuccess, queuedProject.onUpdate, queuedProject.onFailed );
            }
            return;
        }
        
        System.Diagnostics.Trace.WriteLine( $"==== LOAD PROJECT: {_path}   Set active: {_setActive}" );

        // Wall-clock start time, so logElapsedTime can report the milliseconds since this load
        // began.
        DateTime startTime = DateTime.Now;
        void logElapsedTime( string messageTitle )
        {
            DateTime timeNow = DateTime.Now;
            Console.WriteLine( $"+++ {messageTitle}: {timeNow.Subtract(startTime).TotalMilliseconds}ms" );    
        }
        
        // Progress is reported as 0.25 before loading, then 0.7, 0.9 and 1.0 on success, or
        // straight to 1.0 on failure.
        _onUpdate?.Invoke( 0.25f );

        Service.LoadNewProject( _path, PrefabCentralPaths, serialiserSettings, readOnlyFileSystem, loadedProjectInfo =>
                {
                    GMProject newProject = ( GMProject )loadedProjectInfo.LoadedObject;

                    logElapsedTime( "GMSC serialisation:  SUCCESSFUL LOAD AND LINK TIME" );

                    _onUpdate?.Invoke( 0.7f );

                    _onUpdate?.Invoke( 0.9f );

                    _onSuccess?.Invoke( new ResourceBaseLoadSuccess( newProject, loadedProjectInfo.WasVersionChanged ) );
                    _onUpdate?.Invoke( 1.0f );
                    
                    // The count drops after _onSuccess and before SetProjectActive, so AddResource
                    // calls made inside _onSuccess still go to PendingResources, which the watcher
                    // start flushes.
                    Interlocked.Decrement(ref s_countOfLoadsInProgress);
                    
                    if( _setActive )
                    {
                        SetProjectActive(newProject, readOnlyFileSystem);
                    }
                    
                    // The next queued load runs on whatever thread invoked this callback, by
                    // calling back into this method.
                    if( LoadingQueue.TryDequeue( out QueuedProject nextProject ) )
                    {
                        LoadProjectInternal( nextProject.path, nextProject.setActive, nextProject.serialiserSettings, nextProject.readOnlyFileSystem, nextProject.onSuccess, nextProject.onUpdate, nextProject.onFailed );
                    }
                },
                failure =>
                {
                    // Unlike the success path, the count drops before _onFailed is invoked, so
                    // IsLoading can already be false inside that callback.
                    Exception exception = failure.Exception;
                    Console.WriteLine( exception.Message );
                    Interlocked.Decrement(ref s_countOfLoadsInProgress);
                    _onUpdate?.Invoke( 1.0f );
                    _onFailed?.Invoke( new ResourceBaseLoadFailed( _path, exception ) );

                    if( LoadingQueue.TryDequeue( out QueuedProject nextProject ) )
                    {
                        LoadProjectInternal( nextProject.path, nextProject.setActive, nextProject.serialiserSettings, nextProject.readOnlyFileSystem, nextProject.onSuccess, nextProject.onUpdate, nextProject.onFailed );
                    }
                } );
    }

    /// <summary>
    /// The project becomes current immediately. The watcher start happens only inside the save
    /// callback, whatever its success value, and never on a read-only file system.
    /// </summary>
    public static void SetProjectActive( GMProject newProject, bool readOnlyFileSystem )
    {
        Current = newProject;
    
        if( !readOnlyFileSystem )
        {
            // Request an immediate save.. (some things may have been tidied up, like prefab overrides)
            FileIO.RequestProjectSave( ( _success, _serialiseException ) =>
                                       {
                                           // reinitialise the file watcher
                                           newProject.Watcher.Enabled = EnableFileWatcher;
                                           // Enabled is set first because StartWatching returns
                                           // early while disabled. If that assignment already
                                           // started the watch through the setter, the call below
                                           // returns early because ProjectPath is set.
                                           var projectPath = newProject.pathToProjectFolder;
                                           newProject.Watcher.StartWatching( newProject, projectPath );
                                           newProject.Watcher.ProcessPendingResources();
                                       } );    
        }
    }

    /// <summary>
    ///     Type of Script to create when a new one is created.
    /// </summary>
    private static eDefaultScriptType mNewScriptType = eDefaultScriptType.GML;

    public static eDefaultScriptType NewScriptType
    {
        // The current project's own default wins unless it is None; otherwise the process-wide
        // value is used, which is GML until set.
        get => Current is { defaultScriptType: not eDefaultScriptType.None } ? Current.defaultScriptType : mNewScriptType;
        set
        {
            // Refusing None means mNewScriptType can never become None, so the fallback always
            // names a real type.
            if ( value != eDefaultScriptType.None )
            {
                mNewScriptType = value;
            }
        }
    }

    /// <summary>
    ///     Convenience Property to figure out if we're in DnD mode or not.
    /// </summary>
    public static bool isDnD => NewScriptType == eDefaultScriptType.GMLVisual;

    /// <summary>
    /// LoadProjectInternal passes the value set here to Service.LoadNewProject, so it stays null
    /// until this runs.
    /// </summary>
    public static void Init( string environmentPackagesFolderPath )
    {
        PrefabCentralPaths = new PrefabCentralPaths( environmentPackagesFolderPath );
    }
}
