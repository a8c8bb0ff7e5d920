using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using static SolbeTec.Resources.Changeable;
using Newtonsoft.Json.Linq;
using GMSCJsonLibrary;
using GMSCJsonLibrary.Versioning;
using GMSCJsonTree;
using SolbeTec.Inspector;
using SolbeTec.Resources;
using SolbeTec.Resources.ExecutableCommandFramework;
using SolbeTec.Resources.Management;
using SolbeTec.Resources.YYPSerialiser;
using GMSCLibrary;
using SolbeTec.Resources.YYPSerialiser.Dynamic;

namespace SolbeTec.Resources
{
    /// <summary>
    /// The Object of all Resources in GameMaker Studio 2. Contains all Data that is printed in the ".yy" file
    /// </summary>
    [DebuggerDisplay("{DebugBrowserSummary,nq}")]
    [System.Runtime.Serialization.DataContract]
    [GMSCFileRoot]
    [GMSCNotifyCreated]
    [GMSCParentNode]
    [GMSCRuntimeParser]
    public abstract partial class ResourceBase : IChangeable, SolbeTec.Resources.YYPSerialiser.ISerialiserTypeTag, IResourcePathSource
    {
        /// <summary>
        /// The status of the resource in the Source Control System; this may only be set once, on SCM Load.
        /// </summary>
        public ResourceSCMState SCMState;
        public IdReference id => new IdReference(this);
        public ResourceBase resource => this;
        
        // Serialiser implementation
        public const int StartOrder = 3;

        /// <summary>
        /// Id-reference properties that were set before the referenced resource was resolved.
        /// PostDeserialise2 walks this list to register back-references and delete hooks.
        /// ChangeReferences and Delete also read it through reflection on each entry's propObj and
        /// propertyName.
        /// </summary>
        internal System.Collections.Generic.List<ResourceBase.SIdRefProp> m_refPatchList = new System.Collections.Generic.List<ResourceBase.SIdRefProp>();
        /// <summary>
        /// Filled only by Delete, from m_refPatchList, before those properties are nulled. Restore
        /// writes each entry back through reflection and then clears the list.
        /// </summary>
        private readonly System.Collections.Generic.List<ResourceBase.SIdRefProp> mRestorableIds = new System.Collections.Generic.List<ResourceBase.SIdRefProp>();//these ids will be restored on restore if the resource is null.
        
        // configs and configs_values is a set of values with values differing per-user, but not source
        // controlled, added to support Prefab project settings.
        protected string mConfig = string.Empty;
        /// <summary>
        /// Keyed first by config name, then by property name. Each value is the JSON text from
        /// ConvertToJsonValue, not a typed value. A null dictionary is different from an empty one:
        /// ShouldSerializeConfigValues writes the member whenever it is not null, even when it
        /// holds no configs.
        /// </summary>
        [System.Runtime.Serialization.DataMember] public System.Collections.Generic.Dictionary<string,System.Collections.Generic.Dictionary<string, string>> ConfigValues;

        private ResourceAdapter mAdapter;
        private ResourceBase mParent;
        private System.Collections.Generic.List<string> mTags = new System.Collections.Generic.List<string>();
        private ResourceList<ResourceBase> mReferences = new ResourceList<ResourceBase>();
        private GMProject mProject;

        /// <summary>
        /// Runs before any deserialised data is present. The adapter comes from metadata looked up
        /// by the runtime type name, so mAdapter stays null for types that have no
        /// ResourceMetaData. Every adapter call in this class uses ?. for that reason.
        /// </summary>
        public ResourceBase()
        {
            //It might be possible to create these as needed but it would require passing the adapter into the Deserialisation
            mAdapter = (SerialiseInfo.GetMetaData(GetType().Name) as ResourceMetaData)?.CreateAdapter(this);
            // This is a virtual call from a base constructor. Overrides run before their own field
            // initialisers and constructor bodies have run. PostDeserialise2 calls it again once
            // the graph is complete.
            SetIChangeableOwners();
        }

        #region Debug Display
        [DebuggerBrowsable(DebuggerBrowsableState.RootHidden)]
        public string DebugBrowserSummary
        {
            get
            {
                // The debugger can evaluate this on objects in odd states, so the getter guards
                // every step.
                if (this == null)
                    return "null";

                // project falls back to parent.project, so a resource that is detached on both
                // counts shows the placeholder text.
                var projectName = this.project?.name ?? "<project property not set on this resource>";
                var fromProject = this is GMProject ? "" : " from " + projectName;

                var type = GetType().Name;
                var dirtyMark = DirtyAsterisk();

                // IsGhost and ResourceGhostInfo are set together by SetGhostLink, so the back-link
                // is read only when the resource is a ghost.
                string ghostinfo = this.IsGhost() ? (", ghost of " + ResourceGhostInfo.BackLinkSerialiserFileId.DebugBrowserSummary) : "";
                
                return $"{type} '{this.name}'{dirtyMark}{fromProject}{ghostinfo}";
            }
        }

        protected string DirtyAsterisk()
        {
            // Newly constructed resources start dirty, because the backing field defaults to true.
            if (this.isDirty == false)
                return "";
            return "*";
        }

        #endregion //Debug Display
        
        #region Serialised and Metadata Information
        [DataMember]
        public virtual string resourceType
        {
            // The type tag is always taken from the runtime type. The setter is empty so
            // deserialising the field has no effect.
            get { return GetType().Name; }
            set { }
        }

        /// <summary>
        /// Provides the type and version of the resource, derived from its runtime type
        /// </summary>
        /// <returns></returns>
        public GMSCJsonLibrary.Versioning.TypeAndVersion GetResourceTag()
        {
            return TypeAndVersion.FromType(GetType());
        }

        public GhostLinkFile ResourceGhostInfo { get; set; } = null;
        public const string GhostLinkFileName = "yy.ghost.origin";
        
        [DataMember]
        public string resourceVersion
        {
            // Written out as a fixed value. Incoming values are discarded.
            get { return "2.0"; }
            set { }
        }

        [DataMember(Name = "name")]
        public string oldCompatibilityName
        {
            // Writes the resource name a second time under the plain "name" key. DuplicateAll
            // rewrites this key only when "resourceVersion" is also present.
            get { return this.name; }
            set { }
        }

        void SetGhostLink()
        {
            // Projects and resources without their own file-system folder never carry ghost
            // information, and any earlier value is cleared.
            if (this is GMProject || !this.HasFileSystemFolder())
            {
                this.ResourceGhostInfo = null;
            }
            else
            {
                var localResourceFolder = this.GetDirectory();
                // GetDirectory can return an empty string. In that case ResourceGhostInfo keeps
                // its previous value instead of being reset.
                if (!String.IsNullOrEmpty(localResourceFolder))
                {
                    var resFolderPath = FileIO.PathCombine(project.pathToProjectFolder, localResourceFolder);
                    this.ResourceGhostInfo = GhostLinkFile.TryLoadFromFolder(resFolderPath);
                }
            }
        }
        #endregion //Serialised and Metadata Information
        
        #region Name
        protected string mName = string.Empty;
        /// <summary>
        /// The name of the resource as it is written to the *.yy* file and in memory. Name changes are enforced to be
        /// unique within the scope of the project, and will reject potentially path invalid characters.
        /// </summary>
        [DataMember(Name = "%Name")]
        [Inspectable(CustomLayout = "Inspector_AssetInfoPanel", Sticky = true, Order = 0, AllowCoalesce = false, PrefabProp = true)]
        public virtual string name
        {
            get
            {
                // GetValue returns its argument unchanged. It only marks the point where the
                // property is read.
                return this.GetValue(mName);
            }
            set
            {
                // A null name is normalised to an empty string before any validation or rename
                // step.
                if (value == null)
                    value = "";

                // Don't trim when resource isn't active - we need to be able to append whitespace during rename
                // (which happens with null State)
                var possiblyTrimmedValue = (this.IsActive ? value.Trim() : value);

                // Rename returns false when the name is unchanged or rejected. It can also have
                // moved folders on disk already by the time it returns true.
                if (Rename(possiblyTrimmedValue))
                {
                    string oldName = mName;

                    // The watcher is keyed by the resource's path, which comes from the name. The
                    // resource is removed before mName changes and added again after. The reverse
                    // order would leave the watcher holding the old path.
                    if (IsActive)
                        project?.Watcher.DeleteResource(this);

                    this.SetValueAndThrowChange(possiblyTrimmedValue, ref mName);

                    if (IsActive)
                    {
                        project?.Watcher.AddResource(this);
                        // The adapter receives the previous name, captured before
                        // SetValueAndThrowChange overwrote mName.
                        mAdapter?.Renamed(oldName);
                    }
                }
            }
        }
        #endregion //Name

        #region States
        /// <summary>
        /// Only this class sets State. The IsActive comparison relies on Undoing and Redoing
        /// ordering above Active in the enum.
        /// </summary>
        public ResourceState State { get; private set; }

        public bool IsActive => this.State >= ResourceState.Active;

        public bool IsInPrefabProject()
        {
            // If project is null and UserProject is not, this dereferences null. Callers such as
            // isDirty check project first.
            return project != ProjectInfo.UserProject && project.IsPrefabProject();
        }

        public bool IsPrimary
        {
            get
            {
                // Looked up by resourceType, which is the runtime type name. Types with no
                // ResourceMetaData report false.
                return (SerialiseInfo.GetMetaData(resourceType) as ResourceMetaData)?.isPrimary ?? false;
            }
        }
        #endregion //States

