/*
 * Decodes one curved-edge shape record: after the shared base parse it checks the edge-kind bit,
 * then reads four signed deltas that share one bit width.
 */
namespace SWFReader
{
    public sealed class SWFCurvedEdgeRecord : SWFShapeRecord
    {
        public int ControlDeltaX;
        public int ControlDeltaY;
        public int AnchorDeltaX;
        public int AnchorDeltaY;

        public SWFCurvedEdgeRecord()
        {
        }

        public override bool Parse(BitwiseBinaryReader _br, int _shapeType, ref uint _fillbits, ref uint _linebits)
        {
            bool base_result = base.Parse(_br, _shapeType, ref _fillbits, ref _linebits);
            
            // A set bit rejects the record, returning false with the four deltas left untouched.
            if (_br.ReadBooleanBit())
                return false;

            uint numBits;
            
            // The 4-bit width field is biased by 2, so a field of 5 gives 7 bits per delta and 28
            // bits for all four.
            numBits = _br.ReadUInt(4);
            numBits += 2;
            
            ControlDeltaX = _br.ReadSInt(unchecked((int)numBits));
            ControlDeltaY = _br.ReadSInt(unchecked((int)numBits));
            AnchorDeltaX = _br.ReadSInt(unchecked((int)numBits));
            AnchorDeltaY = _br.ReadSInt(unchecked((int)numBits));

            return base_result;
        }
    }
}
