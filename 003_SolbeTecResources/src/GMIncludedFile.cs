using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using SolbeTec.Inspector;

namespace SolbeTec.Resources
{
	[DataContract]
	[InspectableClass]
	public class GMIncludedFile : ResourceBase, IProvideText, IAmPrefabbable
	{
		/// <summary>
		/// All bits set by default, so the file is copied to every target unless cleared.
		/// </summary>
		private long mCopyToMask = -1L;
		private String mFilePath = "";

		public bool isPrefabSelectable => true;

		public IAmPrefabbable.eDefaultPrefabMode DefaultPrefabMode => IAmPrefabbable.eDefaultPrefabMode.Link;

		[DataMember]
		[Inspectable("", null, 26, Category = "Inspector_Category_Properties", Order = 100, CustomLayout = "Inspector_IncludedFile")]
		public long CopyToMask { get { return GetConfigValue(mCopyToMask); } set { SetConfigValueAndThrowChange(value, ref mCopyToMask); } }

		[DataMember]
		public String filePath
		{
			get { return GetValue(mFilePath); }
			// Paths are normalised before storing, so comparisons against the stored value see the
			// normalised form.
			set { SetValueAndThrowChange(FileIO.ResourceReferencePath(value), ref mFilePath); }
		}

		IReadOnlyList<DocumentLink> IProvideText.DocumentLinks => [new DocumentLink(this, () => fullFilePath, "_Argument0", name)];


		string IProvideText.CreateNewDocumentCommand => null;


		string IProvideText.DeleteDocumentCommand => null;


		string IProvideText.DocumentContextMenuCommand => null;


		string IProvideText.DocumentLinksSourceProperty => null;


		/// <summary>
		/// The included file's name is the on-disk file name, so only the top-level name changes
		/// here.
		/// </summary>
		protected override bool Rename(string _newName)
		{
			// We're renaming at the top-level. Overriding so that we don't rename associated dirs and files.
			return true;
		}

		/// <summary>
		/// Combines folder and file name, e.g. "datafiles/sub" plus "a.txt" gives
		/// "datafiles/sub/a.txt", then normalises it.
		/// </summary>
		public string fullFilePath => FileIO.ResourceReferencePath(FileIO.PathCombine(filePath, name));

		public override string GetPath(string _name = null)
		{
			// The content of these directories is dynamic, so we return an empty path 
			// to avoid detecting frequent "collisions" with the virtual data store.
			return string.Empty;
		}

		public override bool HasOwnDirectory()
		{
			// The content of these directories is dynamic, so they don't have their own directories
			return false;
		}
	}
}