        #region Dependencies
        public List<ResourceBase> GetOrderedDependentResources(HashSet<ResourceBase> _exclusions = null)
        {
            // Keeps only dependencies in the same project that own a directory, because hosted
            // sub-resources are saved with their host.
            var dependents = ProjectGraphVisitors.OrderedResourceDependencyCalculator(this, _exclusions, null)
                .Where(_res => _res.project == project)
                .Where(_res => _res.HasOwnDirectory())
                .ToList();

            // In a prefab project, assets listed as dependencies of this export are added along
            // with their own dependencies, even when the graph walk does not reach them.
            if (project.mPrefabMetadata != null)
            {
                var export = project.mPrefabMetadata.Exports.FirstOrDefault(_x => _x.Asset == this);
                if (export != null && export.DependencyAssets != null)
                {
                    foreach (var dependency in export.DependencyAssets)
                    {
                        dependents.Add(dependency);
                        var nestedDependents = dependency.GetOrderedDependentResources(_exclusions);
                        // Union and Distinct stop an asset from appearing twice. The recursion has
                        // no cycle guard of its own beyond the _exclusions passed in.
                        dependents = dependents.Union(nestedDependents).Distinct().ToList();
                    }
                }
            }

            return dependents;
        }

        public List<ResourceBase> GetDependentResources()
        {
            // Unlike GetOrderedDependentResources, this excludes the resource itself and applies
            // no ordering.
            return this.ResourcesTransitivelyNeeded()
                .Where(_res => _res.HasOwnDirectory() && _res.project == project && _res != this)
                .ToList();
        }

        /// <summary>
        /// Point every id reference property that refers to _from at _to instead. Both must be of the same type.
        /// </summary>
        public virtual bool ChangeReferences(ResourceBase _from, ResourceBase _to)
        {
            // A property typed for one resource type cannot hold another, so mismatched types are
            // refused before any reflection.
            if (_from == null || _to == null || _from.GetType() != _to.GetType())
                return false;

            bool changed = false;
            // Iterates over a copy because the property setters can call UpdateResourceReference,
            // which adds to and removes from m_refPatchList.
            foreach (SIdRefProp prop in m_refPatchList.ToList())
            {
                if (prop.resource == _from)
                {
                    try
                    {
                        // The property is looked up on propObj, which can be a nested object and
                        // not this resource.
                        PropertyInfo info = prop.propObj.GetType().GetProperty(prop.propertyName);
                        if (info != null)
                        {
                            info.SetValue(prop.propObj, _to);
                            changed = true;
                        }
                    }
                    catch (Exception e)
                    {
                        // A failure on one property is logged and skipped, so the other properties
                        // are still repointed.
                        Console.WriteLine("ChangeReference exception: {0}", e.Message);
                    }
                }
            }

            return changed;
        }
        #endregion //Dependencies

        #region References
        /// <summary>
        /// List of all other resources that "point at" us. Used to determine if a resource is actively "In Use" or can
        /// be deleted.
        /// </summary>
        public ResourceList<ResourceBase> references { get => this.GetValue(mReferences); set => this.SetValueAndThrowChange(value, ref mReferences); }
        
        /// <summary>
        /// Add a resource reference - throws Change so does an undo command
        /// </summary>
        /// <param name="_ref"></param>
        /// <returns>Returns Success</returns>
        public virtual bool AddReference(ResourceBase _ref)
        {
            // Never self reference - bookkeeping is all wrong
            if (this == _ref)
                return false;

            // Don't register references to possibly null resources
            if (_ref == null)
                return false;

            // A reference from another project asks that project to refresh its remote assets. The
            // reference is then dropped unless an import is running.
            if (_ref.project != project && _ref.project != null)
            {
                _ref.project.HintRemoteAssetsChanged?.Invoke();
                if (!ProjectInfo.Importing)
                    return false;
            }

            // While loading or converting, references are appended with no duplicate check, no
            // same-file check and no change event. PostDeserialise2 checks Contains before it
            // adds, and RemoveBadReferences prunes same-file references after import.
            if (ProjectInfo.IsLoading || ProjectInfo.Converting)
            {
                this.references.Add(_ref);
                return true;
            }
            
            // Never allow completely duplicate references, which can occur in a undo-redo combination using a sequence of undo-commands fired when the resource comes back into scope.
            if (this.references.Contains(_ref))
                return false;

            // Never allow references to a resource hosted in the same file, as deleting it breaks the host resource and possibly the owning project. This may be in the case of prefab spine nodes, which are hosted within the same spine resource file image.
            if (_ref.GetHostedFilePath() == this.GetHostedFilePath())
                return false;

            // Throw_Change is called with setDirty false. Adding a reference alone does not mark
            // the resource unsaved.
            references.Add(_ref);
            Throw_Change(nameof(references), null, false);
            return true;
        }

        public virtual bool RemoveReference(ResourceBase _ref)
        {
            // Unlike AddReference, this has no null guard, so a null _ref throws here.
            if (_ref.project != project && _ref.project != null)
            {
                _ref.project.HintRemoteAssetsChanged?.Invoke();
                if (!ProjectInfo.Importing)
                    return false;
            }

            // Removes one occurrence. A duplicate left over from loading survives a single
            // removal.
            bool success = references.Remove(_ref);
            if (success)
            {
                Throw_Change(nameof(references), null, false);
            }
            return success;
        }
        #endregion // References
        
        #region Adapter
        /// <summary>
        /// Returns the interface for this Resource 
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public T adapter<T>() where T : ResourceAdapter
        {
            // Returns null when there is no adapter or when the adapter is not a T.
            return mAdapter as T;
        }

        /// <summary>
        /// useful for debug
        /// but there's probably a better way
        /// </summary>
        public string adapterTypeInfo
        {
            get
            {
                if (mAdapter == null)
                    return "null";

                // Typically you want the full assembly qualified name (Type.AssemblyQualifiedName)
                // which includes: "Namespace.Type, Assembly, Version=..., Culture=..., PublicKeyToken=..."
                // This can be fairly long, which is why the default display may look truncated.
                return mAdapter.GetType().AssemblyQualifiedName;
            }
        }
        #endregion // Adapter

        #region Serialisation and Values
        /// <summary>
        /// The value by which serialised resources are sorted taking into account hierarchy and custom sorting idioms By Type and By Name
        /// </summary>
        public int sortOrder { get; set; }

        /// <summary>
        /// Host project of this resource - if not explicitly specified, it will be inherited from the resource higher
        /// up the ownership tree. NOTE: projects host themselves.
        /// </summary>
        [InspectableIgnore]
        public GMProject project
        {
            get
            {
                // An explicitly set project wins. Otherwise it is inherited up the parent chain,
                // and a resource with neither resolves to null.
                return this.GetValue(mProject ?? parent?.project);
            }
            set
            {
                // SetValueAndThrowChange runs first, so the state changes below see the new
                // project.
                this.SetValueAndThrowChange(value, ref mProject);

                // A null project always returns the resource to Created, including from Active or
                // Destroyed.
                if (mProject == null)
                {
                    // If we set a null project then we are being deleted or not yet added
                    State = ResourceState.Created;
                }
                else
                {
                    // set values that would otherwise be null
                    if (string.IsNullOrEmpty(config))
                        config = mProject.configs.name;

                    // Only Inactive (Created: not yet added) is promoted. Destroyed, Undoing and
                    // Redoing are left as they are.
                    if (State == ResourceState.Inactive)
                    {
                        State = ResourceState.Active;
                    }

                    // During a load every resource gets its project directly, so children are
                    // updated here only outside a load. Each child setter recurses again for its
                    // own sub-resources.
                    if (!ProjectInfo.IsLoading)
                        if (State == ResourceState.Active)
                        {
                            // go recursive on subresources
                            if (this is IResourceContainer container)
                                if (container.ContainsSubResources())
                                    foreach (var res in container.GetResources(ContainerSorting.None, false))
                                        res.project = value;
                        }
                }
            }
        }
       
        /// <summary>
        /// Records the parent object, which can be of type `ResourceBase`. Resource Type changes due to unpopulated values in the 
        /// resource Trees. Subclasses should return themselves and override this with differing use details.
        /// </summary>
        [DataMember]
        [InspectableIgnore]
        [GMSCSymbolicLink(typeof(FastSerialisation.FolderSymbolicLink))]
        public ResourceBase parent
        {
            get
            {
                return this.GetValue(mParent);
            }
            set
            {
                // FastDeserialiser restores the itself as the parent of roots, we need it to be null - test for and
                // correct:
                if (ResourceState.Active == State && this == value)
                {
                    Debugger.Break();
                    return;
                }

                // Captured before the field changes, because UpdateParent needs the previous
                // parent to move the reference.
                var oldParent = mParent;

                // Quit on trivial same-same actions:
                if (ResourceState.Active == State && mParent == value)
                    return;

                SetValueAndThrowChange(value, ref mParent);

                // UpdateParent does nothing unless State is Active, so this step moves parent
                // references only for active resources.
                UpdateParent(oldParent);

                if (ProjectInfo.IsLoading || ProjectInfo.Converting)
                    return;

                // set state to parent's state - order is important here because calling parent.project has the side
                // effect of setting our own project
                if (mParent?.project != null)
                    State = mParent.State;

                // The new parent drops references from resources in other projects or from
                // resources sharing its file, which the move may have created.
                mParent?.RemoveBadReferences();
            }
        }
        #endregion //Serialisation and Values

        #region Config-specific States
        // This is named such because the project is serialised with 'configs', a name of which must be in the list of configs
        // additional configs may only be "fake" - utilised only by the PSS
        // underlying value is 'config' which has been around since prehistory
        public bool HasConfigValues => ConfigValues != null && ConfigValues.Any();

        /// <summary>
        /// The active config affects a resource referenced by PrefabLink nodes in a way that individually sets
        /// individual values for each config - all set values are saved back to the prefab link's overrides.
        /// The 'config' template may be modified, by setting on ResourceProject so that the template has the required
        /// override, which will be propogated on to each configluration's own setting.
        /// 
        /// In IDE Projects all serialised properties are active-config-specific
        /// In PSS Projects there is exactly one serialised config
        /// </summary>
        [InspectableIgnore]
        public string config 
        {
            get
            {
                // reverting to use project.config preferentially enables in-studio configname testing for both studio
                // users and Prefab Project users, otherwise using this.config limits the system to serialised config
                // names only.
                if (String.IsNullOrWhiteSpace(mConfig))
                {
                    // Fills mConfig lazily on first read. If there is no project it stays empty
                    // and will be filled on a later read.
                    mConfig = project != null ? project.configs.name : String.Empty;
                }

                // While the project saves, the project's configs name is always returned, so saved
                // data is never written against a per-resource config.
                return project?.isSaving != true ? 
                    GetValue(mConfig) :
                    project?.configs.name;
            }
            internal set
            {
                SetValueAndThrowChange(value, ref mConfig);
            }
        }
        #endregion //Config-specific States
        
