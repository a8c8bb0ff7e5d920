/*
 * Defines a layer that holds other layers and exposes them to the resource tree as sub-resources.
 * After deserialisation, each child is given this folder's parent and runs its own post-load step.
 * Searching, listing, adding and removing then work over the layers list and descend into nested
 * folders.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using SolbeTec.Inspector;

namespace SolbeTec.Resources
{
	/// <summary>
	/// A single layer that appears in the layer list.
	/// </summary>
	[DataContract]
	public partial class GMImageFolderLayer : GMImageLayer, IResourceContainer
	{
		#region Public Properties

		[DataMember]
		[InspectableIgnore]
		public ResourceList<GMImageLayer> layers
		{
			get { return GetValue(mLayers, "layers"); }
			set { SetValueAndAlwaysThrowChange(value, ref mLayers, "layers"); }
		}

		#endregion

		#region Serialisation

		public override void PostDeserialise2(GMProject _project)
		{
			base.PostDeserialise2(_project);
			foreach (GMImageLayer layer in layers)
			{
				// A child gets the folder's parent rather than the folder itself as its parent.
				layer.parent = parent;
				layer.PostDeserialise(_project);
			}
			RemoveBadReferences();
		}

		#endregion

		#region Private Instance Variables

		private ResourceList<GMImageLayer> mLayers = new ResourceList<GMImageLayer>();

		#endregion

		#region IChangeable Members

		protected override void SetIChangeableOwners()
		{
			base.SetIChangeableOwners();

			if (layers != null)
			{
				layers.Owner = this;
			}
		}

		#endregion

		#region IPath Members

		public override string GetPath(string _name = null)
		{
			return string.Empty;
		}

		#endregion

		public bool ContainsChildren()
		{
			return false;
		}

		public bool ContainsSubResources()
		{
			return true;
		}

		/// <summary>
		/// Get all the children
		/// </summary>
		/// <returns></returns>
		public IEnumerable<ResourceBase> GetResources(ContainerSortDelegate _sort, bool _recursive)
		{
			List<ResourceBase> contents = new List<ResourceBase>();

			foreach (GMImageLayer item in layers)
			{
				GMImageFolderLayer folder = item as GMImageFolderLayer;
				if (folder != null)
				{
					// A nested folder's contents, already passed through _sort, are added before
					// the folder itself, and the whole list is sorted again on return.
					contents.AddRange(folder.GetResources(_sort, _recursive));
				}
				contents.Add(item);
			}

			return _sort(contents);
		}

		public bool AddResource(ResourceBase _res)
		{
			// Rejects the folder itself and anything already parented here. Only folder layers are
			// accepted. While the project is loading, a folder that is already in the list is
			// added again without the Contains check. The added folder's parent is not set here.
			if (_res == this)
			{
				return false;
			}

			if (_res.parent == this)
			{
				return false;
			}

			GMImageFolderLayer folder = _res as GMImageFolderLayer;
			if (folder != null && (ProjectInfo.IsLoading || !layers.Contains(folder)))
			{
				layers.Add(folder);
				return true;
			}
			return false;
		}

		public bool RemoveResource(ResourceBase _res)
		{
			GMImageFolderLayer folder = _res as GMImageFolderLayer;
			// Only folder layers are removed here. A plain image layer always gives false.
			return folder != null && layers.Remove(folder);
		}

		/// <summary>
		/// Get the reference to the child specified by the name, if this object is a container.
		/// </summary>
		/// <param name="_resourceName">The resource to find.  Needs to have the resource extension specified</param>
		/// <returns></returns>
		public bool GetResource(string _resourceName, string _resourcePath, bool _recursive, out ResourceBase _res)
		{
			// Checks the folder's own name first, then each direct child. The search descends into
			// a folder child right after that child's name is compared, so a match deep inside an
			// earlier folder wins over a later sibling with the same name.
			if (_resourceName == name)
			{
				_res = this;
				return true;
			}

			foreach (GMImageLayer image in layers)
			{
				if (_resourceName == image.name)
				{
					_res = image;
					return true;
				}
				if (_recursive)
				{
					GMImageFolderLayer folder = image as GMImageFolderLayer;
					if (folder != null && folder.GetResource(_resourceName, _resourcePath, _recursive, out _res))
					{
						return true;
					}
				}
			}

			_res = null;
			return false;
		}
	}
}
