/*
 * Models one frame of a sprite: a composite image, one image per layer, optional source files and
 * a sub-region. It resolves the on-disk paths of the frame's files through the owning GMSprite.
 * Layer images are added one at a time by AddLayerImage, or rebuilt all at once by
 * PostDeserialise2, which also relinks the composite image to this frame. Pixel, composite and
 * load work is handed to callbacks that the host must assign. As an IResourceContainer it exposes
 * its layer images and composite image as sub-resources and reports no children.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using GMSCJsonLibrary.Versioning;
using GMSCJsonTree;
using SolbeTec.Inspector;
using SolbeTec.Serialization;

namespace SolbeTec.Resources
{
	[DataContract(Name = "gms_sprite_frame")]
	public class GMSpriteFrame : ResourceBase, IResourceContainer
	{
		public delegate void UpdateCompositeCallbackDelegate(int _width, int _height, uint[] _data);
		/// <summary>
		/// Version number matching the v0-to-v1 upgrade and downgrade pair below.
		/// </summary>
		public const int GMSCVersion = 1;
		public UpdateCompositeCallbackDelegate UpdateCompositeCallback;
		public Action EnsureLoadedCallback;

		/// <summary>
		/// A v0 record just lacks the v1 fields, so the upgrade returns the record unchanged.
		/// </summary>
		public static VersionChangeResult Serialisation_Upgrade_v0_to_v1(GMRecord jsonTree)
		{
			return jsonTree;
		}
		
		/// <summary>
		/// Strips the six v1-only keys (source files and the sub-region flag and bounds) so the
		/// record matches the v0 layout.
		/// </summary>
		public static VersionChangeResult Serialisation_Downgrade_v1_to_v0(GMRecord jsonTree)
		{
			return jsonTree
				.EnsureRemoved("sourceResourceFiles")
				.EnsureRemoved("subRegionOfResource")
				.EnsureRemoved("subRegionMinX")
				.EnsureRemoved("subRegionMinY")
				.EnsureRemoved("subRegionMaxX")
				.EnsureRemoved("subRegionMaxY");
		}
		
		private ResourceList<string> mSourceResourceFiles = new ResourceList<string>();
		[DataMember(Name = "sourceResourceFiles")]
		public ResourceList<string> sourceResourceFiles
		{
			get { return GetValue<ResourceList<string>>(mSourceResourceFiles); }
			set { SetValueAndThrowChange(value, ref mSourceResourceFiles); }
		}
		/// <summary>
		/// Writes the list only when it is non-null and non-empty.
		/// </summary>
		public bool ShouldSerializesourceResourceFiles()
		{
			return mSourceResourceFiles != null && mSourceResourceFiles.Count > 0;
		}

		private bool mSubRegionOfResource = false;
		[DataMember(Name = "subRegionOfResource")]
		public bool subRegionOfResource
		{
			get { return GetValue<bool>(mSubRegionOfResource); }
			set { SetValueAndThrowChange(value, ref mSubRegionOfResource); }
		}
		/// <summary>
		/// The flag and all four bounds below are written only when subRegionOfResource is true. A
		/// frame without a sub-region stores none of them.
		/// </summary>
		public bool ShouldSerializesubRegionOfResource()
		{
			return mSubRegionOfResource;
		}
		
		private float mSubRegionMinX= 0;
		[DataMember(Name = "subRegionMinX")]
		public float subRegionMinX
		{
			get { return GetValue<float>(mSubRegionMinX); }
			set { SetValueAndThrowChange(value, ref mSubRegionMinX); }
		}
		public bool ShouldSerializesubRegionMinX()
		{
			return mSubRegionOfResource;
		}

		private float mSubRegionMinY = 0;
		[DataMember(Name = "subRegionMinY")]
		public float subRegionMinY
		{
			get { return GetValue<float>(mSubRegionMinY); }
			set { SetValueAndThrowChange(value, ref mSubRegionMinY); }
		}
		public bool ShouldSerializesubRegionMinY()
		{
			return mSubRegionOfResource;
		}

		/// <summary>
		/// Bounds default to 0 for the minimums and 1 for the maximums.
		/// </summary>
		private float mSubRegionMaxX = 1;
		[DataMember(Name = "subRegionMaxX")]
		public float subRegionMaxX
		{
			get { return GetValue<float>(mSubRegionMaxX); }
			set { SetValueAndThrowChange(value, ref mSubRegionMaxX); }
		}
		public bool ShouldSerializesubRegionMaxX()
		{
			return mSubRegionOfResource;
		}

		private float mSubRegionMaxY = 1;
		[DataMember(Name = "subRegionMaxY")]
		public float subRegionMaxY
		{
			get { return GetValue<float>(mSubRegionMaxY); }
			set { SetValueAndThrowChange(value, ref mSubRegionMaxY); }
		}
		public bool ShouldSerializesubRegionMaxY()
		{
			return mSubRegionOfResource;
		}
		
		/// <summary>
		/// Starts as a bitmap. CreateCompositeImage swaps in a vector or bitmap image depending on
		/// the sprite type.
		/// </summary>
		private GMSpriteImage mCompositeImage = new GMSpriteBitmap();
		[InspectableIgnore]
		public GMSpriteImage compositeImage
		{
			get { return GetValue<GMSpriteImage>(mCompositeImage); }
			set { SetValueAndThrowChange(value, ref mCompositeImage); }
		}

		private ResourceList<GMSpriteImage> mImages = new ResourceList<GMSpriteImage>();
		[InspectableIgnore]
		public ResourceList<GMSpriteImage> images
		{
			get { return GetValue(mImages); }
			set { SetValueAndThrowChange(value, ref mImages); }
		}

		/// <summary>
		/// Cached texture names that the SpineTexture lookup falls back to when the atlas yields
		/// nothing usable.
		/// </summary>
		private List<string> spineAtlasTextures = new List<string>();
		
		/// <summary>
		/// The name is the file stem for every associated and layer path built below, so a GUID
		/// gives each new frame its own files.
		/// </summary>
		public GMSpriteFrame()
		{
			// Need to ensure name is assigned.
			name = Guid.NewGuid().ToString();
		}

		public override string GetPath(string _name = null)
		{
			return string.Empty;
		}

		public void UpdateComposite(int _width, int _height, uint[] _data)
		{
			UpdateCompositeCallback(_width, _height, _data);
		}

		/// <summary>
		/// Does nothing without an Owner, and expects that Owner to be a GMSprite. Vector sprites
		/// get a GMSpriteVector; every other type gets a GMSpriteBitmap. With _createImage, a
		/// bitmap gets a zeroed width*height buffer (32x16 gives 512 values) with a null dirty
		/// rect, and a vector gets a preview texture.
		/// </summary>
		public void AddLayerImage(GMImageLayer _layerId, bool _createImage)
		{
			if (Owner == null)
				return;

			// We'll default to bitmap.
			GMSprite sprite = Owner as GMSprite;
			ResourceList<GMSpriteImage> list = images ?? new ResourceList<GMSpriteImage>();
			GMSpriteImage image = null;

			if (sprite.type != eGMSpriteType.Vector)
			{
				GMSpriteBitmap bitmap = new GMSpriteBitmap();
				image = bitmap;
				image.parent = this;
				image.LayerId = _layerId;
				image.FrameId = this;

				if(_createImage) bitmap.Update(sprite.width, sprite.height, new uint[sprite.width * sprite.height], null);
			}
			else
			{
				GMSpriteVector vector = new GMSpriteVector();
				image = vector;
				image.parent = this;
				image.LayerId = _layerId;
				image.FrameId = this;

				if (_createImage) vector.CreatePreviewTexture(sprite.width, sprite.height);
			}
			
			list.Add(image);
			images = list;
		}

		/// <summary>
		/// Takes the file stem from the composite image's FrameId rather than this frame's name,
		/// and resolves it through parent, not Owner. It returns an empty string when that frame or
		/// its name is missing. For example, frame "abc" in an SWF sprite gives "abc0.png" inside
		/// the sprite.
		/// </summary>
		public string GetFullCompositePath()
		{
			GMSprite sprite = parent as GMSprite;
			string spriteName = compositeImage.FrameId?.name;
			if (!string.IsNullOrEmpty(spriteName))
			{
				string spriteFile = spriteName + FileSuffixFor(sprite);
				return sprite.ResFS_GetPathWithinOriginator(spriteFile);
			}
			return string.Empty;
		}

		/// <summary>
		/// Resolves each sprite-relative name from the method below to a path within the parent
		/// sprite.
		/// </summary>
		public List<string> GetAssociatedFilePath (eSpriteAssociatedFile _file)
		{
			GMSprite sprite = this.parent as GMSprite;
			return GetAssociatedFilesAsGMSpriteRelativePaths(_file)
				.Select(resRelPath => sprite.ResFS_GetPathWithinOriginator(resRelPath))
				.ToList();
		}

		/// <summary>
		/// Builds file names from the frame name and an extension. Most kinds yield exactly one
		/// entry, SpineTexture can yield zero or many, and an unlisted kind yields an empty list.
		/// </summary>
		public List<string> GetAssociatedFilesAsGMSpriteRelativePaths(eSpriteAssociatedFile _file)
		{
			GMSprite sprite = Owner as GMSprite;

			List<string> pathList = new List<string>();
			switch(_file)
			{
				case eSpriteAssociatedFile.Json:
					pathList.Add(String.Format("{0}.json", name));
					break;

				case eSpriteAssociatedFile.Atlas:
					pathList.Add(String.Format("{0}.atlas", name));
					break;

				case eSpriteAssociatedFile.SWF:
					pathList.Add(String.Format("{0}.swf", name));
					break;

				case eSpriteAssociatedFile.Bitmap:
					pathList.Add(String.Format("{0}.png", name));
					break;

				case eSpriteAssociatedFile.SpineTexture:
					// Reads the textures listed in this frame's .atlas file and keeps only those
					// that exist. If none exist, or the atlas gives no list, the cached
					// spineAtlasTextures are used instead.
					List<string> atlasFiles = sprite.LoadImageFileListFromSpineAtlasFile(name + ".atlas");
					if(atlasFiles != null)
					{
						foreach (string atlasName in atlasFiles)
						{
							if (sprite.ResFS_CheckFileExists(atlasName))
							{
								pathList.Add(atlasName);
							}
						}
						if(pathList.Count == 0 && spineAtlasTextures != null && spineAtlasTextures.Count > 0)
						{
							// Cached version of names from atlas file
							for(int s = 0; s < spineAtlasTextures.Count; ++s)
							{
								pathList.Add(spineAtlasTextures[s]);
							}
						}
					}
					else if(spineAtlasTextures != null  && spineAtlasTextures.Count > 0)
					{
						// Cached version of names from atlas file
						for(int s = 0; s < spineAtlasTextures.Count; ++s)
						{
							pathList.Add(spineAtlasTextures[s]);
						}
					}
					break;

				case eSpriteAssociatedFile.SVG:

					// We may have multiple SVGs,
					// we assume the first to be the master file though.
					if (sprite != null && sourceResourceFiles != null && sourceResourceFiles.Count > 0)
					{
						string svgName = sourceResourceFiles[0];
						pathList.Add(svgName);
					}

					// Old content.
					else
					{
						pathList.Add(String.Format("{0}.svg", name));
					}
					break;

				case eSpriteAssociatedFile.SVG_data:
					pathList.Add(String.Format("{0}.dat", name));
					break;
			}
			return pathList;
		}
		
		public GMSpriteImage GetLayerImageModel(GMImageLayer _layerId)
		{
			ResourceList<GMSpriteImage> list = images;
			if (list == null)
				return null;

			// Returns the first image whose LayerId matches, or null when the list is null or
			// nothing matches.
			return list.FirstOrDefault(_i => _i.LayerId == _layerId);
		}

		public GMSpriteImage GetLayerImage(GMImageLayer _layerId)
		{
			return GetLayerImageModel(_layerId);
		}

		public GMSpriteImage GetCompositeImage()
		{
			return compositeImage;
		}

		public void CreateVectorCompositeImage()
		{
			compositeImage.CreateVectorCompositeImage(this);
		}

		/// <summary>
		/// Replaces the composite with a new image tied to this frame and with no layer, the same
		/// state PostDeserialise2 sets.
		/// </summary>
		public void CreateCompositeImage(eGMSpriteType _type)
		{
			if (_type == eGMSpriteType.Vector)
				compositeImage = new GMSpriteVector();
			else
				compositeImage = new GMSpriteBitmap();

			compositeImage.parent = this;
			compositeImage.FrameId = this;
			compositeImage.LayerId = null;
		}
		
		/// <summary>
		/// _altSpriteName is passed through so the same relative path can be resolved under a
		/// different sprite name.
		/// </summary>
		public string GetLayerPath (GMImageLayer _layerId, string _altSpriteName = null)
		{
			GMSprite sprite = this.Owner as GMSprite;
			string relPath = GetLayerRelPath(_layerId);
			return sprite.ResFS_GetPathWithinOriginator(relPath, _altSpriteName);
		}

		/// <summary>
		/// For example, layer "L1" in frame "abc" of a bitmap sprite gives layers/abc/L1.png,
		/// joined by FileIO.PathCombine. A null layer gives "abc.png", the composite's file.
		/// </summary>
		public string GetLayerRelPath (GMImageLayer _layerId)
		{
			GMSprite sprite = this.Owner as GMSprite;
			string folderName = _layerId != null ? FileIO.PathCombine(new string[] { "layers", name, _layerId.name }) : name;
			
			return folderName + FileSuffixFor(sprite);
		}

		/// <summary>
		/// SWF sprites get "0.png" and all other types get ".png".
		/// </summary>
		public static string FileSuffixFor(GMSprite sprite)
		{
			return (sprite.type == eGMSpriteType.SWF ? "0" : "") + ".png";
		}

		public void EnsureLoaded()
		{
			EnsureLoadedCallback();
		}
		
		/// <summary>
		/// Requires parent to be a GMSprite. Loaded images are discarded and one GMSpriteBitmap is
		/// created per flat layer, in flat-layer order, whatever the sprite type. Each one is
		/// post-deserialised before it is added.
		/// </summary>
		public override void PostDeserialise2(GMProject _project)
		{
			base.PostDeserialise2(_project);

			ResourceList<GMImageLayer> flatLayers = (parent as GMSprite).GetFlatLayers(false);

			images.Clear();	// There may be stale entries in this list (namely our serialised lazy default load)

			for (int i = 0; i < flatLayers.Count; i++)
			{
				GMSpriteBitmap image = new GMSpriteBitmap();
				image.parent = this;
				image.FrameId = this;
				image.LayerId = flatLayers[i];

				image.PostDeserialise(_project);

				images.Add(image);
			}

			// We would expect this to be set, however some old content is broken, so may not.
			if(0 < images.Count)
			{
				// images[0].FrameId was just set to this frame, so the composite ends up pointing
				// at this frame. With no layers it points at nothing.
				compositeImage.FrameId = images[0].FrameId;
			}
			else
			{
				compositeImage.FrameId = null;
			}

			// Keep backwards compatibility, assert this state until major version change
			compositeImage.LayerId = null;
			compositeImage.parent = this;
			compositeImage.PostDeserialise(_project);

			// Hands this frame's pending reference patches up to the parent before bad references
			// are removed.
			parent?.m_refPatchList.AddRange(m_refPatchList);
			RemoveBadReferences();
		}
		
		/// <summary>
		/// Only the images list is given this frame as Owner. The composite image is not set here.
		/// </summary>
		protected override void SetIChangeableOwners ()
		{
			if (mImages != null)
				mImages.Owner = this;
		}
#region IResourceNode
		
		public bool ContainsChildren()
		{
			return false;
		}
		
		public bool ContainsSubResources()
		{
			return true;
		}

		/// <summary>
		/// Layer images come first in list order and the composite is appended last. The whole list
		/// then passes through _sort.
		/// </summary>
		public IEnumerable<ResourceBase> GetResources(ContainerSortDelegate _sort, bool _recursive)
		{
			List<ResourceBase> list = new List<ResourceBase>();

			foreach (GMSpriteImage image in images)
				list.Add(image);
			
			list.Add(mCompositeImage);
			return _sort(list);
		}

		/// <summary>
		/// Rejects the frame itself and anything already parented to it, and accepts only
		/// GMSpriteImage instances. Duplicates are refused except while the project is loading,
		/// when the Contains check is skipped.
		/// </summary>
		public bool AddResource(ResourceBase _res)
		{
			if(_res == this) return false;
			if(_res.parent == this) return false;
			
			GMSpriteImage image = _res as GMSpriteImage;
			if(image != null)
			{
				if(ProjectInfo.IsLoading || !images.Contains(image))
				{
					images.Add(image);
					return true;
				}
			}
			return false;
		}
		
		/// <summary>
		/// Returns true only if an image was actually in the list and removed.
		/// </summary>
		public bool RemoveResource(ResourceBase _res)
		{
			GMSpriteImage image = _res as GMSpriteImage;
			return image != null && images.Remove(image);
		}
		
		/// <summary>
		/// Matches the frame's own name first, then layer images by name in list order. The
		/// composite image is not searched, and a miss sets _res to null.
		/// </summary>
		public bool GetResource (string _resourceName, string _resourcePath, bool _recursive, out ResourceBase _res)
		{
			if (_resourceName == name)
			{
				_res = this;
				return true;
			}

			foreach(GMSpriteImage image in images)
				if (_resourceName == image.name)
				{
					_res = image;
					return true;
				}
			
			_res = null;
			return false;
		}
		
#endregion
	}
}
