/*
 * Parses one curved edge record from a bit stream. After the base record fields comes one flag
 * bit, then a bit width, then four signed deltas for the control point and the anchor point.
 */
namespace SWFReader
{
	public class SWFCurvedEdgeRecord : SWFShapeRecord
	{
		public int ControlDeltaX;
		public int ControlDeltaY;
		public int AnchorDeltaX;
		public int AnchorDeltaY;
	
		public SWFCurvedEdgeRecord ()
		{
		}

		public override bool Parse(BitwiseBinaryReader _br, int _shapeType, ref uint _fillbits, ref uint _linebits)
		{
			bool result = base.Parse (_br, _shapeType, ref _fillbits, ref _linebits);
			
			// If the first bit is set, the record is rejected and the method returns false; the
			// reader has already moved past that bit.
			if (_br.ReadBooleanBit ())
			{
				return false;
			}

			// The width field holds the bit count minus two, so a stored 3 gives 5-bit deltas.
			uint numBits = (_br.ReadUInt(4) + 2);
			ControlDeltaX = _br.ReadSInt ((int)numBits);
			ControlDeltaY = _br.ReadSInt ((int)numBits);
			AnchorDeltaX = _br.ReadSInt ((int)numBits);
			AnchorDeltaY = _br.ReadSInt ((int)numBits);

			return result;
		}
	}
}
