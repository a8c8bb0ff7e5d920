/*
 * Base sprite image that links an image to its frame and layer through resource references.
 * Texture retrieval, copying and vector composite creation go to callbacks set from outside. The
 * file path comes from the frame, and an image with no frame yields an empty string. Subclasses
 * override GetSpriteType, and the base reports Bitmap.
 */
using System.Runtime.Serialization;
using GMSCLibrary;
using SolbeTec.Inspector;
using SolbeTec.Resources.FastSerialisation;

namespace SolbeTec.Resources
{
	[DataContract(Name = "gms_sprite_image")]
	public class GMSpriteImage : ResourceBase
	{
		public delegate void CopyFromCallbackDelegate(GMSpriteImage _other);
		public delegate object GetTextureCallbackDelegate();
		public delegate void CreateVectorCompositeImageCallbackDelegate(GMSpriteFrame _frame);
		public GetTextureCallbackDelegate GetTextureCallback;
		public CopyFromCallbackDelegate CopyFromCallback;
		public CreateVectorCompositeImageCallbackDelegate CreateVectorCompositeImageCallback;
		
		private GMSpriteFrame mFrame;
		[DataMember(Name = "FrameId")]
		[InspectableIgnore]
		[GMSCSymbolicLink(typeof(ResourceSymbolicLink))]
		public GMSpriteFrame FrameId
		{
			get { return GetValue(mFrame); }
			set { UpdateResourceReference(value, ref mFrame); }
		}
		
		private GMImageLayer mLayer;
		[DataMember(Name = "LayerId")]
		[InspectableIgnore]
		[GMSCSymbolicLink(typeof(ResourceSymbolicLink))]
		public GMImageLayer LayerId
		{
			get { return GetValue(mLayer); }
			set { UpdateResourceReference(value, ref mLayer); }
		}
		
		public virtual eGMSpriteType GetSpriteType()
		{
			return eGMSpriteType.Bitmap;
		}
		
		public object GetTexture()
		{
			return GetTextureCallback();
		}
		
		public void CopyFrom(GMSpriteImage _other)
		{
			CopyFromCallback(_other);
		}

		public void CreateVectorCompositeImage(GMSpriteFrame _frame)
		{
			CreateVectorCompositeImageCallback(_frame);
		}

		/// <summary>
		/// A null LayerId resolves to the frame's composite file, for example "abc.png" for frame
		/// abc. _spriteName is passed on so the file can be located under another sprite name.
		/// </summary>
		public string GetFilePath(string _spriteName = null)
		{
			GMSpriteFrame frame = FrameId;
			if (frame != null)
				return frame.GetLayerPath(LayerId, _spriteName);

			return string.Empty;
		}

		public override string GetPath(string _name = null)
		{
			return string.Empty;
		}
	}
}
