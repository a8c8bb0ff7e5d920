/*
 * Vector sprite image that carries a serialised shape and reports Vector as its type. Preview
 * texture creation is forwarded to CreatePreviewTextureCallback, which has to be assigned before
 * CreatePreviewTexture is called.
 */
using System.Runtime.Serialization;
using GMSCJsonLibrary.VersioningDelegates;
using SolbeTec.Inspector;

namespace SolbeTec.Resources
{
	[DataContract(Name = "gms_sprite_vector")]
	public class GMSpriteVector : GMSpriteImage
	{
		[DataMember(Name = "shape")]
		[InspectableIgnore]
		public GMShape shape = null;
		
		public delegate object CreatePreviewTextureCallbackDelegate(int _width, int _height);
		public CreatePreviewTextureCallbackDelegate CreatePreviewTextureCallback;

		public override eGMSpriteType GetSpriteType()
		{
			return eGMSpriteType.Vector;
		}

		public object CreatePreviewTexture(int _width, int _height)
		{
			return CreatePreviewTextureCallback(_width, _height);
		}
	}
}
