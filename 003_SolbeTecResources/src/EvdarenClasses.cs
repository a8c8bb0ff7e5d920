/*
 * Defines the stored description of a prefab package and of each asset it exports, plus the steps
 * that convert their JSON records between schema versions. PrefabMetadata holds package fields and
 * a list of PrefabExportMetadata. LinkExports loads the package's project through YYPSerialiser,
 * and on success FindExports resolves each export's asset name and dependency names into
 * ResourceBase objects from that project. Once an export's Asset is set, its name, parent, type
 * and version properties report the live asset instead of the stored values.
 */
using GMSCJsonTree;
using GMSCLibrary;
using GMSCJsonLibrary.Versioning;
using Newtonsoft.Json;
using System.ComponentModel;
using System.Runtime.Serialization;
using SolbeTec.GMSCIntegration;
using SolbeTec.Helper;
using SolbeTec.Resources.YYPSerialiser;

namespace SolbeTec.Resources
{
	#region Package Metadata
	[DataContract]
	[GMSCFileRoot]
	public class PrefabMetadata
	{
		/// <summary>
		/// Current schema version; the Serialisation_ methods below step a record between v0, v1
		/// and this version.
		/// </summary>
		public const int GMSCVersion = 2;
		[DataMember]
		public string DisplayName;
		[DataMember]
		public string Description;
		[DataMember]
		public string PackageId;
		[DataMember]
		public string Version;
		[DataMember]
		public string Author;
		[DataMember]
		public bool IsModified = false;
		[DataMember]
		public List<PrefabExportMetadata> Exports = new List<PrefabExportMetadata>();

		/// <summary>
		/// The getter always returns the class name and the setter discards its input, so reading a
		/// record can never change the tag.
		/// </summary>
		[GMSCTypeTag]
		public string TypeTag
		{
			get => nameof(PrefabMetadata);
			set { }
		}

		/// <summary>
		/// Under the Newtonsoft ShouldSerialize convention, IsModified is written only when true.
		/// </summary>
		public bool ShouldSerializeIsModified()
		{
			return IsModified;
		}

		/// <summary>
		/// For example, PackageId "pkg" and Version "1.2" give "pkg-1.2", which LinkExports passes
		/// as the name of the project to load.
		/// </summary>
		public string PackageIdAndVersion => PackageId + "-" + Version;
		public GMProject Project;
		public string PathToYYP;

		public void FindExports(GMProject _project) 
		{
			// Looks the name up in the project first; only if that fails and a parent name is
			// given does it ask that parent container. Dependencies pass null, so they are found
			// by top-level lookup alone.
			ResourceBase findMe(string _name, string _parentName)
			{
				ResourceBase assetExport = _project.FindResourceByName(_name);
				if(assetExport == null && _parentName != null)
				{
					if(_project.FindResourceByName(_parentName) is IResourceContainer parentFolder)
					{
						parentFolder.GetResource(_name, string.Empty, true, out assetExport);
					}
				}
				return assetExport;
			}

			foreach(PrefabExportMetadata prefabExportMetadata in Exports)
			{
				prefabExportMetadata.Asset = findMe(prefabExportMetadata.AssetName, prefabExportMetadata.ParentName);
				// DependencyAssets stays untouched when Dependencies is null or empty, and names
				// that do not resolve are skipped, so it can be shorter than Dependencies.
				if(prefabExportMetadata.Dependencies?.Any() ?? false)
				{
					prefabExportMetadata.DependencyAssets = new();
					foreach(string depName in prefabExportMetadata.Dependencies)
					{
						ResourceBase depResource = findMe(depName, null);
						if(depResource != null)
						{
							prefabExportMetadata.DependencyAssets.Add(depResource);
						}
					}
				}
			}
		}

		public void LinkExports()
		{
			YYPSerialiser.SerialiserSettings settings = new(true, true, null);
			YYPSerialiser.Service.AddPrefabProject(ProjectInfo.Current, $"{PackageIdAndVersion}", ProjectInfo.PrefabCentralPaths, settings, false,
			success =>
			{
				// The loaded project is parented to the current project and stored before
				// FindExports resolves exports against it.
				success.LoadedObject.parent = ProjectInfo.Current;
				Project = success.LoadedObject;
				FindExports(success.LoadedObject);
			}
			, failure => { });		// swallow
		}

		public static VersionChangeResult Serialisation_Upgrade_v1_to_v2(GMRecord jsonTree)
		{
            // v1 was foolishly forgotten. v0 is the same as v1
            jsonTree.Remove("Signature").Remove("Verify");
			// Besides dropping the two fields, each Exports element is replaced in place by its
			// PrefabExportMetadata v0-to-v1 form, matched by index.
			var arrayTree = jsonTree.ValueOf("Exports").Array;
			for(int i=0; i< arrayTree.Length;++i)
			{
				arrayTree.ReplaceAt(i, PrefabExportMetadata.Serialisation_Upgrade_v0_to_v1(arrayTree.ElementAt(i).Record).UpdatedFile);
			}

            return jsonTree;
		}

