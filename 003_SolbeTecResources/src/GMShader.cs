/*
 * Models a shader resource stored as a vertex file (.vsh) and a fragment file (.fsh) in a
 * shaders/<name> folder. Each file is exposed through a path property, a full-path helper and a
 * document link whose link object compares by owning shader and file kind. The rename,
 * rename-files and duplicate overrides rebuild both paths from the old and new names and move the
 * files to match, and the file system report is delegated to ResourceFileSystemChecker.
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
using IOPath = SolbeTec.Resources.FileIO;

namespace SolbeTec.Resources
{
	[DataContract]
	[InspectableLayout( FillLayout = true )]
	public class GMShader : ResourceBase, IProvideText, IResourceFileSystemCheck, IAmPrefabbable
	{		
		public bool isPrefabSelectable => true;

		public IAmPrefabbable.eDefaultPrefabMode DefaultPrefabMode => IAmPrefabbable.eDefaultPrefabMode.Link;

		private eShaderType mType = eShaderType.GLSLES;

		[DataMember]
		public eShaderType type { get => GetValue<eShaderType>( mType ); set => SetValueAndThrowChange<eShaderType>( value, ref mType ); }

		public override string GetDirectory( string _name = null ) => IOPath.PathCombine("shaders", _name ?? name ?? string.Empty);
		/// <summary>
		/// For example a shader named sh_blur gives sh_blur.vsh, GetFragmentShader gives
		/// sh_blur.fsh, and the directory is shaders/sh_blur.
		/// </summary>
		public string GetVertexShader( string _name = null ) => (_name ?? name ?? string.Empty) + ".vsh";
		public string GetFragmentShader( string _name = null ) => (_name ?? name ?? string.Empty) + ".fsh";

		// Inspectable properties

		[Inspectable("GMShader_VertexShaderPath", null, 60, CustomLayout = "Inspector_DocPreview", AllowCoalesce = false, AutoExpand = false, PrefabProp = true)]
		public String VertexShaderPath => GetVertexShader().ResFS_GetPathWithinOriginator(this);

		[Inspectable("GMShader_FragmentShaderPath", null, 63, CustomLayout = "Inspector_DocPreview", AllowCoalesce = false, AutoExpand = false, PrefabProp = true)]
		public String FragmentShaderPath => GetFragmentShader().ResFS_GetPathWithinOriginator(this);

		// ------------------------------------------------------------------------------------

		public string GetFullFragmentPath( string _name = null )
		{
			// With no name the path comes from the inspectable property, relative to the
			// originating resource; with a name it is the full path under the project folder for
			// that name.
			if (_name == null)
				return FragmentShaderPath;
			else
				return IOPath.PathCombine(project!.pathToProjectFolder, GetDirectory(_name), GetFragmentShader(_name));
		}
		public string GetFullVertexPath( string _name = null )
		{
			if (_name == null)
				return VertexShaderPath;
			else
				return IOPath.PathCombine(project!.pathToProjectFolder, GetDirectory(_name), GetVertexShader(_name));
		}

		/// <summary>
		/// A new array and new link objects are built on every read, so link identity rests on the
		/// Equals override of the link type rather than on references.
		/// </summary>
		IReadOnlyList<DocumentLink> IProvideText.DocumentLinks => new DocumentLink[]
		{
			new DocumentLink(new GMShader_FilesystemLink() { Type = GMShader_FilesystemLink.ShaderType.Vertex, parent = this, project = project}, ()=>VertexShaderPath, "VertexShader", NameArguments: null, IconPath: "[\"icon_te_font\", \"\uE903\"]"),
			new DocumentLink(new GMShader_FilesystemLink() { Type = GMShader_FilesystemLink.ShaderType.Fragment, parent = this, project = project }, () => FragmentShaderPath, "FragmentShader", NameArguments: null, IconPath: "[\"icon_te_font\", \"\uE901\"]")
		};
		string IProvideText.CreateNewDocumentCommand => null;
		string IProvideText.DeleteDocumentCommand => null;
		string IProvideText.DocumentContextMenuCommand => null;
		string IProvideText.DocumentLinksSourceProperty => null;

		// ------------------------------------------------------------------------------------

		public sealed class GMShader_FilesystemLink : ResourceBase
		{
			public enum ShaderType
			{
				/// <summary>
				/// Value Type holds when an initialiser does not set it.
				/// </summary>
				None,
				Vertex,
				Fragment,
			}

			[DataMember]
			[InspectableIgnore()] //Property for debugging
			public ShaderType Type { get; init; }

			// ------------------------------------------------------------------------------------

			public GMShader_FilesystemLink() => EventsSuppressed = true;

			/// <summary>
			/// Two links are equal when they belong to the same shader instance and name the same
			/// file kind, and the hash combines the same two values to stay consistent with that.
			/// </summary>
			public override bool Equals(object obj) => obj is GMShader_FilesystemLink other && ReferenceEquals(parent, other.parent) && Type == other.Type;
			public override int GetHashCode() => HashCode.Combine(parent.GetHashCode(), Type.GetHashCode());
		}

		// ------------------------------------------------------------------------------------

		public override List<string> GetAllFilePaths() => new List<string>(3)
		{
			GetPath(),
			GetVertexShader(),
			GetFragmentShader(),
		};

		protected override Boolean Rename(String _newName)
		{
			if (!IsActive || project?.isReadOnly == true)
				return true;

			var oldName = name;
			String projectDir = project!.pathToProjectFolder;

			if (base.Rename(_newName))
			{
				// A resource that had no name has no name-based files to move, so only the base
				// rename is kept.
				if (oldName is null)
					return true; //No files on disk anyway

				var oldPaths = new List<String>() { GetVertexShader(oldName), GetFragmentShader(oldName) };
				var newPaths = new List<String>() { GetVertexShader(_newName), GetFragmentShader(_newName) };

				// The || stops at the first failure, so if the vertex rename fails the fragment
				// file is not attempted.
				if (!RenameResourceFile(_newName, oldPaths[0], newPaths[0])
				 || !RenameResourceFile(_newName, oldPaths[1], newPaths[1]))
					return false;

				return true;
			}

			return false;
		}

		public override Boolean RenameAssociatedFiles(String _oldName, String _newName)
		{
			var oldVsh = GetVertexShader(_oldName);
			var newVsh = GetVertexShader(_newName);

			var oldFsh = GetFragmentShader(_oldName);
			var newFsh = GetFragmentShader(_newName);

			if (!RenameResourceFile(_newName, oldVsh, newVsh) || !RenameResourceFile(_newName, oldFsh, newFsh))
			{
				return false;
			}

			return true;
		}

		public override void PostDuplicate(ResourceBase _from)
		{
			String projectDir = project!.pathToProjectFolder;

			// Paths sit in the duplicate's current directory; each file named after the source is
			// moved onto the current name after any file already there is deleted.
			String oldVertexPathLocal = IOPath.PathCombine(projectDir, GetDirectory(), GetVertexShader(_from.name));
			String newVertexPathLocal = IOPath.PathCombine(projectDir, GetDirectory(), GetVertexShader());

			String oldFragPathLocal = IOPath.PathCombine(projectDir, GetDirectory(), GetFragmentShader(_from.name));
			String newFragPathLocal = IOPath.PathCombine(projectDir, GetDirectory(), GetFragmentShader());

			if (IOPath.CheckFileExists(newVertexPathLocal))
			{
				IOPath.DeleteFile(newVertexPathLocal);
			}

			// Each move runs only if the source-named file exists, so a missing source file just
			// skips that move.
			if (IOPath.CheckFileExists(oldVertexPathLocal))
			{
				IOPath.MoveFile(oldVertexPathLocal, newVertexPathLocal);
			}

			if (IOPath.CheckFileExists(newFragPathLocal))
			{
				IOPath.DeleteFile(newFragPathLocal);
			}

			if (IOPath.CheckFileExists(oldFragPathLocal))
			{
				IOPath.MoveFile(oldFragPathLocal, newFragPathLocal);
			}
		}

		public IEnumerable<string> GetFileSystemStatusReport()
		{
			return ResourceFileSystemChecker.GetDefaultFileSystemStatusReport(this);
		}
	}
}
