/*
 * Serialisable gradient stop holding an integer ratio and a colour packed as RGBA, with a derived
 * repacked colour.
 */
using System.Runtime.Serialization;

namespace SolbeTec.Resources
{
    [DataContract]
    public class GradientRecord
    {
        [DataMember]
        public int ratio;
        [DataMember]
        public uint rgba;
        /// <summary>
        /// Moves the alpha byte from the lowest to the highest position and keeps the red, green,
        /// blue order; for example, 0x11223344 becomes 0x44112233.
        /// </summary>
        public uint bgra
        {
            get
            {
                uint r = (((rgba) >> 24) & 0xff);
                uint g = (((rgba) >> 16) & 0xff);
                uint b = (((rgba) >> 8) & 0xff);
                uint a = (((rgba)) & 0xff);
                uint ret = (a << 24) | (r << 16) | (g << 8) | b;
                return ret;
            }
        }

        /// <summary>
        /// The defaults are ratio 0 and every colour byte set to 0xff.
        /// </summary>
        public GradientRecord()
        {
            this.ratio = 0;
            this.rgba = 0xffffffff;
        }

        public GradientRecord(int _ratio, uint _rgba)
        {
            this.ratio = _ratio;
            this.rgba = _rgba;
        }

        /// <summary>
        /// Copies both fields, and a null source throws.
        /// </summary>
        public GradientRecord(GradientRecord _src)
        {
            this.ratio = _src.ratio;
            this.rgba = _src.rgba;
        }
    }

}
