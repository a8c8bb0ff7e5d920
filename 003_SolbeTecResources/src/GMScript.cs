/*
 * Models a script resource whose code lives in a .gml file, plus a .dnd layout file when isDnD is
 * set. Name-based path helpers build each file location, and the rename and duplicate overrides
 * use them to move the files on disk in step with the resource's name. A non-empty scriptSource
 * replaces the name-derived file name, and the version hooks drop scriptSource and
 * scriptLanguageType when writing version 0.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using NoesisGUIExtensions;
using SolbeTec.Json;
using SolbeTec.Resources.FastSerialisation;
using SolbeTec.Json.Versioning;
using SolbeTec.MarkdownViewer;
using SolbeTec.Inspector;
using System.IO.IsolatedStorage;
using IOPath = SolbeTec.Resources.FileIO;

namespace SolbeTec.Resources
{	
	[DataContract]
	[InspectableLayout(FillLayout = true)]
	public class GMScript : ResourceBase, IProvideText, IAmPrefabbable
	{
		public const int GMSCVersion = 1;

		bool	mIsDnD	= false;
		bool	mIsCompatibility = false;

		public bool isPrefabSelectable => true;

		public IAmPrefabbable.eDefaultPrefabMode DefaultPrefabMode => IAmPrefabbable.eDefaultPrefabMode.Link;

		public static GMSCJsonLibrary.Versioning.VersionChangeResult Serialisation_Upgrade_v0_to_v1(GMSCJsonTree.GMRecord jsonTree) => jsonTree;

		/// <summary>
		/// Removes the scriptSource and scriptLanguageType keys so a version 0 reader never sees
		/// them; the upgrade returns the tree as is.
		/// </summary>
		public static GMSCJsonLibrary.Versioning.VersionChangeResult Serialisation_Downgrade_v1_to_v0(GMSCJsonTree.GMRecord jsonTree) => jsonTree.
		// scriptSource
		EnsureRemoved("scriptSource").
		// scriptLanguageType
		EnsureRemoved("scriptLanguageType");

		[DataMember]
		[SolbeTec.Inspector.InspectableIgnore()] //Property for debugging
		public bool isDnD { get => GetValue<bool>( mIsDnD ); set => SetValueAndThrowChange<bool>( value, ref mIsDnD ); }

		[DataMember]
		[SolbeTec.Inspector.InspectableIgnore()] //Property for debugging
		public bool isCompatibility { get => GetValue<bool>( mIsCompatibility ); set => SetValueAndThrowChange<bool>( value, ref mIsCompatibility ); }

		[SolbeTec.Inspector.Inspectable("Inspector_Script", null, 65, CustomLayout = "Inspector_DocPreview", AllowCoalesce = false, AutoExpand = false, PrefabProp = true)]
		public String ScriptPath => GetScriptPath().ResFS_GetPathWithinOriginator(this);

		private String mScriptSource = String.Empty;

		[DataMember]
		[SolbeTec.Inspector.InspectableIgnore()] 
		public string scriptSource { get => GetValue<String>( mScriptSource ); set => SetValueAndThrowChange<String>( value, ref mScriptSource ); }

		/// <summary>
		/// Returning false lets the serialiser skip the field, so a script without a source
		/// override writes no scriptSource entry.
		/// </summary>
		public bool ShouldSerializescriptSource() => !string.IsNullOrEmpty(mScriptSource);

		private String mScriptLanguageType = String.Empty;

		[DataMember]
		[SolbeTec.Inspector.InspectableIgnore()] 
		public string scriptLanguageType { get => GetValue<String>( mScriptLanguageType ); set => SetValueAndThrowChange<String>( value, ref mScriptLanguageType ); }

		public bool ShouldSerializescriptLanguageType() => !string.IsNullOrEmpty(mScriptLanguageType);

		IReadOnlyList<DocumentLink> IProvideText.DocumentLinks => new DocumentLink[]
		{
			new DocumentLink(this, () => ScriptPath, "_Argument0", name!, isDnD, IconPath: "[\"asset_type_icon_font\", \"AT_icon_scripts\"]")
		};

		string IProvideText.CreateNewDocumentCommand => null;
		string IProvideText.DeleteDocumentCommand => null;
		string IProvideText.DocumentContextMenuCommand => null;

		string IProvideText.DocumentLinksSourceProperty => null;

		public override string GetDirectory( string _name = null ) => IOPath.PathCombine("scripts", _name ?? name ?? string.Empty);
		/// <summary>
		/// When scriptSource is non-empty it is returned as is and _name is ignored; otherwise the
		/// name argument, or the current name, gets .gml appended, e.g. "scr_move" gives
		/// "scr_move.gml".
		/// </summary>
		public String GetScriptPath( string _name = null ) =>
			!string.IsNullOrEmpty(scriptSource) ? scriptSource : (( _name ?? name ?? string.Empty ) + ".gml");

		public string GetFullScriptPath(String _name = null)
		{
			// With no name the path is resolved relative to the originating resource; otherwise it
			// is the project folder, then scripts/<name>, then the file name, e.g.
			// <project>/scripts/scr_move/scr_move.gml.
			if (name is null)
				return GetScriptPath(_name).ResFS_GetPathWithinOriginator(this);
			else
				return IOPath.PathCombine(project!.pathToProjectFolder, GetDirectory(_name), GetScriptPath(_name));
		}

		public String GetVisualisationLayoutPath( String _name = null ) => GetScriptPath(_name) + ".dnd";

		public override List<string> GetAllFilePaths() {
			// Capacity covers the metadata and script paths; the .dnd path is appended only when
			// isDnD is set.
			var allPaths = new List<string>(capacity: 2)
			{
				GetPath(),
				GetScriptPath()
			};

			if (isDnD)
				allPaths.Add(GetVisualisationLayoutPath());

			return allPaths;
		}

		protected override Boolean Rename(String _newName)
		{
			// Inactive resources and read-only projects report success without touching any file.
			if (!IsActive || project?.isReadOnly == true)
				return true;

			// The old name must be read before base.Rename changes it, since the old file paths
			// are built from it.
			var oldName = name;

			if (base.Rename(_newName))
			{
				var oldScriptPath = GetScriptPath(oldName);
				var newScriptPath = GetScriptPath(_newName);
				// The .gml file is renamed first; a failure returns false at once and leaves the
				// .dnd file as it was.
				if (!RenameResourceFile(_newName, oldScriptPath, newScriptPath))
					return false;

				if (isDnD)
				{
					oldScriptPath = GetVisualisationLayoutPath(oldName);
					newScriptPath = GetVisualisationLayoutPath(_newName);
					if (!RenameResourceFile(_newName, oldScriptPath, newScriptPath))
						return false;
				}

				return true;
			}

			return false;
		}

		public override Boolean RenameAssociatedFiles(String _oldName, String _newName)
		{
			var oldPath = GetScriptPath(_oldName);
			var newPath = GetScriptPath(_newName);
			if (!RenameResourceFile(_newName, oldPath, newPath))
			{
				return false;
			}
			if (isDnD)
			{
				oldPath = GetVisualisationLayoutPath(_oldName);
				newPath = GetVisualisationLayoutPath(_newName);
				if (!RenameResourceFile(_newName, oldPath, newPath))
				{
					return false;
				}
			}
			return true;
		}

		public override void PostDuplicate(ResourceBase _from)
		{
			String projectDir = project!.pathToProjectFolder;

			// Both paths use the duplicate's current directory: the carried-over file still bears
			// the source's name and is moved to the new name, e.g. scripts/scr_b/scr_a.gml becomes
			// scripts/scr_b/scr_b.gml.
			String oldScriptPathLocal = IOPath.PathCombine(projectDir, GetDirectory(), GetScriptPath(_from.name));
			String newScriptPathLocal = IOPath.PathCombine(projectDir, GetDirectory(), GetScriptPath(null));

			// The comparison ignores case so a name differing only in case is not deleted and
			// moved onto itself; any file already at the new path is removed first to make room
			// for the move.
			if (!string.Equals(oldScriptPathLocal, newScriptPathLocal, StringComparison.OrdinalIgnoreCase) && IOPath.CheckFileExists(oldScriptPathLocal))
			{
				IOPath.DeleteFile(newScriptPathLocal);
				IOPath.MoveFile(oldScriptPathLocal, newScriptPathLocal);
			}
		}
	}
}
