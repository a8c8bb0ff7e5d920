/*
 * Extension methods on project resources that answer ghost and prefab questions, compute
 * dependency sets, remove or duplicate resources, and build the file operations that copy a
 * resource on disk. File work is expressed as lists of executable commands that Runner.RunSequence
 * executes, so a caller can either run them or get the list. Duplication saves the source, makes a
 * renamed copy, registers it with the project and then copies files from the source name's folder
 * to the new name's folder, with the project watcher ignoring both resources meanwhile. Ghost
 * conversion copies files from the last folder in the customisation chain into the game's folder,
 * deletes the origin marker and clears the ghost link.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.IO;
using SolbeTec.Resources.YYPSerialiser;
using SolbeTec.Resources.FastSerialisation;
using SolbeTec.Resources.ExecutableCommandFramework;

namespace SolbeTec.Resources
{
    /// <summary>
    /// Value-equality pair of an absolute project folder and a resource name, used to locate a
    /// resource's folder on disk as a copy source or destination.
    /// </summary>
    public record struct ProjectFolderAndResName( string ProjFolder, string ResName )
    {
        /// <summary>
        /// Captures the resource's current project folder and name, so it must be taken before any
        /// rename.
        /// </summary>
        public static ProjectFolderAndResName   Of( ResourceBase res )
        {
            return new ProjectFolderAndResName( res.project.pathToProjectFolder, res.name );
        }
    };

    public static class ExtensionsForResourceBase
    {
        //  Extensions

        public static bool      IsGhostedBy( this ResourceBase resFromPrefabCollection, GMProject hostProject )
        {
            // The key is computed once from the source resource; its project must have prefab
            // metadata, because GetGhostStyledSerialiserFileId reads it without a null check. The
            // host is ghosting it if any resource's ghost back-link equals that key.
            SerialiserFileId prefabLibLink = resFromPrefabCollection.GetGhostStyledSerialiserFileId();
            return hostProject.resources.Any( rw => isGhost( rw.id ) );

            bool isGhost( ResourceBase r ) => ( r.ResourceGhostInfo != null && r.ResourceGhostInfo.BackLinkSerialiserFileId == prefabLibLink );
        }

        /// <summary>
        /// A resource counts as a ghost exactly while ResourceGhostInfo is set; the ghost command
        /// list below clears it.
        /// </summary>
        public static bool      IsGhost( this ResourceBase resFromGame )
        {
            return ( resFromGame.ResourceGhostInfo != null );
        }

        public static bool      HasFileSystemFolder( this ResourceBase res )
        {
            //  Plenty of types get folders that are invisible in IDE - check that here for speed & accuracy
            return !( res is GMFolder || res is GMTextureGroup || res is GMAudioGroup );
        }

        /// <summary>
        /// A resource in a non-prefab project is never private. In a prefab project it is private
        /// unless some export's Asset is this very object.
        /// </summary>
        public static bool      IsPrivateToPrefab( this ResourceBase res )
        {
            GMProject hostProject = res.project;
            if( hostProject.mPrefabMetadata == null )
                return false;

            bool isPrefabExport = hostProject.mPrefabMetadata.Exports.Any( exp => ( exp.Asset == res ) );
            return !isPrefabExport;
        }

        public static string    FullPath(  this ResourceBase res )
        {
            // Absolute path of the resource's .yy file, built from the project folder and the
            // Unix-style relative path for the resource's own name.
            return FileIO.PathCombine( res.project.pathToProjectFolder, res.GetUnixStyleRelPathToYY( res.name ) );
        }

        public static SerialiserFileId GetGhostStyledSerialiserFileId( this ResourceBase res )
        {
            // Package id and version plus the resource's directory in forward-slash form; this is
            // the value that IsGhostedBy compares back-links against.
            return SerialiserFileId.PackageAndRelPath( res.project.mPrefabMetadata.PackageIdAndVersion, ResourceBase.ToUnixSeparators( res.GetDirectory( null ) ) );
        }

        public static ResourceSymbolicLink  PrefabResourceSymbolicLink( this ResourceBase res )
        {
            // Link carries the prefab package id; the project-relative variant below is the same
            // except for a null link.
            return new ResourceSymbolicLink { link = res.project.mPrefabMetadata.PackageIdAndVersion, name = res.name, path = res.path };
        }

        public static ResourceSymbolicLink  ProjectRelativeResourceSymbolicLink( this ResourceBase res )
        {
            return new ResourceSymbolicLink { link = null, name = res.name, path = res.path };
        }

        public static ImmutableArray< ResourceBase > ResourcesTransitivelyNeeded( this ResourceBase startResource ) //  throws InternalError
        {
            // Plain walk with no exclusions and no trace callback.
            return ProjectGraphVisitors.ResourceDependencyCalculator( startResource, traceFunc: null );
        }

        public static ImmutableArray< ResourceBase > ResourcesTransitivelyNeededEx( this ResourceBase startResource, HashSet< ResourceBase > _excludedResources ) //  throws InternalError
        {
            return ProjectGraphVisitors.ResourceDependencyCalculatorEx( startResource, _excludedResources, traceFunc: null );
        }

        public static ImmutableArray< ResourceBase > GetExportDependencies( this ResourceBase resource )
        {
            GMProject project = resource.project;

            // Null means no resource is excluded from the walk.
            HashSet< ResourceBase > excludedResources = null;

            if( resource is GMRUILayer )
            {
                // A UI layer excludes its parent, so the dependency walk does not reach the parent
                // through this layer.
                excludedResources = new HashSet< ResourceBase >{ resource.parent };
            }
            else if( resource is GMRoom room )
            {
                // Only the project's first room is trimmed; other rooms keep all their instances.
                if( room == project.FirstRoom ) //  Is the starting room
                {
                    if( project.GetResourcesByType< GMRoomUI >().Any() ) //  There is no need to calculate the dependencies of these instances if nothing uses them.
                    {
                        //  We engage in what is a slightly cheeky method of excluding a subset of dependencies, in that we just don't visit these resources, and so we don't visit these resources' dependencies either.
                        //  This mechanism will not generalise to excluding more than simple leaf *instances*, if we ever later require.
                        excludedResources = new HashSet< ResourceBase >( room.instanceCreationOrder.Where( _inst => _inst.OwnerRoomUI != null ) );
                    }
                }
            }

            // Only results that have their own directory and belong to the same project are kept,
            // so resources from other projects never count as export dependencies.
            return ResourcesTransitivelyNeededEx( resource, excludedResources )
                    .Where( _res => _res.HasOwnDirectory() )
                    .Where( _res => _res.project == project )
                    .ToImmutableArray();
        }

        /// <summary>
        /// Same walk as the overload above, but every visited member is reported to traceFunc.
        /// </summary>
        public static ImmutableArray< ResourceBase > ResourcesTransitivelyNeeded( this ResourceBase startResource, DataMemberGraphVisitor.TraceFunc traceFunc ) //  throws InternalError
        {
            return ProjectGraphVisitors.ResourceDependencyCalculator( startResource, traceFunc );
        }

        public static ImmutableList< string >   DataMemberGraphTextReport( this ResourceBase startResource )
        {
            List< string > lines = new List< string >();
            // The report is limited to members whose type can be assigned to ResourceBase, and the
            // lines are collected in the order they are emitted.
            SolbeTec.Resources.DataMemberGraphTextReport.Report( startResource,
                t => t.IsAssignableTo( sm_typeOf_resourceBase ),
                str => lines.Add( str ) );
            return lines.ToImmutableList();
        }

        public static void RemoveResourceFromProject( this ResourceBase _res )
        {
            var      res = _res;
            GMProject project = res.project;
            // The parent container is read before Delete so the final removal step knows where to
            // look; a parent that is not a container skips that step.
            IResourceContainer parent = res.parent as IResourceContainer;
            // Order: delete the resource, drop it from storage, drop it from the project's list,
            // and finally from its container.
            res.Delete();
            project.RemoveResourceFromStorage( _res, false );
            project.RemoveResource( _res );
            parent?.RemoveResource( _res );
        }

        /// <summary>
        /// Returns false with a null result when the resource has no container parent or no
        /// project. If AddResourceToProject refuses the copy, it returns false but resultResource
        /// still holds the unregistered duplicate.
        /// </summary>
        public static bool     DuplicateResource( this ResourceBase resource, out ResourceBase resultResource ) //  throws InternalError
        {
            bool succeeded = false;
            resultResource = null;
            IResourceContainer resourceParent = resource.parent as IResourceContainer;

            if( resourceParent != null )
            {
                GMProject project = resource.project;
                if( project == null )
                    return false;

                // Both source and duplicate are ignored by the watcher while the save and copy
                // run, and are unignored afterwards whether or not the add succeeded.
                project.Watcher.IgnoreResource( resource );

                bool oldDirtyFlag = resource.isDirty;
                resource.Save();
                //      ^^  We only want to copy data that's present on disk
                //          Rolling back just gets us lost; we don't own a function in the IDE that says "commit all changes to resource foo right here", so this is the best that we can do
                resource.isDirty = oldDirtyFlag;

                string dupeName;
                // Folders get a name unique within their parent container; every other resource
                // gets a project-wide unique duplicate name for its type.
                if( resource is GMFolder )
                {
                    dupeName = resourceParent.MakeUniqueFolderName( resource.name, _isNewResource: false );
                }
                else
                {
                    dupeName = project.MakeUniqueDuplicateResourceName( resource.name, resource.GetType() );
                }

                ResourceBase resDuped = resource.DuplicateAs( dupeName, _project: project );
                project.Watcher.IgnoreResource( resDuped );
                if( project.AddResourceToProject( resDuped, resourceParent, _throwResourceAdded: true ) )
                {
                    // Source and destination share the project folder and differ only by name, so
                    // the files copy from the source's folder to the duplicate's folder.
                    ProjectFolderAndResName src = ProjectFolderAndResName.Of( resource );
                    ProjectFolderAndResName dst = new ProjectFolderAndResName( project.pathToProjectFolder, dupeName );
                    CopyResourceFiles( resDuped, src, dst, project.IsPrefabProject() );

                    // Success follows registration; the bool returned by CopyResourceFiles is not
                    // checked.
                    succeeded = true;

                    // Post-processing runs only after the files are in place, and the
                    // resource-added event is raised last.
                    resDuped.PostDuplicate( resource );
                    resDuped.PostDeserialise( project );
                    project.ThrowResourceAdded( resDuped );
                }

                project.Watcher.UnignoreResource( resource );
                project.Watcher.UnignoreResource( resDuped );

                resultResource = resDuped;
            }
            return succeeded;
        }

        public static void      ConvertGhostToFullResource( this ResourceBase res )
        {
            // Non-ghosts are left untouched.
            if( !res.IsGhost() )
                return;

            // The commands run with file watching paused for this resource; then a "ghostStatus"
            // change is raised.
            res.WhileNotWatchingFilesDo( () =>
            {
                Runner.RunSequence( res.GhostToFullResourceCommandList(), Runner.StandardTraceAction );
                res.Throw_Change( "ghostStatus", null, true );
            } );
        }

        public static IEnumerable<IExecutableCommand> GhostToFullResourceCommandList( this ResourceBase res )
        {
            // Index 0 of the chain is the game's folder and the last entry is orgFolder; with a
            // single entry both are the same folder.
            var resourcePathChain = res.ResFS_GetResourceCustomisationFolderChain();
            var gameFolder        = resourcePathChain[0];
            var orgFolder         = resourcePathChain[ resourcePathChain.Count - 1 ];
            string    gamePath        = FileIO.PathCombine( gameFolder.ProjectFolderAbsPath, gameFolder.ResourceFolderRelPath );
            string    orgPath         = FileIO.PathCombine( orgFolder.ProjectFolderAbsPath,  orgFolder.ResourceFolderRelPath );

            // Every file of the resource except the game's own .yy and the origin marker is copied
            // from orgFolder to the game folder. For a resource the game knows as "spr_a",
            // "spr_a.yy" is skipped, and each remaining name is mapped to the orgFolder name only
            // where renaming requires it.
            List<(string src, string dest)> paths = res.GetAllFilePaths()
                                                .Except( new[] { $"{gameFolder.ResourceNameKnownAs}.yy", "yy.ghost.origin" } )
                                                .Select( gameRelPath =>
                                                {
                                                    string orgRelPath = gameRelPath.RenameFileToFollowResourceNameIfNeedBe( gameFolder.ResourceNameKnownAs, orgFolder.ResourceNameKnownAs );
                                                    return ( src: Path.Combine( orgPath,  orgRelPath ), dest: Path.Combine( gamePath, gameRelPath ) );
                                                } )
                                                .ToList();

            // The list is built eagerly and is not run here; the order is copies, then marker
            // deletion, then clearing the ghost link in memory.
            List<IExecutableCommand>    ret = new();
            ret.AddRange( FileIOCommand.CopyFilesMakingFolders( paths ) );
            ret.Add( FileIOCommand.DeleteFile( Path.Combine( gamePath, "yy.ghost.origin" ) ) );
            ret.Add( ExecutableCommand.Of( $"Null out ghost link on {gameFolder.ResourceNameKnownAs}", () => res.ResourceGhostInfo = null ) );
            return ret;
        }

        public static bool          CopyResourceFiles( this ResourceBase _resource, ProjectFolderAndResName _src, ProjectFolderAndResName _dest, bool _destProjectIsPrefab )
        {
            try
            {
                // Any exception from a command is swallowed and reported as false; commands that
                // ran before the failure are not undone.
                Runner.RunSequence( CopyResourceFilesCommandList( _resource, _src, _dest, _destProjectIsPrefab ), Runner.StandardTraceAction );
                return true;
            }
            catch( Exception ) //  throws InternalError
            {
            }
            return false;
        }

        /// <summary>
        /// Iterator method: no paths are computed and no existence check happens until the sequence
        /// is enumerated, which is when Runner runs it.
        /// </summary>
        public static IEnumerable<IExecutableCommand> CopyResourceFilesCommandList( this ResourceBase _resource, ProjectFolderAndResName _src, ProjectFolderAndResName _dest, bool _destProjectIsPrefab )
        {
            switch( _resource )
            {
            // An included file is copied as a single file to the same relative path under the
            // destination project, with its folder created first; nothing is yielded if the source
            // file is missing, and the destination name is not used.
            case GMIncludedFile incl:
                {
                    string fileRelPath = FileIO.PathCombine( incl.filePath!, incl.name );

                    string src  = FileIO.PathCombine( _src.ProjFolder,  fileRelPath );
                    string dest = FileIO.PathCombine( _dest.ProjFolder, fileRelPath );
                    string destFolderRelPath = FileIO.PathCombine( _dest.ProjFolder, (incl.filePath!) );

                    if( FileIO.CheckFileExists( src ) )
                    {
                        yield return FileIOCommand.CreateFolderIfNonExistant( destFolderRelPath );
                        yield return FileIOCommand.CopyFile( src, dest );
                    }
                }
                break;

            // An extension's whole folder is copied, with no orphan clean-up afterwards.
            case GMExtension ext:
                {
                    string srcFolderRelPath  = _resource?.GetDirectory( _src.ResName );
                    string destFolderRelPath = _resource?.GetDirectory( _dest.ResName );

                    // A null or empty source directory yields no command at all.
                    if( !string.IsNullOrEmpty( srcFolderRelPath ) )
                    {
                        string src  = FileIO.PathCombine( _src.ProjFolder,  srcFolderRelPath );
                        string dest = FileIO.PathCombine( _dest.ProjFolder, destFolderRelPath );

                        yield return FileIOCommand.CopyFolder( src, dest );
                    }
                }
                break;

            default:
                {
                    string srcFolderRelPath  = _resource?.GetDirectory( _src.ResName );
                    string destFolderRelPath = _resource?.GetDirectory( _dest.ResName );

                    if( !string.IsNullOrEmpty( srcFolderRelPath ) )
                    {
                        string src  = FileIO.PathCombine( _src.ProjFolder,  srcFolderRelPath );
                        string dest = FileIO.PathCombine( _dest.ProjFolder, destFolderRelPath );

                        yield return FileIOCommand.CopyFolder( src, dest );

                        // When the name changes, the copied folder still holds the old .yy;
                        // copying "spr_a" to "spr_a_1" leaves spr_a_1's folder with spr_a.yy, and
                        // that file is deleted.
                        if( _src.ResName != _dest.ResName )
                        {
                            string orphanedResourcePath = FileIO.PathCombine( dest, _src.ResName + ".yy" );
                            yield return ExecutableCommand.Of( $"Delete file (orphaned resource) {orphanedResourcePath}", () => { FileIO.DeleteFile( orphanedResourcePath ); return true; } );
                        }
                    }
                    break;
                }
            }
        }

        public static void WhileNotWatchingFilesDo( this ResourceBase res, Action action )
        {
            // Delegates to the project, which pauses watching of this resource around the action.
            res.project.WhileNotWatching( res, action );
        }

        /// <summary>
        /// Returns startFolder's children unchanged when any non-folder among them or in descendant
        /// folders passes predicate, and otherwise an empty list. Folders themselves are never
        /// tested, and getFolderChildren decides what each folder's children are.
        /// </summary>
        public static List<ResourceBase> GetChildrenIfLeadsToResourceThatMatchesPredicate( this GMFolder startFolder, Func< ResourceBase, bool > predicate, Func< GMFolder, List< ResourceBase > > getFolderChildren )
        {
            bool foundSomethingToShowInListOrDescendants( List< ResourceBase > resources )
            {
                // Non-folders at this level are checked before any recursion, so a match near the
                // top avoids walking subfolders.
                for( int i = 0; i < resources.Count; ++i )
                {
                    ResourceBase r = resources[ i ];
                    if( !( r is GMFolder ) )
                        if( predicate( r ) )
                            return true;
                }
                // Subfolders are then searched depth-first and the search stops at the first
                // match.
                for( int i = 0; i < resources.Count; ++i )
                {
                    GMFolder r = resources[ i ] as GMFolder;
                    if( r != null )
                        if( foundSomethingToShowInListOrDescendants( getFolderChildren( r ) ) )
                            return true;
                }
                return false;
            }

            // ToList makes a copy, so the caller gets a list separate from the one
            // getFolderChildren returned.
            List< ResourceBase > results = getFolderChildren( startFolder ).ToList();

            if( !foundSomethingToShowInListOrDescendants( results ) )
                return new List< ResourceBase >();

            return results;
        }

        /// <summary>
        /// Cached type used by DataMemberGraphTextReport to filter for resource types.
        /// </summary>
        private static Type sm_typeOf_resourceBase = typeof( ResourceBase );
    }
}