        #region Tags
        [DataMember]
        [InspectableIgnore]
        public List<string> tags
        {
            get { return GetValue(mTags); }
            // Always raises the change event, even when the same list instance is assigned again.
            set { SetValueAndAlwaysThrowChange(value, ref mTags); }
        }

        /// <summary>
        /// Only serialise tags if set - default value is an empty list
        /// </summary>
        /// <returns></returns>
        public bool ShouldSerializetags()
        {
            // Reads tags through the getter. A null list assigned from deserialisation would throw
            // here.
            return tags.Any();
        }
        
        public bool AddTag(string _tag)
        {
            // Tags are case-sensitive and kept unique by this check, but the setter can still
            // install a list that has duplicates.
            if (tags.Contains(_tag))
                return false;
            tags.Add(_tag);
            Throw_Change(nameof(tags));
            return true;
        }

        public bool RemoveTag(string _tag)
        {
            bool removed = tags.Remove(_tag);
            if (removed)
                Throw_Change(nameof(tags));
            return removed;
        }
        #endregion //Tags
        
        #region IChangeable Content
        [InspectableIgnore, UndoDisable, IgnoreDataMember]
        public IChangeable Owner
        {
            // Undo, change events and undo commands all go up the chain through the parent.
            // Assigning Owner does nothing.
            get { return parent; }
            set { }
        }
        
        public virtual void PreUndo()
        {
            // Only Active becomes Undoing. PostUndo restores Active only from Undoing, so other
            // states pass through unchanged.
            if (State == ResourceState.Active)
                State = ResourceState.Undoing;

            Owner?.PreUndo();
        }

        public virtual Object Undo()
        {
            return this;
        }

        public virtual void PostUndo()
        {
            if (State == ResourceState.Undoing)
                State = ResourceState.Active;
            Owner?.PostUndo();
        }

        public virtual void PreRedo()
        {
            if (State == ResourceState.Active)
                State = ResourceState.Redoing;
            Owner?.PreRedo();
        }

        public virtual Object Redo()
        {
            return this;
        }

        public virtual void PostRedo()
        {
            if (State == ResourceState.Redoing)
                State = ResourceState.Active;
            Owner?.PostRedo();
        }
        
        public virtual void StoreUndoCommand(IUndoCommand _command)
        {
            // No-Op safety
            if (_command == null)
                return;

            // Commands raised during import are dropped, so imported content cannot be undone step
            // by step.
            if (UndoSuppressed || ProjectInfo.Importing)
                return;

            // Pipe up the chain
            if (Owner != null)
            {
                // Any resource with a parent hands the command up, so commands reach the root,
                // usually the project.
                Owner.StoreUndoCommand(_command);
                return;
            }

            // Store on me if not capable of piping higher
            if (ResourceState.Active == State && !ProjectInfo.IsLoading && project != null)
                project.StoreUndoCommand(_command);
        }
        #endregion //IChangeable Content
        
        #region Serialisation Details
        /// <summary>
        /// Serialisation Workaround: Controls whether or not we serialise the parent object. This is controlled so that the parent object
        /// is only serialised for FolderResources - projects and groups should already be serialised in that location.
        /// This logic is broken - the parent property should be NEVER serialised, and isn't on Folder.
        /// Setting [property: ShouldSerialize(false)] on parent may cause problems with deserialise though
        /// I can't be bothered to find out right now.
        /// </summary>
        /// <returns></returns>
        public virtual bool ShouldSerializeparent()
        {
            // Projects never serialise a parent. Children of a folder always do. Direct children
            // of the project do too, except audio groups, texture groups and included files.
            return !(this is GMProject) && (parent is GMFolder || (parent is GMProject && !(this is GMAudioGroup || this is GMTextureGroup || this is GMIncludedFile)));
        }

        /// <summary>
        /// only serialise ConfigValues on resources that have them
        /// </summary>
        /// <returns></returns>
        public virtual bool ShouldSerializeConfigValues()
        {
            // This is a null check, so an empty dictionary is still written.
            return ConfigValues != null;
        }

        #endregion //Serialisation Details
        
        #region Name Utilities
        /// <summary>
        /// Sets the "name" of the resource without needing to notify or change the file-references. (This is what the serialiser call use)
        /// </summary>
        /// <param name="_name"></param>
        public void SetName(string _name)
        {
            // This bypasses Rename, watcher updates, validation and change events.
            this.mName = _name;
        }
        
        /// <summary>
        /// Control whether or not a resource explicitly ignores naming restrictions - folders invert this logic to permit
        /// any name other than the previous given name.
        /// </summary>
        /// <returns></returns>
        public virtual bool NameMustBeUnique()
        {
            // Resources without their own .yy path, that is those hosted in another file, are not
            // held to unique names.
            return ! String.IsNullOrEmpty(GetPath());
        }

        /// <summary>
        /// Each type has a slightly differing representation of name, some are embedded within resources, and all are
        /// referenced via names within their own types, e.g. a UI DepthControl has a variable that defines the target
        /// depth via a name, not an embedded resource. Name reference analysis is quite restricted and mostly only of
        /// use within the IDE ui itself.
        /// </summary>
        /// <returns></returns>
        public virtual bool ReferencedByName()
        {
            // NameMustBeUnique() resources need this, and it is responsible for populating the name->resource lookup
            return NameMustBeUnique();
        }

        /// <summary>
        /// Builds the name to try for a rename or duplicate.
        /// </summary>
        public static String GetCandidateRenamedName(String startName, Int32 postfix)
        {        
            if (startName == null)
                throw new ArgumentNullException(nameof(startName));
            else if (postfix < 0)
                throw new ArgumentOutOfRangeException(nameof(postfix));

            // prevent 'abc, abc1, abc11' when also RenamePiece(), which is why this function exists & is ISE implemented as a behaviour; too soon to refactor
            return startName.Length > 0 && Char.IsDigit(startName[startName.Length - 1]) ?
                startName + '_' + postfix :
                startName + postfix;
        }
        #endregion //Name Utilities

        #region Paths
        /// <summary>
        /// Resource path within project, or null (for projects)
        /// </summary>
        [InspectableIgnore]
        public string path
        {
            // Directory and file name joined, with the separators normalised by
            // FileIO.ResourceReferencePath.
            get { return FindPathFor(this); }
        }

        /// <summary>
        /// Local folder within its own resource type folders
        /// </summary>
        [InspectableIgnore]
        public string pathToResourceFolder
        {
            get
            {
                // Null when the resource is not yet attached to a project.
                if (project is GMProject proj)
                {
                    var projFolder = FileIO.FolderName(proj.pathToYYP);
                    return this is GMProject ? 
                        FileIO.PathCombine(projFolder) : 
                        FileIO.PathCombine(projFolder, this.GetDirectory());
                }
                return null;
            }
        }

        [InspectableIgnore]
        public string relativePathToResourceFolder
        {
            get
            {
                // Returns an empty string for the project itself and null when there is no
                // project.
                if (project is GMProject _)
                {
                    return this is GMProject ? 
                        String.Empty : 
                        this.GetDirectory();
                }

                return null;
            }
        }
        #endregion //Paths
        
        #region IResourcePathSource
        static internal String FindPathFor(IResourcePathSource pathSource)
        {
            return FileIO.ResourceReferencePath(FileIO.PathCombine(pathSource.GetDirectory(), pathSource.GetPath()));
        }

        public virtual String GetPath(String _name = null)
        {
            // Base form: "<name>.yy" with no directory. A _name argument is returned as given,
            // with no extension added.
            return _name ?? this.name + ".yy";
        }

        String IResourcePathSource.GetPath()
        {
            return GetPath();
        }

        public virtual String GetDirectory(String _name = null)
        {
            // The base type has no directory. Subclasses supply their resource-type folder.
            return _name ?? String.Empty;
        }

        String IResourcePathSource.GetDirectory()
        {
            return GetDirectory();
        }

        public static string ToUnixSeparators(string path)
        {
            return FileIO.ResourceReferencePath(path);
        }
        #endregion //IResourcePathSource
        
        #region Resource Paths
        /// <summary>
        /// Returns a resource directory path string without a trailing separator character that
        /// is suitable to be used as a UNIX-style path component when writing JSON resource references
        /// in YY JSON data. Developer should add a path and file name separator "/" between the folder and file names
        /// This is a mildly convenient helper with limited use.
        /// </summary>
        /// <returns></returns>
        public string GetDirectoryUnixStyle(string _name)
        {
            return ToUnixSeparators(GetDirectory(_name));
        }

        /// <summary>
        /// Returns a resource file path (relative) to the project folder that is suitable to be used as a UNIX-style path
        /// component when writing JSON resource references in YY JSON data. Developer should add a path and file name
        /// separator "/" between the folder and file names - the file name is derived from the resource name and extension.
        /// </summary>
        /// <returns></returns>
        public string GetUnixStyleRelPathToYY(string _name)
        {
            // Example: GetDirectoryUnixStyle("spr") of "sprites/spr" gives "sprites/spr/spr.yy".
            return GetDirectoryUnixStyle(_name) + "/" + _name + ".yy";
        }

        public virtual String GetHostedFilePath()
        {
            // A resource with its own file reports that file. Hosted resources report their
            // nearest ancestor's file. A chain that has no file gives an empty string.
            if (!String.IsNullOrWhiteSpace(GetPath()))
                return FileIO.ResourceReferencePath(this.path);

            if (this.parent != null)
                return FileIO.ResourceReferencePath(this.parent.GetHostedFilePath());

            return String.Empty;
        }

