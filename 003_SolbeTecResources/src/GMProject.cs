/*
 * Holds a whole game or prefab project in memory and keeps several parallel indexes in step: the
 * serialised lists (weighted top-level resources, folders, audio and texture groups, included
 * files, library emitters, options), a flat storage list, a by-type index and a name index.
 * AddResourceToStorage and RemoveResourceFromStorage update those indexes together, while
 * AddResource and RemoveResource only change the parent and reference links, so adding a resource
 * normally takes both calls. After loading, PostDeserialise2 wires up owners, removes duplicate
 * folders, repairs the room order and then applies the resource_order file. The class also manages
 * the room order tree, the build configuration tree, prefab export metadata, importing and
 * duplicating resources from other projects, and save command sequences that SaveProject runs on a
 * background task with the file watcher turned off around the writes.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using GMSCLibrary;
using GMSCJsonLibrary;
using GMSCJsonLibrary.Versioning;
using GMSCJsonTree;
using SolbeTec.Lint;
using SolbeTec.Messaging;
using SolbeTec.ModelProject;
using SolbeTec.Overrides;
using SolbeTec.Resources.DebugBrowser;
using SolbeTec.Resources.ExecutableCommandFramework;
using SolbeTec.Resources.ExecutableCommandFramework.ReusePairsOfCommands;
using SolbeTec.Resources.Extensions;
using SolbeTec.Resources.FastSerialisation;
using SolbeTec.Resources.FileHandling;
using SolbeTec.Resources.Prefabs;
using SolbeTec.Resources.YYPSerialiser;
using SolbeTec.Resources.YYPSerializeds.RAS;
using SolbeTec.TreeviewExtras;

namespace SolbeTec.Resources
{
    [DataContract, DebuggerDisplay(@"{DebugBrowserSummary,nq}")]
    public partial class GMProject : ResourceBase, IResourceContainer, IResourceFileSystemCheck
    {
        /// <summary>
        /// Current serialisation format version; the v0/v1 upgrade and downgrade methods below
        /// convert to and from it by adding or removing the ForcedPrefabProjectReferences field.
        /// </summary>
        public const int GMSCVersion = 1;
        /// <summary>
        /// File name of the prefab metadata; pathToPrefabJson resolves it against the project
        /// folder, and it is written at save time only when mPrefabMetadata is set.
        /// </summary>
        public const string PrefabJsonFileName = "prefab.json";
        public const string OptionsFolderName = "options";
        /// <summary>
        /// Used both as the name of a project's local prefabs folder and, through
        /// m_prefabsFolderNamePattern, to detect that a path lies inside a prefabs tree.
        /// </summary>
        public const string PrefabsFolderName = "prefabs";
        /// <summary>
        /// Folder of included files; GetResource maps this name to the project itself, and a save
        /// with a save-from location copies the folder wholesale.
        /// </summary>
        public const string DataFilesDir = "datafiles";

        /// <summary>
        /// Name reported by ActiveConfig when no config is selected.
        /// </summary>
        public const string DefaultConfigName = "Default";

        #region Serialisation settings

        /// <summary>
        /// A v0 record has no ForcedPrefabProjectReferences, so an empty array is added to let the
        /// v1 reader find the field.
        /// </summary>
        public static VersionChangeResult Serialisation_Upgrade_v0_to_v1(GMRecord rootRecord)
        => rootRecord.Add(
            nameof(ForcedPrefabProjectReferences),
            GMArray.Of());

        /// <summary>
        /// Drops the field, so any forced prefab references are lost in the downgraded record.
        /// </summary>
        public static VersionChangeResult Serialisation_Downgrade_v1_to_v0(GMRecord rootRecord)
        => rootRecord.Remove(nameof(ForcedPrefabProjectReferences));
        #endregion

        /// <summary>
        /// Debugger-only text: the quoted name with the dirty marker, the quoted yyp path, and the
        /// package summary when prefab metadata exists.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public string DebugBrowserSummary => Summary.PropertiesOfObject(this,
            x => "'" + x.name + "'" + DirtyAsterisk(),
            x => "'" + x.pathToYYP + "'",
            x => x.PackageIdAndVersion?.DebugBrowserSummary);

        public System.Action HintRemoteAssetsChanged;
        /// <summary>
        /// Per-project file watcher: AddResourceToStorage registers each new resource,
        /// RemoveResourceFromStorage deletes it, and imports and duplications call IgnoreResource
        /// and UnignoreResource around their file copies.
        /// </summary>
        public readonly ProjectFileWatcher Watcher = new();

        /// <summary>
        /// Top-level project resources with their order weights, as listed in the yyp; excluded
        /// from undo. Kept sorted by resource path when a resource is added with _isRandom, and
        /// sorted again before each save.
        /// </summary>
        [DataMember]
        [UndoDisable]
        public ResourceList<GMProject.ResourceWeight> resources = new ResourceList<GMProject.ResourceWeight>();

        /// <summary>
        /// All folders as one flat list; nesting comes from each folder's path.
        /// AddResourceToStorage refuses a folder whose path is already present and re-sorts the
        /// list by path after each add.
        /// </summary>
        [DataMember]
        public ResourceList<GMFolder> Folders { get; set; } = new ResourceList<GMFolder>();

        /// <summary>
        /// Unique by name: AddResourceToStorage refuses a second audio group with the same name.
        /// </summary>
        [DataMember]
        public ResourceList<GMAudioGroup> AudioGroups { get; set; } = new ResourceList<GMAudioGroup>();
        /// <summary>
        /// Unique by name, in the same way as AudioGroups.
        /// </summary>
        [DataMember]
        public ResourceList<GMTextureGroup> TextureGroups { get; set; } = new ResourceList<GMTextureGroup>();
        /// <summary>
        /// Not checked for duplicates on add; adding only sets IncludedFilesNeedsSort, so the list
        /// is sorted by full file path at the next save.
        /// </summary>
        [DataMember]
        public ResourceList<GMIncludedFile> IncludedFiles { get; set; } = new ResourceList<GMIncludedFile>();
        /// <summary>
        /// Belongs in GMP, but remains so as to preserve serialisation compatibility.
        /// </summary>
        [DataMember]
        [GMSCSymbolicLink(typeof(List<ResourceSymbolicLink>))]
        public ResourceList<GMPSEmitter> LibraryEmitters { get; set; } = new ResourceList<GMPSEmitter>();
        /// <summary>
        /// Resources that must be kept as prefab references; this is the field that the v0/v1
        /// conversion adds and removes. Stored as symbolic links and excluded from undo.
        /// </summary>
        [DataMember]
        [UndoDisable]
        [GMSCSymbolicLink(typeof(List<ResourceSymbolicLink>))]
        public ResourceList<ResourceBase> ForcedPrefabProjectReferences = new ResourceList<ResourceBase>();
        /// <summary>
        /// Root of the build configuration tree; every config helper below walks it recursively
        /// from this node.
        /// </summary>
        private GMProjectConfig mConfigs = new GMProjectConfig();
        private ResourceDictionary<string, string> mMetaData = new ResourceDictionary<string, string>();
        /// <summary>
        /// Options resources; each one is also held in storage, and GetOptions&lt;T&gt; finds them
        /// by exact type.
        /// </summary>
        public ResourceList<GMOptionsBase> Options = new ResourceList<GMOptionsBase>();
        /// <summary>
        /// Top-level room order nodes. BuildExportRoomOrder treats a node whose children are null
        /// as a single room entry and any other node as a group holding nested nodes.
        /// </summary>
        private ResourceList<GMRoomOrderNode> mRoomOrderNodes = new ResourceList<GMRoomOrderNode>();
        /// <summary>
        /// Flat list of stored resources. Folders, audio and texture groups, library emitters and
        /// included files live only in their own lists, while options are held both here and in
        /// Options.
        /// </summary>
        private readonly List<ResourceBase> storage = new List<ResourceBase>();
        /// <summary>
        /// Name index for resources whose NameMustBeUnique is true. It uses the default comparer,
        /// so lookups here are case-sensitive, unlike the fallback scans in FindResourceByName.
        /// </summary>
        private readonly Dictionary<string, ResourceBase> m_resourceNameLookup = new();

        /// <summary>
        /// Stored resources grouped by exact runtime type, filled alongside storage; a subclass is
        /// filed under its own type, not under its base.
        /// </summary>
        private readonly Dictionary<Type, List<ResourceBase>> m_resourcesByType = new();

        /// <summary>
        /// Recreated lazily by PrefabProjects if it is ever null.
        /// </summary>
        internal PrefabLibrariesList m_prefabLibrariesList = new PrefabLibrariesList();

        /// <summary>
        /// Undo stack for the whole project; StoreUndoCommand pushes to it only while the project
        /// state is Active.
        /// </summary>
        public UndoStack ProjectUndo = new UndoStack();

        /// <summary>
        /// Raised by AddResourceToStorage unless it is told not to, and by ThrowResourceAdded.
        /// </summary>
        public event ResourceCallback OnResourceAdded;
        /// <summary>
        /// Raised by RemoveResourceFromStorage after a successful removal, and by
        /// Throw_ResourceRemoved.
        /// </summary>
        public event ResourceCallback OnResourceRemoved;

        /// <summary>
        /// Raised after a config is created, deleted or renamed.
        /// </summary>
        public event Action OnConfigsChanged;

        /// <summary>
        /// Raised by SetConfig only when the selected config actually changes.
        /// </summary>
        public event ActiveConfigCallback OnActiveConfigChanged;
        /// <summary>
        /// Raised by SaveProject after the busy and read-only checks have passed and before the
        /// background task is created.
        /// </summary>
        public event Action OnSaveBegin;

        /// <summary>
        /// Begin while a save task is in flight; SaveProject refuses to start another save until
        /// the state is back to Stopped.
        /// </summary>
        private LoadSaveState mSaveState = LoadSaveState.Stopped;
        private LoadSaveState mLoadState = LoadSaveState.Stopped;

        /// <summary>
        /// When set, SaveProject reports success without writing anything, and a rename skips the
        /// file move and the save request.
        /// </summary>
        public bool isReadOnly { get; set; }

        public List<string> MissingResources = new List<string>();
        public List<string> ErroredResources = new List<string>();
        public List<string> LostResources = new List<string>();

        /// <summary>
        /// Static source of licensed module names, read by GetOptionTypeNamesList, so it has to be
        /// assigned before that method runs.
        /// </summary>
        public static ILicenseModulesSource LicenseModules { get; set; }

        /// <summary>
        /// Adds a link only once; a second call with the same resource leaves the list unchanged.
        /// </summary>
        public void AddForcedPrefabReference(ResourceBase _link)
        {
            if (!ForcedPrefabProjectReferences.Contains(_link))
            {
                ForcedPrefabProjectReferences.Add(_link);
            }
        }

        /// <summary>
        /// Removing a resource that is not in the list does nothing.
        /// </summary>
        public void RemoveForcedPrefabReference(ResourceBase _link)
        {
            ForcedPrefabProjectReferences.Remove(_link);
        }

        /// <summary>
        /// Follows the ShouldSerialize&lt;Property&gt; naming pattern; returning false tells a
        /// serializer that honours the pattern to skip isDnDProject.
        /// </summary>
        public bool ShouldSerializeisDnDProject() { return false; }

        /// <summary>
        /// A derived view of defaultScriptType: true exactly when it is GMLVisual. The setter
        /// writes the backing field directly, so unlike defaultScriptType it bypasses
        /// SetValueAndThrowChange.
        /// </summary>
        [DataMember]
        public bool isDnDProject
        {
            get { return defaultScriptType == eDefaultScriptType.GMLVisual; }
            set { mDefaultScriptType = value ? eDefaultScriptType.GMLVisual : eDefaultScriptType.GML; }
        }

        private eDefaultScriptType mDefaultScriptType;
        [DataMember]
        public eDefaultScriptType defaultScriptType { get { return GetValue(mDefaultScriptType); } set { SetValueAndThrowChange(value, ref mDefaultScriptType); } }

        private string mTemplateType;
        [DataMember]
        public string templateType { get { return GetValue(mTemplateType); } set { SetValueAndThrowChange(value, ref mTemplateType); } }

        private bool mIsEcma;
        [DataMember]
        public bool isEcma
        {
            get { return GetValue(mIsEcma); }
            set { SetValueAndThrowChange(value, ref mIsEcma); }
        }

        [DataMember]
        public GMProjectConfig configs { get { return GetValue(mConfigs); } set { SetValueAndThrowChange(value, ref mConfigs); } }

        /// <summary>
        /// Rebuilt on every read by flattening the room order tree depth-first, so callers get a
        /// fresh list they can modify without affecting the tree.
        /// </summary>
        public List<GMRoom> RoomOrder { get { return GetFlatRoomOrderList(); } }
        /// <summary>
        /// First room in depth-first room order, or null when no room is listed.
        /// </summary>
        public GMRoom FirstRoom { get { return GetFirstRoom(); } }

        [DataMember]
        public ResourceList<GMRoomOrderNode> RoomOrderNodes { get { return mRoomOrderNodes; } set { mRoomOrderNodes = value; } }

        /// <summary>
        /// Replacing the whole dictionary marks the project dirty; editing entries in place does
        /// not.
        /// </summary>
        [DataMember]
        public ResourceDictionary<string, string> MetaData { get { return mMetaData; } set { mMetaData = value; isDirty = true; } }

        /// <summary>
        /// TryGetValue writes null into value on a miss, which is why the default is returned
        /// explicitly instead of through value. Example: key absent with default "x" gives "x".
        /// </summary>
        public string MetaDataValue(string _key, string _defaultValue = null)
        {
            string value = _defaultValue;
            if (MetaData.TryGetValue(_key, out value))
            {
                return value;
            }
            return _defaultValue;
        }

        /// <summary>
        /// Returns the live index list for exactly type T, so changing it changes the index. An
        /// unknown type gets a new empty list that is not stored, and resources of subclasses of T
        /// are not included.
        /// </summary>
        public List<ResourceBase> GetResourcesByType<T>()
        {
            List<ResourceBase> list = null;
            m_resourcesByType.TryGetValue(typeof(T), out list);
            return list ?? new List<ResourceBase>();
        }

        /// <summary>
        /// Same lookup with a runtime Type; FindResourceByName uses it for its case-insensitive
        /// fallback.
        /// </summary>
        public List<ResourceBase> GetResourcesByType(Type _resType)
        {
            List<ResourceBase> list;
            m_resourcesByType.TryGetValue(_resType, out list);
            return list ?? new List<ResourceBase>();
        }

        /// <summary>
        /// Creates the bucket the first time a type is seen. Duplicates are not checked, so a
        /// resource added twice appears twice.
        /// </summary>
        private void AddResourceByType(ResourceBase _resource)
        {
            Type resType = _resource.GetType();
            List<ResourceBase> list;
            if (!m_resourcesByType.TryGetValue(resType, out list))
            {
                list = new List<ResourceBase>();
                m_resourcesByType[resType] = list;
            }
            list.Add(_resource);
        }

        /// <summary>
        /// Removes only the first occurrence; an emptied bucket stays in the dictionary, so
        /// GetKnownResourceTypes can still list a type that has no resources.
        /// </summary>
        private void RemoveResourceByType(ResourceBase _resource)
        {
            List<ResourceBase> list;
            if (m_resourcesByType.TryGetValue(_resource.GetType(), out list))
            {
                list.Remove(_resource);
            }
        }

        /// <summary>
        /// Copy of the type keys, including types whose lists are now empty.
        /// </summary>
        public List<Type> GetKnownResourceTypes()
        {
            return m_resourcesByType.Keys.ToList();
        }

        /// <summary>
        /// Returns the live name index, so changes made through it change the project's own
        /// lookups.
        /// </summary>
        public Dictionary<string, ResourceBase> GetNamedResources()
        {
            return m_resourceNameLookup;
        }

        /// <summary>
        /// Lookup order: an exact, case-sensitive hit in the name index; otherwise, when a type is
        /// given, a case-insensitive scan of that type's bucket; otherwise, with no type,
        /// case-insensitive scans of library emitters and then included files, which the name index
        /// never holds. Null, empty or whitespace names return null. Example: the index holds
        /// "Foo", a request for "FOO" with a type misses the index and then finds it in that type's
        /// bucket.
        /// </summary>
        public ResourceBase FindResourceByName(string _resName, Type _resType = null)
        {
            ResourceBase found = null;
            if (string.IsNullOrWhiteSpace(_resName))
            {
                return found;
            }

            m_resourceNameLookup.TryGetValue(_resName, out found);

            if (found == null && _resType != null)
            {
                found = GetResourcesByType(_resType)?.Find(_res => _resName.Equals(_res.name, StringComparison.OrdinalIgnoreCase));
            }

            if (found == null && _resType == null)
            {
                found = LibraryEmitters.Find(_res => _resName.Equals(_res.name, StringComparison.OrdinalIgnoreCase));
            }

            if (found == null && _resType == null)
            {
                found = IncludedFiles.Find(_res => _resName.Equals(_res.name, StringComparison.OrdinalIgnoreCase));
            }

            return found;
        }

        /// <summary>
        /// Returns startName when nothing answers to it; otherwise asks GetCandidateRenamedName
        /// with index 1, 2, 3 and so on until FindResourceByName finds nothing. No type is passed,
        /// so each candidate is checked against all kinds of resource.
        /// </summary>
        public string GetDistinctRenamedResourceName(string startName)
        {
            if (FindResourceByName(startName) == null)
            {
                return startName;
            }

            int index = 1;
            string candidate;
            do
            {
                candidate = ResourceBase.GetCandidateRenamedName(startName, index++);
            }
            while (FindResourceByName(candidate) != null);

            return candidate;
        }

        /// <summary>
        /// Moves a uniquely named resource to a new key. The old key is removed first; if the new
        /// key is already taken, Add throws, the exception is only logged, and the entry already
        /// under that name stays.
        /// </summary>
        internal void UpdateResourceNameLookup(ResourceBase _resource, string _oldname, string _newname)
        {
            if (_resource.NameMustBeUnique())
            {
                if (!string.IsNullOrWhiteSpace(_oldname))
                {
                    m_resourceNameLookup.Remove(_oldname);
                }

                try
                {
                    m_resourceNameLookup.Add(_newname, _resource);
                }
                catch (Exception ex)
                {
                    MessageIO.ShowDebugInfo("UpdateResourceName duplicate name exception..." + ex.Message);
                }
            }
        }

        /// <summary>
        /// Returns true when the resource needs no unique name, has an empty name, or was added.
        /// Room items overwrite any entry. On a clash, a new group is accepted without being
        /// indexed, an existing group is replaced by the new resource, and any other clash returns
        /// false, which makes AddResourceToStorage fail.
        /// </summary>
        internal bool AddResourceNameLookup(ResourceBase _resource, bool _isRoomItem = false)
        {
            if (_resource.NameMustBeUnique() && !string.IsNullOrEmpty(_resource.name))
            {
                if (_isRoomItem)
                {
                    m_resourceNameLookup[_resource.name] = _resource;
                }
                else
                {
                    try
                    {
                        m_resourceNameLookup.Add(_resource.name, _resource);
                    }
                    catch (Exception ex)
                    {
                        MessageIO.ShowDebugInfo("AddResourceName duplicate name " + _resource.name + " ... " + ex.Message);
                        if (_resource is GMBaseGroup)
                        {
                            return true;
                        }

                        ResourceBase existing;
                        if (m_resourceNameLookup.TryGetValue(_resource.name, out existing) && existing is GMBaseGroup)
                        {
                            m_resourceNameLookup[_resource.name] = _resource;
                            return true;
                        }
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Removes by the resource's current name, so it has to run before the name changes;
        /// resources without a unique or non-empty name are ignored.
        /// </summary>
        internal void RemoveResourceNameLookup(ResourceBase _resource)
        {
            if (_resource.NameMustBeUnique() && !string.IsNullOrEmpty(_resource.name))
            {
                m_resourceNameLookup.Remove(_resource.name);
            }
        }

        /// <summary>
        /// The project reacts to a batch of file changes only when its own hosted file, the yyp
        /// file name, is among the modified files, compared case-insensitively.
        /// </summary>
        protected override bool isInterestedInModifications()
        {
            return modifiedFiles.Contains(GetHostedFilePath(), StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Uses the same modifiedFiles test as modifications.
        /// </summary>
        protected override bool isInterestedInDeletions()
        {
            return modifiedFiles.Contains(GetHostedFilePath(), StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Serialised form of the package id and version, or null for a game project.
        /// </summary>
        public string PackageIdAndVersionLink => PackageIdAndVersion?.Serialisation;

        /// <summary>
        /// Built afresh from mPrefabMetadata on every read, so two reads are never the same object;
        /// null exactly when there is no prefab metadata.
        /// </summary>
        public PackageIdAndVersion PackageIdAndVersion =>
            (mPrefabMetadata == null) ?
            null :
            new PackageIdAndVersion(mPrefabMetadata.PackageId, mPrefabMetadata.Version);

        /// <summary>
        /// Full path of the yyp file; every path property below derives from it and yields null
        /// while it is unset.
        /// </summary>
        public string pathToYYP { get; private set; }

        /// <summary>
        /// The only way for code outside the property to change pathToYYP; utilRenameProject uses
        /// it to point at the renamed file.
        /// </summary>
        public void SerialiserSetpathToYYP(string yypPath) => pathToYYP = yypPath;

        /// <summary>
        /// Example: a yyp at .../Game/Game.yyp gives .../Game/Game.resource_order.
        /// </summary>
        public string pathToResourceOrderFile { get { string _yyp = pathToYYP; return _yyp == null ? null : FileIO.ChangeExtension(_yyp, @"resource_order"); } }

        /// <summary>
        /// Example: .../Game/Game.yyp gives .../Game/prefab.json.
        /// </summary>
        public string pathToPrefabJson { get { string _folder = pathToProjectFolder; return _folder == null ? null : FileIO.PathCombine(_folder, PrefabJsonFileName); } }

        public string pathToLocalPrefabsFolder { get { string _folder = pathToProjectFolder; return _folder == null ? null : FileIO.PathCombine(_folder, PrefabsFolderName); } }

        /// <summary>
        /// Directory that contains the yyp file.
        /// </summary>
        public string pathToProjectFolder { get { string _folder = pathToYYP; return _folder == null ? null : FileIO.FolderName(_folder); } }

        /// <summary>
        /// Falls back to DefaultConfigName when mConfig is null, empty or whitespace.
        /// </summary>
        public string ActiveConfig => string.IsNullOrWhiteSpace(mConfig) ? GMProject.DefaultConfigName : mConfig;

        /// <summary>
        /// The project held in ProjectInfo.UserProject is never treated as read-only; any other
        /// project is read-only when its yyp lies in a prefabs tree. Throws through the helper when
        /// pathToYYP is null or empty.
        /// </summary>
        public bool IsInReadonlyFolder()
        {
            if (this == ProjectInfo.UserProject) return false;
            return IsInReadonlyFolder(pathToYYP);
        }

        /// <summary>
        /// The helper returns an empty string for a path inside a prefabs tree and null otherwise,
        /// so only the null test is needed.
        /// </summary>
        public static bool IsInReadonlyFolder(string path)
        {
            return InternalPrefabsPackageIdFromPath(path, false) != null;
        }

        /// <summary>
        /// Returns the first directory name after the prefabs root, or null when the path is not
        /// inside one.
        /// </summary>
        public static string PrefabsPackageIdFromPath(string path)
        {
            return InternalPrefabsPackageIdFromPath(path, true);
        }

        /// <summary>
        /// Determine if a project with the specified file path is a prefab (located in the Prefab Central path)
        /// </summary>
        /// <param name="path">File path to evaluate to see if it falls in the prefab central path</param>
        /// <param name="needResult">Whether or not to return the packageId as a result (TRUE = returns packageId, FALSE = returns whether the path is part of a prefab)</param>
        /// <returns>packageId of the prefab (Example: com.mycompany.prefabname_(versionnumber))</returns>
        private static string InternalPrefabsPackageIdFromPath(string path, bool needResult)
        {
            // Backslashes are normalised first so Windows and Unix style paths compare alike. The
            // configured packages folder is tried first; failing that, the first /prefabs/ segment
            // anywhere in the path is used. Example: in D:/work/prefabs/pkg_1.0/pkg.yyp the match
            // starts at 7 with length 9, so the name starts at 16 and runs to the slash at 23,
            // giving pkg_1.0; with no later slash the name runs to the end of the string.
            if (string.IsNullOrEmpty(path))
            {
                throw new Exception("Cannot determine if a path is that of a prefab collection because the path is null or empty.");
            }

            path = path.Replace('\\', '/');
            int ixDirectoryNameStart = -1;

            var pcPaths = ProjectInfo.PrefabCentralPaths;
            if (pcPaths != null)
            {
                var prefabPathConfigured = pcPaths.EnvironmentPackagesFolderPath;
                if (!string.IsNullOrWhiteSpace(prefabPathConfigured))
                {
                    // The trailing slash is added so that a sibling folder whose name merely
                    // begins with the same text does not count as inside it. The StartsWith test
                    // is case-sensitive.
                    string maybePrefixPath = prefabPathConfigured.Replace('\\', '/');
                    if (!maybePrefixPath.EndsWith('/')) maybePrefixPath = maybePrefixPath + "/";

                    if (path.StartsWith(maybePrefixPath))
                    {
                        ixDirectoryNameStart = maybePrefixPath.Length;
                    }
                }
            }


            if (ixDirectoryNameStart == -1)
            {
                var slashPrefabsSlashMatch = m_prefabsFolderNamePattern.Match(path);
                if (slashPrefabsSlashMatch.Success)
                {
                    ixDirectoryNameStart = slashPrefabsSlashMatch.Index + slashPrefabsSlashMatch.Length;
                }
            }

            if (ixDirectoryNameStart != -1)
            {
                if (needResult)
                {
                    int ixNextPathSeperator = path.IndexOf('/', ixDirectoryNameStart);
                    if (ixNextPathSeperator == -1)
                    {
                        ixNextPathSeperator = path.Length;
                    }
                    string ret = path.Substring(ixDirectoryNameStart, ixNextPathSeperator - ixDirectoryNameStart);
                    return ret;
                }
                else
                {
                    // Empty string rather than null tells IsInReadonlyFolder the path is inside a
                    // prefabs tree without working out the package name.
                    return string.Empty;
                }
            }

            return null;
        }

        /// <summary>
        /// Matches a folder literally named prefabs with a slash or backslash on each side;
        /// case-sensitive, and the first match in the path is the one used.
        /// </summary>
        private static Regex m_prefabsFolderNamePattern = new Regex(@"[\\/](?:prefabs)[\\/]");

        /// <summary>
        /// Blocks the caller until the load task finishes; progress reports are ignored. proj stays
        /// null unless the success callback runs, and a failure rethrows its SerialiseException
        /// from the failure callback.
        /// </summary>
        public static GMProject LoadProjectBasic(string _path, bool _setActive)
        {
            GMProject proj = null;
            SerialiserSettings serialiserSettings = new SerialiserSettings(true, false, null);
            ProjectInfo.LoadProjectOnTask(_path, _setActive, serialiserSettings, false, (_loadSuccess) =>
            {
                proj = (GMProject)_loadSuccess.Resource;
            }, (_progress) =>
            {
            },
            (_loadFailure) =>
            {
                throw _loadFailure.SerialiseException;
            }).Wait();
            return proj;
        }


        public ImmutableArray<GMProject> PrefabProjects()
        {
            if (null == m_prefabLibrariesList) m_prefabLibrariesList = new PrefabLibrariesList();
            return m_prefabLibrariesList.PrefabProjects;
        }

        /// <summary>
        /// True from the moment SaveProject sets Begin until the save finishes or fails.
        /// </summary>
        public bool isSaving { get { return !(mSaveState == LoadSaveState.Stopped); } }

        /// <summary>
        /// Set only through SerialiserAccess_SetLoadingState; while it is true,
        /// AddResourceToStorage leaves the serialised lists alone.
        /// </summary>
        public bool isLoading { get; private set; }

        internal void SerialiserAccess_SetLoadingState(bool state) { isLoading = state; }

        public object AddPrefabLockObject;

        public GMProject()
        {
            AddPrefabLockObject = new Object();
        }

        /// <summary>
        /// Prefab metadata read from prefab.json or created by ExportPrefabProject. Null means a
        /// game project, and this field decides IsPrefabProject, PackageIdAndVersion and whether
        /// prefab.json is saved.
        /// </summary>
        public PrefabMetadata mPrefabMetadata;

        [UndoDisable]
        public string LocalPrefabsPath
        {
            get
            {
                return PathToLocalPrefabs(pathToYYP);
            }
        }

        /// <summary>
        /// Example: .../Game/Game.yyp gives .../Game/prefabs. Uses System.IO directly, so the
        /// separator follows the running platform.
        /// </summary>
        public static string PathToLocalPrefabs(string yypPath)
        {
            return Path.Combine(Path.GetDirectoryName(yypPath), GMProject.PrefabsFolderName);
        }

        /// <summary>
        /// Empty string rather than null for a game project.
        /// </summary>
        public string PrefabPackageId()
        {
            if (mPrefabMetadata == null) return string.Empty;
            return mPrefabMetadata.PackageId;
        }

        /// <summary>
        /// Empty string rather than null for a game project.
        /// </summary>
        public string PrefabPackageIdAndVersion()
        {
            if (mPrefabMetadata == null) return string.Empty;
            return mPrefabMetadata.PackageIdAndVersion;
        }

        public bool IsGameProject() { return mPrefabMetadata == null; }

        public bool IsPrefabProject() { return PackageIdAndVersion != null && mPrefabMetadata != null; }

        /// <summary>
        /// Turns this project into a prefab project on first use, then records one export entry for
        /// each key of _assets and one for each dependency. Keys are the main exports and values
        /// are what each depends on. With _overwrite the existing exports are cleared first.
        /// </summary>
        public void ExportPrefabs(Dictionary<ResourceBase, List<ResourceBase>> _assets, bool _overwrite = false)
        {
            if (!IsPrefabProject())
            {
                ExportPrefabProject();
            }

            if (_overwrite)
            {
                mPrefabMetadata.Exports.Clear();
            }

            // Only values that are not themselves keys become dependency entries. Example:
            // {A:[B,C], B:[C]} gives [C], because B is already exported as a key, and Distinct
            // removes the repeated C.
            var dependencies = _assets.SelectMany(x => x.Value).Where(y => !_assets.Keys.Contains(y)).ToList().Distinct().ToList();

            // Returns null and adds nothing for a null asset, a project, a folder, or an asset
            // that already has an export entry; otherwise fills a new entry and appends it to the
            // metadata.
            PrefabExportMetadata makeExportMetadata(ResourceBase _asset, bool _isDependency)
            {
                if (_asset == null)
                {
                    return null;
                }
                else if (_asset is GMProject)
                {
                    return null;
                }
                else if (_asset is GMFolder)
                {
                    return null;
                }

                TypeAndVersion tav = TypeAndVersion.FromType(_asset.GetType());

                PrefabExportMetadata metadata = new PrefabExportMetadata();
                metadata.DisplayName = _asset.name;
                // Strips a leading GM for the description, so GMObject becomes Object; other type
                // names are kept as they are.
                metadata.Description = _asset.resourceType.StartsWith("GM") ? _asset.resourceType.Remove(0, 2) : _asset.resourceType;
                metadata.ResourceType = _asset.resourceType;
                metadata.ResourceVersion = tav.Version;
                // Example: folders/Art/Chars.yy becomes folders/Art/Chars and then Art/Chars; the
                // replacement ignores case and applies to every occurrence.
                metadata.FolderPath = Path.ChangeExtension(_asset.GetFolderPath(), null).Replace("folders/", "", StringComparison.OrdinalIgnoreCase);
                metadata.Asset = _asset;
                // Primary resources get an empty parent name; sub-resources record their parent's
                // name.
                metadata.ParentName = _asset.IsPrimary ? string.Empty : _asset.parent?.name;
                metadata.IsDependency = _isDependency;

                if (_asset is GMIncludedFile)
                {
                    metadata.FolderPath = (_asset as GMIncludedFile).filePath;
                }

                // Entries are matched by asset reference, so an asset is exported at most once per
                // metadata.
                var existing = mPrefabMetadata.Exports.Find(found => found.Asset == _asset);
                if (existing == null)
                {
                    mPrefabMetadata.Exports.Add(metadata);
                    return metadata;
                }

                return null;
            }

            foreach (var _export in _assets)
            {
                PrefabExportMetadata exportMetadata = makeExportMetadata(_export.Key, false);

                // Dependency names are attached only to a newly created entry, so re-exporting an
                // asset without _overwrite keeps its earlier dependency list.
                if (exportMetadata != null)
                {
                    exportMetadata.Dependencies = _export.Value.Select(x => x.name).ToList();
                }
            }

            foreach (var _export in dependencies)
            {
                makeExportMetadata(_export, true);
            }

            SetDirty();
        }

        /// <summary>
        /// Replaces any existing metadata with a new one derived from the project's name; for
        /// example a project named Foo gets display name Foo and a package id ending in .Foo.
        /// </summary>
        public void ExportPrefabProject()
        {
            mPrefabMetadata = new PrefabMetadata();
            mPrefabMetadata.PackageId = "com.testprefab." + name;
            mPrefabMetadata.Version = "1.0";
            mPrefabMetadata.Description = "Test Prefab Project: " + name;
            mPrefabMetadata.Author = "GameMaker User";
            mPrefabMetadata.DisplayName = name;
        }

        /// <summary>
        /// Leaves mPrefabMetadata as it is when prefab.json is missing. A loading aggregate that
        /// reports a version change is rethrown with its original type; every other failure is
        /// logged and rethrown wrapped in a message that names the file.
        /// </summary>
        internal void LoadPrefabMetadataIfPresent(SerialiserSettings serialiserSettings, bool readOnlyFileSystem)
        {
            string prefabJsonFilePath = pathToPrefabJson;
            void throwException(Exception _ex)
            {
                string msg = "Exception while trying to obtain Prefab Metadata from file '" + prefabJsonFilePath + "': " + _ex.Message;
                MessageIO.ShowDebugInfo(msg);
                throw new Exception(msg, _ex);
            }

            if (FileIO.CheckFileExists(prefabJsonFilePath))
            {
                try
                {
                    var prefabMetadata = YYPSerialiser.Service.LoadPrefabMetadataFile(prefabJsonFilePath, readOnlyFileSystem, serialiserSettings: serialiserSettings);
                    mPrefabMetadata = prefabMetadata;
                }
                catch (YYPSerialiser.ExceptionTypes.YYPSerialiserLoadingAggregateException ex)
                {
                    if (ex.IsVersionChangeNeededSituation())
                    {
                        throw;
                    }
                    throwException(ex);
                }
                catch (Exception ex)
                {
                    throwException(ex);
                }
            }
        }

        /// <summary>
        /// Builds an in-memory project holding only the members of _resources. Resources, folders,
        /// included files, emitters and options are filtered by membership, while audio and texture
        /// groups, metadata and forced references are copied whole, and configs is the same object.
        /// The resource objects are shared, not cloned: afterwards their project points at the new
        /// project, and so does their parent when it was this project.
        /// </summary>
        public GMProject MakeExportProject(HashSet<ResourceBase> _resources)
        {
            GMProject ret = new GMProject
            {
                resources = resources.Where(_res => _resources.Contains(_res.id)).ToResourceList(),
                Folders = Folders.Where(_folder => _resources.Contains(_folder)).ToResourceList(),
                IncludedFiles = IncludedFiles.Where(_incFile => _resources.Contains(_incFile)).ToResourceList(),
                LibraryEmitters = LibraryEmitters.Where(_emitter => _resources.Contains(_emitter)).ToResourceList(),
                mName = name,
                configs = configs,
                ForcedPrefabProjectReferences = new ResourceList<ResourceBase>(ForcedPrefabProjectReferences),
                MetaData = new ResourceDictionary<string, string>(MetaData),
                AudioGroups = new ResourceList<GMAudioGroup>(AudioGroups),
                TextureGroups = new ResourceList<GMTextureGroup>(TextureGroups),
                Options = Options.Where(_res => _resources.Contains(_res)).ToResourceList(),
                defaultScriptType = defaultScriptType,
                isEcma = isEcma
            };

            // Only the first RoomUI of this project is considered.
            GMRoomUI targetRoomUI = GetResourcesByType<GMRoomUI>()?.FirstOrDefault() as GMRoomUI;
            ResourceBase resourcesRoomUI = _resources.FirstOrDefault(_res => _res is GMRoomUI);

            // Runs when this project has a RoomUI but the export set does not include it.
            if (targetRoomUI != null && resourcesRoomUI == null)
            {
                // Undo Customization process done on this project as some options are stored in RoomUI directly
                IEnumerable<GMRUILayer> referencedUILayers = _resources.OfType<GMRUILayer>();

                if (referencedUILayers.Any())
                {
                    // Recreate RoomUI in exported project
                    GMRoomUI roomUI = new GMRoomUI() { name = "RoomUI" };
                    ret.AddResourceToProject(roomUI, ret, true, true);

                    // Transplant referenced layers from project in new RoomUI
                    foreach (GMRUILayer src in referencedUILayers)
                    {
                        roomUI.AddResource(src);
                    }
                }

                // If create intance order of first room contain intances that are located in a UI room,
                // it'll be add in the list. It's bad for prefab system because only the UI layers needed
                // will be export in the prefab project. So we need to remove those instances.
                GMRoom firstRoom = FirstRoom;
                if (firstRoom != null && _resources.Contains(firstRoom))
                {
                    HashSet<GMRUILayer> uiLayerSet = new HashSet<GMRUILayer>(referencedUILayers);

                    // Keeps instances with no owning UI layer and those whose UI layer is
                    // exported; instances on UI layers left out of the export are dropped.
                    IEnumerable<GMRInstance> outputIntanceCreateOrder = firstRoom.instanceCreationOrder.Where(_inst =>
                    {
                        GMRUILayer layer = _inst.OwnerUILayer;
                        return layer == null || uiLayerSet.Contains(layer);
                    });

                    firstRoom.instanceCreationOrder = new ResourceList<GMRInstance>(outputIntanceCreateOrder);
                }
            }

            // Collects every object now belonging to the export project so their parent and
            // project can be repointed; folders, groups, included files, emitters and options are
            // included with the weighted resources.
            List<ResourceBase> allResources = new List<ResourceBase>(ret.resources.Select(_res => _res.id));
            allResources.AddRange(ret.Folders);
            allResources.AddRange(ret.AudioGroups);
            allResources.AddRange(ret.TextureGroups);
            allResources.AddRange(ret.IncludedFiles);
            allResources.AddRange(ret.LibraryEmitters);
            allResources.AddRange(ret.Options);

            foreach (ResourceBase rb in allResources)
            {
                if (rb.parent == this)
                {
                    rb.parent = ret;
                }
                rb.project = ret;
            }

            // The room order is rebuilt only when at least one room is exported; otherwise the
            // export project gets an empty order.
            HashSet<GMRoom> exportRoomsList = new HashSet<GMRoom>(_resources.Where(_res => _res is GMRoom).Select(_res => _res as GMRoom));
            ResourceList<GMRoomOrderNode> newRoomOrderList = new ResourceList<GMRoomOrderNode>();
            if (exportRoomsList.Count > 0)
            {
                foreach (GMRoomOrderNode source in mRoomOrderNodes)
                {
                    BuildExportRoomOrder(source, newRoomOrderList, exportRoomsList);
                }
            }

            ret.RoomOrderNodes = newRoomOrderList;

            return ret;
        }

        /// <summary>
        /// Recursive copy of the room order tree. A room entry (null children) is kept only when
        /// its room is exported, and the same node object is reused; a group gets a new node with
        /// the same name and is always added, even if none of its rooms survive.
        /// </summary>
        private void BuildExportRoomOrder(GMRoomOrderNode _node, IList<GMRoomOrderNode> _parentList, HashSet<GMRoom> _exportRooms)
        {
            if (_node.children == null)
            {
                if (_exportRooms.Contains(_node.roomId))
                {
                    var _nodeClone = _node;
                    _parentList.Add(_nodeClone);
                }
            }
            else
            {
                var _groupNode = new GMRoomOrderNode(_node.groupName);
                _parentList.Add(_groupNode);
                foreach (GMRoomOrderNode _node2 in _node.children)
                {
                    BuildExportRoomOrder(_node2, _groupNode.children, _exportRooms);
                }
            }
        }

        ///<summary>
        /// Assign the resource weight to the inner file sort order.
        /// 
        /// This <em>must not</em> be invoked during load or during save if the project's files
        /// are in read-only folders (such as the Prefab central area).
        /// resource_order file or Resource Tree resource ordering.
        ///</summary>
        public void CopyOrderToInnerSortOrder()
        {
            // The reverse of the first save command in SaveAllProjectRootFolderFilesCommandList,
            // which copies sortOrder back into order.
            foreach (var rw in resources)
            {
                rw.id.sortOrder = rw.order;
            }
        }

        /// <summary>
        /// Second pass after loading. Order matters: folders are deduplicated before their own
        /// post-processing, groups, included files and emitters get this project as parent, stored
        /// resources are processed, the room order is repaired, and only then is the resource_order
        /// file applied and the prefab exports resolved against the loaded resources.
        /// </summary>
        public override void PostDeserialise2(GMProject _project)
        {
            base.PostDeserialise2(_project);
            ProjectUndo.Owner = this;

            // Remove duplicate Folders.  It is rare, but can happen
            var urgh = Folders.ToList();
            // Sorting by path puts same-path folders next to each other, and DistinctBy then keeps
            // the first folder for each path and drops the rest.
            urgh.Sort((a, b) => a.path.CompareTo(b.path));
            Folders = new ResourceList<GMFolder>(urgh.DistinctBy(f => f.path).ToList());

            // Now go on and do normal deserialize.

            for (int i = Folders.Count, j = 0; j < i; j++)
            {
                Folders[j].PostDeserialise(_project);
            }
            foreach (GMAudioGroup audioGroup in AudioGroups)
            {
                audioGroup.PostDeserialise(_project);
                audioGroup.parent = this;
            }
            foreach (GMTextureGroup textureGroup in TextureGroups)
            {
                textureGroup.PostDeserialise(_project);
                textureGroup.parent = this;
            }
            foreach (GMIncludedFile file in IncludedFiles)
            {
                file.PostDeserialise(_project);
                file.parent = this;
            }
            foreach (GMPSEmitter _emitter in LibraryEmitters)
            {
                _emitter.PostDeserialise(_project);
                _emitter.parent = this;
            }

            // Count is read on each pass, so resources appended to storage during post-processing
            // are processed too.
            for (int i = 0; i < storage.Count; i++)
            {
                storage[i].PostDeserialise(_project);
            }

            // Options are detached from the project's references and are reached through Options
            // and storage instead. ToList takes a snapshot because RemoveReference changes the
            // collection being searched.
            foreach (var r in references.Where(c => c is GMOptionsBase).Select(c => c as GMOptionsBase).ToList())
            {
                RemoveReference(r);
            }

            // Repair runs before the nodes' own post-processing, so room entries it drops are
            // never processed.
            RepairRoomOrderNodes();

            foreach (GMRoomOrderNode _orderNode in RoomOrderNodes)
            {
                _orderNode.PostDeserialise(null);
            }

            // The saved sort order from the resource_order file overrides whatever the yyp
            // supplied.
            _project.ApplyResourceOrderFileIfPresent();

            _project.mPrefabMetadata?.FindExports(_project);
        }
        protected override void SetIChangeableOwners()
        {
            // when using NUnit testing it just doesn't propagate through this and doesn't get set - ensure it is set
            ProjectUndo.Owner = this;
            // Each list is checked for null because deserialisation may leave it unset.
            if (RoomOrderNodes != null) RoomOrderNodes.Owner = this;
            if (AudioGroups != null) AudioGroups.Owner = this;
            if (TextureGroups != null) TextureGroups.Owner = this;
            if (IncludedFiles != null) IncludedFiles.Owner = this;
            if (Options != null) Options.Owner = this;
            if (Folders != null) Folders.Owner = this;
            if (LibraryEmitters != null) LibraryEmitters.Owner = this;
            if (ForcedPrefabProjectReferences != null) ForcedPrefabProjectReferences.Owner = this;
        }

        /// <summary>
        /// Numbers the direct children of _container 0, 1, 2 and so on in the order _sort returns
        /// them, then recurses into each folder so that each folder's children start again at 0.
        /// Example: [FolderA, res] gives FolderA 0 and res 1, and FolderA's own children 0, 1 and
        /// so on.
        /// </summary>
        public void BuildResourceOrder(IResourceContainer _container, ContainerSortDelegate _sort)
        {
            IEnumerable<ResourceBase> items = _container.GetResources(_sort, false);
            int uniqueOrder = 0;
            foreach (ResourceBase r in items)
            {
                r.sortOrder = uniqueOrder++;
                GMFolder folder = r as GMFolder;
                if (folder != null)
                {
                    BuildResourceOrder(folder, _sort);
                }
            }
        }

        /// <summary>
        /// Returns the path relative to GMProjectContainer for the project.
        /// </summary>
        public override string GetPath(string _name = null) { return (_name ?? this.name ?? string.Empty) + ".yyp"; }
        /// <summary>
        /// Returns the directory relative to GMProjectContainer for the project.
        /// </summary>
        public override string GetDirectory(string _name = null) { return string.Empty; }

        /// <summary>
        /// Matches the exact runtime type, so a subclass of T is not returned; gives null when no
        /// option of that type exists.
        /// </summary>
        public T GetOptions<T>() where T : GMOptionsBase
        {
            foreach (var option in this.Options)
            {
                if (typeof(T) == option.GetType()) return option as T;
            }
            return default(T);
        }

        /// <summary>
        /// Non-recursive result: top-level weighted resources, included files, library emitters and
        /// the project itself. Recursive adds the contents of every top-level container, plus all
        /// folders and texture and audio groups. Options are never included. The list goes through
        /// _sort, which can also filter, as FindResource does.
        /// </summary>
        public IEnumerable<ResourceBase> GetProjectResources(ContainerSortDelegate _sort, bool _recursive)
        {
            List<ResourceBase> _resourceList = new List<ResourceBase>();
            var resSource = resources.ToList(); // Why does this occasionally get modified while this enumeration is being iterated??
            foreach (var rw in resSource)
                _resourceList.Add(rw.id);
            foreach (var _include in IncludedFiles)
                _resourceList.Add(_include);
            foreach (var _emitter in LibraryEmitters)
                _resourceList.Add(_emitter);

            if (_recursive)
            {
                foreach (var rw in resources)
                {
                    ResourceBase p = rw.id;
                    if (p is IResourceContainer)
                    {
                        _resourceList.AddRange((p as IResourceContainer).GetResources(ContainerSorting.None, _recursive));
                    }
                }

                foreach (var f in Folders)
                    _resourceList.Add(f);
                foreach (var t in TextureGroups)
                    _resourceList.Add(t);
                foreach (var a in AudioGroups)
                    _resourceList.Add(a);
            }

            // The project adds itself last, just before sorting.
            _resourceList.Add(this);
            return _sort(_resourceList);
        }

        /// <summary>
        /// Scans storage only, so folders, groups, emitters and included files are never matched
        /// here.
        /// </summary>
        public bool ContainsFile(string _platformSafeFile)
        {
            foreach (var res in storage)
            {
                if (res.HandlesFile(_platformSafeFile))
                    return true;
            }
            return false;
        }

        public ResourceBase GetContainingResource(string _platformSafeFile)
        {
            foreach (var res in storage)
            {
                if (res.HandlesFile(_platformSafeFile))
                    return res;
            }
            return null;
        }

        /// <summary>
        /// Routes by exact type to the list where AddResourceToStorage puts that kind of resource;
        /// subclasses of GMOptionsBase are looked up in Options, and everything else in storage.
        /// </summary>
        public bool StorageContains(ResourceBase _res)
        {
            if (_res.GetType() == typeof(GMAudioGroup))
            {
                return AudioGroups?.Find(x => x == _res) != null;
            }
            if (_res.GetType() == typeof(GMTextureGroup))
            {
                return TextureGroups?.Find(x => x == _res) != null;
            }
            if (_res.GetType() == typeof(GMIncludedFile))
            {
                return IncludedFiles?.Find(x => x == _res) != null;
            }
            if (_res.GetType() == typeof(GMPSEmitter))
            {
                return LibraryEmitters.Find(x => x == _res) != null;
            }
            if (_res.GetType().IsSubclassOf(typeof(GMOptionsBase)))
            {
                return Options?.Find(x => x == _res) != null;
            }
            if (storage == null)
            {
                return false;
            }
            return storage.Contains(_res);
        }

        /// <summary>
        /// The file name of the project's path; otherwise the parent's hosted file; otherwise an
        /// empty string.
        /// </summary>
        public override string GetHostedFilePath()
        {
            if (!string.IsNullOrWhiteSpace(path))
                return FileIO.GetFileName(path);
            if (parent != null)
                return parent.GetHostedFilePath();
            return string.Empty;
        }

        public void ThrowResourceAdded(ResourceBase _resource)
        {
            OnResourceAdded?.Invoke(_resource);
        }

        /// <summary>
        /// Ignored when null, while undo is suppressed, or when the project state is not Active.
        /// </summary>
        public override void StoreUndoCommand(IUndoCommand _undo)
        {
            if (_undo == null) return;

            if (UndoSuppressed) return;

            if (ResourceState.Active == State)
                ProjectUndo.StoreUndoCommand(_undo);
        }

        /// <summary>
        /// Returns null when the parent is a room entry or the name is empty. A negative index
        /// appends, and a larger one is clamped: index 10 in a 3-item list inserts at 3. Raises the
        /// RoomOrder change on success.
        /// </summary>
        public GMRoomOrderNode AddRoomOrderGroup(string _name, GMRoomOrderNode _parent = null, int _insertIndex = -1)
        {
            if (_parent != null && _parent.IsGroupNode == false)
            {
                return null;
            }

            if (!String.IsNullOrEmpty(_name))
            {
                GMRoomOrderNode _newGroup = new GMRoomOrderNode(_name);

                ResourceList<GMRoomOrderNode> _targetList = _parent == null ? mRoomOrderNodes : _parent.children;

                if (_insertIndex < 0)
                {
                    _targetList.Add(_newGroup);
                }
                else
                {
                    _insertIndex = Math.Min(_insertIndex, _targetList.Count);
                    _targetList.Insert(_insertIndex, _newGroup);
                }

                _newGroup.parent = _parent;

                this.Throw_Change("RoomOrder", null, true);
                return _newGroup;
            }

            return null;
        }

        /// <summary>
        /// Only group nodes are removed. Their children are kept: each is appended to the top-level
        /// order with its parent cleared, however deeply the group was nested.
        /// </summary>
        public bool RemoveRoomOrderGroup(GMRoomOrderNode _groupNode)
        {
            if (_groupNode == null || !_groupNode.IsGroupNode)
            {
                return false;
            }

            var _list = _groupNode.parent?.children ?? mRoomOrderNodes;

            if (_list.Remove(_groupNode))
            {
                // Children go to the end of the top level, not into the group's own parent list.
                foreach (GMRoomOrderNode _childMembers in _groupNode.children)
                {
                    _childMembers.parent = null;
                    mRoomOrderNodes.Add(_childMembers);
                }

                _groupNode.children.Clear();

                this.Throw_Change("RoomOrder", null, true);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Children are inserted right after the group in its own list, keeping their order, and
        /// take the group's parent; the emptied group node stays in the list. Example: [G, R] with
        /// G holding [a, b] gives b at 1, then a at 1, so [G, a, b, R].
        /// </summary>
        public bool UngroupRoomOrderGroup(GMRoomOrderNode _group)
        {
            if (!_group.IsGroupNode)
            {
                return false;
            }

            var _list = _group.parent == null ? mRoomOrderNodes : _group.parent.children;

            if (_list != null)
            {
                int _index = _list.IndexOf(_group);

                if (_index != -1)
                {
                    // Inserting backwards at one fixed index leaves the children in their original
                    // order.
                    for (int i = _group.children.Count - 1; i >= 0; i--)
                    {
                        GMRoomOrderNode _child = _group.children[i];
                        _list.Insert(_index + 1, _child);
                        _child.parent = _group.parent;
                    }

                    _group.children.Clear();

                    this.Throw_Change("RoomOrder", null, true);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the node's new index, or -1 when the target is a room entry, the target is the
        /// node itself, or the node is not in its current list. Example: in [A, B, C], moving A to
        /// index 2 removes it to give [B, C], the index drops to 1, and the result is [B, A, C]
        /// with 1 returned.
        /// </summary>
        public int MoveRoomOrder(GMRoomOrderNode _node, GMRoomOrderNode _newParent = null, int _insertIndex = -1)
        {
            if (_newParent != null && _newParent.IsGroupNode == false)
            {
                return -1;
            }

            if (_newParent == _node)
            {
                return -1;
            }

            var fromList = (_node.parent == null) ? mRoomOrderNodes : _node.parent.children;

            if (fromList == null)
            {
                return -1;
            }

            int oldIndex = fromList.IndexOf(_node);

            if (oldIndex < 0)
            {
                return -1;
            }

            fromList.RemoveAt(oldIndex);

            var to = _newParent?.children ?? mRoomOrderNodes;

            // The node was removed before inserting, so in the same list every position after
            // oldIndex has shifted down by one.
            if (to == fromList && _insertIndex > 0 && _insertIndex > oldIndex)
            {
                _insertIndex--;
            }

            if (_insertIndex < 0)
            {
                to.Add(_node);
            }
            else
            {
                _insertIndex = Math.Min(_insertIndex, to.Count);
                to.Insert(_insertIndex, _node);
            }

            _node.parent = _newParent;

            this.Throw_Change("RoomOrder", null, true);

            // For an append, the returned index is the last position of the target list.
            return (_insertIndex < 0) ? to.Count - 1 : _insertIndex;
        }

        /// <summary>
        /// Only group nodes can be renamed; an empty name or an unchanged name returns false and
        /// raises nothing.
        /// </summary>
        public bool RenameRoomOrderGroup(GMRoomOrderNode _groupNode, string _newName)
        {
            if (_groupNode.IsGroupNode && !String.IsNullOrEmpty(_newName) && _newName != _groupNode.groupName)
            {
                _groupNode.groupName = _newName;

                this.Throw_Change("RoomOrder", null, true);

                return true;
            }

            return false;
        }



        /// <summary>
        /// A null room returns false without searching.
        /// </summary>
        private bool RemoveFromRoomOrder(GMRoom _room)
        {
            if (_room == null)
            {
                return false;
            }

            return RemoveFromRoomOrder(_room, mRoomOrderNodes);
        }

        /// <summary>
        /// Depth-first; removes only the first node that refers to the room and stops. A group that
        /// becomes empty stays in the tree.
        /// </summary>
        private bool RemoveFromRoomOrder(GMRoom _room, IList<GMRoomOrderNode> _nodes)
        {
            for (int i = 0; i < _nodes.Count; i++)
            {
                GMRoomOrderNode _node = _nodes[i];

                if (_node.roomId == _room)
                {
                    _nodes.RemoveAt(i);
                    return true;
                }
                else
                {
                    if (_node.children != null)
                    {
                        if (RemoveFromRoomOrder(_room, _node.children))
                            return true;
                    }
                }
            }
            return false;
        }

        private List<GMRoom> GetFlatRoomOrderList()
        {
            List<GMRoom> listOfRooms = new List<GMRoom>();

            foreach (GMRoomOrderNode _node in mRoomOrderNodes)
            {
                _node.CollectRoomIds(listOfRooms);
            }

            return listOfRooms;
        }

        /// <summary>
        /// Walks the top-level nodes in order: a room entry returns its room at once, a group
        /// returns the first room CollectRoomIds finds in it, and an empty group is skipped.
        /// </summary>
        private GMRoom GetFirstRoom()
        {
            foreach (GMRoomOrderNode _node in mRoomOrderNodes)
            {
                if (!_node.IsGroupNode)
                {
                    return _node.roomId;
                }
                else
                {
                    var _children = new List<GMRoom>();
                    _node.CollectRoomIds(_children);
                    if (_children.Any()) return _children.First();
                }
            }
            return null;
        }

        /// <summary>
        /// Drops top-level room entries whose room is gone (nested ones are left), then appends an
        /// entry for each room that has none. The append pass runs only when the counts differ:
        /// with 3 rooms and 2 in the order, the missing room is appended at the end and the project
        /// marked dirty.
        /// </summary>
        private void RepairRoomOrderNodes()
        {
            List<GMRoomOrderNode> _removeNodes =
                RoomOrderNodes.Where(_id => (_id.roomId == null && !_id.IsGroupNode)).ToList();

            if (_removeNodes.Count > 0)
            {
                foreach (GMRoomOrderNode _remove in _removeNodes)
                {
                    RoomOrderNodes.Remove(_remove);
                }
            }

            var _rooms = GetResourcesByType<GMRoom>();

            if (_rooms != null)
            {
                List<GMRoom> _roomOrder = GetFlatRoomOrderList();

                if (_rooms.Count != _roomOrder.Count)
                {
                    IEnumerable<GMRoom> _nRooms = _roomOrder.Select(_id => _id);

                    foreach (var _r in _rooms.Except(_nRooms))
                    {
                        RoomOrderNodes.Add(new GMRoomOrderNode(_r as GMRoom));
                    }

                    this.SetDirty();
                }
            }
        }

        /// <summary>
        /// Unknown names return false. When the name differs from the current one, the undo command
        /// is stored before the change, then the change and active-config events fire; choosing the
        /// config already active returns true and does nothing.
        /// </summary>
        public bool SetConfig(string _config)
        {
            if (!this.HasConfig(this.configs, _config)) return false;
            if (_config != this.config)
            {
                StoreUndoCommand(PropertyUndoCommand<string>.Create(config, _config, this, "config"));
                this.config = _config;
                this.Throw_Change("config", null, true);
                OnActiveConfigChanged?.Invoke(this.config);
            }
            return true;
        }

        public bool HasConfig(string _config) { return this.HasConfig(this.configs, _config); }

        /// <summary>
        /// The root config and unknown names are refused. The whole subtree goes, and all of its
        /// names, collected before removal (for example A and its child B), are passed to every
        /// resource that has config values. A project save is requested only when some resource
        /// changed.
        /// </summary>
        public bool DeleteConfig(string _config)
        {
            if (_config == this.configs.name) { return false; }
            if (!this.HasConfig(this.configs, _config)) { return false; }

            string _parentName = this.ConfigParent(this.configs, _config);
            GMProjectConfig _parent = this.GetConfig(this.configs, _parentName);
            GMProjectConfig _child = this.GetConfig(this.configs, _config);
            List<string> deletedConfigs = GetConfigNames(_config);
            _parent.children.Remove(_child);

            // Once its subtree is gone GetConfig no longer finds the active config, so the root is
            // selected instead.
            if (this.GetConfig(this.configs, this.config) == null) { this.SetConfig(this.configs.name); }

            bool actionPerformed = false;
            // The non-recursive project resources do not include options, and the groups are added
            // explicitly so that they are asked too.
            foreach (ResourceBase o in this.GetProjectResources(ContainerSorting.None, false).Concat(this.Options).Concat(this.AudioGroups.Select(_audioGroup => _audioGroup)).Concat(this.TextureGroups.Select(_texGroup => _texGroup)))
            {
                if (o?.HasConfigValues == true)
                {
                    foreach (string deleteConfig in deletedConfigs)
                    {
                        // With |= one resource reporting a change is enough to request a save, and
                        // every deleted name still reaches every resource.
                        actionPerformed |= o.ConfigDeleted(deleteConfig);
                    }
                }
            }

            // If the project config has a resource that had overrides for the deleted config, the resource will resave
            if (actionPerformed) FileIO.RequestProjectSave();

            this.OnConfigsChanged?.Invoke();
            this.SetDirty();
            return true;
        }

        /// <summary>
        /// Refuses the root config, an unknown config, an empty new name, and a name already used
        /// anywhere in the tree. The active config follows the rename, and each resource with
        /// config values is told the old and new names.
        /// </summary>
        public bool RenameConfig(string _configName, string _newName)
        {
            if (_configName == this.configs.name) { return false; }
            var _config = this.GetConfig(this.configs, _configName);
            if (_config == null) { return false; }
            if (string.IsNullOrEmpty(_newName))
            {
                return false;
            }
            List<string> _currentNames = new List<string>();
            this.GetConfigNames(this.configs, _currentNames);
            if (_currentNames.Contains(_newName))
            {
                return false;
            }
            _config.name = _newName;
            if (_configName == this.config)
            {
                this.config = _newName;
            }

            bool actionPerformed = false;
            foreach (ResourceBase o in this.GetProjectResources(ContainerSorting.None, false).Concat(this.Options).Concat(this.AudioGroups.Select(_audioGroup => _audioGroup)).Concat(this.TextureGroups.Select(_texGroup => _texGroup)))
            {
                if (o?.HasConfigValues == true)
                    actionPerformed |= o.ConfigRenamed(_configName, _newName);
            }

            // If the project config has a resource that had overrides for the renamed config, the resource will resave
            if (actionPerformed) FileIO.RequestProjectSave();

            this.OnConfigsChanged?.Invoke();
            this.SetDirty();
            return true;
        }

        /// <summary>
        /// All names in the tree, depth-first starting with the root.
        /// </summary>
        public List<string> GetAvailableConfigs()
        {
            List<string> ret = new List<string>();
            this.GetConfigNames(this.configs, ret);
            return ret;
        }

        /// <summary>
        /// Names of _rootConfig and all of its descendants; an unknown root gives an empty list.
        /// </summary>
        public List<string> GetConfigNames(string _rootConfig)
        {
            List<string> names = new List<string>();
            var config = GetConfig(configs, _rootConfig);
            GetConfigNames(config, names);
            return names;
        }

        private void GetConfigNames(GMProjectConfig _config, List<string> _names)
        {
            if (_config != null)
            {
                _names.Add(_config.name);
                foreach (var c in _config.children)
                    GetConfigNames(c, _names);
            }
        }

        /// <summary>
        /// Depth-first search for an exact name.
        /// </summary>
        private bool HasConfig(GMProjectConfig _stack, string _config)
        {
            if (_stack.name == _config) return true;
            foreach (var c in _stack.children)
            {
                if (this.HasConfig(c, _config)) return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the root name when the config is the root or is not found, because ConfigParent
        /// yields an empty string in both cases.
        /// </summary>
        public string GetConfigParent(string _config)
        {
            string _parent = ConfigParent(configs, _config);
            if (string.IsNullOrEmpty(_parent))
            {
                return configs.name;
            }
            return _parent;
        }

        /// <summary>
        /// Ancestor chain, nearest first and ending with the root. Example: with Default &gt; A
        /// &gt; B, asking for B gives [A, Default]; the root gives an empty list, and an unknown
        /// name gives just the root name.
        /// </summary>
        public List<string> GetConfigParents(string _config)
        {
            List<string> _ret = new List<string>();

            string _whoAmI = _config;
            while (!string.IsNullOrEmpty(_whoAmI) && (_whoAmI != configs.name))
            {
                _whoAmI = GetConfigParent(_whoAmI);
                _ret.Add(_whoAmI);
            }

            return _ret;
        }

        /// <summary>
        /// Checks direct children before descending, so a match one level down is found before
        /// deeper ones; empty string when not found.
        /// </summary>
        private string ConfigParent(GMProjectConfig _stack, string _config)
        {
            string _ret = string.Empty;
            foreach (GMProjectConfig child in _stack.children)
            {
                if (child.name == _config)
                    return _stack.name;
            }
            foreach (GMProjectConfig child in _stack.children)
            {
                _ret = this.ConfigParent(child, _config);
                if (!string.IsNullOrEmpty(_ret)) return _ret;
            }
            return _ret;
        }

        /// <summary>
        /// Fails when the parent is unknown or already has a child with that name; the same name
        /// elsewhere in the tree is not checked here, unlike in RenameConfig.
        /// </summary>
        public bool CreateConfig(string _config, string _parent)
        {
            var _parentConfig = this.GetConfig(this.configs, _parent);
            if (_parentConfig == null) { return false; }
            foreach (var c in _parentConfig.children)
            {
                if (c.name == _config) return false;
            }
            GMProjectConfig _newConfig = new GMProjectConfig();
            _newConfig.name = _config;
            _parentConfig.children.Add(_newConfig);
            OnConfigsChanged?.Invoke();
            SetDirty();
            return true;
        }

        /// <summary>
        /// Depth-first exact-name search; null when absent.
        /// </summary>
        private GMProjectConfig GetConfig(GMProjectConfig _stack, string _toFind)
        {
            GMProjectConfig _ret = null;
            if (_stack.name == _toFind) { return _stack; }
            foreach (var c in _stack.children)
            {
                _ret = GetConfig(c, _toFind);
                if (_ret != null) { return _ret; }
            }
            return _ret;
        }

        /// <summary>
        /// The project holds child resources directly but is not treated as a container of
        /// sub-resources.
        /// </summary>
        public bool ContainsChildren() { return true; }

        public bool ContainsSubResources() { return false; }

        /// <summary>
        /// Starts from the project's references. With _recursive, the ToList snapshot is walked, so
        /// containers appended during the loop are not expanded a second time.
        /// </summary>
        public IEnumerable<ResourceBase> GetResources(ContainerSortDelegate _sort, bool _recursive)
        {
            List<ResourceBase> res = new List<ResourceBase>(references);
            if (_recursive)
            {
                foreach (var r in res.ToList())
                {
                    if (r is IResourceContainer)
                    {
                        res.AddRange((r as IResourceContainer).GetResources(ContainerSorting.None, _recursive));
                    }
                }
            }

            return _sort(res);
        }

        /// <summary>
        /// One past the largest sortOrder among the siblings in the resource's parent container; 0
        /// when there is no parent container, it holds no children, or it is empty. Example:
        /// siblings at 0, 3 and 5 give 6. The resource itself is counted if it is already in that
        /// container.
        /// </summary>
        private int NextOrderIndex(ResourceBase _res)
        {
            int retVal = -1;
            var container = _res.parent as IResourceContainer;

            if (container != null && container.ContainsChildren())
            {
                var _elements = container.GetResources(ContainerSorting.None, false);

                foreach (var element in _elements)
                {
                    retVal = Math.Max(retVal, element.sortOrder);
                }
            }

            return retVal + 1;
        }

        /// <summary>
        /// Stores a resource in the list for its kind and updates the shared indexes. While
        /// isLoading, folders, groups, emitters and included files are not added, because loading
        /// fills those lists, and other resources get no new ResourceWeight. A duplicate folder
        /// path, group name or emitter name returns false before anything changes; a name refused
        /// by the name index also returns false, after the resource has already been put in its
        /// lists.
        /// </summary>
        public bool AddResourceToStorage(ResourceBase _resource, bool _isRandom = true,
            bool _throwResourceAdded = true)
        {
            bool cont = isLoading;

            if (_resource is GMFolder)
            {
                if (!cont)
                {
                    var folder = _resource as GMFolder;

                    // _isRandom asks for a fresh sortOrder after the siblings; otherwise the
                    // folder keeps its current one.
                    if (_isRandom)
                        folder.sortOrder = NextOrderIndex(_resource);

                    if (Folders.Find(x => x.path == _resource.path) == null)
                    {
                        Folders.Add(folder);
                        // Sorting by GetPath keeps folders in path order; a null path compares as
                        // equal.
                        Folders.Sort((a, b) => a.GetPath()?.CompareTo(b.GetPath()) ?? 0);
                    }
                    else
                        return false;
                }
            }
            else if (_resource is GMAudioGroup)
            {
                if (!cont)
                {
                    if (AudioGroups.Find(x => x.name == _resource.name) == null)
                        AudioGroups.Add(_resource as GMAudioGroup);
                    else
                        return false;
                }
            }
            else if (_resource is GMTextureGroup)
            {
                if (!cont)
                {
                    if (TextureGroups.Find(x => x.name == _resource.name) == null)
                        TextureGroups.Add(_resource as GMTextureGroup);
                    else
                        return false;
                }
            }
            else if (_resource is GMPSEmitter)
            {
                if (!cont)
                {
                    if (LibraryEmitters.Find(x => x?.name == _resource.name) == null)
                        LibraryEmitters.Add(_resource as GMPSEmitter);
                    else
                        return false;
                }
            }
            else if (_resource is GMIncludedFile)
            {
                if (!cont)
                {
                    IncludedFiles.Add(_resource as GMIncludedFile);
                    // Sorting is put off until the next save.
                    IncludedFilesNeedsSort = true;
                }
            }
            else if (_resource.GetType().IsSubclassOf(typeof(GMOptionsBase)))
            {
                // Options are added even during loading, and to both storage and Options.
                storage.Add(_resource);
                Options.Add(_resource as GMOptionsBase);
            }
            else
            {
                storage.Add(_resource);

                if (!cont)
                {
                    // Outside loading, a resource starts at -1; with _isRandom it then gets the
                    // next free order after its siblings, otherwise its weight is 0.
                    _resource.sortOrder = -1;
                    if (!_isRandom)
                    {
                        var weight = new ResourceWeight(_resource, 0);
                        resources.Add(weight);
                    }
                    else
                    {
                        var newOrder = NextOrderIndex(_resource);
                        var weight = new ResourceWeight(_resource, newOrder);
                        resources.Add(weight);
                        // Weights stay sorted by path, the same order InternalSaveProject enforces
                        // before the yyp is written.
                        resources.Sort((a, b) => a.id.path.CompareTo(b.id.path));
                        _resource.sortOrder = newOrder;
                    }
                }

                AddResourceByType(_resource);
            }

            // Undo stays suppressed on the resource for the rest of the method and is switched
            // back on before each return.
            _resource.UndoSuppressed = true;
            _resource.project = this;
            this.SetDirty();

            if (!AddResourceNameLookup(_resource))
            {
                _resource.UndoSuppressed = false;
                return false;
            }

            if (_throwResourceAdded)
            {
                OnResourceAdded?.Invoke(_resource);
            }

            // Room order handling and AddedToProject run only outside a global load; a new room
            // without an entry gets one at the end of the top-level order.
            if (!ProjectInfo.IsLoading)
            {
                if (_resource is GMRoom && ((GMRoom)_resource).FindRoomOrderNode() == null)
                {
                    GMRoomOrderNode _newNode = new GMRoomOrderNode(_resource as GMRoom);
                    mRoomOrderNodes.Add(_newNode);
                    this.Throw_Change("RoomOrder", null, true);
                }

                if (_isRandom) { _resource.AddedToProject(this); }
            }

            Watcher?.AddResource(_resource);
            _resource.UndoSuppressed = false;
            return true;
        }

        /// <summary>
        /// removeFailed holds the result of Remove, so it is true when the resource was found and
        /// removed, and the event, watcher, dirty flag and room order cleanup run only then. The
        /// name index is updated only for general resources and only when _removeNameLookup is set.
        /// </summary>
        public bool RemoveResourceFromStorage(ResourceBase _res, bool _removeNameLookup = false)
        {
            if (_res == null)
            {
                return false;
            }

            bool removeFailed = false;

            // Exact type checks: a subclass of one of these types falls through to the general
            // branch.
            if (_res.GetType() == typeof(GMFolder))
            {
                removeFailed = Folders.Remove(_res as GMFolder);
            }
            else if (_res.GetType() == typeof(GMAudioGroup))
            {
                removeFailed = AudioGroups.Remove(_res as GMAudioGroup);
            }
            else if (_res.GetType() == typeof(GMIncludedFile))
            {
                removeFailed = IncludedFiles.Remove(_res as GMIncludedFile);
            }
            else if (_res.GetType() == typeof(GMPSEmitter))
            {
                removeFailed = LibraryEmitters.Remove(_res as GMPSEmitter);
            }
            else if (_res.GetType() == typeof(GMTextureGroup))
            {
                removeFailed = TextureGroups.Remove(_res as GMTextureGroup);
            }
            else if (_res.GetType().IsSubclassOf(typeof(GMOptionsBase)))
            {
                removeFailed = storage.Remove(_res);

                if (removeFailed)
                {
                    Options.Remove(_res as GMOptionsBase);
                }
            }
            else
            {
                removeFailed = storage.Remove(_res);

                if (removeFailed)
                {
                    this.RemoveResourceByType(_res);

                    if (_removeNameLookup)
                    {
                        this.RemoveResourceNameLookup(_res);
                    }
                }
            }

            if (removeFailed)
            {
                OnResourceRemoved?.Invoke(_res);
                Watcher.DeleteResource(_res);

                this.SetDirty();

                if (_res is GMRoom)
                {
                    if (RemoveFromRoomOrder(_res as GMRoom))
                    {
                        this.Throw_Change("RoomOrder", null, true);
                    }
                }
            }

            return removeFailed;
        }

        private bool IncludedFilesNeedsSort = false;

        /// <summary>
        /// Attaches a resource as a direct child of the project. Refuses the project itself, a
        /// resource already parented here, or a blank name. During loading or conversion the parent
        /// is simply moved, with no name check and no new reference. Otherwise folders need a valid
        /// folder name and unique-named resources must not clash with one of the same type; the old
        /// parent drops its reference before AddReference runs.
        /// </summary>
        public bool AddResource(ResourceBase _res)
        {
            if (_res == this)
            {
                return false;
            }

            if (_res.parent == this)
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(_res.name))
            {
                return false;
            }

            if (ProjectInfo.IsLoading || ProjectInfo.Converting)
            {
                if ((_res.parent == this))
                {
                    return true;
                }

                if (_res.parent != null)
                {
                    _res.parent.RemoveReference(_res);
                }
                _res.parent = this;
                SetDirty();
                return true;
            }

            bool okToAdd = true;
            if (_res is GMFolder)
            {
                okToAdd = CoreValidation.CheckValidFolderName(this, _res.name);
            }
            else if (_res.NameMustBeUnique())
            {
                ResourceBase existingRes = FindResourceByName(_res.name, _res.GetType());
                okToAdd = existingRes == null;
            }

            if (okToAdd)
            {
                if (_res.parent != null)
                {
                    _res.parent.RemoveReference(_res);
                }
                if (AddReference(_res))
                {
                    _res.parent = this;
                    SetDirty();
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Detaches the resource from the project's references and clears its parent. The
        /// ResourceWeight is dropped only when the resource is no longer in storage, which is why
        /// ImportResources calls RemoveResourceFromStorage first.
        /// </summary>
        public bool RemoveResource(ResourceBase _res)
        {
            if (_res == null)
            {
                return false;
            }
            RemoveReference(_res);
            if (!storage.Contains(_res))
            {
                int _resIndex = resources.FindIndex(_resWeight => _resWeight.id == _res);
                if (_resIndex != -1)
                {
                    resources.RemoveAt(_resIndex);
                }
            }
            _res.parent = null;
            SetDirty();
            return true;
        }

        public void Throw_ResourceRemoved(ResourceBase _res)
        {
            OnResourceRemoved?.Invoke(_res);
        }

        /// <summary>
        /// Allows the project itself to be the match.
        /// </summary>
        public bool GetResource(string _resourceName, string _resourcePath, bool _recursive, out ResourceBase _res)
        {
            return GetResource(_resourceName, _resourcePath, _recursive, out _res, true);
        }

        /// <summary>
        /// Resolves a name and hosted path. The reserved names folders (with path folders),
        /// texturegroups, audiogroups and the datafiles folder resolve to the project, and so does
        /// the project's own name when allowed. Each list is then searched by exact name, and a
        /// blank path matches any location. Once any folder has the name, the search ends with the
        /// folders: it succeeds only when a folder's hosted path equals _resourcePath plus .yy.
        /// </summary>
        public bool GetResource(string _resourceName, string _resourcePath, bool _recursive, out ResourceBase _res, bool _includeProject)
        {
            if ("folders" == _resourceName && _resourcePath == "folders")
            {
                _res = this;
                return true;
            }
            else if ("texturegroups" == _resourceName || "audiogroups" == _resourceName || DataFilesDir == _resourceName)
            {
                _res = this;
                return true;
            }
            else if (_resourceName == this.name && _includeProject != false && (string.IsNullOrWhiteSpace(_resourcePath) || _resourcePath == this.path))
            {
                _res = this;
                return true;
            }

            List<ResourceBase> ret = new List<ResourceBase>();
            IEnumerable<ResourceBase> list = Folders.Where(c =>
            {
                if (c?.name == _resourceName)
                {
                    if (string.IsNullOrWhiteSpace(_resourcePath)) return true;
                    return c.GetHostedFilePath().StartsWith(_resourcePath);
                }
                return false;
            });

            if( list.Any() )
            {
                // Example: name Chars with path folders/Art/Chars needs a folder whose hosted path
                // is folders/Art/Chars.yy.
                var retval = list.Where( c => c?.GetHostedFilePath() == _resourcePath + ".yy" );

                if( retval.Any() )
                {
                    _res = retval.First();
                    return true;
                }

                _res = null;
                return false;
            }

            list = TextureGroups.Where(c =>
           {
               if (c?.name == _resourceName)
               {
                   if (string.IsNullOrWhiteSpace(_resourcePath)) return true;
                   return c?.GetHostedFilePath() == _resourcePath;
               }
               return false;
           });
            if (list.Any())
            {
                _res = list.First();
                return true;
            }

            list = AudioGroups.Where(c =>
            {
                if (c?.name == _resourceName)
                {
                    if (string.IsNullOrWhiteSpace(_resourcePath)) return true;
                    return c?.GetHostedFilePath() == _resourcePath;
                }
                return false;
            });

            if (list.Any())
            {
                _res = list.First();
                return true;
            }

            list = IncludedFiles.Where(c =>
            {
                if (c?.name == _resourceName)
                {
                    if (string.IsNullOrWhiteSpace(_resourcePath)) return true;
                    return c?.GetHostedFilePath() == _resourcePath;
                }
                return false;
            });

            if (list.Any())
            {
                _res = list.First();
                return true;
            }

            list = Options.Where(c =>
            {
                if (c?.name == _resourceName)
                {
                    if (string.IsNullOrWhiteSpace(_resourcePath)) return true;
                    return c?.GetHostedFilePath() == _resourcePath;
                }
                return false;
            });

            if (list.Any())
            {
                _res = list.First();
                return true;
            }

            list = LibraryEmitters.Where(c =>
            {
                if (c?.name == _resourceName)
                {
                    if (string.IsNullOrWhiteSpace(_resourcePath)) return true;
                    return c?.GetHostedFilePath() == _resourcePath;
                }
                return false;
            });

            if (list.Any())
            {
                _res = list.First();
                return true;
            }

            // Top-level weighted resources are searched last among the local lists.
            list = resources.Where(c =>
            {
                if (c.id?.name == _resourceName)
                {
                    if (string.IsNullOrWhiteSpace(_resourcePath)) return true;
                    return c.id?.GetHostedFilePath() == _resourcePath;
                }
                return false;
            }).Select(c => c.id);

            if (!list.Any())
            {
                // The recursive search looks into other GMProject objects among this project's
                // references and stops at the first one that finds the resource.
                if (_recursive)
                {
                    list = references.Where(c => c.GetType() == typeof(GMProject) && c != this);
                    ResourceBase mayberes = null;
                    foreach (ResourceBase p in list)
                    {
                        if ((p as GMProject).GetResource(_resourceName, _resourcePath, _recursive, out mayberes))
                        {
                            break;
                        }
                    }

                    if (mayberes != null)
                    {
                        _res = mayberes;
                        return true;
                    }

                    foreach (ResourceBase r in ret)
                    {
                        if ((r is IResourceContainer) && ((r as IResourceContainer).GetResource(_resourceName, _resourcePath, _recursive, out mayberes)))
                        {
                            break;
                        }
                    }
                    if (mayberes != null)
                    {
                        _res = mayberes;
                        return true;
                    }
                }

                _res = null;
                return false;
            }

            _res = list.First();
            return true;
        }

        /// <summary>
        /// Keeps the first ResourceWeight for each resource object and drops later ones; it logs
        /// and marks dirty only when something was removed, and returns how many were dropped.
        /// </summary>
        public int RemoveDuplicatesInResourcesList()
        {
            var (dedupedList, removedCount) = RemoveDuplicatesAndGetRemovalCount(resources.collection, rw => rw.id);
            if (removedCount > 0)
            {
                Trace.WriteLine($"WARNING: Removed {removedCount} resource links from project '{name}' YYP file.");
                resources.collection = dedupedList;
                SetDirty();
            }
            return removedCount;
        }

        /// <summary>
        /// An item is kept the first time its key is seen. The tuple's first element is evaluated
        /// before the second, so the count is read only after ToList has run the filter. Example:
        /// keys [r1, r2, r1] give ([r1, r2], 1).
        /// </summary>
        private static (List<TItem>, int) RemoveDuplicatesAndGetRemovalCount<TItem, TKey>(IEnumerable<TItem> underlyingList, Func<TItem, TKey> keySelector) where TItem : class
        {
            int countOfDuplicates = 0;
            HashSet<TKey> seen = new HashSet<TKey>();
            return (underlyingList.Where(item =>
            {
                bool added = seen.Add(keySelector(item));
                if (!added)
                {
                    countOfDuplicates++;
                }
                return added;
            }).ToList(), countOfDuplicates);
        }

        /// <summary>
        /// Tries ResolveResourceLink first; if that fails, scans all project resources recursively
        /// for an exact name and hosted path match, using the sort delegate as a filter.
        /// </summary>
        public ResourceBase FindResource(string _name, string _path)
        {
            ResourceBase found = ResolveResourceLink(new ResourceLinkTarget { name = _name, path = _path });
            if (found != null)
            {
                return found;
            }

            found = GetProjectResources(_in => _in.Where(r => r?.name == _name && r?.GetHostedFilePath() == _path), true).FirstOrDefault();
            return found;
        }

        /// <summary>
        /// Keeps only the options files whose relative path exists under the project folder.
        /// </summary>
        public static List<string> GetVerifiedOptionsRelPaths(string projectFolderPath, TypeVersionList projectToolTargetVersions = null)
        {
            IList<string> optionsRelPaths = OptionsListPathFinder.FindOptionsPathsFor(GetOptionTypeNamesList(projectToolTargetVersions));
            List<string> ret = new List<string>();
            foreach (string relPath in optionsRelPaths)
            {
                if (FileIO.CheckFileExists(FileIO.PathCombine(projectFolderPath, relPath)))
                {
                    ret.Add(relPath);
                }
            }
            return ret;
        }

        /// <summary>
        /// For each licensed module name X, keeps a serialised type named GMXOptions, compared
        /// case-insensitively. If no desktop module is licensed, the current OS counts as licensed.
        /// GMMainOptions is added if missing; with target versions, the list is then cut to the
        /// type names they contain. Example: licensed [Linux] gives GMLinuxOptions, if such a type
        /// exists, plus GMMainOptions.
        /// </summary>
        public static List<string> GetOptionTypeNamesList(TypeVersionList projectToolTargetVersions)
        {
            string currentPlatform = RuntimeInformation.IsOSPlatform(OSPlatform.Linux) ? "Linux"
                : RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "Windows"
                : RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? "Mac"
                : "Unknown";

            // A null Modules list becomes an empty list, which then gets the current OS added.
            List<string> licensed = LicenseModules.Modules?.ToList() ?? new List<string>();
            if (!licensed.Contains("Windows") && !licensed.Contains("Mac") && !licensed.Contains("Linux"))
            {
                licensed.Add(currentPlatform);
            }

            List<string> ret = SerialiseInfo.MetaData()
                .Where(_meta => licensed.Find(_x => _meta.type.Name.ToLower() == ("GM" + _x + "Options").ToLower()) != null)
                .Select(metaData => metaData.type.Name)
                .ToList();

            if (!ret.Contains("GMMainOptions"))
            {
                ret.Add("GMMainOptions");
            }

            if (projectToolTargetVersions != null)
            {
                HashSet<string> targetTypeNamesHashSet = new HashSet<string>(projectToolTargetVersions.List.Select(x => x.TypeName));
                ret.RemoveAll(s => !targetTypeNamesHashSet.Contains(s));
            }

            return ret;
        }

        /// <summary>
        /// Commands for the files in the project root: first copy each resource's and folder's
        /// sortOrder into its order field, then write the yyp, the resource_order file and, for
        /// prefab projects, prefab.json. Each file's contents are passed to its write command as a
        /// function.
        /// </summary>
        public IEnumerable<IExecutableCommand> SaveAllProjectRootFolderFilesCommandList()
        {
            // Only file names; SaveToRelPathCommandList joins them back onto the project folder.
            string yypFileName = FileIO.GetFileName(pathToYYP);
            string resourceOrderFileName = FileIO.GetFileName(pathToResourceOrderFile);

            // The order copy is the first command, ahead of the writes that serialise those order
            // fields.
            yield return ExecutableCommand.Of(() => "Map sortOrder back to serialised order in GMProject '" + name + "'", () =>
            {
                foreach (var rw in resources)
                {
                    rw.order = rw.id.sortOrder;
                }
                foreach (var folder in Folders)
                {
                    folder.order = folder.sortOrder;
                }
                return true;
            });

            foreach (var exe in SaveToRelPathCommandList(yypFileName, () => SerialisationCompiledCode.Code.ToJsonUtf8FileImage((ResourceBase)this)))
            {
                yield return exe;
            }

            foreach (var exe in SaveToRelPathCommandList(resourceOrderFileName, () => SerialisationCompiledCode.Code.ToJsonUtf8FileImage(MakeGMResourceOrderFileData())))
            {
                yield return exe;
            }

            if (mPrefabMetadata != null)
            {
                foreach (var exe in SaveToRelPathCommandList(PrefabJsonFileName, () =>
                {
                    // Exports are sorted by asset name before serialising, so prefab.json lists
                    // them in a stable order.
                    mPrefabMetadata.Exports.Sort((a, b) => a.AssetName.CompareTo(b.AssetName));
                    return SerialisationCompiledCode.Code.ToJsonUtf8FileImage(mPrefabMetadata);
                }))
                {
                    yield return exe;
                }
            }
        }

        /// <summary>
        /// When the source and destination resolve to different reference paths, copy commands are
        /// made for every top-level resource, option, included file and emitter, each under its own
        /// name in both folders. The root files are written in every case, even when copying is
        /// skipped.
        /// </summary>
        public IEnumerable<IExecutableCommand> CopyResourceFilesCommandList(string srcDir)
        {
            string destDir = FileIO.PlatformSafePath(pathToProjectFolder);
            bool destProjectIsPrefab = IsPrefabProject();

            if (FileIO.ResourceReferencePath(srcDir) != FileIO.ResourceReferencePath(destDir))
            {
                foreach (var rw in resources)
                {
                    foreach (var exe in ExtensionsForResourceBase.CopyResourceFilesCommandList(rw.id, new ProjectFolderAndResName(srcDir, rw.id.name), new ProjectFolderAndResName(destDir, rw.id.name), destProjectIsPrefab))
                    {
                        yield return exe;
                    }
                }
                foreach (var option in Options)
                {
                    foreach (var exe in ExtensionsForResourceBase.CopyResourceFilesCommandList(option, new ProjectFolderAndResName(srcDir, option.name), new ProjectFolderAndResName(destDir, option.name), destProjectIsPrefab))
                    {
                        yield return exe;
                    }
                }
                foreach (var includedFile in IncludedFiles)
                {
                    foreach (var exe in ExtensionsForResourceBase.CopyResourceFilesCommandList(includedFile, new ProjectFolderAndResName(srcDir, includedFile.name), new ProjectFolderAndResName(destDir, includedFile.name), destProjectIsPrefab))
                    {
                        yield return exe;
                    }
                }
                foreach (var emitter in LibraryEmitters)
                {
                    foreach (var exe in ExtensionsForResourceBase.CopyResourceFilesCommandList(emitter, new ProjectFolderAndResName(srcDir, emitter.name), new ProjectFolderAndResName(destDir, emitter.name), destProjectIsPrefab))
                    {
                        yield return exe;
                    }
                }
            }

            foreach (var exe in SaveAllProjectRootFolderFilesCommandList())
            {
                yield return exe;
            }
        }

        /// <summary>
        /// Accepts a path with or without a trailing slash, a .yyp or .yy ending, and a folders/
        /// prefix, and returns the innermost folder, creating missing ones one level at a time.
        /// Example: folders/Art/Chars.yy becomes Art/Chars, which looks up folders/Art.yy and then
        /// folders/Art/Chars.yy. An empty path returns the project.
        /// </summary>
        public IResourceContainer IdempotentCreateFoldersForPath(string folderPath)
        {
            if (folderPath.EndsWith("/"))
            {
                folderPath = folderPath.Remove(folderPath.Length - 1);
            }
            if (folderPath.EndsWith(".yyp"))
            {
                folderPath = folderPath.Remove(folderPath.Length - 4);
            }
            if (folderPath.EndsWith(".yy"))
            {
                folderPath = folderPath.Remove(folderPath.Length - 3);
            }
            if (folderPath.StartsWith("folders/"))
            {
                folderPath = folderPath.Remove(0, 8);
            }

            IResourceContainer target = this;
            string[] parts = folderPath.Split('/', StringSplitOptions.RemoveEmptyEntries);
            string newPath = string.Empty;

            for (int i = 0; i < parts.Length; i++)
            {
                string part = parts[i];
                newPath += part;
                string folderFilePath = "folders/" + newPath + ".yy";

                GMFolder _folder = FindFolder(folderFilePath);
                if (_folder == null)
                {
                    MessageIO.ShowDebugInfo("Creating folder: " + folderFilePath);
                    _folder = new GMFolder();
                    _folder.name = part;

                    bool added = false;
                    // The folder is parented first, and storage is updated only when the container
                    // accepts it.
                    if (target.AddResource(_folder))
                    {
                        added = AddResourceToStorage(_folder);
                    }

                    if (!added)
                    {
                        MessageIO.ShowDebugInfo("Failed to add folder: " + folderFilePath);
                    }
                }
                target = _folder;

                newPath += "/";
            }

            return target;
        }

        /// <summary>
        /// Mirrors the other resource's location: the same folder path, or this project's root when
        /// that resource sits at its project's top; any other parent throws.
        /// </summary>
        public IResourceContainer IdempotentCreateFoldersToMatchResourceLocation(ResourceBase resourceInOtherProject)
        {
            if (resourceInOtherProject.parent is GMFolder folder)
            {
                return IdempotentCreateFoldersForPath(folder.GetPath());
            }

            if (resourceInOtherProject.parent is GMProject)
            {
                return this;
            }

            throw new Exception("Cannot determine path for resource");
        }

        /// <summary>
        /// Excludes the listed types and requires the resource to default to prefab Link mode; null
        /// is never suitable.
        /// </summary>
        public static bool ResourceIsSuitableForCustomisation(ResourceBase res)
        {
            return res != null
                && !(res is GMFolder)
                && !(res is GMScript)
                && !(res is GMShader)
                && !(res is GMNotes)
                && !(res is GMRoom)
                && !(res is GMExtension)
                && !(res is GMRoomUI)
                && !(res is GMTimeline)
                && !(res is GMParticleSystem)
                && !(res is GMTileSet)
                && !(res is GMIncludedFile)
                && IsMarkedPrefabbable(res);
        }

        /// <summary>
        /// Less strict than customisation: only folders and groups are excluded, plus the Link-mode
        /// requirement.
        /// </summary>
        public static bool ResourceIsSuitableForDuplication(ResourceBase res)
        {
            return res != null && !(res is GMFolder) && !(res is GMBaseGroup) && IsMarkedPrefabbable(res);
        }

        /// <summary>
        /// A resource that does not implement IAmPrefabbable is never marked.
        /// </summary>
        private static bool IsMarkedPrefabbable(ResourceBase res)
        {
            IAmPrefabbable prefabbable = res as IAmPrefabbable;
            return prefabbable != null && prefabbable.DefaultPrefabMode == IAmPrefabbable.eDefaultPrefabMode.Link;
        }

        public event OnDuplicatedIntoDelegate OnDuplicatedInto;

        /// <summary>
        /// One resource to copy and the folder path it should land in within this project.
        /// </summary>
        public readonly record struct DuplicationItem(ResourceBase OriginalResource, string TargetFolderPath);

        /// <summary>
        /// Copies resources from other projects into this one as new objects. Included files are
        /// not duplicated; only their files are copied. Names are settled first, all duplicates are
        /// made in one DuplicateAll call, then each is placed, its files copied and renamed, and it
        /// is stored; collision event files are moved once all duplicates exist.
        /// ProjectInfo.Importing stays set for the whole run and is cleared on both return paths.
        /// </summary>
        public List<ResourceBase> DuplicateInto(List<DuplicationItem> _listToDuplicate, List<CopyInfo> _failedCopies = null, Dictionary<ResourceBase, ResourceBase> _replacementMap = null)
        {
            ProjectInfo.Importing = true;
            // Items that are not suitable for duplication are left out without notice; the result
            // contains only what was actually added.
            List<DuplicationItem> itemsToDuplicate = _listToDuplicate.Where(item => ResourceIsSuitableForDuplication(item.OriginalResource) && !(item.OriginalResource is GMIncludedFile)).ToList();
            List<GMIncludedFile> includedFilesToRepath = _listToDuplicate.Select(item => item.OriginalResource).OfType<GMIncludedFile>().ToList();
            if (!itemsToDuplicate.Any() && !includedFilesToRepath.Any())
            {
                ProjectInfo.Importing = false;
                return new List<ResourceBase>();
            }

            GMRoomUI roomUI = GetResourcesByType<GMRoomUI>()?.FirstOrDefault() as GMRoomUI;
            // A RoomUI is created only when UI layers are among the items and none exists yet.
            if (roomUI == null && itemsToDuplicate.Select(x => x.OriginalResource).OfType<GMRUILayer>().Any())
            {
                roomUI = new GMRoomUI();
                string resourceName = "RoomUI";
                int index = 1;
                // Example: if RoomUI is taken, RoomUI1 is tried, then RoomUI2, and so on.
                while (project.FindResourceByName(resourceName) != null)
                    resourceName = "RoomUI" + index++;
                roomUI.name = resourceName;
                project.AddResourceToProject(roomUI, project, true, true);
            }

            List<string> finalNames = new();
            // Names are chosen for every item before any duplicate exists; finalNames[i] belongs
            // to itemsToDuplicate[i].
            foreach (DuplicationItem item in itemsToDuplicate)
            {
                ResourceBase originalResource = item.OriginalResource;
                int renameIndex = 1;
                var originalResourceName = originalResource.name;
                string nextName = originalResourceName;
                if (originalResource.NameMustBeUnique())
                {
                    while (FindResourceByName(nextName, originalResource.GetType()) != null)
                    {
                        nextName = ResourceBase.GetCandidateRenamedName(originalResourceName, renameIndex++);
                    }
                }
                // UI layer names must also be free among the RoomUI's layers and, ignoring case,
                // among the layers of every room in the current project; renameIndex keeps
                // counting across these checks.
                if (originalResource is GMRUILayer)
                {
                    while (roomUI.GetUILayers()
                                 .Where(x => x.name == nextName)
                                 .FirstOrDefault() != null)
                    {
                        nextName = ResourceBase.GetCandidateRenamedName(originalResourceName, renameIndex++);
                    }

                    foreach (GMRoom room in ProjectInfo.Current?.GetResourcesByType<GMRoom>().Select(_res => (GMRoom)_res))
                    {
                        while (room.AllLayers().Any(_layer => nextName.Equals(_layer.name, StringComparison.OrdinalIgnoreCase)))
                        {
                            nextName = ResourceBase.GetCandidateRenamedName(originalResourceName, renameIndex++);
                        }
                    }
                }
                finalNames.Add(nextName);
            }

            // Instances are paired by position, so this acts only when both rooms have the same
            // number of instances; for each renamed instance with creation code, the code file
            // copied under the old name is renamed to the new one.
            void renameInstanceCreationCodeFiles(GMRInstance[] srcInstances, GMRInstance[] dupInstances, ResourceBase _owner)
            {
                if (srcInstances.Length == dupInstances.Length)
                {
                    for (int ip = 0; ip < srcInstances.Length; ip++)
                    {
                        GMRInstance srcInst = srcInstances[ip];
                        if (srcInst.hasCreationCode)
                        {
                            GMRInstance dupInst = dupInstances[ip];
                            if (srcInst.name != dupInst.name)
                            {
                                // Rename Instance creation code file
                                string destCodeFilePath = dupInst.GetCodePath(srcInst.name);
                                string newCodeFilePath = dupInst.GetCodePath(null);
                                _owner.RenameResourceFile(_owner.name, destCodeFilePath, newCodeFilePath);
                            }
                        }
                    }
                }
            }

            List<ResourceDuplicationDetail> resList = new List<ResourceDuplicationDetail>();
            for (int i = 0; i < itemsToDuplicate.Count; i++)
            {
                DuplicationItem item = itemsToDuplicate[i];
                string newName = finalNames[i];
                ResourceBase originalResource = item.OriginalResource;
                // Relative .yy path worked out for the new name.
                string originalResourceRelPath = originalResource.GetUnixStyleRelPathToYY(newName);

                resList.Add(new ResourceDuplicationDetail(originalResource, null, newName, originalResourceRelPath));
            }

            List<KeyValuePair<GMObject, string>> objectsToFixCollisionEventCodeFilepath = new();
            List<ResourceBase> createdResources = new List<ResourceBase>();

            // Logs a failed copy and adds a CopyInfo with the same arguments to _failedCopies when
            // that list was given; returns whether the copy succeeded.
            bool tryCopyResourceFiles(ResourceBase res, string resName, ProjectFolderAndResName projSrc, ProjectFolderAndResName projDst, bool destIsPrefab)
            {
                if (ExtensionsForResourceBase.CopyResourceFiles(res, projSrc, projDst, destIsPrefab))
                    return true;

                MessageIO.ShowDebugInfo("WARNING:failed to copy resource files for:" + resName);
                _failedCopies?.Add(new CopyInfo(res, projSrc, projDst, destIsPrefab));
                return false;
            }

            if (includedFilesToRepath.Any())
            {
                foreach (GMIncludedFile includedFile in includedFilesToRepath)
                {
                    // Copies from the included file's own project folder into this one under the
                    // same name.
                    string includedFileSrcDir = includedFile.project.pathToProjectFolder;
                    string includedFileDstDir = pathToProjectFolder;
                    bool includedFileDestIsPrefab = IsPrefabProject();
                    tryCopyResourceFiles(includedFile, includedFile.name, new ProjectFolderAndResName(includedFileSrcDir, includedFile.name), new ProjectFolderAndResName(includedFileDstDir, includedFile.name), includedFileDestIsPrefab);
                }
            }

            if (resList.Any())
            {
                // The loop below reads duplicates in step with itemsToDuplicate, index for index.
                ResourceBase[] duplicates = ResourceBase.DuplicateAll(resList.ToArray(), true);

                for (int i = 0; i < itemsToDuplicate.Count; i++)
                {
                    DuplicationItem item = itemsToDuplicate[i];
                    ResourceBase originalResource = item.OriginalResource;
                    ResourceBase duplicate = duplicates[i];
                    string originalProjectDir = FileIO.FolderName(originalResource.project.pathToYYP);
                    string thisProjectDir = FileIO.FolderName(pathToYYP);
                    bool destIsPrefab = IsPrefabProject();

                    if (duplicate is GMRUILayer dupUILayer)
                    {
                        // If they have fixed ids on their instances it's going to cause a problem, so let's simply regenerate them
                        foreach (var inst in dupUILayer.GetInstances(true))
                        {
                            inst.name = GetDistinctRenamedResourceName(inst.name);
                        }
                    }

                    // With a replacement, everything in another file that referenced the
                    // replacement is pointed at the duplicate, the replacement leaves the project,
                    // and the duplicate takes the original name.
                    if (_replacementMap != null && _replacementMap.TryGetValue(originalResource, out ResourceBase replacement))
                    {
                        foreach (ResourceBase reference in replacement.references.ToList())
                        {
                            if (reference != null && reference.GetHostedFilePath() != replacement.GetHostedFilePath())
                            {
                                reference.ChangeReferences(replacement, duplicate);
                            }
                        }
                        // Old resource is removed from the project
                        ExtensionsForResourceBase.RemoveResourceFromProject(replacement);
                        duplicate.name = originalResource.name;
                    }

                    string oldName = originalResource.name;
                    // Renamed objects are remembered with their old name for the collision event
                    // file pass after the loop.
                    if (oldName != duplicate.name && duplicate is GMObject dupObject)
                    {
                        // We renamed an object, so we'll need to update it's collision event filenames as well
                        objectsToFixCollisionEventCodeFilepath.Add(new KeyValuePair<GMObject, string>(dupObject, oldName));
                    }

                    // UI layers go into the RoomUI; everything else goes into folders created to
                    // match TargetFolderPath.
                    IResourceContainer targetContainer;
                    if (!(originalResource is GMRUILayer))
                        targetContainer = IdempotentCreateFoldersForPath(item.TargetFolderPath);
                    else
                    {
                        IResourceContainer container = roomUI;
                        targetContainer = container;
                    }

                    bool isAdded = false;

                    MessageIO.ShowDebugInfo("Adding resource: " + duplicate.name + " to " + (targetContainer as ResourceBase)?.name);
                    // A duplicate already stored here is skipped. Its project is set and
                    // PostDeserialise run before it is parented.
                    if (!StorageContains(duplicate))
                    {
                        duplicate.project = this;
                        duplicate.PostDeserialise(this);
                        // Also proceeds when AddResource refused because the duplicate is already
                        // a child of the target.
                        if (targetContainer.AddResource(duplicate) || duplicate.parent == targetContainer)
                        {
                            // Sub-resources, and the overridden properties of instances, are
                            // pointed at this project as well.
                            if (duplicate is IResourceContainer duplicatsSubContainer && duplicatsSubContainer.ContainsSubResources())
                            {
                                foreach (ResourceBase subResource in duplicatsSubContainer.GetResources(ContainerSorting.None, true))
                                {
                                    subResource.project = this;
                                    if ((subResource as GMRInstance)?.properties is { } properties)
                                    {
                                        foreach (GMOverriddenProperty propOverride in properties)
                                        {
                                            propOverride.project = this;
                                        }
                                    }
                                }
                            }

                            // The watcher ignores the duplicate while its files are copied from
                            // the original's folder under the old name and renamed.
                            Watcher.IgnoreResource(duplicate);
                            // Copy all files in duplicate.GetArtifacts.
                            if (tryCopyResourceFiles(duplicate, oldName, new ProjectFolderAndResName(originalProjectDir, oldName), new ProjectFolderAndResName(thisProjectDir, duplicate.name), destIsPrefab))
                            {
                                // Associated files are renamed only when the copy succeeded and
                                // the name changed.
                                if (duplicate.name != oldName)
                                {
                                    duplicate.RenameAssociatedFiles(oldName, duplicate.name);
                                }
                                if (duplicate is GMRoom room)
                                {
                                    renameInstanceCreationCodeFiles(
                                        ((GMRoom)originalResource).AllInstances().ToArray(),
                                        room.AllInstances().ToArray(),
                                        room
                                    );
                                }
                            }

                            Watcher.UnignoreResource(duplicate);
                            // Only primary resources go into storage; others count as added once
                            // they are parented.
                            isAdded = duplicate.IsPrimary ? AddResourceToStorage(duplicate, true, true) : true;
                        }
                    }

                    if (isAdded)
                    {
                        createdResources.Add(duplicate);
                    }
                    else
                    {
                        MessageIO.ShowDebugInfo("Failed to add: " + duplicate.name);
                    }
                }
            }

            // The original file paths get changed from a list of OldName to a list of NewName
            if (objectsToFixCollisionEventCodeFilepath.Any())
            {
                // For each renamed object, the code file of every collision event that refers to
                // it is moved from the old-name path to the new-name path in the event owner's
                // folder.
                string thisProjectDir = FileIO.FolderName(pathToYYP);
                foreach (var oNames in objectsToFixCollisionEventCodeFilepath)
                {
                    GMObject dupObject = oNames.Key;
                    string oldName = oNames.Value;
                    foreach (GMEvent evt in dupObject.GetReferencingCollisionEvents())
                    {
                        if (evt.parent is GMObject evtObjParent && createdResources.Contains(dupObject))
                        {
                            string dupeObjDir = FileIO.PathCombine(thisProjectDir, evtObjParent.GetDirectory());
                            string oldCodePath = FileIO.PathCombine(dupeObjDir, evt.GetCodePath(oldName));
                            string newCodePath = FileIO.PathCombine(dupeObjDir, evt.GetCodePath());
                            // Any file already at the new path is deleted first, so the move
                            // replaces it.
                            FileIO.DeleteFile(newCodePath);
                            FileIO.MoveFile(oldCodePath, newCodePath);
                        }
                    }
                }
            }

            ProjectInfo.Importing = false;

            Throw_Change("PostDuplicateInto", this, false);

            OnDuplicatedInto?.Invoke(this, _listToDuplicate, _failedCopies, _replacementMap);

            return createdResources;
        }

        /// <summary>
        /// Moves existing resource objects from _sourceProject into this one, whereas DuplicateInto
        /// makes copies. Folders are skipped and recreated as needed, and resources owned by
        /// another prefab project are skipped. Each resource is renamed if its name is taken,
        /// detached from its old project, parented here, has its files copied and is stored; then
        /// references can be patched, collision event files are moved, PostImport runs and a save
        /// is requested.
        /// </summary>
        public List<ResourceBase> ImportResources(List<ResourceBase> _resList, GMProject _sourceProject, IResourceContainer _target = null, List<CopyInfo> _failedCopies = null, bool _patchRefs = false)
        {
            ProjectInfo.Importing = true;
            List<ResourceBase> resources = _resList.Where(_res => _res != null && !(_res is GMFolder)).ToList();
            string sourceProjectDir = FileIO.FolderName(_sourceProject.pathToYYP);
            string destProjectDir = FileIO.FolderName(pathToYYP);
            bool destIsPrefab = IsPrefabProject();

            List<ResourceBase> resultList = new List<ResourceBase>();
            List<KeyValuePair<GMObject, string>> objectsToFixCollisionEventCodeFilepath = new List<KeyValuePair<GMObject, string>>();

            foreach (ResourceBase res in resources)
            {
                // Skips only resources of a different project that is a prefab project.
                if (_sourceProject != res.project && res.project.IsPrefabProject())
                {
                    continue;
                }

                // See if name already exists in the project and make a new one if necessary
                int index = 1;
                string resName = res.name;
                string nextName = resName;
                // Unique-named resources avoid names of the same type; emitters avoid other
                // emitter names, ignoring case. Candidates are tried with index 1, 2 and so on
                // until one is free.
                if (res.NameMustBeUnique())
                {
                    while (FindResourceByName(nextName, res.GetType()) != null)
                    {
                        nextName = ResourceBase.GetCandidateRenamedName(resName, index++);
                    }
                }
                else if (res is GMPSEmitter)
                {
                    while (LibraryEmitters.FirstOrDefault(_em => nextName.Equals(_em.name, StringComparison.OrdinalIgnoreCase)) != null)
                    {
                        nextName = ResourceBase.GetCandidateRenamedName(resName, index++);
                    }
                }

                bool renamed = false;
                if (nextName != res.name)
                {
                    renamed = true;
                    res.name = nextName;
                    if (res is GMObject ok)
                    {
                        // We renamed an object, so we'll need to update it's collision event filenames as well
                        objectsToFixCollisionEventCodeFilepath.Add(new KeyValuePair<GMObject, string>(ok, resName));
                    }
                }

                IResourceContainer target = this;

                if (_target == null)
                {
                    // Without an explicit target, the source folder chain is recreated, skipping
                    // the leading folders segment: folders/Art/Chars.yy looks up or creates Art
                    // via folders/Art.yy and then Chars via folders/Art/Chars.yy.
                    if (res.parent is GMFolder folder)
                    {
                        string path = folder.GetPath();

                        // trim the .yy from the folder path before splitting by [\/]
                        if (path.EndsWith(".yy"))
                        {
                            path = path.Remove(path.Length - 3);
                        }

                        string[] paths = path.Split('/');
                        string newPath = string.Empty;

                        for (int i = 0; i < paths.Length; i++)
                        {
                            string tmpPath = paths[i];
                            newPath += tmpPath;

                            // don't create a 'folders' folder in project bar
                            if ("folders" != tmpPath)
                            {
                                // Create the folder structure
                                // See if folder already exists
                                GMFolder _folder = FindFolder(newPath + ".yy");
                                if (_folder == null)
                                {
                                    MessageIO.ShowDebugInfo("Creating folder: " + newPath);
                                    _folder = new GMFolder();
                                    _folder.name = tmpPath;

                                    bool added = false;
                                    if (target.AddResource(_folder))
                                    {
                                        added = AddResourceToStorage(_folder);
                                    }

                                    if (!added)
                                    {
                                        MessageIO.ShowDebugInfo("Failed to add folder: " + newPath);
                                    }
                                }
                                target = _folder;
                            }

                            newPath += "/";
                        }
                    }
                }
                else
                {
                    target = _target;
                }

                bool isAdded = false;

                MessageIO.ShowDebugInfo("Adding resource: " + res.name + " to " + (target as ResourceBase)?.name);
                // The local project is the resource's old project. Taking it out of that project's
                // storage before RemoveResource lets RemoveResource drop its ResourceWeight too.
                var project = res.project;
                var parentRes = res.parent as IResourceContainer;
                if (project != null)
                {
                    project.RemoveResourceFromStorage(res);
                    project.RemoveResource(res);
                    if (parentRes != null)
                        parentRes.RemoveResource(res);
                    // Cleared so the resource belongs to no project while it is being reparented.
                    res.project = null;
                }
                if (!StorageContains(res))
                {
                    if (target.AddResource(res) || res.parent == target)
                    {
                        res.project = this;
                        if (res is IResourceContainer container && container.ContainsSubResources())
                        {
                            foreach (ResourceBase subResource in container.GetResources(ContainerSorting.None, true))
                            {
                                subResource.project = this;
                                if ((subResource as GMRInstance)?.properties is { } properties)
                                {
                                    foreach (GMOverriddenProperty propOverride in properties)
                                    {
                                        propOverride.project = this;
                                    }
                                }
                            }
                        }

                        Watcher.IgnoreResource(res);
                        // Keeps the name from before the rename for the failed-copy record.
                        string oldName = resName;
                        // Copy all files in res.GetArtifacts
                        bool completed = ExtensionsForResourceBase.CopyResourceFiles(
                            res,
                            new ProjectFolderAndResName(sourceProjectDir, resName),
                            new ProjectFolderAndResName(destProjectDir, res.name),
                            destIsPrefab
                        );
                        // Associated files are renamed only after a successful copy into this
                        // project.
                        if (completed && renamed && res.project == this)
                        {
                            res.RenameAssociatedFiles(resName, res.name);
                        }
                        if (!completed)
                        {
                            MessageIO.ShowDebugInfo("WARNING:failed to copy resource files for:" + resName);
                            _failedCopies?.Add(new CopyInfo(res, new ProjectFolderAndResName(sourceProjectDir, oldName), new ProjectFolderAndResName(destProjectDir, res.name), destIsPrefab));
                        }

                        Watcher.UnignoreResource(res);
                        isAdded = AddResourceToStorage(res);
                    }
                }

                if (isAdded)
                {
                    resultList.Add(res);
                }
                else
                {
                    MessageIO.ShowDebugInfo("Failed to add: " + res.name);
                }
            }

            // Runs after every resource is in place, so references can resolve to other imported
            // resources.
            if (_patchRefs)
            {
                foreach (ResourceBase res in resultList)
                {
                    PatchRefs(res, _sourceProject);
                }
            }

            // The original file paths get changed from a list of OldName to a list of NewName
            if (objectsToFixCollisionEventCodeFilepath.Any())
            {
                string thisProjectDir = FileIO.FolderName(pathToYYP);
                foreach (var oNames in objectsToFixCollisionEventCodeFilepath)
                {
                    GMObject resObject = oNames.Key;
                    string oldName = oNames.Value;
                    foreach (GMEvent referencingParent in resObject.GetReferencingCollisionEvents())
                    {
                        if (referencingParent.parent is GMObject referencingParentParent && resultList.Contains(resObject))
                        {
                            string resObjectDir = FileIO.PathCombine(thisProjectDir, referencingParentParent.GetDirectory());
                            string oldCodePath = FileIO.PathCombine(resObjectDir, referencingParent.GetCodePath(oldName));
                            string newCodePath = FileIO.PathCombine(resObjectDir, referencingParent.GetCodePath());
                            FileIO.DeleteFile(newCodePath);
                            FileIO.MoveFile(oldCodePath, newCodePath);
                        }
                    }
                }
            }

            // PostImport runs after reference patching and the collision file moves.
            foreach (ResourceBase importedResource in resultList)
            {
                importedResource.PostImport(this);
            }

            ProjectInfo.Importing = false;
            this.Throw_Change("PostImportResources", this, false);
            FileIO.RequestProjectSave();

            return resultList;
        }

        /// <summary>
        /// Gathers the reports of every transitively needed resource that implements the check.
        /// </summary>
        public IEnumerable<string> GetFileSystemStatusReport()
        {
            foreach (IResourceFileSystemCheck fsCheck in ExtensionsForResourceBase.ResourcesTransitivelyNeeded(this).OfType<IResourceFileSystemCheck>())
            {
                if (this != fsCheck) // prevent doing it to this guy because it causes an infinite loop.
                {
                    foreach (string str in fsCheck.GetFileSystemStatusReport())
                    {
                        yield return str;
                    }
                }
            }
        }

        /// <summary>
        /// For each recorded reference property that points into the source project, looks up the
        /// same-named resource here and sets the property to it when the type matches exactly, or
        /// to null otherwise. Unique names use the name index, emitters search the current
        /// project's emitters, and other sub-resources are looked up inside the container named
        /// like their old parent. Reflection errors are swallowed. Entries for the source project
        /// are then removed, and every sub-resource is handled the same way.
        /// </summary>
        private void PatchRefs(ResourceBase _res, GMProject _sourceProject)
        {
            // A snapshot, because the underlying list is pruned afterwards.
            List<SIdRefProp> _refsList = _res.m_refPatchList?.ToList();
            if (_refsList?.Any() == true)
            {
                foreach (var propId in _refsList)
                {
                    if (propId?.resource?.project == _sourceProject)
                    {
                        try
                        {
                            var pi = propId.propObj.GetType().GetProperty(propId.propertyName);

                            if (null != pi)
                            {
                                // The property is changed only while it still holds a resource
                                // from the source project.
                                if ((pi.GetValue(propId.propObj) as ResourceBase)?.project == _sourceProject)
                                {
                                    ResourceBase found = null;
                                    // if we were able to resolve actual resource use its name to find
                                    // a corresponding instance in the project
                                    if (!string.IsNullOrEmpty(propId.resource.name))
                                    {
                                        if (propId.resource.NameMustBeUnique())
                                        {
                                            found = FindResourceByName(propId.resource.name);
                                        }
                                        else if (propId.resource is GMPSEmitter)
                                        {
                                            found = ProjectInfo.Current.LibraryEmitters.Find(_em => propId.resource.name.Equals(_em.name, StringComparison.OrdinalIgnoreCase));
                                        }
                                        else
                                        {
                                            IResourceContainer ownerContainer = FindResourceByName(propId.resource.parent?.name) as IResourceContainer;
                                            if (ownerContainer != null && ownerContainer.ContainsSubResources())
                                            {
                                                ownerContainer.GetResource(propId.resource.name, null, false, out found);
                                            }
                                        }
                                    }

                                    if (found != null && found.GetType() == propId.resource.GetType())
                                    {
                                        pi.SetValue(propId.propObj, found);
                                    }
                                    else
                                    {
                                        pi.SetValue(propId.propObj, null);
                                    }
                                }
                            }
                        }
                        catch (Exception)
                        {
                            // ignored
                        }
                    }
                }

                var refsList = _res.m_refPatchList;
                for (var i = 0; i < refsList.Count; i++)
                {
                    if (refsList[i]?.resource?.project == _sourceProject)
                    {
                        // Stepping i back after RemoveAt revisits the element that moved into the
                        // removed slot.
                        refsList.RemoveAt(i);
                        i--;
                    }
                }
            }

            if (_res is IResourceContainer _resCon && _resCon.ContainsSubResources())
            {
                foreach (var r in _resCon.GetResources(ContainerSorting.None, true))
                {
                    PatchRefs(r, _sourceProject);
                }
            }
        }

        /// <summary>
        /// Case-insensitive comparison against each folder's GetPath; null when none match.
        /// </summary>
        private GMFolder FindFolder(string _folderPath)
        {
            foreach (GMFolder _folder in this.Folders)
            {
                if (_folder.GetPath().Equals(_folderPath, StringComparison.OrdinalIgnoreCase)) { return _folder; }
            }
            return null;
        }

        public delegate void OnDuplicatedIntoDelegate(GMProject _project, IReadOnlyList<DuplicationItem> _listToDuplicate, IReadOnlyList<CopyInfo> _failedCopies, IReadOnlyDictionary<ResourceBase, ResourceBase> _replacementMap);

        public delegate void ResourceCallback(ResourceBase _res);

        /// <summary>
        /// Pairs a resource with its serialised order: order is copied from sortOrder just before
        /// saving, and back into sortOrder by CopyOrderToInnerSortOrder.
        /// </summary>
        [DataContract, DebuggerDisplay(@"{DebugBrowserSummary,nq}")]
        public class ResourceWeight
        {
            /// <summary>
            /// Serialised as a symbolic link to the resource rather than as the resource itself.
            /// </summary>
            [DataMember]
            [GMSCSymbolicLink(typeof(ResourceSymbolicLink))]
            public ResourceBase id;
            public int order;

            [DebuggerBrowsable(DebuggerBrowsableState.RootHidden)]
            internal string DebugBrowserSummary => $"ResourceWeight {id?.DebugBrowserSummary} order {order}";

            public ResourceWeight() { }

            public ResourceWeight(ResourceBase _resource, int _weight)
            {
                id = _resource;
                order = _weight;
            }
        }

        /// <summary>
        /// A file copy that failed, with the arguments needed to run the copy again.
        /// </summary>
        public class CopyInfo
        {
            public readonly ResourceBase Resource;
            public readonly ProjectFolderAndResName Src;
            public readonly ProjectFolderAndResName Dst;
            public readonly bool DestProjectIsPrefab;

            public CopyInfo(ResourceBase _res, ProjectFolderAndResName _src, ProjectFolderAndResName _dest, bool _destProjectIsPrefab)
            {
                Resource = _res;
                Src = _src;
                Dst = _dest;
                DestProjectIsPrefab = _destProjectIsPrefab;
            }
        }
        /// <summary>
        /// Begin while a save is running, Stopped otherwise.
        /// </summary>
        private enum LoadSaveState
        {
            Begin,
            Stopped
        }

        /// <summary>
        /// Builds new parameters from the same callbacks and save-from location with true as the
        /// fourth argument, then runs SaveProject.
        /// </summary>
        public void FullSave(SaveParameters saveParameters)
        {
            SaveProject(new SaveParameters(saveParameters._onSuccess, saveParameters._onUpdate, saveParameters._onFailed, true, saveParameters.mSaveFrom));
        }

        /// <summary>
        /// Starts an asynchronous save. A save already in flight makes this call fail at once
        /// through _onFailed, and a read-only project reports success without writing. For the
        /// current prefab project, a save with no save-from location marks the prefab metadata as
        /// modified. The work runs on a new Task; on an exception the failure callback runs, the
        /// token is cancelled and the state returns to Stopped so the next save can start.
        /// </summary>
        public void SaveProject(SaveParameters saveParameters)
        {
            if (LoadSaveState.Stopped != mSaveState)
            {
                saveParameters._onFailed?.Invoke(this, new Exception("Save failed"));
                return;
            }

            if (isReadOnly)
            {
                // project is readonly - nothing to do here & return success
                saveParameters._onSuccess?.Invoke(this);
                return;
            }

            if (IsPrefabProject() && this == ProjectInfo.Current)
            {
                if (string.IsNullOrWhiteSpace(saveParameters.mSaveFrom))
                    mPrefabMetadata.IsModified = true;
            }

            OnSaveBegin?.Invoke();
            mSaveState = LoadSaveState.Begin;
            mCancelTask = new CancellationTokenSource();
            CancellationToken token = mCancelTask.Token;
            mLoadSaveTask = new Task(() =>
               {
                   try
                   {
                       InternalSaveProject(saveParameters);
                   }
                   catch (Exception ex)
                   {
                       MessageIO.ShowDebugInfo("Project Save Exception, " + ex.Message);
                       Debugger.Break();
                       saveParameters._onFailed?.Invoke(this, ex);
                       this.needsRefresh = false;
                       mCancelTask.Cancel();
                       mSaveState = LoadSaveState.Stopped;
                   }
               }, token);

            mLoadSaveTask.Start();
        }

        private CancellationTokenSource mCancelTask;
        private Task mLoadSaveTask;

        /// <summary>
        /// Runs on the save task. Included files are sorted only when flagged and weights always by
        /// path, then the command sequence runs with progress value/(total+1), which stays below 1
        /// until the finally reports 1; for example 4 of 4 commands gives 0.8. On success the state
        /// returns to Stopped before _onSuccess; on failure the finally still reports 1 and the
        /// exception reaches SaveProject's handler.
        /// </summary>
        private void InternalSaveProject(SaveParameters saveParameters)
        {
            saveParameters._onUpdate?.Invoke(0);
            try
            {
                if (IncludedFilesNeedsSort)
                {
                    IncludedFiles.Sort((a, b) => a.fullFilePath.CompareTo(b.fullFilePath));
                    IncludedFilesNeedsSort = false;
                }

                resources.Sort((a, b) => a.id.path.CompareTo(b.id.path));

                Runner.RunSequence(GetProjectSaveCommands(saveParameters.mForceSave, saveParameters.mSaveFrom), Runner.StandardTraceAction, (value, total) => saveParameters._onUpdate?.Invoke((float)value / (total + 1)));

                mSaveState = LoadSaveState.Stopped;
                this.needsRefresh = false;
            }
            finally
            {
                saveParameters._onUpdate?.Invoke(1);
            }

            saveParameters._onSuccess?.Invoke(this);
        }

        /// <summary>
        /// Wrapper for GetSaveCommands that guarantees disabling and enabling the file watcher.
        /// </summary>
        public IEnumerable<IExecutableCommand> GetProjectSaveCommands(bool forceSave, string saveFrom) => 
            FileWatcherCommands.DisableWatchingOf(this, this).Yield()
            .Concat(GetSaveCommands(forceSave, saveFrom))
            .Concat(FileWatcherCommands.EnableWatchingOf(this, this).Yield())
        ;

        /// <summary>
        /// Root files are written only when the project is dirty or the save is forced. With a
        /// save-from location, the datafiles folder (when there are included files) and compile
        /// scripts are copied from it first. Dirty resources are then saved with the watcher
        /// disabled for them: non-extension resources in parallel, extensions one after another.
        /// </summary>
        protected override IEnumerable<IExecutableCommand> GetDerivedSaveCommands(bool forceSave, string saveFrom)
        {
            if (isDirty || forceSave)
            {
                foreach (var exe in SaveAllProjectRootFolderFilesCommandList())
                {
                    yield return exe;
                }
            }

            string projectDir = FileIO.PlatformSafePath(pathToProjectFolder);
            bool destProjectIsPrefab = IsPrefabProject();

            if (!string.IsNullOrWhiteSpace(saveFrom))
            {
                if (IncludedFiles.Count > 0)
                {
                    string dataFilesTo = FileIO.PathCombine(projectDir, DataFilesDir);
                    string dataFilesFrom = FileIO.PathCombine(saveFrom, DataFilesDir);
                    yield return ExecutableCommand.Of("Copy from tree the save-from location to project directory", () =>
                    {
                        FileIO.CopyFolder(dataFilesFrom, dataFilesTo, null);
                        return true;
                    });
                }

                foreach (var exe in CommandsForCopyingCompileScripts(saveFrom, projectDir))
                {
                    yield return exe;
                }
            }

            // ToArray fixes the dirty set once, so the same resources are disabled, saved and
            // re-enabled even though saving clears dirty flags.
            ResourceBase[] dirtyResources = DirtyObjects(forceSave).ToArray();
            yield return FileWatcherCommands.DisableWatchingOf(project, dirtyResources);
            yield return ExecutableCommand.InParallel(dirtyResources.Where(res => !(res is GMExtension)).Select(res => GetResourceSaveCommands(res, projectDir, saveFrom, destProjectIsPrefab, forceSave)));
            yield return ExecutableCommand.InSequence(dirtyResources.Where(res => res is GMExtension).Select(res => GetResourceSaveCommands(res, projectDir, saveFrom, destProjectIsPrefab, forceSave)));
            yield return FileWatcherCommands.EnableWatchingOf(project, dirtyResources);
        }

        /// <summary>
        /// Per-resource commands: an optional copy from the save-from tree, the .yy write through
        /// the resource's own project (a throwing command when that project is in a read-only
        /// folder), then the resource's own save commands; for a project, only its dirty flag is
        /// cleared.
        /// </summary>
        private static IEnumerable<IExecutableCommand> GetResourceSaveCommands(ResourceBase res, string projectDir, string saveFrom, bool destProjectIsPrefab, bool forceSave)
        {
            if (!string.IsNullOrWhiteSpace(saveFrom))
            {
                // Copy files from original tree (e.g. locaiton where prefab project unpacked into a temporary directory
                // when read from a zip
                var projSrc = new ProjectFolderAndResName(saveFrom, res.name);
                var projDst = new ProjectFolderAndResName(projectDir, res.name);
                foreach (var exe in ExtensionsForResourceBase.CopyResourceFilesCommandList(res, projSrc, projDst, destProjectIsPrefab))
                {
                    yield return exe;
                }
            }
            // ToList builds the write commands at this point, while the rest of the method stays
            // lazy.
            var before = res.project.SaveToRelPathCommandList(res.path, () => SerialisationCompiledCode.Code.ToJsonUtf8FileImage(res)).ToList();

            foreach (var exe in before)
            {
                yield return exe;
            }

            if (res is not GMProject)
            {
                yield return ExecutableCommand.Comment(() => "Save resource " + res.name);
                IEnumerable<IExecutableCommand> commands = res.GetSaveCommands(forceSave, saveFrom);
                foreach (IExecutableCommand exe in commands)
                {
                    yield return exe;
                }
            }
            else
            {
                yield return ExecutableCommand.Of(() => "Clear dirty flag on project " + res.name, res.ClearDirty);
            }
        }

        /// <summary>
        /// Builds the commands eagerly: top-level files of sourceDir ending in .bat or .sh,
        /// ignoring case, are copied by name into the project folder. A directory error is logged
        /// and whatever was collected so far is returned.
        /// </summary>
        public IEnumerable<IExecutableCommand> CommandsForCopyingCompileScripts(string sourceDir, string destProjectDir)
        {
            var resultsCommands = new List<IExecutableCommand>();
            try
            {
                string[] possibleScripts = Directory.GetFiles(sourceDir);

                for (int i = 0; i < possibleScripts.Length; ++i)
                {
                    string filepath = possibleScripts[i];
                    if (filepath.EndsWith(".bat", StringComparison.OrdinalIgnoreCase) || filepath.EndsWith(".sh", StringComparison.OrdinalIgnoreCase))
                    {
                        // Found a compile script... Copy it.
                        string dstFile = FileIO.PathCombine(destProjectDir, FileIO.GetFileName(filepath));
                        resultsCommands.Add(ExecutableCommand.Of("Copy compile script", () =>
                        {
                            FileIO.CopyFile(filepath, dstFile);
                            return true;
                        }));
                    }
                }
            }
            catch (Exception e)
            {
                MessageIO.ShowDebugInfo("Exception establishing compile scripts to be copied: " + e.Message);
            }
            return resultsCommands;
        }

        /// <summary>
        /// Lazily yields the dirty items, or all of them when forcing: library emitters, top-level
        /// resources, options and finally the project itself. Null emitters and options are
        /// skipped.
        /// </summary>
        public IEnumerable<ResourceBase> DirtyObjects(bool forcingSave = false)
        {
            var rootProject = this;

            // Check the particle systems first, as they create instances which should be forced to save too!
            foreach (GMPSEmitter emitter in rootProject.LibraryEmitters)
            {
                if (emitter != null && (emitter.isDirty || forcingSave))
                    yield return emitter;
            }

            foreach (GMProject.ResourceWeight wp in rootProject.resources)
            {
                if (wp.id.isDirty || forcingSave)
                    yield return wp.id;
            }

            if (this == rootProject)
            {
                foreach (GMOptionsBase o in rootProject.Options)
                {
                    if (o != null && (o.isDirty || forcingSave))
                        yield return o;
                }

                if (rootProject.isDirty || forcingSave)
                    yield return rootProject;
            }
        }

        /// <summary>
        /// Snapshot of the sortOrder fields of resources and folders, written out as the
        /// resource_order file.
        /// </summary>
        private GMResourceOrderFile MakeGMResourceOrderFileData()
        {
            return GMResourceOrderFile.FromSortOrderFieldsOf(this.resources, this.Folders);
        }

        /// <summary>
        /// Applies a saved ordering to resources and folders.
        /// </summary>
        private void RestoreYYPOrderStateFrom(GMResourceOrderFile snapshot)
        {
            this.resources.SetResourceOrderFromConfig(snapshot);
            this.Folders.SetFolderOrderFromConfig(snapshot);
        }

        /// <summary>
        /// A missing file leaves the order from the yyp in place; a load error is only logged.
        /// </summary>
        private void ApplyResourceOrderFileIfPresent()
        {
            if (FileIO.CheckFileExists(this.pathToResourceOrderFile))
            {
                try
                {
                    SerialiserSettings serialiserSettings = new SerialiserSettings(true, true, null);

                    var opct = YYPSerialiser.Service.LoadResourceOrderFile(this.pathToResourceOrderFile, false, serialiserSettings);

                    if (opct is GMResourceOrderFile oc)
                    {
                        this.RestoreYYPOrderStateFrom(oc);
                    }
                }
                catch (Exception ex)
                {
                    MessageIO.ShowDebugInfo($"Exception while trying to obtain Resource or Folder ordering from file '{this.pathToResourceOrderFile}': {ex.Message}");
                }
            }
        }

        /// <summary>
        /// For a project in a read-only folder, yields one command that throws when it runs, so the
        /// failure, naming the target path, appears while the sequence executes. Otherwise yields
        /// the create-folder and write commands.
        /// </summary>
        private IEnumerable<IExecutableCommand> SaveToRelPathCommandList(string saveRelPath, Func<byte[]> getFileImage)
        {
            string savePath = FileIO.PathCombine(this.pathToProjectFolder, saveRelPath);
            if (IsInReadonlyFolder())
            {
                string exceptionMessage = "Cannot save resource to '" + savePath + "' because that project's folder tree is write-protected.";
                yield return ExecutableCommand.Throw(exceptionMessage);
            }
            else
            {
                foreach (IExecutableCommand exe in WriteFileCreatingFolderIfNecessaryCommandList(savePath, getFileImage).ToList())
                    yield return exe;
            }
        }

        /// <summary>
        /// The folder is created before the write; that step is left out when the path has no
        /// folder part.
        /// </summary>
        public static IEnumerable<IExecutableCommand> WriteFileCreatingFolderIfNecessaryCommandList(string savePath, Func<byte[]> getFileImage)
        {
            string saveFolder = FileIO.FolderName(savePath);
            if(!string.IsNullOrWhiteSpace(saveFolder))
                yield return FileIOCommand.CreateFolderIfNonExistant(saveFolder);
            yield return FileIOCommand.WriteDataFile(savePath, getFileImage);
        }

        /// <summary>
        /// Projects are never put in the name index, because AddResourceNameLookup skips anything
        /// that need not be unique.
        /// </summary>
        public override bool NameMustBeUnique()
        {
            return false;
        }

        /// <summary>
        /// Clears every event subscriber after the base delete, so the project no longer holds
        /// their callbacks.
        /// </summary>
        public override void Delete()
        {
            base.Delete();
            OnActiveConfigChanged = null;
            OnConfigsChanged = null;
            OnResourceAdded = null;
            OnResourceRemoved = null;
            OnSaveBegin = null;
        }

        /// <summary>
        /// The path must be non-null because it is split. A path starting with folders resolves to
        /// the folder with exactly that path; otherwise GetResource is tried without recursion;
        /// finally the project answers to its own name. Null when nothing matches.
        /// </summary>
        public ResourceBase ResolveResourceLink(ResourceLinkTarget _target)
        {
            ResourceBase linkedResource = null;
            ResourceBase targetFolder = this;

            string[] slashSplit = _target.path.Split('/');
            if (slashSplit.Length > 0)
            {
                if ("folders" == slashSplit[0])
                {
                    linkedResource = Folders.Find(x => x.path == _target.path);
                }
            }

            if (linkedResource != null)
            {
                return linkedResource;
            }

            (targetFolder as IResourceContainer)?.GetResource(_target.name, _target.path, false, out linkedResource);
            if (linkedResource != null)
            {
                return linkedResource;
            }

            if (_target.name == targetFolder.name)
            {
                return targetFolder;
            }

            return null;
        }

        /// <summary>
        /// A rename that differs only in case, or not at all, counts as done without any change.
        /// The file is renamed only while the project is active and already named; otherwise true
        /// is returned and nothing changes.
        /// </summary>
        protected override bool Rename(string _newName)
        {
            bool changesMade = true;

            if (string.Equals(_newName, this.name, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            const bool updatedReferences = true;
            if (this.IsActive == true && string.IsNullOrEmpty(this.name) == false)
            {
                changesMade = this.utilRenameProject(updatedReferences: updatedReferences, newName: _newName);
            }

            return changesMade;
        }

        #region Helpers
        /// <summary>
        /// A registered name validator can veto the rename, and then nothing changes and false is
        /// returned. Otherwise the yyp file is moved when the project has a name and path and is
        /// writable, and pathToYYP is pointed at newName.yyp in the same folder even if the move
        /// was skipped. Writable projects then mark every reference dirty and request a save.
        /// </summary>
        private bool utilRenameProject(bool updatedReferences, String newName)
        {
            bool changesMade = true;

            var nameValidator = (SerialiseInfo.GetMetaData(this.GetType().Name) as ResourceMetaData)?.nameValidator;
            if (nameValidator != null && nameValidator(this, newName, true) == false)
            {
                changesMade = false;
            }
            else
            {
                //if name NULL and/or path empty then its in the middle of being doned up.
                if (this.name != null && string.IsNullOrEmpty(path) == false && !this.isReadOnly)
                {
                    utilsRenameIfNameIsNotNull(newName: newName);
                }
            }

            if (changesMade)
            {
                var projectFolderPath = FileIO.FolderName(this.pathToYYP);
                var newPathToYYP = FileIO.PathCombine(projectFolderPath, newName + ".yyp");
                this.SerialiserSetpathToYYP(newPathToYYP);

                if (!this.isReadOnly)
                {
                    if (updatedReferences)
                    { // will update the full story of a rename operation.
                        foreach (var reference in this.references)
                        {
                            reference.SetDirty();
                        }
                    }

                    FileIO.RequestProjectSave();
                }
            }

            return changesMade;
        }

        /// <summary>
        /// The target is the project folder joined with the project's directory and newName.yyp.
        /// Nothing moves when the full paths are equal, ignoring case, or when the current yyp file
        /// is missing; a file already at the target is deleted first.
        /// </summary>
        private void utilsRenameIfNameIsNotNull(String newName)
        {
            var movePath = FileIO.PathCombine(project.pathToProjectFolder, this.GetDirectory(newName), this.GetPath(newName));

            //Close project is going to call Rename() but won't be able to copy the datafiles folder yyp file.
            if (string.Compare(Path.GetFullPath(project.pathToYYP),
                Path.GetFullPath(movePath), StringComparison.InvariantCultureIgnoreCase) != 0)
            {
                if (FileIO.CheckFileExists(project.pathToYYP))
                {
                    if (FileIO.CheckFileExists(movePath))
                    {
                        FileIO.DeleteFile(movePath);
                    }

                    if (!FileIO.CheckFolderExists(FileIO.FolderName(movePath)))
                        FileIO.CreateFolder(FileIO.FolderName(movePath));

                    FileIO.MoveFile(project.pathToYYP, movePath);
                }
            }
        }
        #endregion

        /// <summary>
        /// Exact-type match; null when there is no main options resource.
        /// </summary>
        public GMMainOptions GetMainOptions()
        {
            return Options.FirstOrDefault(x => x.GetType() == typeof(GMMainOptions)) as GMMainOptions;
        }
    }
}
