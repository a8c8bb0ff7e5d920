using System.Runtime.Serialization;
using GMSCLibrary;
using SolbeTec.Resources.Compression.RLE;

namespace SolbeTec.Resources
{
	/// <summary>
	/// A grid of tile values (tile index and flip/rotate bits), indexed [x, y]. Saved run-length
	/// encoded in TileCompressedData; the serialiser calls AfterCreationByGMSCSerialiser (through
	/// NotifyCreated) to decode it once the record is read.
	/// </summary>
	[DataContract]
	[GMSCNotifyCreated]
	public class TileMap
	{
		/// <summary>Largest width or height a map may have.</summary>
		public const int MaxSize = 65536;

		uint[,] mTiles;
		int[] mLoadedCompressedData;

		/// <summary>The owner layer or tile set listens here for changes to the tiles.</summary>
		public event TileMapChanged OnChange;

		public IChangeable Owner { get; set; }

		public int Width => mTiles.GetLength(0);
		public int Height => mTiles.GetLength(1);

		public TileMap() : this(0, 0) { }

		public TileMap(int _width, int _height)
		{
			mTiles = new uint[_width, _height];
		}

		[DataMember] public int SerialiseWidth { get => Width; set => mTiles = new uint[value, Height]; }
		[DataMember] public int SerialiseHeight { get => Height; set => mTiles = new uint[Width, value]; }

		[DataMember]
		public int[] TileCompressedData
		{
			get => UintArrayRunLengthEncoder.Encode(mTiles);
			set => mLoadedCompressedData = value;
		}

		/// <summary>Format of TileCompressedData: 1 is the run-length encoding.</summary>
		[DataMember] public int TileDataFormat { get => 1; set { } }

		/// <summary>Decodes the tile data read from the file.</summary>
		public void AfterCreationByGMSCSerialiser(string _filePath)
		{
			if (mLoadedCompressedData == null) return;
			mTiles = UintArrayRunLengthDecoder.DecodeToUintArray2D(_filePath, mLoadedCompressedData, Width, Height, MaxSize, MaxSize);
			mLoadedCompressedData = null;
		}
	}
}
