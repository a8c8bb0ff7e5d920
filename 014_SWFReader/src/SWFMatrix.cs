/*
 * Reads SWF matrix and rectangle records. Both are bit-packed, store their own field widths, and
 * end aligned to a byte. The matrix fills a 3x3 array that starts as the identity, so any scale or
 * rotation group that is absent leaves its identity entries unchanged. The rectangle reads four
 * signed values that share one width and gives their differences as width and height.
 */
namespace SWFReader {
    public class SWFMatrix {
        /// <summary>
        /// The scale values sit on the diagonal, the two skew terms sit off the diagonal, and the
        /// translation occupies column 2 of the first two rows. The bottom row stays 0,0,1.
        /// </summary>
        public float[,] elements;

        public SWFMatrix() {
            this.elements = new float[,] {
                { 1f, 0f, 0f },
                { 0f, 1f, 0f },
                { 0f, 0f, 1f }
            };
        }

        public bool Parse(BitwiseBinaryReader _br) {
            _br.Align();
            /* has scale */
            if (_br.ReadBooleanBit()) {
                uint numBits = _br.ReadUInt(5);
                this.elements[0, 0] = _br.ReadFixed32((int) numBits); /* scaleX */
                this.elements[1, 1] = _br.ReadFixed32((int) numBits); /* scaleY */
            }
            /* has rotation + skew */
            if (_br.ReadBooleanBit()) {
                uint numBits = _br.ReadUInt(5);
                this.elements[1, 0] = _br.ReadFixed32((int) numBits); /* rotateSkew0 */
                this.elements[0, 1] = _br.ReadFixed32((int) numBits); /* rotateSkew1 */
            }
            // The translation group has no presence flag and is always read. Unlike the scale and
            // skew values, which are fixed-point, translation is read as a signed integer and
            // stored as a float.
            uint numTranslateBits = _br.ReadUInt(5);
            this.elements[0, 2] = _br.ReadSInt((int) numTranslateBits); /* translateX */
            this.elements[1, 2] = _br.ReadSInt((int) numTranslateBits); /* translateY */
            // Aligning here lets the next record start on a byte boundary. SWFGradient.Parse
            // depends on this because it reads immediately after a matrix without aligning itself.
            _br.Align();
            return true;
        }
    }

    public class SWFRect {
        public int Xmin;
        public int Xmax;
        public int Ymin;
        public int Ymax;

        public SWFRect() {
        }

        public bool Parse(BitwiseBinaryReader _br) {
            _br.Align();
            // All four bounds share this 5-bit width, so each can be up to 31 bits wide.
            int numBits = (int) _br.ReadUInt(5);
            this.Xmin = _br.ReadSInt(numBits);
            this.Xmax = _br.ReadSInt(numBits);
            this.Ymin = _br.ReadSInt(numBits);
            this.Ymax = _br.ReadSInt(numBits);
            _br.Align();
            return true;
        }

        /// <summary>
        /// Width and height are plain differences in the stored units. For example, Xmin 0 and Xmax
        /// 11000 give a width of 11000.
        /// </summary>
        public int Width() {
            return this.Xmax - this.Xmin;
        }

        public int Height() {
            return this.Ymax - this.Ymin;
        }
    }
}
