/*
 * Tracks the source control state of project resources by mapping each resource's directory
 * reference path to its id and setting SCMState on that resource when status results arrive.
 * Registration begins once the project has finished loading: every project resource and the
 * project itself are added, later additions and property changes add or queue ids, and closing the
 * project empties both collections. Several IDE functions request a full refresh through
 * StatusAll. Results come back through StatusUpdate, which turns each reported path into a folder
 * key and looks it up in the map.
 */
using System;
using System.Collections.Generic;
using SolbeTec.Core.Utils.SourceControl;
using SolbeTec.FileAPI;
using SolbeTec.Plugins.Attributes;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.SourceControlStatus
{
    [ModuleName("SCM Status", "Gets the status of an SCM repository")]
    internal class SourceControlStatus : IModule, IDisposable
    {
        public ModulePackage Package { get; private set; }

        private bool disposed = false;

        /// <summary>
        /// Holds one entry per resource folder, keyed by reference path; a second resource in an
        /// already known folder is not stored, so each folder resolves to the first id registered
        /// for it.
        /// </summary>
        private readonly Dictionary<string,IdReference> ResourceFolders = new Dictionary<string, IdReference>();
        /// <summary>
        /// Ids waiting for a status check, filled when a folder is first registered or when a
        /// watched resource reports a change other than a rename.
        /// </summary>
        private readonly Queue<IdReference> ResourcesToCheck = new Queue<IdReference>();

        /// <summary>
        /// If loading has already finished, registration runs at once; otherwise it waits for the
        /// load event.
        /// </summary>
        public void Initialise(ModulePackage _ide)
        {
            // Setup callbacks
            if( IDE.IsProjectLoadingComplete )
                OnProjectLoaded();
            else
                IDE.OnProjectLoaded += OnProjectLoaded;
        }

        private void OnProjectLoaded()
        {
            IDE.OnProjectLoaded.RemoveThis();
            // With no current project, nothing is registered and no resource or close handlers are
            // attached.
            if( ProjectInfo.Current == null )
                return;
            ProjectInfo.Current.OnResourceAdded += OnResourceAdded;

            RepositoryCreated();
            // On close, both collections are emptied so the next project starts without stale
            // folder keys.
            IDE.OnProjectClosed += () =>
            {
                IDE.OnProjectClosed.RemoveThis();
                ResourceFolders.Clear();
                ResourcesToCheck.Clear();
            };
        }

        public void OnResourceAdded( ResourceBase _res ) { OnResourceAdded( _res.id ); }
        /// <summary>
        /// An id that arrives while the project is still loading is added from the load event
        /// instead, once loading completes.
        /// </summary>
        public void OnResourceAdded( IdReference _id )
        {
            Action<IdReference> addResource = delegate( IdReference _resId ) { AddResource( _resId ); };
            if( IDE.IsProjectLoadingComplete )
                addResource( _id );
            else
            {
                IDE.OnProjectLoaded += () =>
                {
                    addResource( _id );
                    IDE.OnProjectLoaded.RemoveThis();
                };
            }
        }

        public void AddResource( IdReference _id )
        {
            lock( ResourceFolders )
            {
                // Every file under one resource folder produces this same key, which StatusUpdate
                // rebuilds from the reported file paths.
                string path = FileIO.ResourceReferencePath( _id.resource.GetDirectory() );
                // A repeat call for a known folder does nothing, so the id is not queued twice and
                // the watcher is not attached twice.
                if( !ResourceFolders.ContainsKey( path ) )
                {
                    ResourceFolders.Add( path, _id );
                    lock( ResourcesToCheck )
                        ResourcesToCheck.Enqueue( _id );

                    _id.resource.StartWatchingForChange( OnResourceChanged );
                }
            }
        }

        public void DeleteResource( IdReference _id )
        {
            // Only the map entry is removed; the change watcher and any queued id stay as they
            // are.
            ResourceFolders.Remove( FileIO.ResourceReferencePath( _id.resource.GetDirectory() ) );
        }

        [Function( "source_control_status_repository_created", "source_control_repository_created", "New Repository Created" )]
        public void RepositoryCreated()
        {
            // Starting from an empty map makes every resource, including ones already known,
            // register, queue and start watching again.
            ResourceFolders.Clear();
            foreach( IdReference res in ProjectInfo.Current.GetProjectResources( ContainerSorting.None, true ) )
            {
                AddResource( res );
            }
            AddResource( ProjectInfo.Current.id );
        }

        public void OnResourceChanged( object _sender, string _propertyName )
        {
            ResourceBase resourceBase = _sender as ResourceBase;
            if( resourceBase == null )
                return;

            // A name change drops the entry computed from the resource's current directory and
            // registers it again; any other property change only queues the id.
            if( "name" == _propertyName )
            {
                DeleteResource( resourceBase.id );
                AddResource( resourceBase.id );
            }
            else
            {
                lock( ResourcesToCheck )
                    ResourcesToCheck.Enqueue( resourceBase.id );
            }
        }

        [Function("source_control_update_status_all", "source_control_status_all", "Trigger status update")]
        public void UpdateStatus()
        {
            StatusAll();
        }

        [Function("menu_save_project_incremental", "", "Trigger status update")]
        public void UpdateStatusOnSave()
        {
            StatusAll();
        }

        [Function("source_control_status_finished_importing", "import_project_end", "Add Callbacks")]
        public void OnFinishedImport()
        {
            StatusAll();
        }

        [Function("save_project_as_complete", "", "be notified when a project is saved to a new location as our icons are likely wrong")]
        public void SaveProjectAs()
        {
            // More than likely the project location has changed with the name, meaning we need to
            // register all our icons against the new source control... just reset them all to unknown status
            foreach( IdReference res in ProjectInfo.Current.GetProjectResources( ContainerSorting.None, true ) )
            {
                res.resource.SCMState = ResourceSCMState.Unknown;
            }
            ProjectInfo.Current.SCMState = ResourceSCMState.Unknown;

            StatusAll();
        }

        public void StatusAll()
        {
            // When source control is inactive, no request is made and states keep their current
            // values.
            if( SourceControl.IsActive() == false )
                return;

            SourceControlAction action = new SourceControlAction( "SourceControlAction:StatusAll" );
            action.Status( SourceControl.STATUS_ALL );
            action.End( false );
        }

        [Function("source_control_status_update", "update_source_control_status", "Update Source Control Status")]
        public void StatusUpdate( SourceControl.FileStatus _status, List<string> _paths )
        {
            // A null list is ignored, and blank entries are skipped below.
            if( _paths == null )
                return;

            foreach( string s in _paths )
            {
                if( string.IsNullOrWhiteSpace( s ) )
                    continue;

                // For example, "sprites\spr_a\spr_a.png" becomes "sprites/spr_a/spr_a.png", which
                // splits into three parts.
                string p = s.Replace( '\\', '/' );
                p = p.Trim( '/' );
                string[] pathParts = p.Split( '/' );
                string searchPath = FileIO.FolderName( p );
                // Paths with more than two segments are keyed by their first two, so the example
                // above looks up the reference path of "sprites/spr_a". Shorter paths use
                // FolderName of the normalised path.
                if( 2 < pathParts.Length )
                    searchPath = FileIO.ResourceReferencePath( FileIO.PathCombine( pathParts[ 0 ], pathParts[ 1 ] ) );

                IdReference idref;
                // Paths that match no registered folder are ignored.
                if( ( ResourceFolders.TryGetValue( searchPath, out idref ) ) )
                {
                    switch( _status )
                    {
                        case SourceControl.FileStatus.Unknown:
                            idref.resource.SCMState = ResourceSCMState.NotInRepo;
                            break;
                        case SourceControl.FileStatus.Modified:
                            idref.resource.SCMState = ResourceSCMState.Modified;
                            break;
                        // An unmodified file and any status not listed above both leave the
                        // resource at Unknown.
                        case SourceControl.FileStatus.UnModified:
                            idref.resource.SCMState = ResourceSCMState.Unknown;
                            break;
                        default:
                            idref.resource.SCMState = ResourceSCMState.Unknown;
                            break;
                    }
                }
            }
        }

        [Function("source_control_status_tick", "ide_tick", "Tick the module...")]
        public void Tick()
        {
        }

        public void Dispose()
        {
            Dispose( true );
            // Called after Dispose(true), so the finalizer and its handler detach run only for
            // instances that were never disposed.
            GC.SuppressFinalize( this );
        }

        protected virtual void Dispose( bool disposing )
        {
            if( disposed )
                return;

            disposed = true;
        }

        // Finalizer
        ~SourceControlStatus()
        {
            // Detaches the resource-added handler from the current project before the base cleanup
            // runs.
            if( ProjectInfo.Current != null )
                ProjectInfo.Current.OnResourceAdded -= OnResourceAdded;
            Dispose( false );
        }
    }
}