        /// <summary>
        /// Projects are rejected because they have no hosting directory of their own.
        /// </summary>
        public string GetHostedDirectory()
        {
            if (this is GMProject)
                throw new ArgumentException("Cannot get hosted directory for GMProject");

            var currentRes = this;
            
            while (true)
            {
                if (!String.IsNullOrWhiteSpace(currentRes.GetPath()))
                    return FileIO.ResourceReferencePath(currentRes.GetDirectory());

                var parent = currentRes.parent;
                // Throws when the chain ends before any ancestor with its own path is found.
                if (parent == null || currentRes is GMProject)
                    throw new Exception("Cannot locate directory of resource");

                currentRes = parent;
            }
        }
        #endregion // Resource Paths

        #region Hosting
        /// <summary>
        /// Does this resource have an explicity path and directory, or is it hosted by some higher parent resource
        /// </summary>
        /// <returns></returns>
        public virtual bool HasOwnDirectory()
        {
            return !String.IsNullOrEmpty(this.GetPath());
        }
        #endregion //Hosting
        
        #region Folder Path
        /// <summary>
        /// The Folder Path is the physical Folder Name in which the resource sits within its ownership tree - e.g. a sprite may have
        ///    parents sprites_1 -> sprites. This will resolve to the full local path.
        /// </summary>
        /// <returns></returns>
        public string GetFolderPath()
        {
            // Only a folder parent gives a path. A project or resource parent gives an empty
            // string.
            return this.parent is GMFolder parentIsFolder ? parentIsFolder.folderPath : "";
        }

        /// <summary>
        /// Derive the path relative to the project file folder.
        /// "optionalRootFolderName": "", or the name of an asset type, e.g. "Sprites"
        /// Returns: relative path starting with optionalRootFolderName name parameter which can be empty.
        /// Example return values: "Sprites", "Audio/Dogs/Black Labrador.yy"
        /// Called from: AssetBrowser on rename
        /// </summary>
        public string GetAssetBrowserFolderPath(string optionalRootFolderName)
        {
            // No null check: a resource with no parent throws at parentRes.GetPath().
            var parentRes = this.parent;

            if (parentRes is GMProject _)
                return String.Empty;

            var relativeParentPath = parentRes.GetPath();
        
            if (relativeParentPath.StartsWith("folders/"))
                relativeParentPath = relativeParentPath.Substring(8);

            if (relativeParentPath.EndsWith(".yy"))
                relativeParentPath = relativeParentPath.Substring(0, relativeParentPath.Length - 3);

            // A null root is skipped, but an empty root still adds a leading "/".
            if (optionalRootFolderName != null)
                relativeParentPath = optionalRootFolderName + '/' + relativeParentPath;

            return relativeParentPath;
        }
        #endregion //Folder Path
        
        #region Equality and Compare
        public virtual bool HandlesFile(String _platformSafeFile)
        {
            // Usually hosting is per-folder, this will be overridden for things stored within a folder that the
            // resource doesn't own e.g. a character dialog line for a CharacterConversation lives within its 'own'
            // conversation file, essentially a file hosting itself.
            return (this.path == _platformSafeFile) || _platformSafeFile.StartsWith(GetDirectory());
        }
        #endregion //Equality and Compare

        #region Deserialise
        public void PostDeserialise(GMProject _project)
        {
            // project is set before SetGhostLink, which needs project.pathToProjectFolder to
            // locate the folder.
            this.project = _project;
            SetGhostLink();
            PostDeserialise2(_project);
        }

        /// <summary>
        /// Post load actions are "the what needs to come before it is visible to apis etc" e.g. inbuilt references,
        /// resources used, project changed.
        /// </summary>
        public virtual void PostDeserialise2(GMProject _project)
        {
            // Set again because overrides can be called directly, not only through
            // PostDeserialise.
            this.project = _project;

            mAdapter?.PostDeserialise(_project);
            
            // Patch all the references. These were created before we had deserialised the project, so now we need to patch them all up.

            if (m_refPatchList != null)
            {
                foreach (var id in m_refPatchList)
                {
                    var res = id.resource;
                    if (res != null)
                    {
                        // The Contains check matters because AddReference skips its duplicate
                        // check while loading.
                        if (!res.references.Contains(this))
                            res.AddReference(this);
                        // Hooks the delete callback only for properties that do not have one yet.
                        // resCurr is null, so nothing is unhooked.
                        if (IdRefProperties.ContainsKey(id.propertyName) == false)
                            this.HookIdRefDeleteCallback(null, res, id.propertyName);
                    }
                }
            }

            // Ordinary resources that arrive with no parent are recorded in LostResources and
            // reattached to the project. Types stored outside the folder tree are left without a
            // parent.
            if (parent == null && !ReferenceEquals(this, _project) && !(this is GMFolder || this is GMIncludedFile || this is GMOptionsBase || this is GMTextureGroup || this is GMAudioGroup))
            {
                _project.LostResources.Add(this.name);
                this.parent = _project; // Add this ~ pictures/objects/sprites ~ folder locations must have the resource added to the project
            }

            SetIChangeableOwners();
        }

        /// <summary>
        /// This Post-Deserialiser is intended to be called after each resource has been restored to its initial loaded state, and allows
        /// additional processing within each type not available by using <code>PostDeserialiser()</code> 
        /// </summary>
        /// <seealso cref="PostDeserialise(SolbeTec.Resources.GMProject)"/>
        public virtual void PostImport(GMProject _project)
        {
            this.project = _project;

            this.mAdapter?.PostImport(_project);

            // go recursive on subresources
            if (this is IResourceContainer container)
                if (container.ContainsSubResources())
                    foreach (var res in container.GetResources(ContainerSorting.None, false))
                        res.PostImport(_project);

            // PostImport to be called after the GMProject PostImport coalesces all project resources, so this works out
            RemoveBadReferences();
        }

        /// <summary>
        /// Some Resource types instantiate complex resource graphs in their PostDeserialise method. This method is
        /// intended to implement further Project-specific configuration, associating the Resource Types in the graph with the instantiated configuration -
        /// subclasses may internally store the "raw" sub-Resource tree configurations, and having the graphs instantiated, re-process them
        /// into the newly parented resource graphs.
        /// </summary>
        protected virtual void SetIChangeableOwners()
        {
        }

        protected virtual void UpdateParent(ResourceBase _oldParent)
        {
            // Cannot do reference linking until we are active. (We could do it when we restore, if we kept track of where_to_restore we'd need to place us.)
            if (ResourceState.Active != this.State)
                return;

            // If there is no parent and no old parent or if there is no change in parenting then prevent further 
            if (parent == _oldParent)
                return;
            
            if (_oldParent != null)
                _oldParent.RemoveReference(this);

            if (parent != null)
                parent.AddReference(this);
        }
        #endregion //Deserialise

        #region Clone/Copy/Duplicate
        public struct SaveParameters
        {
            public OnSaveSuccess _onSuccess;
            public OnProgressBarUpdate _onUpdate;
            public OnSaveFailed _onFailed;
            public bool mForceSave;
            public string mSaveFrom;

            public SaveParameters(OnSaveSuccess _onSuccess, OnProgressBarUpdate _onUpdate, OnSaveFailed _onFailed)
            {
                mForceSave = false;
                mSaveFrom = String.Empty;
                this._onSuccess = _onSuccess;
                this._onUpdate = _onUpdate;
                this._onFailed = _onFailed;
            }

            /// <summary>
            /// Both fields are first set to defaults and then overwritten by the arguments. The end
            /// state matches the parameters.
            /// </summary>
            public SaveParameters(OnSaveSuccess _onSuccess, OnProgressBarUpdate _onUpdate, OnSaveFailed _onFailed, bool forceSave, string saveFrom)
            {
                mForceSave = false;
                mSaveFrom = String.Empty;
                this._onSuccess = _onSuccess;
                this._onUpdate = _onUpdate;
                this._onFailed = _onFailed;
                mForceSave = forceSave;
                mSaveFrom = saveFrom;
            }
        }
        
        public record ResourceDuplicationDetail
        (
            ResourceBase OriginalResource,
            GMNode Parent,
            String NewName,
            String NewRelPath
        );
        #endregion //Clone/Copy/Duplicate

        #region Duplicate
        /// <summary>
        /// Duplicate the resource within its own project, keeping its hosted file path.
        /// </summary>
        /// <returns></returns>
        public ResourceBase DuplicateSimple()
        {
            // Name and parent are null, so with a single detail the record keeps its name and the
            // same relative path.
            var detail = new ResourceDuplicationDetail(this, null, null, GetHostedFilePath());
            return DuplicateAll(new[] { detail }, false, project).Single();
        }

        public ResourceBase Duplicate(bool _deferPostDuplicate = false, GMProject _project = null, bool _relinkPrefabLinks = false)
        {
            var detail = new ResourceDuplicationDetail(this, null, null, GetHostedFilePath());
            return DuplicateAll(new[] { detail }, _deferPostDuplicate, _project, _relinkPrefabLinks).Single();
        }
        
        public ResourceBase DuplicateAs(String newName, bool _deferPostDuplicate = false, GMProject _project = null, bool _relinkPrefabLinks = false)
        {
            //GetDirectory() returns the duplicated resource's folder, without name, since in case of a folder, GetPath() is empty.
            var newDirectory = GetDirectory(newName);
            var detail = new ResourceDuplicationDetail(this, null, newName, newDirectory);
            return DuplicateAll(new[] { detail }, _deferPostDuplicate, _project, _relinkPrefabLinks).Single();
        }

