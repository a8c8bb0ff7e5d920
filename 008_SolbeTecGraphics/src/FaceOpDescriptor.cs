/*
 * Holds one set of glyph-loading options for a font face (SharpFont load flags and hinting target,
 * point rounding, interpreter, warp hinting and kerning), can be copied from another set, and
 * compares two sets field by field.
 */
namespace SolbeTec.Graphics
{
    public class FaceOpDescriptor : System.IEquatable<FaceOpDescriptor>
    {
        public SharpFont.LoadFlags GlyphOps;

        public SharpFont.LoadTarget Hinting;

        public ePointToIntRounding PointConversion;

        public eSupportedInterpreters Interpreter;

        public bool WarpHinting;

        public bool ApplyKerning;

        public FaceOpDescriptor()
        {
        }

        /// <summary>
        /// Copies all six fields from _copy; a null _copy throws on the first read.
        /// </summary>
        public FaceOpDescriptor(FaceOpDescriptor _copy)
        {
            this.GlyphOps = _copy.GlyphOps;
            this.Hinting = _copy.Hinting;
            this.PointConversion = _copy.PointConversion;
            this.Interpreter = _copy.Interpreter;
            this.WarpHinting = _copy.WarpHinting;
            this.ApplyKerning = _copy.ApplyKerning;
        }

        public bool Equals(FaceOpDescriptor other)
        {
            // A null argument is never equal; otherwise all six fields must match.
            return other != null && other.GlyphOps == this.GlyphOps && other.Hinting == this.Hinting && other.Interpreter == this.Interpreter && other.WarpHinting == this.WarpHinting && other.PointConversion == this.PointConversion && other.ApplyKerning == this.ApplyKerning;
        }
    }
}