		public static VersionChangeResult Serialisation_Downgrade_v2_to_v1(GMRecord jsonTree)
		{
			// v1 was foolishly forgotten. v0 is the same as v1
			jsonTree.Add("Signature", GMString.Of("")).Add("Verify", GMString.Of(""));
            return jsonTree;
		}

		public static VersionChangeResult Serialisation_Upgrade_v0_to_v1(GMRecord jsonTree)
		{
			return jsonTree.Add("$PrefabMetadata", GMString.Of("v1"));
		}
		public static VersionChangeResult Serialisation_Downgrade_v1_to_v0(GMRecord jsonTree)
		{
			return jsonTree.Remove("$PrefabMetadata");
		}
	}
	#endregion // Package Metadata

	#region Export Metadata
	[DataContract]
	public class PrefabExportMetadata
	{
		public const int GMSCVersion = 4;

		[DataMember]
		public string DisplayName;

		[DataMember]
		public string Description;

		[DataMember]
		public string FolderPath;

        [DataMember]
		public bool IsDependency;

        [DataMember]
		public List<string> Dependencies;
		/// <summary>
		/// Not serialised; filled only by FindExports.
		/// </summary>
		public List<ResourceBase> DependencyAssets;

		/// <summary>
		/// These backing fields hold what was read or assigned; the getters below use them only
		/// while Asset is null.
		/// </summary>
		private string mName;

		private string mParentName;

		private string mResourceType;

		private int mResourceVersion;


		public ResourceBase Asset;

		[GMSCTypeTag]
		public string TypeTag
		{
			get => nameof(PrefabExportMetadata);
			set { }
		}

		[DataMember]
		public string ResourceType
		{
			// With Asset set, the type name and version come from the asset's resource tag, and
			// assignments only update fields that are then ignored.
			get => Asset?.GetResourceTag().TypeName ?? mResourceType;
			set => mResourceType = value;
		}

        [DataMember]
		public int ResourceVersion
		{
			get => Asset?.GetResourceTag().Version ?? mResourceVersion;
			set => mResourceVersion = value;
		}

		[DataMember]
		public string AssetName {
			get => Asset?.name ?? mName;
			set => mName = value;
		}

		[DataMember]
		public string ParentName
		{
			// When Asset is set, its parent is read directly, so the asset must have a parent.
			get => Asset?.parent.name ?? mParentName;
			set => mParentName = value;
		}

		public string ImageFileName => AssetName + ".png";

		/// <summary>
		/// Tests the backing field rather than the getter, so a parent name known only through
		/// Asset is not written.
		/// </summary>
		public bool ShouldSerializeParentName()
		{
			return !string.IsNullOrWhiteSpace(mParentName);
		}

		public bool ShouldSerializeIsDependency()
		{
			return IsDependency;
		}

		public bool ShouldSerializeDependencies()
		{
            // Dependencies are written only when the list holds at least one name.
            return Dependencies?.Any() ?? false;
        }

        public static VersionChangeResult Serialisation_Upgrade_v0_to_v1(GMRecord jsonTree)
		{
            // Adds the version tag and default values for the fields introduced in v1: an empty
            // type name and folder path, and version 0.
            jsonTree.Add("$PrefabExportMetadata", GMString.Of("v1")).Add("ResourceType", GMString.Of("")).Add("ResourceVersion", GMNumber.Of(0)).Add("FolderPath", GMString.Of(""));
            return jsonTree;
		}
		public static VersionChangeResult Serialisation_Downgrade_v1_to_v0(GMRecord jsonTree)
		{
            jsonTree.Remove("$PrefabExportMetadata").Remove("ResourceType").Remove("ResourceVersion").Remove("FolderPath");
			return jsonTree;
		}

        public static VersionChangeResult Serialisation_Upgrade_v1_to_v2(GMRecord jsonTree)
        {
            // Upgrades from v1 onwards leave the record unchanged; each matching downgrade removes
            // only the one field that version introduced.
            return jsonTree;
        }
        public static VersionChangeResult Serialisation_Downgrade_v2_to_v1(GMRecord jsonTree)
        {
			jsonTree.EnsureRemoved("ParentName");
            return jsonTree;
        }


        public static VersionChangeResult Serialisation_Upgrade_v2_to_v3(GMRecord jsonTree)
        {
            return jsonTree;
        }
        public static VersionChangeResult Serialisation_Downgrade_v3_to_v2(GMRecord jsonTree)
        {
			jsonTree.EnsureRemoved("IsDependency");
            return jsonTree;
        }

        public static VersionChangeResult Serialisation_Upgrade_v3_to_v4(GMRecord jsonTree)
        {
            return jsonTree;
        }
        public static VersionChangeResult Serialisation_Downgrade_v4_to_v3(GMRecord jsonTree)
        {
			jsonTree.EnsureRemoved("Dependencies");
            return jsonTree;
        }
    }
	#endregion //Export Metadata
}
