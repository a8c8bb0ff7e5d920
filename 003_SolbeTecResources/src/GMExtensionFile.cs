/*
 * Models an extension file resource that owns three child lists (functions, constants and proxy
 * files) and exposes them through the container methods for lookup, adding and removal. After
 * deserialisation, each child is pointed back at this file and given its own post-load step, and
 * RemoveBadReferences runs after that. The text-provider members supply document links: a .ext
 * file links each file in its iOSSource and AndroidSource/Java folders, and any other file links
 * itself. Config renames are passed on to each proxy file.
 */
using System.Runtime.Serialization;
using SolbeTec.Resources.FastSerialisation;
using SolbeTec.Inspector;
using System.Collections.Generic;
using System.IO;
using System;

namespace SolbeTec.Resources
{
	[DataContract]
	public class GMExtensionFile : ResourceBase, IResourceContainer, IProvideText
	{
		private string mFilename = "";
		[DataMember]
		public string filename { get { return GetValue(mFilename); } set { SetValueAndThrowChange(value, ref mFilename); } }
		private string mOrigname = "";
		[DataMember]
		[InspectableIgnore]
		public string origname { get { return GetValue(mOrigname); } set { SetValueAndThrowChange(value, ref mOrigname); } }
		private string mInit = "";
		[DataMember]
		public string init { get { return GetValue(mInit); } set { SetValueAndThrowChange(value, ref mInit); } }
		private string mFinal = "";
		[DataMember]
		public string final { get { return GetValue(mFinal); } set { SetValueAndThrowChange(value, ref mFinal); } }
		private int mKind;
		[DataMember]
		[InspectableIgnore]
		public int kind { get { return GetValue(mKind); } set { SetValueAndThrowChange(value, ref mKind); } }
		private bool mUncompress;
		[DataMember]
		public bool uncompress { get { return GetValue(mUncompress); } set { SetValueAndThrowChange(value, ref mUncompress); } }
		private ResourceList<GMExtensionFunction> mFunctions = new ResourceList<GMExtensionFunction>();
		[DataMember]
		public ResourceList<GMExtensionFunction> functions { get { return GetValue(mFunctions); } set { SetValueAndAlwaysThrowChange(value, ref mFunctions); } }
		private ResourceList<GMExtensionConstant> mConstants = new ResourceList<GMExtensionConstant>();
		[DataMember]
		public ResourceList<GMExtensionConstant> constants { get { return GetValue(mConstants); } set { SetValueAndAlwaysThrowChange(value, ref mConstants); } }
        private ResourceList<GMProxyFile> mProxyFiles = new ResourceList<GMProxyFile>();
        [DataMember]
        public ResourceList<GMProxyFile> ProxyFiles { get { return GetValue(mProxyFiles); } set { SetValueAndAlwaysThrowChange(value, ref mProxyFiles); } }
		/// <summary>
		/// Defaults to -1 and, unlike the other properties here, is read and written through the
		/// config-aware accessors.
		/// </summary>
		private long mCopyToTargets = -1L;
		[DataMember]
		[InspectableIgnore]
		public long copyToTargets { get { return GetConfigValue(mCopyToTargets); } set { SetConfigValueAndThrowChange(value, ref mCopyToTargets); } }
		private bool mUsesRunnerInterface;
		[DataMember]
		public bool usesRunnerInterface { get { return GetValue(mUsesRunnerInterface); } set { SetValueAndThrowChange(value, ref mUsesRunnerInterface); } }

        /// <summary>
        /// Schema version 1 pairs with the two static converters below, which move a stored record
        /// between version 0 and version 1.
        /// </summary>
        public const int GMSCVersion = 1;

        public static GMSCJsonLibrary.Versioning.VersionChangeResult Serialisation_Upgrade_v0_to_v1(GMSCJsonTree.GMRecord jsonTree)
        {
            return jsonTree.EnsureRemoved("order");
        }
        public static GMSCJsonLibrary.Versioning.VersionChangeResult Serialisation_Downgrade_v1_to_v0(GMSCJsonTree.GMRecord jsonTree)
        {
            // Going back to v0 puts "order" back as an empty array, because going up to v1 removes
            // that key.
            return jsonTree.Add("order", GMSCJsonTree.GMArray.Of());
        }

