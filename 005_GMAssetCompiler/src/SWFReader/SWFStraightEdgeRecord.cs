/*
 * Decodes one straight-edge shape record after the shared base parse, reading both deltas for a
 * general line or just one delta for a line along a single axis.
 */
namespace SWFReader
{
    public sealed class SWFStraightEdgeRecord : SWFShapeRecord
    {
        public int DeltaX;
        public int DeltaY;

        public SWFStraightEdgeRecord()
        {
        }

        public override bool Parse(BitwiseBinaryReader _br, int _shapeType, ref uint _fillbits, ref uint _linebits)
        {
            bool base_result = base.Parse(_br, _shapeType, ref _fillbits, ref _linebits);

            // A clear bit rejects the record and returns false.
            if (!_br.ReadBooleanBit())
                return false;

            uint numBits;

            numBits = _br.ReadUInt(4);
            numBits += 2;
            bool GeneralLineFlag = _br.ReadBooleanBit();
            bool VertLineFlag = false;
            if (!GeneralLineFlag)
                VertLineFlag = _br.ReadBooleanBit();

            // Both deltas are cleared first so the axis that is not read stays 0; for example
            // GeneralLineFlag false and VertLineFlag true read only DeltaY.
            DeltaX = 0;
            DeltaY = 0;

            if (GeneralLineFlag || !VertLineFlag)
                DeltaX = _br.ReadSInt(unchecked((int)numBits));
            if (GeneralLineFlag || VertLineFlag)
                DeltaY = _br.ReadSInt(unchecked((int)numBits));

            return base_result;
        }
    }
}
