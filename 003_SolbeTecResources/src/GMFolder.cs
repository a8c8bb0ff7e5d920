/*
 * Represents a folder node in the project's resource tree that holds child resources as references
 * and stores a folderPath such as folders/Sprites/Enemies.yy. Renaming or reparenting rebuilds
 * that path and cascades it down through nested folders, marking children dirty and requesting a
 * project save. After loading, the parent is rebuilt by walking the stored path's segments from
 * the project, creating missing intermediate folders. It also acts as a container: it adds
 * children with name checks, removes them, lists them (optionally recursively) and looks them up
 * by name and path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;


namespace SolbeTec.Resources
{
    [DataContract]
    public class GMFolder : ResourceBase, IResourceContainer
    {
        [DataMember]
        public string folderPath;

        /// <summary>
        /// After deserialisation this value is copied into sortOrder.
        /// </summary>
        public int order { get; set; }

        public bool ContainsChildren()
        {
            return true;
        }

        public bool ContainsSubResources()
        {
            return false;
        }

        public override bool NameMustBeUnique()
        {
            return false;
        }

        /// <summary>
        /// The parent is not written out; PostDeserialise2 rebuilds it from folderPath through
        /// FindMyParent.
        /// </summary>
        public override bool ShouldSerializeparent()
        {
            return false;
        }

        public override string GetPath(string _name = null)
        {
            // The stored path is preferred; one is computed only while it is null.
            return folderPath ?? MakeFolderPath();
        }

        public override bool HasOwnDirectory()
        {
            return false;
        }

        protected override bool Rename(string _newName)
        {
            // mName is switched to the new name only long enough to rebuild folderPath and the
            // child paths, then restored at the end, so this method leaves the name itself
            // unchanged.
            string oldName = mName;
            if (IsActive && mName != null)
            {
                ValidateResourceName nameValidator =
                    (SerialiseInfo.GetMetaData(GetType().Name) as
                        ResourceMetaData)?.nameValidator;
                // Validation runs only for an active, named folder; a null validator or a missing
                // metadata entry lets the rename proceed.
                if (nameValidator?.Invoke(this, _newName, true) == false)
                {
                    return false;
                }
            }

            // While deserialising, mName is not switched, and MakeFolderPath keeps the stored
            // path.
            if (ResourceState.Deserialising != State)
            {
                mName = _newName;
            }

            folderPath = MakeFolderPath();
            if (IsActive)
            {
                UpdateChildPaths();
                FileIO.RequestProjectSave();
            }

            mName = oldName;
            return true;
        }

        /// <summary>
        /// Each child folder rebuilds its path from its own parent chain, which now carries this
        /// folder's new name, and then recurses. Other children are only marked dirty.
        /// </summary>
        private void UpdateChildPaths()
        {
            foreach (ResourceBase reference in references)
            {
                reference.isDirty = true;
                if (reference is GMFolder)
                {
                    GMFolder childFolder = reference as GMFolder;
                    childFolder.folderPath = childFolder.MakeFolderPath();
                    childFolder.UpdateChildPaths();
                }
            }
        }

        public override void PostDeserialise2(GMProject _project)
        {
            base.PostDeserialise2(_project);
            // The parent is resolved from the stored path before that path is normalised through
            // ResourceReferencePath.
            parent = FindMyParent();
            folderPath = FileIO.ResourceReferencePath(folderPath);
            sortOrder = order;
        }

        public ResourceBase FindMyParent()
        {
            ResourceBase resourceBase = project;
            // With no stored path, the project itself is the parent.
            if (folderPath == null)
            {
                return resourceBase;
            }

            // The prefix grows one segment at a time, e.g. "folders", "folders/Sprites", then
            // "folders/Sprites/Enemies.yy". The last equals the full path and returns the
            // container reached so far. Paths of two or fewer segments, such as
            // "folders/Enemies.yy", skip the walk and get the project.
            string[] parts = GetPath().Split('/');
            string prefix = "";
            if (parts.Length > 2)
            {
                foreach (string part in parts)
                {
                    prefix += part;
                    if (prefix == GetPath())
                    {
                        return resourceBase;
                    }

                    if (resourceBase != null)
                    {
                        ResourceBase _res = null;
                        (resourceBase as IResourceContainer)?.GetResource(part, prefix,
                            false, out _res);
                        if (_res != null)
                        {
                            resourceBase = _res;
                        }
                        else
                        {
                            GMFolder newFolder = new GMFolder();
                            newFolder.SetName(part);
                            // When storage accepts the new folder, it is linked into the current
                            // container and the project's folder list, which is re-sorted by path.
                            // Otherwise the current container becomes the project folder whose
                            // path equals this folder's full path, or null if none does. After
                            // null, later segments only log debug messages.
                            if (project.AddResourceToStorage(newFolder, true, true))
                            {
                                (resourceBase as
                                    IResourceContainer)?.AddResource(newFolder);
                                project.Folders.Add(newFolder);
                                project.Folders.Sort((GMFolder a,
                                        GMFolder b) =>
                                    a.GetPath().CompareTo(b.GetPath()));
                                resourceBase = newFolder;
                            }
                            else
                            {
                                resourceBase =
                                    project.Folders.Find((GMFolder x) =>
                                        x.GetPath() == GetPath());
                            }
                        }
                    }
                    else
                    {
                        MessageIO.ShowDebugInfo(
                            "GMFolder:FindMyParent has fallen through: " + prefix);
                    }

                    prefix += "/";
                }
            }

            return resourceBase;
        }

        protected override void UpdateParent(ResourceBase _oldParent)
        {
            // The save decision is taken before base.UpdateParent runs, comparing the new parent
            // with the old one.
            bool triggerSave = parent != _oldParent &&
                               ResourceState.Active == State &&
                               !ProjectInfo.IsLoading;
            base.UpdateParent(_oldParent);
            // The path is rebuilt on every parent change, even when no save follows.
            folderPath = MakeFolderPath();
            if (!triggerSave)
            {
                return;
            }

            UpdateChildPaths();
            if (!IsInPrefabProject())
            {
                FileIO.RequestProjectSave();
            }
        }

        internal string MakeFolderPath()
        {
            // While deserialising, and for unnamed folders, the stored path is returned unchanged;
            // a named folder with no parent gets an empty path.
            if (ResourceState.Deserialising == State)
            {
                return folderPath;
            }

            if (name == null)
            {
                return folderPath;
            }

            if (parent == null)
            {
                return string.Empty;
            }

            string relativePath = name + ".yy";
            // Ancestor names are prepended up to the project, e.g. Enemies under Sprites gives
            // "Sprites/Enemies.yy" before the folders prefix is added.
            for (ResourceBase resourceBase = parent;
                 resourceBase != null && !(resourceBase is GMProject);
                 resourceBase = resourceBase.parent)
            {
                relativePath = resourceBase.name + "/" + relativePath;
            }

            folderPath =
                FileIO.ResourceReferencePath(
                    FileIO.PathCombine("folders", relativePath));
            return folderPath;
        }

        public IEnumerable<ResourceBase> GetResources(
            ContainerSortDelegate _sort, bool _recursive)
        {
            // Direct children come first, then each child container's descendants are appended
            // unsorted, and _sort is applied once to the whole list.
            List<ResourceBase> list =
                new List<ResourceBase>(references);
            if (_recursive)
            {
                foreach (ResourceBase reference in references)
                {
                    if (reference is IResourceContainer)
                    {
                        list.AddRange((reference as
                                IResourceContainer)?.GetResources(
                            ContainerSorting.None, _recursive));
                    }
                }
            }

            return _sort(list);
        }

        public bool AddResource(ResourceBase _res)
        {
            // Adding a folder to itself, or re-adding an existing child, is refused.
            if (_res == this)
            {
                return false;
            }

            if (_res.parent == this)
            {
                return false;
            }

            // During loading, name checks are skipped and the child is simply moved here.
            if (ProjectInfo.IsLoading)
            {
                _res.parent?.RemoveReference(_res);
                bool added = AddReference(_res);
                if (added)
                {
                    _res.parent = this;
                }

                return added;
            }

            bool canAdd = true;
            if (_res is GMFolder)
            {
                // Child folders must pass the folder-name check, and other unique-name types are
                // refused if the project already has a resource of that type and name.
                canAdd = CoreValidation.CheckValidFolderName(this, _res.name);
            }
            else if (_res.NameMustBeUnique())
            {
                ResourceBase resourceBase =
                    project?.FindResourceByName(_res.name, _res.GetType());
                canAdd = resourceBase == null;
            }

            if (canAdd)
            {
                if (_res.parent != null)
                {
                    _res.parent.RemoveReference(_res);
                }

                bool added = AddReference(_res);
                if (added)
                {
                    _res.parent = this;
                }

                return added;
            }

            return false;
        }

        public bool RemoveResource(ResourceBase _res)
        {
            if (RemoveReference(_res))
            {
                // The parent is cleared only when this folder actually held the reference.
                _res.parent = null;
                return true;
            }

            return false;
        }

        public bool GetResource(string _resourceName, string _resourcePath,
            bool _recursive, out ResourceBase _res)
        {
            // The folder matches itself when the name is equal and the path is blank or equals its
            // hosted file path.
            if (_resourceName == name &&
                (string.IsNullOrWhiteSpace(_resourcePath) ||
                 _resourcePath == GetHostedFilePath()))
            {
                _res = this;
                return true;
            }

            IEnumerable<ResourceBase> enumerable;
            if (!string.IsNullOrWhiteSpace(_resourcePath))
            {
                // With a path, a child must match the name and have a hosted file path that starts
                // with the given path.
                enumerable = from c in references
                    where c.name == _resourceName
                          && c.GetHostedFilePath()
                              .StartsWith(_resourcePath)
                    select c;
            }
            else
            {
                enumerable = from c in references
                    where c.name == _resourceName
                    select c;
            }

            if (!enumerable.Any())
            {
                // Recursion runs only when no direct child matched; the first child container, in
                // reference order, that reports a hit wins.
                if (_recursive)
                {
                    foreach (ResourceBase reference in references)
                    {
                        if (reference is not IResourceContainer resourceContainer)
                        {
                            continue;
                        }

                        if (resourceContainer.GetResource(_resourceName,
                                _resourcePath, _recursive, out _res))
                        {
                            return true;
                        }
                    }
                }

                _res = null;
                return false;
            }

            // When several children share the name, the first in reference order is returned.
            _res = enumerable.First();
            return true;
        }
    }
}