        IReadOnlyList<DocumentLink> IProvideText.DocumentLinks
        {
            get
            {
                // With no filename there is nothing to link, so no folders are scanned.
                if (string.IsNullOrEmpty(filename))
                    return Array.Empty<DocumentLink>();

                var links = new List<DocumentLink>(4);

                // With no parent the null-conditional call yields null,
                // Path.GetDirectoryName(null) returns null, and extDir falls back to an empty
                // string so the Path.Combine calls below still work.
                string extDir = Path.GetDirectoryName(this.parent?.GetHostedFilePath()) ?? "";
                string projectDir = FileIO.FolderName(this.project?.pathToYYP);
                // HACK: FileIO.FolderName has the odd behaviour of returning the path to YYP itself, it seems, depending on what platofr is running it.
                projectDir = Path.GetDirectoryName(projectDir);


                // HACK: If this is legacy ext, build up links that show all source files it uses for compilation as symbolic links in the document context tray
                if (projectDir != null && Path.GetExtension(filename) == ".ext")
                {
                    string iosPath = Path.Combine(projectDir, extDir, "iOSSource");
                    if (Directory.Exists(iosPath))
                    {
                        // EnumerateFiles with no search option lists only the folder's top level,
                        // so files in subfolders get no link.
                        foreach (var path in Directory.EnumerateFiles(iosPath))
                        {
                            // Each file is wrapped in a link resource carrying the path and this
                            // file's parent and project, so the document link has a resource to
                            // point at.
                            var fslink = new GMExtensionFile_FilesystemLink
                            {
                                Path = path,
                                parent = this,
                                project = this.project
                            };
                            // The lambda captures the foreach variable, which is fresh on each
                            // iteration, so every link returns its own file's path rather than the
                            // last one.
                            links.Add(new DocumentLink(fslink, () => path, "_Argument0", Path.GetFileName(path)));
                        }
                    }
                    string androidPath = Path.Combine(projectDir, extDir, "AndroidSource", "Java" );
                    if (Directory.Exists(androidPath))
                    {
                        foreach (var path in Directory.EnumerateFiles(androidPath))
                        {
                            var fslink = new GMExtensionFile_FilesystemLink
                            {
                                Path = path,
                                parent = this,
                                project = this.project
                            };
                            links.Add(new DocumentLink(fslink, () => path, "_Argument0", Path.GetFileName(path)));
                        }
                    }
                    return links;
                }

                // A normal file gets one link whose path keeps the literal ${project_dir} token
                // rather than the resolved projectDir; for extDir "extensions/Foo" and filename
                // "Foo.dll" it yields ${project_dir}/extensions/Foo/Foo.dll with the platform's
                // separator.
                links.Add(new DocumentLink(this, () => Path.Combine("${project_dir}", extDir, filename), "_Argument0", filename));
                return links;
            }
        }

        public sealed class GMExtensionFile_FilesystemLink : ResourceBase
        {
            [DataMember]
            [InspectableIgnore]
            public string Path { get; set; }

            public GMExtensionFile_FilesystemLink()
            {
                // HACK: Step around hooking into the project's undo system. This probably won't do much anyway!
                this.EventsSuppressed = true;
            }
        }

        string IProvideText.CreateNewDocumentCommand => "gmextensionfile_create_new_document";

        string IProvideText.DeleteDocumentCommand => "gmextensionfile_delete_document";

        string IProvideText.DocumentContextMenuCommand => null;

        string IProvideText.DocumentLinksSourceProperty => "fsysLinks";

        public override string GetPath(string _name = null)
		{
			return String.Empty;
		}

		/// <summary>
		/// Runs the base step first, then sets each child's parent to this file before that child's
		/// own PostDeserialise, and calls RemoveBadReferences only after every child list has been
		/// wired.
		/// </summary>
		public override void PostDeserialise2(GMProject _project)
		{
			base.PostDeserialise2(_project);
			foreach(GMExtensionFunction function in functions)
			{
				function.parent = this;
				function.PostDeserialise(_project);
			}
			foreach(GMExtensionConstant constant in constants)
			{
				constant.parent = this;
				constant.PostDeserialise(_project);
			}
            foreach (GMProxyFile pf in ProxyFiles) {
                pf.parent = this;
                pf.PostDeserialise(_project);
			}
			RemoveBadReferences();
		}

		protected override void SetIChangeableOwners()
		{
            if (functions != null)
                functions.Owner = this;
			if (constants != null)
				constants.Owner = this;
		    if (ProxyFiles != null)
		        ProxyFiles.Owner = this;
		}

		/// <summary>
		/// Reports no children but does report sub-resources; the functions, constants and proxy
		/// files are reached through GetResources and GetResource.
		/// </summary>
		public bool ContainsChildren()
		{
			return false;
		}

