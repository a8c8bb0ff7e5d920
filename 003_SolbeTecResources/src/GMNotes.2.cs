/*
 * Represents a note resource whose text lives in a <name>.txt file under notes/<name>, shown as a
 * linked text document and an inspector preview. The optional name on the path helpers lets rename
 * and duplicate code build both old and new file paths. Two open-on-load flags are written out
 * only when true, and the version-1 downgrade strips them.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using GMSCJsonLibrary.Versioning;
using GMSCJsonTree;
using SolbeTec.Inspector;

namespace SolbeTec.Resources
{
	[DataContract]
	[InspectableLayout(FillLayout = true)]
	public class GMNotes : ResourceBase, IProvideText, IAmPrefabbable
	{
		public const int GMSCVersion = 1;

		private bool mShouldOpenOnLoad;
		private bool mOpenedOnFirstLoad;

		public bool isPrefabSelectable => true;

		public IAmPrefabbable.eDefaultPrefabMode DefaultPrefabMode => IAmPrefabbable.eDefaultPrefabMode.Link;

		public static VersionChangeResult Serialisation_Upgrade_v0_to_v1(GMRecord jsonTree)
		{
			// Upgrading needs no tree change, since version 1 only adds the two open-on-load
			// fields.
			return jsonTree;
		}

		public static VersionChangeResult Serialisation_Downgrade_v1_to_v0(GMRecord jsonTree)
		{
			// Removes exactly the two fields that version 0 lacks.
			return jsonTree
				.EnsureRemoved("shouldOpenOnLoad")
				.EnsureRemoved("openedOnFirstLoad")
				;
		}

		/// <summary>
		/// Get the directory within which this note is saved
		/// </summary>
		/// <param name="_name">For overridding the name used</param>
		/// <returns>The relative path to the directory within the project</returns>
		public override string GetDirectory(string _name = null)
		{
			return FileIO.PathCombine("notes", _name ?? name ?? string.Empty);
		}


		public string GetNotesPath(string _name = null)
		{
			// For example, a note named n1 yields n1.txt.
			return (_name ?? name) + ".txt";
		}

		[Inspectable("Inspector_Notes", null, 52, Order = 0, CustomLayout = "Inspector_DocPreview", AllowCoalesce = false, AutoExpand = false, PrefabProp = true)]
		public string NotesPath => this.ResFS_GetPathWithinOriginator(GetNotesPath());

		public string GetFullNotesPath(string _name = null)
		{
			// A null name resolves through ResFS_GetPathWithinOriginator; a given name is combined
			// with the project folder and that name's directory.
			return _name == null
				? NotesPath
				: FileIO.PathCombine(project.pathToProjectFolder, GetDirectory(_name), GetNotesPath(_name));
		}

		[DataMember]
		[Inspectable("Note_OpenOnLoad", "Note_OpenOnLoad_Tooltip", 73, Category = "Inspector_Category_Properties", Order = 1)]
		public bool shouldOpenOnLoad
		{
			get { return GetValue(mShouldOpenOnLoad); }
			set { SetValueAndThrowChange(value, ref mShouldOpenOnLoad); }
		}
		/// <summary>
		/// ShouldSerialize pattern: true only when the flag is set, so a false flag is left out.
		/// </summary>
		public bool ShouldSerializeshouldOpenOnLoad()
		{
			return mShouldOpenOnLoad;
		}

		[DataMember]
		public bool openedOnFirstLoad
		{
			get { return GetValue(mOpenedOnFirstLoad); }
			set { SetValueAndThrowChange(value, ref mOpenedOnFirstLoad); }
		}

		public bool ShouldSerializeopenedOnFirstLoad()
		{
			return mOpenedOnFirstLoad;
		}

		/// <summary>
		/// The lambda reads NotesPath when evaluated, so the link follows the note's current name.
		/// </summary>
		IReadOnlyList<DocumentLink> IProvideText.DocumentLinks => [new DocumentLink(this, () => NotesPath, "_Argument0", name)];

		string IProvideText.CreateNewDocumentCommand => null;

		string IProvideText.DeleteDocumentCommand => null;

		string IProvideText.DocumentContextMenuCommand => null;

		string IProvideText.DocumentLinksSourceProperty => null;

		public override List<string> GetAllFilePaths()
		{
			return [GetPath(), GetNotesPath()];
		}

		protected override bool Rename(string _newName)
		{
			// A read-only project changes nothing yet reports success.
			if (IsActive && (project?.isReadOnly ?? false))
				return true; // Can't change anything - we're read only

			// Captured before base.Rename so the old text file name is still known.
			string oldName = name;

			if (base.Rename(_newName))
			{
				string oldSprData = GetNotesPath(oldName);
				string newSprData = GetNotesPath(_newName);

				// The text file is renamed only after base.Rename succeeds; its failure makes the
				// whole call return false.
				if (!RenameResourceFile(_newName, oldSprData, newSprData)) { return false; }

				return true;
			}

			return false;
		}

		public override bool RenameAssociatedFiles(string _oldName, string _newName)
		{
			string oldSprData = GetNotesPath(_oldName);
			string newSprData = GetNotesPath(_newName);

			if (!RenameResourceFile(_newName, oldSprData, newSprData)) { return false; }

			return true;
		}

		public override void PostDuplicate(ResourceBase _from)
		{
			// The duplicator doesn't know how to duplicate the notes' associated files, 
			// so we have to remove the copies that it has made and create them again ourselves

			string oldPathToProject = project.pathToProjectFolder;
			// Both paths use this note's directory; only the file name differs, from the source's
			// name versus this note's name.
			string oldPath = FileIO.PathCombine(oldPathToProject, GetDirectory(), GetNotesPath(_from.name));
			string newPath = FileIO.PathCombine(oldPathToProject, GetDirectory(), GetNotesPath());

			// Delete duplicated and incorrect file
			FileIO.DeleteFile(newPath);

			// Move original file to new file
			if (FileIO.CheckFileExists(oldPath))
			{
				// Moved only when present, so a source without a text file leaves the copy with
				// none.
				FileIO.MoveFile(oldPath, newPath);
			}
		}

		public override bool ReferencedByName() { return false; }
	}
}
