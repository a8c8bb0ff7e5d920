/*
 * Holds a tile animation as a list of frame values. Assigning a new list makes a parent GMTileSet
 * regenerate its animation data; changing the list in place does not.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using GMSCLibrary;
using GMSCJsonLibrary.VersioningDelegates;
using SolbeTec.Resources.FastSerialisation;

namespace SolbeTec.Resources
{
	[DataContract(Name = "gms_data_anim")]
	public class GMTileAnimation : ResourceBase
	{
		private List<uint> mFrames = new List<uint>();
		[DataMember(Name = "frames")]
		public List<uint> frames
		{
			get { return GetValue(mFrames); }
			set
			{
				SetValueAndAlwaysThrowChange(value, ref mFrames);
				GMTileSet tileset = parent as GMTileSet;
				if(tileset != null)
				{
					tileset.tileAnimation.RegenerateFrameData(tileset);
				}
			}
		}

		public override string GetPath(string _name = null)
		{
			return string.Empty;
		}
	}
}