        public static ResourceBase[] DuplicateAll(ResourceDuplicationDetail[] resourcesToDuplicate, bool _deferPostDuplicate = false, GMProject _project = null, bool _relinkPrefabLinks = false)
        {
            // replacement iteration strategy for use in the JSON modifier code block
            var linkReplacements = resourcesToDuplicate.Select(x =>
                (
                    originalName: x.OriginalResource.name,
                    originalRelPath: x.OriginalResource.GetUnixStyleRelPathToYY(x.OriginalResource.name),
                    newName: x.NewName,
                    newRelPath: x.NewRelPath
                ))
                .Where(x => x.originalName != x.newName || x.originalRelPath != x.newRelPath)
                .ToArray();

            var injector = new List<SerialiserFileIdAndContent>();

            foreach (var resourceDetail in resourcesToDuplicate)
            {
                // Duplicating several resources at once needs explicit names and paths, because
                // unchanged ones would collide in the same location.
                if (resourceDetail.NewName == null && resourcesToDuplicate.Length > 1)
                    throw new Exception("Cannot duplicate multiple files unless all have new names specified.");
                if (resourceDetail.NewRelPath == null && resourcesToDuplicate.Length > 1)
                    throw new Exception("Cannot duplicate multiple files unless all have new relative paths specified.");

                // The original is serialised to its file image and parsed back, so the copy shares
                // no objects with the source.
                var dynamicTreeRes = GMSCJsonReader.ParseToDynamicTree(SerialisationCompiledCode.Code.ToJsonUtf8FileImage(resourceDetail.OriginalResource), $"Resource duplication file image for {resourceDetail.OriginalResource.name} in {resourceDetail.OriginalResource.project.name}");
                var rec = dynamicTreeRes.Record;
                // Each field is rewritten only when present. The "name" compatibility field is
                // rewritten only alongside resourceVersion.
                if (rec.ContainsFieldName("parent"))
                    rec.Replace("parent", resourceDetail.Parent);
                if (rec.ContainsFieldName("%Name"))
                    rec.Replace("%Name", GMString.Of(resourceDetail.NewName));
                if (rec.ContainsFieldName("resourceVersion") && rec.ContainsFieldName("name"))
                    rec.Replace("name", GMString.Of(resourceDetail.NewName));
                
                // Links between resources in the same batch are redirected to their new names and
                // paths.
                LinksParser.ApplyLinkRenaming(rec, linkReplacements);
                
                // Optionally rewrite links to the original project into prefab links
                if (_relinkPrefabLinks)
                    LinksParser.UpdateProjectLinksToPrefabLinks(rec, resourceDetail.OriginalResource.project.name);
                
                var updatedJsonBuffer = dynamicTreeRes.ToUtf8JsonFileImage();

                var injectResource = new SerialiserFileIdAndContent(SerialiserFileId.RelPathInUsersGame(resourceDetail.NewRelPath), updatedJsonBuffer);
                
                injector.Add(injectResource);
            }
            
            // These settings are passed as given. Refresh uses true, true for the first two flags.
            var settings = new SerialiserSettings(false, false, null);

            // If our duplication op has a specified destination project, the duplicate is loaded into that project,
            // else it is loaded into the user's project
            var destProject = _project ?? ProjectInfo.UserProject;
            
            // The code assumes LoadAdditionalResources returns entries in the same order as
            // injector, because index i pairs the results with resourcesToDuplicate.
            var LoadedResources = Service.LoadAdditionalResources(destProject, injector, ProjectInfo.PrefabCentralPaths, settings);

            for (int i = 0; i < resourcesToDuplicate.Length; i++)
            {
                var resourceDetail = resourcesToDuplicate[i];
                var loadedResource = LoadedResources[i].Item2;
                // Hooks run in this order: DuplicateExtraActions1, then PostDuplicate unless
                // deferred, then DuplicateExtraActions2. Deferral skips only the middle step.
                resourceDetail.OriginalResource.DuplicateExtraActions1(loadedResource, destProject);
                
                if (!_deferPostDuplicate)
                    resourceDetail.OriginalResource.PostDuplicate(loadedResource);
                
                resourceDetail.OriginalResource.DuplicateExtraActions2(loadedResource);
            }
            
            return LoadedResources.Select(x => x.Item2).ToArray();
        }

        // For Tilesets and other special duplications; this is after deserialise, before post-duplicate.
        protected virtual void DuplicateExtraActions1(ResourceBase res, GMProject _destProject = null) {}

        // For Tilesets and other special duplications; this is after post-duplicate.
        protected virtual void DuplicateExtraActions2(ResourceBase res) {}
        #endregion //Duplicate

        #region Behaviours
        public virtual void PostDuplicate(ResourceBase _from)
        {
            mAdapter?.PostDuplicate(_from);
        }

        /// <summary>
        /// Rename a resource's directory name (not its `Sprites/sprite0` bit, just the directory up to that point)
        /// e.g. "Sprites/sprite0" -> "Images/sprite0"
        ///      "folders/Sprites/sprite0.yy" -> "folders/Images/sprite0.yy"
        /// </summary>
        protected virtual bool RenameResourceDirectory(String _current, String _newName)
        {
            // A missing old or new name leaves the disk untouched but counts as failure.
            if (String.IsNullOrWhiteSpace(_current) || String.IsNullOrWhiteSpace(_newName))
                return false;

            var projPath = project.pathToProjectFolder;
            var curSource = FileIO.PathCombine(projPath, GetDirectory(_current));
            // The folder goes through a ".new" staging copy, so a failed second copy leaves the
            // data in the staging folder.
            var tempDest = FileIO.PathCombine(projPath, GetDirectory(_newName + ".new"));

            var newDirectory = GetDirectory(_newName);
            var newSource = FileIO.PathCombine(projPath, newDirectory); 
            // The .yy file is renamed inside the folder that has already moved, which is why these
            // paths are built from newSource.
            var old_yyFile = FileIO.PathCombine(newSource, _current + ".yy");
            var tempFile = FileIO.PathCombine(newSource, _newName + ".new");
            var new_yyFile = FileIO.PathCombine(newSource, _newName + ".yy");
            
            if (FileIO.CheckFolderExists(curSource))
            {
                if (FileIO.CopyFolder(curSource, tempDest))
                {
                    // The source is deleted as soon as the first copy succeeds. A failure after
                    // this point leaves only the staging folder.
                    FileIO.DeleteFolder(curSource);

                    if (FileIO.CopyFolder(tempDest, newSource))
                    {
                        FileIO.DeleteFolder(tempDest);

                        // A failed .yy rename does not change the result. The method still returns
                        // true.
                        if (new_yyFile != old_yyFile && FileIO.CheckFileExists(old_yyFile))
                        {
                            if (FileIO.CopyFile(old_yyFile, tempFile))
                            {
                                FileIO.DeleteFile(old_yyFile);
                                if (FileIO.CopyFile(tempFile, new_yyFile))
                                    FileIO.DeleteFile(tempFile);
                            }
                        }
                    }
                    else return false;
                }
                else return false;
            }
            // Also returns true when the current folder does not exist, for example when the
            // resource has not been saved yet.
            return true;
        }
        
        /// <summary>
        /// Rename a resource file within its own folder e.g. the ".yy" file name (the file defining the sprite name) or a CollisionMap,
        /// which is `Sprites/sprite0` -> `Sprites/newName`
        /// </summary>
        public virtual bool RenameResourceFile(String _resName, String _current, String _newName)
        {
            if (String.IsNullOrWhiteSpace(_current) || String.IsNullOrWhiteSpace(_newName))
                return false;

            var projPath = project.pathToProjectFolder;
            var folderName = GetDirectory(_resName);
            // Unlike RenameResourceDirectory, the names passed here are file names and not
            // resource names.
            var curFile = FileIO.PathCombine(projPath, folderName, _current);
            var tempFile = FileIO.PathCombine(projPath, folderName, _current + ".new");
            var newFile = FileIO.PathCombine(projPath, folderName, _newName);
            if (FileIO.CheckFileExists(curFile))
            {
                if (FileIO.CopyFile(curFile, tempFile))
                {
                    FileIO.DeleteFile(curFile);
                    if (FileIO.CopyFile(tempFile, newFile))
                        FileIO.DeleteFile(tempFile);
                    else return false;
                }
                else return false;
            }
            return true;
        }

        /// <summary>
        /// Trigger a rename operation - do nothing if planning to re-save the existing name
        /// </summary>
        protected virtual bool Rename(String _newName)
        {
            bool proceed = true;

            // Inactive resources and read-only projects skip validation and disk changes and
            // always proceed.
            if (IsActive && project?.isReadOnly == false)
            {
                // Returning false on an identical name keeps the name setter from raising a change
                // or touching the watcher.
                if (_newName == name)
                    return false;

                var nameValidator = (SerialiseInfo.GetMetaData(this.GetType().Name) as ResourceMetaData)?.nameValidator;
                // The validator can veto the rename. If it does, no folder is moved and no lookup
                // is updated.
                if (name != null && nameValidator?.Invoke(this, _newName, true) == false)
                {
                    proceed = false;
                }
                else
                {
                    // Rename (may need to) rename already-saved resource files
                    if (HasOwnDirectory())
                        if (!String.IsNullOrWhiteSpace(this.name))
                            if (!RenameResourceDirectory(this.name, _newName))
                                return false;

                    // The lookup update runs before mName changes, so it is given both the old
                    // name and the new one.
                    project?.UpdateResourceNameLookup(this, name, _newName);
                }

                if (proceed)
                {
                    // Referencing resources store this one by name or path, so they are marked for
                    // re-saving.
                    foreach (var resource in references)
                        resource.SetDirty();

                    FileIO.RequestProjectSave();
                }
            }

            return proceed;
        }

        public virtual bool RenameAssociatedFiles(String _oldName, String _newName)
        {
            return true;
        }

        #endregion //Behaviours
        
        #region Dirty Flags
        /// <summary>
        /// The "asterisk" flag - unsaved data not yet committed to file
        /// </summary>
        bool m_isDirtyDoNotDirectlySet = true;

        [InspectableIgnore]
        public bool isDirty
        {
            get { return m_isDirtyDoNotDirectlySet; }
            internal set
            {
                // A request to set dirty is ignored while inactive and inside prefab projects.
                // Clearing always applies.
                if (value)
                {
                    if (!this.IsActive)
                        return;

                    if (this.project != null && IsInPrefabProject())
                        return;
                }

                m_isDirtyDoNotDirectlySet = value;
            }
        }

        #endregion //Dirty Flags

        #region Modified Status
        [InspectableIgnore]
        public List<string> modifiedFiles = new List<string>();

        /// <summary>
        /// A pending refresh from an edit or a removal from disk both count as modified.
        /// </summary>
        [InspectableIgnore]
        public bool isModified => this.needsRefresh || this.hasDisappearedFromDisk;