		public bool ContainsSubResources()
		{
			return true;
		}

		/// <summary>
		/// Flattens the lists in a fixed order, functions then constants then proxy files, and
		/// returns whatever the caller's sort delegate makes of them.
		/// </summary>
		public IEnumerable<ResourceBase> GetResources(ContainerSortDelegate _sort, bool _recursive)
		{
			var resList = new List<ResourceBase>();
			foreach(var child in functions)
				resList.Add(child);
			foreach(var child in constants)
				resList.Add(child);
		    foreach (var child in ProxyFiles)
		        resList.Add(child);
			return _sort(resList);
		}

		/// <summary>
		/// Rejects adding the file to itself or re-adding a resource whose parent is already this
		/// file, then dispatches on the exact runtime type name, so any type not named in a case is
		/// refused.
		/// </summary>
		public bool AddResource(ResourceBase _res)
		{
			if(_res == this)
				return false;
			if(_res.parent == this)
				return false;
			switch(_res.GetType().Name)
			{
			case "GMExtensionFunction":
				{
					GMExtensionFunction res = _res as GMExtensionFunction;
					// The duplicate check runs only while no project is loading; during a load, a
					// resource already in the list is added again.
					if(!ProjectInfo.IsLoading && functions.Contains(res))
						return false;
					functions.Add(res);
				}
				break;
			case "GMExtensionConstant":
				{
					GMExtensionConstant res = _res as GMExtensionConstant;
					if(!ProjectInfo.IsLoading && constants.Contains(res))
						return false;
					constants.Add(res);
				}
				break;
            case "GMProxyFile":
                {
                    GMProxyFile res = _res as GMProxyFile;
                    if (!ProjectInfo.IsLoading && ProxyFiles.Contains(res))
                        return false;
                    ProxyFiles.Add(res);
				}
				break;
			default:
				return false;
			}
			return true;
		}

		/// <summary>
		/// Dispatches on the type name as AddResource does and returns the list's own Remove
		/// result, so removing something not in the list gives false.
		/// </summary>
		public bool RemoveResource(ResourceBase _res)
		{
			switch(_res.GetType().Name)
			{
			case "GMExtensionFunction":
				GMExtensionFunction foundRes = _res as GMExtensionFunction;
				if(foundRes != null)
					return functions.Remove(foundRes);
				break;
			case "GMExtensionConstant":
				GMExtensionConstant extCResource = _res as GMExtensionConstant;
				if(extCResource != null)
					return constants.Remove(extCResource);
				break;
            case "GMProxyFile":
                GMProxyFile pfRes = _res as GMProxyFile;
                if (pfRes != null)
                    return ProxyFiles.Remove(pfRes);
				break;
			default:
				return false;
			}
			return false;
		}

		/// <summary>
		/// Matches by name alone, checking this file first, then functions, constants and proxy
		/// files in that order; the first hit wins, so if a function and a constant share a name
		/// the function is returned.
		/// </summary>
		public bool GetResource(string _resourceName, string _resourcePath, bool _recursive, out ResourceBase _res)
		{
			if(_resourceName == name)
			{
				_res = this;
				return true;
			}
			GMExtensionFunction prevRes = functions.Find(delegate(GMExtensionFunction x)
			{
				return x.name == _resourceName;
			});
			if(prevRes != null)
			{
				_res = prevRes;
				return true;
			}
			GMExtensionConstant prevRes0 = constants.Find(delegate(GMExtensionConstant x)
			{
				return x.name == _resourceName;
			});
			if(prevRes0 != null)
			{
				_res = prevRes0;
				return true;
			}
			GMProxyFile pxyRes = ProxyFiles.Find(delegate(GMProxyFile x)
			{
				return x.name == _resourceName;
			});
			if(pxyRes != null)
			{
				_res = pxyRes;
				return true;
			}
			_res = null;
			return false;
		}

		/// <summary>
		/// Uses |= rather than || so every proxy file is visited even after an earlier one reports
		/// a change; the result is true if the base or any proxy file returned true.
		/// </summary>
		internal override bool ConfigRenamed(string _oldName, string _newName)
		{
			bool dirty = base.ConfigRenamed(_oldName, _newName);
			if (ProxyFiles != null)
			    foreach (var pf in ProxyFiles)
			        dirty |= pf.ConfigRenamed(_oldName, _newName);
		    return dirty;
		}
    }
}
