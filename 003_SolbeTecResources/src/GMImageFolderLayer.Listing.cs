/*
 * Builds flattened lists of the layers nested under a folder layer. Layer and folder creation are
 * passed on to the owning sprite, with this folder as the target.
 */
using System.Collections.Generic;
using System.Linq;

namespace SolbeTec.Resources
{
	partial class GMImageFolderLayer
	{
		#region Public Methods

		/// <summary>
		/// Requires parent to be a GMSprite. Any other parent makes the cast give null, and the
		/// call then throws.
		/// </summary>
		public GMImageLayer AddLayer()
		{
			return (parent as GMSprite).AddLayer(this);
		}

		public GMImageFolderLayer AddLayerFolder()
		{
			return (parent as GMSprite).AddLayerFolder(this);
		}

		public List<GMImageLayer> GetChildLayers()
		{
			List<GMImageLayer> layerList = GetLayersRecursive(true);
			if (layerList == null)
			{
				return null;
			}
			// Copies the result into a new list, so callers can change that list without touching
			// the folder's own layers.
			return layerList.Select(_model => _model).ToList();
		}

		public List<GMImageLayer> GetLayersRecursive(bool _includeFolders)
		{
			// An empty or missing layer list gives null rather than an empty list, so callers must
			// check for null.
			if (layers == null || !layers.Any())
			{
				return null;
			}

			List<GMImageLayer> layerList = new List<GMImageLayer>();
			foreach (var item in layers)
			{
				GMImageFolderLayer folder = item as GMImageFolderLayer;
				if (folder != null)
				{
					if (_includeFolders)
					{
						// A folder is added before its contents, so the result is a depth-first
						// pre-order list.
						layerList.Add(folder);
					}
					// An empty nested folder returns null and adds nothing.
					List<GMImageLayer> otherList = folder.GetLayersRecursive(_includeFolders);
					if (otherList != null)
					{
						foreach (var child in otherList)
						{
							layerList.Add(child);
						}
					}
				}
				else
				{
					layerList.Add(item);
				}
			}
			return layerList;
		}

		#endregion
	}
}