        bool mNeedsRefresh = false;
        [InspectableIgnore]
        public bool needsRefresh //called when yyp file is modified
        {
            get { return mNeedsRefresh; }
            internal set
            {
                // Subclasses can opt out, and then this flag and modifiedFiles are never changed.
                if (!isInterestedInModifications())
                    return;

                mNeedsRefresh = value;

                if (value)
                {
                    OnPendingRefresh?.Invoke(this);
                    // The project also hosts itself, so the check keeps it from being notified
                    // twice.
                    if (project != null && project != this)
                        project.OnPendingRefresh?.Invoke(this);
                }
                else
                {
                    // Clearing the flag also forgets which files changed. Refresh relies on this
                    // by clearing it last.
                    this.modifiedFiles.Clear();
                }
            }
        }
        
        protected virtual bool isInterestedInModifications()
        {
            return true;
        }

        bool mHasDisappearedFromDisk = false;

        [InspectableIgnore]
        public bool hasDisappearedFromDisk
        {
            get { return mHasDisappearedFromDisk; }
            internal set
            {
                if (!isInterestedInDeletions())
                    return;

                mHasDisappearedFromDisk = value;

                if (value)
                {
                    OnPendingRefresh?.Invoke(this);
                    // Unlike needsRefresh, there is no self check here, so a project is notified
                    // twice.
                    project?.OnPendingRefresh?.Invoke(this);
                }
                else
                    this.modifiedFiles.Clear();
            }
        }
        
        protected virtual bool isInterestedInDeletions()
        {
            return true;
        }
        #endregion //Modified Status

        #region Change Queries

        public void SetDirty()
        {
            this.isDirty = true;

            var par = this.parent;
            // Dirty state spreads to every ancestor. Each ancestor applies its own rules for
            // inactive and prefab resources.
            if (par != null) par.SetDirty();
        }

        internal virtual void ClearDirty()
        {
            isDirty = false;
        }
        #endregion //Change Queries

        #region Events
        public event DeleteEventCallback OnDestroyed;
        public event DeleteEventCallback OnDisposed;
        public event DeleteEventCallback OnDeleted;

        public event RestoreEventCallback OnRestored;
        public event RefreshEventCallback OnRefreshed;
        public event RefreshPendingCallback OnPendingRefresh;

        
        #region Events - Refresh
        public virtual void Refresh()
        {
            // update content
            var projectDir = "";
            if (this.project != null)
                projectDir = this.project.pathToProjectFolder;
            else
            {
                if (this is GMProject _prj)
                    projectDir = FileIO.FolderName(_prj.pathToYYP);
            }

            var referencePath = this.GetHostedFilePath();
            // Reloads only when the hosted file itself is among the changed files, compared
            // case-insensitively.
            if (modifiedFiles.Contains(referencePath, StringComparer.OrdinalIgnoreCase))
            {
                var prj = project;

                var filepath = FileIO.PathCombine(projectDir, referencePath);
                var data = FileIO.ReadDataFile(filepath);
                // A missing file throws, and needsRefresh is left set because the throw skips the
                // clearing below.
                if (data == null)
                    throw new Exception("Failed to re-load resource file from '" + filepath + "'.");
                
                var settings = new SerialiserSettings(true, true, null);
                
                var initialFile = new SerialiserFileIdAndContent(SerialiserFileId.RelPathInUsersGame(path), data);
                var refreshedResource = Service.LoadRefreshedResource(prj, initialFile, ProjectInfo.PrefabCentralPaths, settings);
                
                // Data is copied into this instance so existing references to it stay valid.
                // PostDeserialise then rebuilds references and the ghost link.
                DataMemberCopier.CopyFieldsAndProperties(refreshedResource, this, false);

                PostDeserialise(prj);
            }

            // clear undo commands associated with this resource
            project?.ProjectUndo.Clear(this, true);

            // invalidate cached properties and child lists
            Throw_Change(Changeable.Wildcard, null, false);

            // Refresh Adapter also, adapters shouldn't really declare bits of the object tree in their ctors
            adapter<ResourceAdapter>()?.Refresh();

            // invoke the callbacks
            Throw_Refresh(this);
            project?.Throw_Refresh(this);

            // Cleared last, and this also clears modifiedFiles.
            needsRefresh = false;
        }

        /// <summary>
        /// Called to refresh an existing resource that exists already but needs updating with
        /// entirely fresh data that has been loaded from a file that was just modified. We want the
        /// resource itself to be fully functional so that references to it remain valid, so it's
        /// updated in-place. Subclasses that override this should just return silently without doing
        /// anything if their resource type doesn't have any Refresh support.
        /// </summary>
        /// <param name="_directory">Location of the specific resource file(s) we want to deserialize from.</param>
        internal virtual void Refresh_DeserialiseInto(string _directory)
        {
        }

        protected void Throw_Refresh(ResourceBase _sender)
        {
            OnRefreshed?.Invoke(_sender);
        }
        #endregion //Events - Refresh

        #region Events - Watching
        protected Dictionary<String, List<ChangedEventCallback>> WatchedProperties = new Dictionary<string, List<ChangedEventCallback>>();
        
        public void StartWatchingForChange(ChangedEventCallback _callback, string _property = null)
        {
            Changeable.StartWatchingForChangeIn(WatchedProperties, _callback, _property);
        }

        public void StopWatchingForChange(ChangedEventCallback _callback, string _property = null)
        {
            Changeable.StopWatchingForChangeIn(WatchedProperties, _callback, _property);
        }
        #endregion //Events - Watching
        
        #region Lifecycle Invocations
        public virtual void Throw_Delete()
        {
            OnDeleted?.Invoke(this);
        }

        // Use of this suggests the resource was created externally prior to deserialisation, which is unusual?
        protected virtual void Throw_Dispose()
        {
            OnDisposed?.Invoke(this);
        }

        protected virtual void Throw_Destroy()
        {
            OnDestroyed?.Invoke(this);
        }

        protected virtual void Throw_Restore(Object _userdata = null)
        {
            OnRestored?.Invoke(this, _userdata);
        }
        #endregion // Lifecycle Invocations
        #endregion //Events        
        
        #region ResourceValueChange
        [MethodImpl(MethodImplOptions.AggressiveInlining)] protected bool SetValueAndThrowChange<T>(T _value, ref T _toSet, [CallerMemberName] String _property = null) => Changeable.SetValueAndThrowChangeIn(_value, ref _toSet, this, _property);

        [MethodImpl(MethodImplOptions.AggressiveInlining)] protected void SetValueAndThrowChangeNoDirty<T>(T _value, ref T _toSet, [CallerMemberName] String _property = null) => Changeable.SetValueAndThrowChangeIn(_value, ref _toSet, this, _property, _setDirty: false);

        protected void SetReferencedResourceListener(ResourceBase oldRes, ResourceBase newRes, ChangedEventCallback _callback, string _watchedProp = null)
        {
            // Destroyed resources may still unhook old listeners, but new ones are only attached
            // while active.
            if (ResourceState.Active == this.State || ResourceState.Destroyed == this.State)
            {
                if (!ProjectInfo.Converting)
                    if (!ReferenceEquals(oldRes, newRes))
                    {
                        if (oldRes != null)
                            oldRes.StopWatchingForChange(_callback, _watchedProp);
                        
                        if (newRes != null && ResourceState.Active == this.State)
                            newRes.StartWatchingForChange(_callback, _watchedProp);
                    }
            }
        }
        
        protected void SetReferencedResourceDeletedListener(ResourceBase oldRes, ResourceBase newRes, DeleteEventCallback _callback)
        {
            // Same rules as SetReferencedResourceListener, applied to OnDeleted.
            if (ResourceState.Active == this.State || ResourceState.Destroyed == this.State)
            {
                if (!ProjectInfo.Converting)
                    if (!ReferenceEquals(oldRes, newRes))
                    {
                        if (oldRes != null)
                            oldRes.OnDeleted -= _callback;
                        
                        if (newRes != null && ResourceState.Active == this.State)
                            newRes.OnDeleted += _callback;
                    }
            }
        }

