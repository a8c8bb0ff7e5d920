/*
 * Parses one straight edge record. After the base fields, a flag bit must be set; then come a bit
 * width and either both deltas or a single delta on one axis.
 */
namespace SWFReader
{
	public class SWFStraightEdgeRecord : SWFShapeRecord
	{
		public int DeltaX;
		public int DeltaY;
	
		public SWFStraightEdgeRecord ()
		{
		}

		public override bool Parse(BitwiseBinaryReader _br, int _shapeType, ref uint _fillbits, ref uint _linebits)
		{
			bool result = base.Parse (_br, _shapeType, ref _fillbits, ref _linebits);

			if (!_br.ReadBooleanBit ())
			{
				return false;
			}

			// The stored width is the bit count minus two, so a stored 0 gives 2-bit deltas.
			uint numBits = (_br.ReadUInt(4) + 2);
			bool generalLineFlag = _br.ReadBooleanBit ();
			bool vertLineFlag = false;
			if (generalLineFlag == false)
			{
				vertLineFlag = _br.ReadBooleanBit ();
			}
			DeltaX = 0;
			DeltaY = 0;
			// A general line reads X then Y. Otherwise a set vertical flag reads only Y and a
			// clear one reads only X, and the other delta stays 0.
			if ((generalLineFlag == true) || (vertLineFlag == false))
			{
				DeltaX = _br.ReadSInt ((int)numBits);
			}
			if ((generalLineFlag == true) || (vertLineFlag == true))
			{
				DeltaY = _br.ReadSInt ((int)numBits);
			}

			return result;
		}
	}
}
