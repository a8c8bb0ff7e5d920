/*
 * Describes a prefab package and the assets it exports, and resolves those exports against a
 * loaded project. LinkExports asks Service to load the package named by PackageIdAndVersion. On
 * success it parents the loaded project to the current one, stores it in Project and calls
 * FindExports, which fills each export's Asset and DependencyAssets through FindResourceByName.
 * PrefabExportMetadata reports live values from its resolved Asset and falls back to the names
 * saved on disk while Asset is unset. The static Serialisation_ methods upgrade or downgrade the
 * saved JSON tree one version step at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using GMSCLibrary;
using GMSCJsonLibrary;
using GMSCJsonLibrary.Versioning;
using GMSCJsonTree;
using SolbeTec.Resources;
using SolbeTec.Resources.YYPSerialiser;

namespace SolbeTec.Resources
{
	[DataContract]
	[GMSCFileRoot]
	public class PrefabMetadata
	{
		public const int GMSCVersion = 2;

		// General info
		[DataMember] public string DisplayName;
		[DataMember] public string Description;
		[DataMember] public string PackageId;
		[DataMember] public string Version;
		[DataMember] public string Author;
		[DataMember] public bool IsModified;

		public GMProject Project;
		public string PathToYYP;
		[DataMember] public List<PrefabExportMetadata> Exports = new List<PrefabExportMetadata>();

		[GMSCTypeTag]
		public string TypeTag { get => "PrefabMetadata"; set { } }

		/// <summary>
		/// Returns true only when IsModified is set, so a serializer following the ShouldSerialize
		/// naming pattern leaves out a false value.
		/// </summary>
		public bool ShouldSerializeIsModified()
		{
			return IsModified;
		}

		public string PackageIdAndVersion
		{
			// Joins with a hyphen, so PackageId "ui" and Version "1.2.0" give "ui-1.2.0", the key
			// LinkExports passes when loading the package.
			get { return PackageId + "-" + Version; }
		}

		public void FindExports(GMProject _project)
		{
			// Looked up once and shared by every lookup below; it stays null when the project has
			// no room UI, and then GMRUILayer exports resolve to null.
			GMRoomUI roomUI = _project.GetResourcesByType<GMRoomUI>()?.FirstOrDefault() as GMRoomUI;

			foreach (PrefabExportMetadata export in Exports)
			{
				export.Asset = FindResourceByName(
					export.AssetName,
					export.ParentName,
					export.ResourceType,
					export.FolderPath,
					_project,
					roomUI);

				if (export.Dependencies?.Any() == true)
				{
					export.DependencyAssets = new List<ResourceBase>();

					foreach (string dependency in export.Dependencies)
					{
						// Dependencies are passed with no type, parent or folder, so only a
						// "$Type:Name" entry can steer the lookup to a type-specific search.
						ResourceBase res = FindResourceByName(
							dependency,
							null,
							null,
							null,
							_project,
							roomUI);

						// A dependency that cannot be found is left out, so DependencyAssets can
						// be shorter than Dependencies.
						if (res != null)
							export.DependencyAssets.Add(res);
					}

				}
			}
		}
		public void LinkExports()
		{
			SerialiserSettings settings = new SerialiserSettings(true, false);
			Service.AddPrefabProject(ProjectInfo.Current, PackageIdAndVersion, ProjectInfo.PrefabCentralPaths, settings,
				readOnlyFileSystem: false,
				onSuccess: _prefab =>
				{
					// Parenting runs before FindExports, so the project is already attached to the
					// current project when its exports are resolved.
					_prefab.LoadedObject.parent = ProjectInfo.Current;

					Project = _prefab.LoadedObject;

					FindExports(_prefab.LoadedObject);
				},
				onFailure: _failure =>
				{
				});
		}

		#region Serialisation
		public static VersionChangeResult Serialisation_Upgrade_v1_to_v2(GMRecord jsonTree)
		{
			// Every export is also brought from v0 to v1 here, which adds the ResourceType,
			// ResourceVersion and FolderPath fields that the lookup reads.
			jsonTree.Remove("Signature").Remove("Verify");
			GMArray exports = jsonTree.ValueOf("Exports").Array;
			for (int i = 0; i < exports.Length; ++i)
				exports.ReplaceAt(i, PrefabExportMetadata.Serialisation_Upgrade_v0_to_v1(exports.ElementAt(i).Record).UpdatedFile);

			return jsonTree;
		}
		public static VersionChangeResult Serialisation_Downgrade_v2_to_v1(GMRecord jsonTree)
		{
			// Puts back the two fields removed by the upgrade, as empty strings.
			jsonTree
				.Add("Signature", GMString.Of(""))
				.Add("Verify", GMString.Of(""));

			return jsonTree;
		}
		public static VersionChangeResult Serialisation_Upgrade_v0_to_v1(GMRecord jsonTree)
		{
			return jsonTree
				.Add("$PrefabMetadata", GMString.Of("v1"));
		}
		public static VersionChangeResult Serialisation_Downgrade_v1_to_v0(GMRecord jsonTree)
		{
			return jsonTree
				.Remove("$PrefabMetadata");
		}
		#endregion

		private static ResourceBase FindResourceByName(
			string _name,
			string _parentName,
			string _typeName,
			string _folderPath,
			GMProject _project,
			GMRoomUI roomUI)
		{
			// In version 4, support for dependencies was added.
			// This was done by saving the dependencies as "$Type:Name" inside of Export.Dependencies
			// If this is the case, overrite the type and name
			int delimIndex;
			if (_name.StartsWith("$"))
			{
				if ((delimIndex = _name.IndexOf(':')) != -1)
				{
					// The type is taken between the "$" and the first colon: "$GMSprite:spr_a" has
					// its colon at index 9, so Substring(1, 8) gives "GMSprite" and the name
					// becomes "spr_a".
					_typeName = _name.Substring(1, delimIndex - 1);
					_name = _name.Substring(delimIndex + 1);

					// If it's an included file, grab the real name and file path, by stripping it
					// from the first string that was back in _name.
					if (_typeName == "GMIncludedFile")
					{
						// The last slash splits the path: "data/sub/a.txt" gives folder "data/sub"
						// and name "a.txt". A name with no slash keeps the folder that was passed
						// in.
						if ((delimIndex = _name.LastIndexOf("/")) != -1)
						{
							_folderPath = _name.Substring(0, delimIndex);
							_name = _name.Substring(delimIndex + 1);
						}
					}
				}
			}

			ResourceBase asset = null;

			if (_typeName == nameof(GMIncludedFile))
			{
				// An included file matches only when both its name and its folder path are equal.
				asset = _project.IncludedFiles.FirstOrDefault(_ifile => _ifile.name == _name && _ifile.filePath == _folderPath);
			}
			else if (_typeName == nameof(GMRUILayer))
			{
				asset = roomUI?.GetUILayers()?.FirstOrDefault(_uilayer => _uilayer.name == _name);
			}
			else if (_typeName == nameof(GMPSEmitter))
			{
				asset = _project.LibraryEmitters.Find(_res => _res.name == _name);
			}
			else
			{
				asset = _project.FindResourceByName(_name);
				// Falls back to searching inside the parent resource, but only when that parent is
				// a resource container.
				if (asset == null && _parentName != null)
				{
					// Try and find it in the folder
					if (_project.FindResourceByName(_parentName) is IResourceContainer folder)
						folder.GetResource(_name, "", true, out asset);
				}
			}

			return asset;
		}
	}

	[DataContract]
	public class PrefabExportMetadata
	{
		public const int GMSCVersion = 4;

		[DataMember] public string DisplayName;
		[DataMember] public string Description;

		private string mName;
		private string mParentName;
		private string mResourceType;
		private int mResourceVersion;
		[DataMember] public string FolderPath;
		[DataMember] public bool IsDependency;
		[DataMember] public List<string> Dependencies;

		public ResourceBase Asset;
		public List<ResourceBase> DependencyAssets;

		[GMSCTypeTag]
		public string TypeTag { get => "PrefabExportMetadata"; set { } }
		/// <summary>
		/// While Asset is unset, this and the three properties below return the stored values. Once
		/// Asset is linked, they report the asset's live tag, name and parent instead.
		/// </summary>
		[DataMember] public string ResourceType { get => Asset?.GetResourceTag().TypeName ?? mResourceType; set => mResourceType = value; }
		[DataMember] public int ResourceVersion { get => Asset?.GetResourceTag().Version ?? mResourceVersion; set => mResourceVersion = value; }
		[DataMember] public string AssetName { get => Asset?.name ?? mName; set => mName = value; }
		[DataMember] public string ParentName { get => Asset?.parent.name ?? mParentName; set => mParentName = value; }

		/// <summary>
		/// Built from AssetName, so an asset named "spr_a" gives "spr_a.png".
		/// </summary>
		public string ImageFileName { get => AssetName + ".png"; }

		#region Serialisation
		public bool ShouldSerializeParentName()
		{
			// Tests the stored field rather than the property, so a parent name that comes only
			// from a linked Asset is not written.
			return string.IsNullOrWhiteSpace(mParentName) == false;
		}
		public bool ShouldSerializeIsDependency()
		{
			return IsDependency == true;
		}
		public bool ShouldSerializeDependencies()
		{
			return Dependencies?.Any() == true;
		}

		public static VersionChangeResult Serialisation_Upgrade_v0_to_v1(GMRecord jsonTree)
		{
			return jsonTree
				.Add("$PrefabExportMetadata", GMString.Of("v1"))
				.Add("ResourceType", GMString.Of(""))
				.Add("ResourceVersion", GMNumber.Of(0))
				.Add("FolderPath", GMString.Of(""));
		}
		public static VersionChangeResult Serialisation_Downgrade_v1_to_v0(GMRecord jsonTree)
		{
			return jsonTree
				.Remove("$PrefabExportMetadata")
				.Remove("ResourceType")
				.Remove("ResourceVersion")
				.Remove("FolderPath");
		}

		public static VersionChangeResult Serialisation_Upgrade_v1_to_v2(GMRecord jsonTree)
		{
			// No change is needed here, because ParentName is written only when present. The
			// matching downgrade strips it.
			return jsonTree;
		}
		public static VersionChangeResult Serialisation_Downgrade_v2_to_v1(GMRecord jsonTree)
		{
			jsonTree
				.EnsureRemoved("ParentName");

			return jsonTree;
		}

		public static VersionChangeResult Serialisation_Upgrade_v2_to_v3(GMRecord jsonTree)
		{
			return jsonTree;
		}
		public static VersionChangeResult Serialisation_Downgrade_v3_to_v2(GMRecord jsonTree)
		{
			jsonTree
				.EnsureRemoved("IsDependency");

			return jsonTree;
		}

		/// <summary>
		/// Same pattern as above: Dependencies is optional on the way up and removed on the way
		/// down.
		/// </summary>
		public static VersionChangeResult Serialisation_Upgrade_v3_to_v4(GMRecord jsonTree)
		{
			return jsonTree;
		}
		public static VersionChangeResult Serialisation_Downgrade_v4_to_v3(GMRecord jsonTree)
		{
			jsonTree
				.EnsureRemoved("Dependencies");

			return jsonTree;
		}
		#endregion
	}
}