        /// <summary>
        /// This never tests value equality, because serialised primitive copy resources whilst undoing,
        /// so cannot filter out changes per their design.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)] protected void SetValueAndAlwaysThrowChange<T>(T _value, ref T _toSet, [CallerMemberName] String _property = null) => Changeable.SetValueAndAlwaysThrowChangeIn(_value, ref _toSet, this, _property);
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
		protected void SetConfigValueAndThrowChange<T>(T _value, ref T _toSet, bool _relativePath = false, [CallerMemberName] String _property = null, bool warnOnReadonly = true, bool isTraitConfigValue = false)
        {
            // The project's current config is compared with this resource's own config. A match,
            // or no config, writes straight to the field.
            var activeConfig = project?.config;

            // Delegate to the base (config-agnostic) setter if the project in null, we're not updating the active config, or if we're not assigning an 
            // active config.
            if (activeConfig == null || activeConfig == this.config || String.Empty == activeConfig)
            {
                // Equality is checked by hand, so setting an equal value stores no undo command
                // and raises no change.
                if ((_toSet == null && _value != null) || (_toSet != null && !_toSet.Equals(_value)))
                {
                    StoreUndoCommand(PropertyUndoCommand<T>.Create(_toSet, _value, this, _property));
                    _toSet = _value;
                    Throw_Change(_property);
                }
                return;
            }
            
            // ensure we have values to work with
            ConfigValues ??= new Dictionary<string, Dictionary<String, String>>();
            
            // else we are updating an non-zero config and need to store a config-specific value that overrides the default value for _toSet
            // the default value is updated by copying _value to _toSet.
            
            if (!ConfigValues.TryGetValue(activeConfig, out var configValues))
                configValues = new Dictionary<string, String>();
                
            // Only record delta from another config if not already recorded for this config
            String valToCompare = ConvertToJsonValue(project, _value);
            if (!configValues.ContainsKey(_property))
            {
                // Walks from the active config up the parent chain to the base config. Only the
                // nearest ancestor that sets this property is compared.
                for (var parentConfig = activeConfig; parentConfig != project?.configs?.name; parentConfig = project?.GetConfigParent(parentConfig))
                {
                    if (ConfigValues.TryGetValue(parentConfig, out var parentConfigVals))
                    {
                        // Test for value and overrides having been set on the parent, discarding anything when it is an exact match and isn' a relative path
                        if (parentConfigVals.TryGetValue(_property, out var setValue))
                        {
                            valToCompare = ConvertToJsonValue(project, _value);

                            // A value equal to the inherited one is not stored, unless it is a
                            // relative path, which is always kept for the config.
                            if (setValue == valToCompare && !_relativePath)
                                return;
                            
                            break;
                        }
                    }
                }
            }

            if (string.IsNullOrWhiteSpace(valToCompare))
                valToCompare = ConvertToJsonValue(project, _value);
            
            // We set the value and store it, so that the value is written out against this config
            StoreUndoCommand(PropertyUndoCommand<T>.Create(_toSet, _value, this, _property));
            // Only the config override is written. _toSet keeps the base value.
            configValues[_property] = valToCompare; //NOTE: Prev. value also sent to undo cmd, but overwritten here

            // Stored under project.config, which is the same value as activeConfig.
            ConfigValues[project?.config] = configValues;
            
            // and we still notify the change so dependants see it
            Throw_Change(_property);
        }
        
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
		protected void SetConfigValueAndAlwaysThrowChange<T>(T _value, ref T _toSet, [CallerMemberName] String _property = null)
        {
            var activeConfig = project?.config;

            // Delegate to the base (config-agnostic) setter if the project in null, we're not updating the active config, or if we're not assigning an 
            // active config.
            if (activeConfig == null || activeConfig == this.config || String.Empty == activeConfig)
            {
                StoreUndoCommand(PropertyUndoCommand<T>.Create(_toSet, _value, this, _property));
                _toSet = _value;
                Throw_Change(_property);
                return;
            }
            
            // ensure we have values to work with
            ConfigValues ??= new Dictionary<string, Dictionary<String, String>>();
            
            // else we are updating an non-zero config and need to store a config-specific value that overrides the default value for _toSet
            // the default value is updated by copying _value to _toSet.
            
            if (!ConfigValues.TryGetValue(activeConfig, out var configValues))
                configValues = new Dictionary<string, String>();
                
            // Only record delta from another config if not already recorded for this config
            String valToCompare = ConvertToJsonValue(project, _value);
            if (!configValues.ContainsKey(_property))
            {
                // Unlike the other setter, this walk does not guard against a null project or
                // configs.
                for (var parentConfig = activeConfig; parentConfig != project.configs.name; parentConfig = project.GetConfigParent(parentConfig))
                {
                    if (ConfigValues.TryGetValue(parentConfig, out var parentConfigVals))
                    {
                        if (parentConfigVals.TryGetValue(_property, out var setValue))
                        {
                            valToCompare = ConvertToJsonValue(project, _value);
                            if (setValue == valToCompare)
                                return;
                            else
                                break;
                        }
                    }
                }
            }

            if (string.IsNullOrWhiteSpace(valToCompare))
                valToCompare = ConvertToJsonValue(project, _value);
            
            // We set the value and store it, so that the value is written out against this config
            StoreUndoCommand(PropertyUndoCommand<T>.Create(_toSet, _value, this, _property));
            configValues[_property] = valToCompare; //NOTE: Prev. value also sent to undo cmd, but overwritten here

            ConfigValues[project?.config] = configValues;
            
            // and we still notify the change so dependants see it
            Throw_Change(_property);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
		protected T GetConfigValue<T>(T _value, [CallerMemberName] String _property = null)
        {
            if (ConfigValues != null && ResourceState.Active == State) 
            {
                var activeConfig = project?.config;

                // The base config returns the field directly. Overrides apply only to other
                // configs.
                if (activeConfig == this.config || String.Empty == activeConfig)
                    return _value;

                if (!ConfigValues.TryGetValue(activeConfig, out var configVals))
                {
                    // If the active config has no overrides at all, the nearest ancestor that has
                    // some is used.
                    for (; activeConfig != project.configs.name; activeConfig = project.GetConfigParent(activeConfig))
                    {
                        if (ConfigValues.TryGetValue(activeConfig, out configVals))
                        {
                            break;
                        }
                    }
                }
                
                if (configVals != null && configVals.TryGetValue(_property, out var valueFound))
                {
                    // Resource-typed values are stored as JSON with "name" and "path" and are
                    // resolved through the project. An empty object or a missing field gives
                    // default.
                    if (typeof(T).IsAssignableTo(typeof(ResourceBase)))
                    {
                        var jsonVal = JToken.Parse(valueFound);
                        if (!jsonVal.HasValues)
                            return default;
                        var jsonVal_name = jsonVal.Value<string>("name");
                        var jsonVal_type = jsonVal.Value<string>("path");
                        if (!String.IsNullOrWhiteSpace(jsonVal_name) && !String.IsNullOrWhiteSpace(jsonVal_type))
                            return (T) (object) project.ResolveResourceLink(new ResourceLinkTarget
                            {
                                name = jsonVal_name, path = jsonVal_type
                            });
                        return default;
                    }
                    else 
                        return JToken.Parse("{\"" + _property + "\" : \"" + valueFound + "\"}").Value<T>(_property);
                }

                // Reached when the chosen config lacks this property. The search continues up the
                // parents, but starts from where the first walk stopped.
                while (activeConfig != project.configs.name)
                {
                    if (ConfigValues.TryGetValue(activeConfig, out configVals) && configVals.TryGetValue(_property, out valueFound))
                    {
                        if (typeof(T).IsAssignableTo(typeof(ResourceBase)))
                        {
                            var jsonVal = JToken.Parse(valueFound);
                            if (!jsonVal.HasValues)
                                return default;
                            var jsonVal_name = jsonVal.Value<string>("name");
                            var jsonVal_type = jsonVal.Value<string>("path");
                            if (!String.IsNullOrWhiteSpace(jsonVal_name) && !String.IsNullOrWhiteSpace(jsonVal_type))
                                return (T) (object) project.ResolveResourceLink(new ResourceLinkTarget
                                {
                                    name = jsonVal_name, path = jsonVal_type
                                });
                            return default;
                        }
                        else return JToken.Parse("{\"" + _property + "\" : \"" + valueFound + "\"}").Value<T>(_property);
                    }

                    activeConfig = project.GetConfigParent(activeConfig);
                }
            }

            return _value;
        }
        
        internal virtual bool ConfigDeleted(String _configName)
        {
            bool affected = false;
            if (ConfigValues != null && ConfigValues.TryGetValue(_configName, out var _))
            {
                ConfigValues.Remove(_configName);
                // Removing or renaming a config's overrides marks the resource unsaved. The dirty
                // rules still apply.
                this.isDirty = true;
                affected = true;
            }

            return affected;
        }

        internal virtual bool ConfigRenamed(String _oldName, String _newName)
        {
            bool affected = false;
            if (ConfigValues != null && ConfigValues.TryGetValue(_oldName, out var configVals))
            {
                ConfigValues.Remove(_oldName);
                ConfigValues[_newName] = configVals;
                this.isDirty = true;
                affected = true;
            }

            return affected;
        }
        
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected T GetValue<T>(T _value, [CallerMemberName] String _property = null)
		{
			return _value;
		}
		
		public void Throw_Change([CallerMemberName] String _property = null, Object _object = null, Boolean _setDirty = true)
		{
            // Suppressed events also skip the dirty flag and propagation to the owner.
            if (EventsSuppressed)
                return;

            if (_setDirty)
                this.isDirty = true;

            if (_object == null)
                _object = this;
            
            Changeable.ThrowChangeIn(WatchedProperties, _property, _object);
            
            // get change to pipe up the chain if required
            Owner?.Throw_Change(_property, _object, _setDirty);
        }

        /// <summary>
        /// Events can be suppressed prior to deserialise - do not alter this to monitor state > Active, as the GMProject State is set as all resources are loaded, and this would capture part of PostDeserialise
        /// </summary>
        bool mSuppress;
        public bool EventsSuppressed
        {
            get
            {
                // Built-in suppression covers creation, serialisation, destruction, project load,
                // conversion and saving, regardless of mSuppress.
                if (
                    State == ResourceState.Created || 
                    ResourceState.Deserialising == State ||
                    ResourceState.Serialising == State || 
                    ResourceState.Destroyed == State || 
                    ProjectInfo.IsLoading || 
                    ProjectInfo.Converting 
                    || project?.isSaving == true
                    )
                {
                    return true;
                }

                return mSuppress;
            }
            set => mSuppress = value;
        }

        public bool UndoSuppressed { get; set; }
        #endregion // ResourceValueChange

        #region ID References
        /// <summary>
        /// Delete callbacks registered on referenced resources, mapped by the referencing property name.
        /// </summary>
        private readonly Dictionary<string, DeleteEventCallback> IdRefProperties = new Dictionary<string, DeleteEventCallback>();

        public void HookIdRefDeleteCallback(ResourceBase resCurr, ResourceBase resNew, string _propertyName)
        {
            // The old target's delete handler is detached only when one was recorded for this
            // property.
            if (resCurr != null && IdRefProperties.TryGetValue(_propertyName, out var deleteRefCallback))
            {
                resCurr.OnDeleted -= deleteRefCallback;
                IdRefProperties.Remove(_propertyName);
            }

            // Same-file targets are not hooked, because deleting them deletes this resource too.
            if (resNew != null && resNew.GetHostedFilePath() != this.GetHostedFilePath())
            {
                // When the resource is deleted, the reference is no longer valid, so remove it.
                DeleteEventCallback newDeleteRefCallback = _res => this.GetType()?.GetProperty(_propertyName)?.SetValue(this, null);
                resNew.OnDeleted += newDeleteRefCallback;
                IdRefProperties[_propertyName] = newDeleteRefCallback;
            }
        }
        
        protected virtual void OnRefRename(object _sender, string _property)
        {
            this.SetDirty();
        }

        public void HookIdRefRenameCallback(ResourceBase resCurr, ResourceBase resNew, string _propertyName)
        {
            resCurr?.StopWatchingForChange(OnRefRename, nameof(name));
            resNew?.StartWatchingForChange(OnRefRename, nameof(name));
        }

        /// <summary>
        /// Refactoring to use strings as ids was established so that we don't use a special type on the GMScript/GMSpriteFrame
        /// resources ids meaning that other resources are stored as references. We set the id as a string and it reverts 
        /// the string id to the respective resource and then sets the reference. This is 
        /// so entirely changing the core serialisation functions isn't needed.
        /// 
        /// #Tips #resourceid #resourcereference #idpatcher #patchid 
        /// </summary>
        private bool UpdateResourceReferenceInternal<T>(T _value, ref T _toSet, string _propertyName) where T : ResourceBase
        {
            // Compares by identity. Assigning the same instance again changes nothing and returns
            // false.
            if (ReferenceEquals(_toSet, _value))
                return false;
            
            //Clean up old ref and throw delete/rename events
            ((ResourceBase) _toSet)?.RemoveReference(this);
            T prevValue = _toSet;
            // Removes only the first entry for the previous target, even if it was recorded for a
            // different property.
            int index = m_refPatchList.FindIndex(_idProp => ReferenceEquals(_idProp.resource, prevValue));
            if (index >= 0)
                m_refPatchList.RemoveAt(index);
            
            // Back-references and hooks are set up only while active or loading. Otherwise
            // PostDeserialise2 does it from the patch list.
            if (ResourceState.Active == State || ProjectInfo.IsLoading)
            {
                ((ResourceBase) _value)?.AddReference(this);
                HookIdRefDeleteCallback(_toSet, _value, _propertyName);
                HookIdRefRenameCallback(_toSet, _value, _propertyName);
            }

            // If the reference is hosted in the same file,
            // then we don't need patching - it will materialise in the deserialise.
            if (ProjectInfo.IsLoading || (_value != null && this.GetHostedFilePath() != _value.GetHostedFilePath()))
            {
                m_refPatchList.Add(new SIdRefProp(_value, _propertyName, this));
            }

            return true;
        }

        internal void UpdateResourceReference<T>(T _value, ref T _toSet, [CallerMemberName] String _property = null) where T : ResourceBase
        {
            if(UpdateResourceReferenceInternal(_value, ref _toSet, _property))
            {
                SetValueAndThrowChange(_value, ref _toSet, _property);
            }
        }

        protected void UpdateConfigResourceReference<T>(T _value, ref T _toSet, [CallerMemberName] String _property = null) where T : ResourceBase
        {
            SetConfigValueAndThrowChange(_value, ref _toSet, false, _property);
        }
        #endregion //ID REferences

        #region Deletion and Restoration
        public virtual void Delete()
        {
            // The adapter is warned before State changes and before any reference is cleared.
            mAdapter?.PreDelete();

            // Set to Destroyed first so the property setters below do not add references or undo
            // commands.
            State = ResourceState.Destroyed;

            // Update the name->resource lookup - order dependency for this call & "this.Restore()"
            project?.RemoveResourceNameLookup(this);

            // If there's things I refer to, remove my reference so that when we come to restore those things the refs aren't immediately removed.
            // This is the location where things refer to me.
            if (m_refPatchList.Any())
            {
                // Iterates over a copy because nulling each property through
                // UpdateResourceReference removes entries from m_refPatchList.
                foreach (SIdRefProp prop in m_refPatchList.ToList())
                {
                    mRestorableIds.Add(prop);
                    PropertyInfo pi = GetType().GetProperty(prop.propertyName);
                    if (pi != null)
                    {
                        // The property is looked up on this resource even though Restore writes
                        // through propObj.
                        pi.SetValue(this,null);
                    }
                }
            }
            
            this.mAdapter?.Deleted();
            
            Throw_Delete();

            // We only delete a single resource, but the UI handles reloading it
            if (!(this is GMProject) && project != null && project.isReadOnly == false)
            {
                if (HasOwnDirectory())
                {
                    var proj = project.pathToProjectFolder;
                    var resourceFolder = FileIO.PathCombine(proj, GetDirectory());
                    // Never deletes the project folder itself, even when GetDirectory is empty.
                    if (FileIO.CheckFolderExists(resourceFolder) && resourceFolder != proj)
                    {
                        var success = FileIO.DeleteFolder(resourceFolder);
                        MessageIO.ShowDebugInfo("deleted resource folder: " + resourceFolder + " :" + success.ToString());
                    }

                    FileIO.RequestProjectSave();
                }
            }
        }

        public virtual void Restore()
        {
            // Returns to Active only when a project is reachable. Otherwise it goes back to
            // Created.
            State = project != null ? ResourceState.Active : ResourceState.Created;

            project?.AddResourceNameLookup(this);
            
            if (mRestorableIds.Any())
            {
                foreach (SIdRefProp prop in mRestorableIds.ToList())
                {
                    PropertyInfo info = prop.propObj.GetType().GetProperty(prop.propertyName);
                    if (info != null)
                    {
                        // Reassigning through the setters rebuilds the back-references and patch
                        // entries removed by Delete.
                        info.SetValue(prop.propObj, prop.resource);
                    }
                }
            }

            mRestorableIds.Clear(); //they've been retored now, no lomnger needed.
            mAdapter?.Restored();
            Throw_Restore();
        }
        #endregion //Deletion and Restoration

        #region Save
        /// <summary>
        /// Delegates to ResourceAdapters specialisations - must be overridden to implement
        /// saving to disk - avoid if possible as PBTF is an MVC with serialise/deserialise idiom.
        /// </summary>
        public void Save()
        {
            Runner.RunSequence(GetSaveCommands(false, String.Empty));
        }

        /// <summary>
        /// Delegates to ResourceAdapters specialisations - must be overridden to implement
        /// saving to disk - avoid if possible as PBTF is an MVC with serialise/deserialise idiom.
        /// </summary>
        public IEnumerable<IExecutableCommand> GetSaveCommands(bool forceSave, string savefrom)
        {
            // Commands from subclasses run before the adapter's, and clearing dirty always comes
            // last.
            foreach (var outerAdapter in GetDerivedSaveCommands(forceSave, savefrom))
                yield return outerAdapter;

            if (this.mAdapter != null)
            {
                // Ghost resources list their adapter commands only as comments, so the customised
                // source is never overwritten.
                if (this.IsGhost())
                {
                    yield return ExecutableCommand.Comment(() => "Not saving resource adapter data back to customised resource:" + this.name);
                    foreach (var innerAdapterCommand in mAdapter.GetSaveCommands())
                    {
                        yield return ExecutableCommand.Comment(() => "GHOST: SKIPPING SAVE OF: " + innerAdapterCommand.Description);
                    }
                }
                else
                {
                    foreach (var innerAdapter in this.mAdapter.GetSaveCommands())
                        yield return innerAdapter;
                }

            }

            // Clearing is deferred to run after the earlier commands in sequence, so the dirty
            // flag clears only if the run reaches this command.
            yield return ExecutableCommand.Of(() => "Call ClearDirty() on resource " + this.DebugBrowserSummary, () =>
            {
                ClearDirty();
                hasDisappearedFromDisk = false;
            });
        }
        
        /// <summary>
        /// Subclasses wishing to implement advanced save functionality should overload this and return the commands that save their own data
        /// </summary>
        /// <returns></returns>
        protected virtual IEnumerable<IExecutableCommand> GetDerivedSaveCommands(bool forceSave, string savefrom)
        {
            yield break;
        }
        #endregion //Save

        #region AddedToProject
        public virtual void AddedToProject(GMProject _project)
        {
            mAdapter?.AddedToProject(_project);
        }

        protected void RemoveBadReferences()
        {
            // Drops references from resources in the same file or in another project, both of
            // which AddReference would refuse.
            var badReferences = references.Where(c => (c.GetHostedFilePath() == GetHostedFilePath() || c.project != project)).ToList();
            foreach (var r in badReferences)
            {
                this.RemoveReference(r);
            }
        }
        #endregion //AddedToProject

        #region Library
        public virtual List<String> GetAllFilePaths()
        {
            // Base resources report only their own .yy path. This is an empty-named file for
            // hosted resources.
            return [this.GetPath()];
        }
        #endregion //Library

        #region Finalising
        /// <summary>
        /// Override this to stop all operations running to free the item from any delegates it has subscribed to.
        /// Called on project close.
        /// </summary>
        public virtual void Finalise() {
            mAdapter?.Finalise();
        }
        #endregion //Finalising

        #region SID Ref Prop
        internal class SIdRefProp
        {
            public ResourceBase resource;
            public string propertyName;
            /// <summary>
            /// Reflection sets the property on this object, which can be a nested part and not the
            /// resource.
            /// </summary>
            public object propObj;//this is the object containing the property, so props can be tansient (dont need resourceID) and so reflection can be used to set them.
            public SIdRefProp(ResourceBase _res, string _propertyName, object _propObj)
            {
                this.resource = _res;
                this.propertyName = _propertyName;
                this.propObj = _propObj;
            }
        }
        #endregion //SID Ref Prop
		
		#region Static Serialisation

        public static void SaveResourceVersionsAsJson(string outputFilePath)
        {
            FileIO.WriteDataFile(outputFilePath, ResourceVersionsAsJsonFileImage());
        }

        public static byte[] ResourceVersionsAsJsonFileImage()
        {
            return GMSCJsonLibrary.Versioning.TypeVersionList.HarvestFromAssembly(typeof(ResourceBase).Assembly).ToJsonTree().ToUtf8JsonFileImage();
        }
        #endregion //Static

        #region Delegates
        public delegate void OnLoadFailed(ResourceBaseLoadFailed failure);
        public delegate void OnLoadSuccess(ResourceBaseLoadSuccess success);
        public delegate void OnProgressBarUpdate(float _updateFraction);
        public delegate void OnSaveFailed(ResourceBase _sender, Exception _serialiseException);
        public delegate void OnSaveSuccess(ResourceBase _sender);
        #endregion //Delegates
    }
}
