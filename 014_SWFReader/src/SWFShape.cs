/*
 * Reads a shape's edge records. The reader first gets 4-bit fill and line index widths, then
 * classifies each record by looking at its leading bits and rewinding. It parses records until an
 * end record, which is added to the list as the last entry. The style-carrying variant reads its
 * fill and line style arrays before the records. The widths are passed by reference so a record's
 * Parse can change them for the records after it.
 */
using System.Collections.Generic;

namespace SWFReader {
    public class SWFShape {
        public List<SWFShapeRecord> ShapeRecords;

        public SWFShape() {
        }

        public virtual bool Parse(BitwiseBinaryReader _br, int _shapeType) {
            _br.Align();
            uint NumFillBits = _br.ReadUInt(4);
            uint NumLineBits = _br.ReadUInt(4);
            this.ShapeRecords = new List<SWFShapeRecord>();
            bool ShapeRecordsEnd = false;

            do {
                SWFShapeRecord specificShapeRecord = null;
                // The state is saved so that the type bits can be inspected and then rewound. The
                // chosen record's Parse must read them again, since the base record reads the edge
                // flag itself.
                _br.PushState();
                if (!_br.ReadBooleanBit()) {
                    // For a non-edge record, five zero bits mark the end of the shape, and any
                    // other value means a style change.
                    var nonEdgeBits = _br.ReadUInt(5);
                    if (nonEdgeBits == 0) {
                        specificShapeRecord = new SWFEndShapeRecord();
                    } else {
                        specificShapeRecord = new SWFStyleChangeRecord();
                    }
                } else if (_br.ReadBooleanBit()) {
                    specificShapeRecord = new SWFStraightEdgeRecord();
                } else {
                    specificShapeRecord = new SWFCurvedEdgeRecord();
                }
                _br.PopState();

                specificShapeRecord.Parse(_br, _shapeType, ref NumFillBits, ref NumLineBits);
                this.ShapeRecords.Add(specificShapeRecord);

                // The end record is the only way out of the loop, so the records must contain one.
                if (specificShapeRecord is SWFEndShapeRecord) {
                    ShapeRecordsEnd = true;
                }
            } while (ShapeRecordsEnd == false);

            return true;
        }
    }

    /* SHAPEWITHSTYLE */
    public class SWFShapeWithStyle : SWFShape {
        public SWFFillStyleArray FillStyles;
        public SWFLineStyleArray LineStyles;

        public SWFShapeWithStyle() {
        }

        /// <summary>
        /// The fill array, line array and shape records must be read in this order. Both arrays
        /// align themselves, and the shape reads its bit widths after them.
        /// </summary>
        public override bool Parse(BitwiseBinaryReader _br, int _shapeType) {
            this.FillStyles = new SWFFillStyleArray();
            this.FillStyles.Parse(_br, _shapeType);
            this.LineStyles = new SWFLineStyleArray();
            this.LineStyles.Parse(_br, _shapeType);
            return base.Parse(_br, _shapeType);
        }
    }

    /* SHAPERECORD */
    public class SWFShapeRecord {
        public bool IsEdgeRecord;

        public SWFShapeRecord() {
        }

        /// <summary>
        /// Reads only the edge flag bit. The fill and line widths are not used here.
        /// </summary>
        public virtual bool Parse(BitwiseBinaryReader _br, int _shapeType, ref uint _fillbits, ref uint _linebits) {
            this.IsEdgeRecord = _br.ReadBooleanBit();
            return true;
        }
    }
}
