/*
 * Holds an auto-tile set as a serialised list of tile values plus a closed_edge flag, and
 * classifies the set by how many tiles it holds.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using GMSCJsonLibrary.VersioningDelegates;
using SolbeTec.Serialization;

namespace SolbeTec.Resources
{
	[DataContract(Name = "gms_auto_tile_set")]
	public class GMAutoTileSet : ResourceBase
	{
		private List<uint> mTiles = new List<uint>();
		[DataMember(Name = "tiles")]
		public List<uint> tiles
		{
			get { return GetValue(mTiles); }
			set { SetValueAndAlwaysThrowChange(value, ref mTiles); }
		}

		private bool mClosed_edge = false;
		[DataMember(Name = "closed_edge")]
		public bool closed_edge
		{
			get { return GetValue<bool>(mClosed_edge); }
			set { SetValueAndThrowChange(value, ref mClosed_edge); }
		}

		public eAutoTileType GetAutoTileType()
		{
			eAutoTileType type = eAutoTileType.None;
			// Only the list length matters here. For example, 47 entries give Full and 16 give
			// Transition. Counts such as 0, 46 or 48 match no case and return None.
			switch (tiles.Count)
			{
				case 16:
					type = eAutoTileType.Transition;
					break;

				case 47:
					type = eAutoTileType.Full;
					break;
			}
			return type;
		}

		public override string GetPath(string _name = null)
		{
			return string.Empty;
		}
	}
}
