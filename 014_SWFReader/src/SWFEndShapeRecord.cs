/*
 * Parses the base shape record fields, then reads five more bits and discards them; the result of
 * the base parse is returned.
 */
namespace SWFReader
{
	public class SWFEndShapeRecord : SWFShapeRecord
	{
	
		public SWFEndShapeRecord ()
		{

		}
		public override bool Parse(BitwiseBinaryReader _br, int _shapeType, ref uint _fillbits, ref uint _linebits)
		{
			bool result = base.Parse (_br, _shapeType, ref _fillbits, ref _linebits);
			uint tmp = _br.ReadUInt (5);

			return result;
		}
	}
}
