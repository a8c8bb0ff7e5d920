/*
 * Bitmap sprite image whose pixel reads and writes go through callbacks set from outside.
 * GetPixels and Update only invoke GetPixelsCallback and UpdateCallback, so each callback has to
 * be assigned before its method is called.
 */
using System.Runtime.Serialization;
using GMSCJsonLibrary.VersioningDelegates;

namespace SolbeTec.Resources
{
	[DataContract(Name = "gms_sprite_bitmap")]
	public class GMSpriteBitmap : GMSpriteImage
	{
		public delegate uint[] GetPixelsCallbackDelegate();
		public delegate void UpdateCallbackDelegate(int _width, int _height, uint[] _data, int[] _dirtyRect);
		public GetPixelsCallbackDelegate GetPixelsCallback;
		public UpdateCallbackDelegate UpdateCallback;

		public override eGMSpriteType GetSpriteType()
		{
			return eGMSpriteType.Bitmap;
		}
		
		public uint[] GetPixels()
		{
			return GetPixelsCallback();
		}

		public void Update(int _width, int _height, uint[] _data, int[] _dirtyRect)
		{
			UpdateCallback(_width, _height, _data, _dirtyRect);
		}
	}
}
