/*
 * Reads a counted list of SWF display filters. Each entry's leading id byte picks the subclass
 * that parses it. Every filter subclass first calls the base Parse, which aligns the reader and
 * reads the id byte. It then reads its own fields in a fixed order: colours, fixed-point blur and
 * geometry values, a strength value, and finally a byte of flags and pass-count bits.
 */
using System.Collections.Generic;

namespace SWFReader {
    public class SWFFilterList {
        public List<SWFFilter> Filters;

        public SWFFilterList() {
        }

        public virtual bool Parse(BitwiseBinaryReader _br) {
            _br.Align();
            // The filter count is a single byte, so at most 255 filters are read.
            int NumberOfFilters = _br.ReadByte();
            this.Filters = new List<SWFFilter>();
            for (int i = 0; i < NumberOfFilters; i++) {
                // The id is only looked at here because each filter reads it again through
                // SWFFilter.Parse. Consuming it here would shift every following field by one
                // byte.
                int filterId = _br.PeekByte();
                SWFFilter filterObject = null;
                switch (filterId) {
                    case 0:
                        filterObject = new SWFDropShadowFilter();
                        break;
                    case 1:
                        filterObject = new SWFBlurFilter();
                        break;
                    case 2:
                        filterObject = new SWFGlowFilter();
                        break;
                    case 3:
                        filterObject = new SWFBevelFilter();
                        break;
                    case 4:
                        filterObject = new SWFGradientGlowFilter();
                        break;
                    case 5:
                        filterObject = new SWFConvolutionFilter();
                        break;
                    case 6:
                        filterObject = new SWFColourMatrixFilter();
                        break;
                    case 7:
                        filterObject = new SWFGradientBevelFilter();
                        break;
                    default:
                        break;
                }
                if (filterObject != null) {
                    filterObject.Parse(_br);
                    this.Filters.Add(filterObject);
                } else {
                    // An unrecognised id stops parsing with false. The filters already parsed stay
                    // in the list, and the reader is left before that entry's id byte.
                    return false;
                }
            }
            return true;
        }
    }

    public class SWFFilter {
        public byte FilterID;

        public SWFFilter() {
        }

        /// <summary>
        /// Every filter subclass calls this first. The Align means the id byte always starts on a
        /// byte boundary, even after the bit-packed flags of the previous filter.
        /// </summary>
        public virtual bool Parse(BitwiseBinaryReader _br) {
            _br.Align();
            this.FilterID = _br.ReadByte();
            return true;
        }
    }

    public class SWFDropShadowFilter : SWFFilter {
        public SWFRGBA DropShadowColour;
        public float BlurX;
        public float BlurY;
        public float Angle;
        public float Distance;
        public float Strength;
        public bool InnerShadow;
        public bool Knockout;
        public bool CompositeSource;
        public uint Passes;

        public SWFDropShadowFilter() {
        }

        public override bool Parse(BitwiseBinaryReader _br) {
            base.Parse(_br);
            this.DropShadowColour = new SWFRGBA();
            this.DropShadowColour.Parse(_br);
            this.BlurX = _br.ReadFixed32();
            this.BlurY = _br.ReadFixed32();
            this.Angle = _br.ReadFixed32();
            this.Distance = _br.ReadFixed32();
            // Strength is a 16-bit fixed value, unlike the 32-bit blur, angle and distance fields
            // before it.
            this.Strength = _br.ReadFixed16();
            // Three flag bits plus the 5-bit pass count fill exactly one byte.
            this.InnerShadow = _br.ReadBooleanBit();
            this.Knockout = _br.ReadBooleanBit();
            this.CompositeSource = _br.ReadBooleanBit();
            this.Passes = _br.ReadUInt(5);
            return true;
        }
    }

    public class SWFBlurFilter : SWFFilter {
        public float BlurX;
        public float BlurY;
        public uint Passes;

        public SWFBlurFilter() {
        }

        public override bool Parse(BitwiseBinaryReader _br) {
            base.Parse(_br);
            this.BlurX = _br.ReadFixed32();
            this.BlurY = _br.ReadFixed32();
            this.Passes = _br.ReadUInt(5);
            // The three bits after the pass count are read and thrown away so that the filter ends
            // on a byte boundary.
            _br.ReadUInt(3);
            return true;
        }
    }

    public class SWFGlowFilter : SWFFilter {
        public SWFRGBA GlowColour;
        public float BlurX;
        public float BlurY;
        public float Strength;
        public bool InnerGlow;
        public bool Knockout;
        public bool CompositeSource;
        public uint Passes;

        public SWFGlowFilter() {
        }

        public override bool Parse(BitwiseBinaryReader _br) {
            // This has the same layout as the drop shadow, but with no angle and distance fields
            // between the blur and strength fields.
            base.Parse(_br);
            this.GlowColour = new SWFRGBA();
            this.GlowColour.Parse(_br);
            this.BlurX = _br.ReadFixed32();
            this.BlurY = _br.ReadFixed32();
            this.Strength = _br.ReadFixed16();
            this.InnerGlow = _br.ReadBooleanBit();
            this.Knockout = _br.ReadBooleanBit();
            this.CompositeSource = _br.ReadBooleanBit();
            this.Passes = _br.ReadUInt(5);
            return true;
        }
    }

    public class SWFBevelFilter : SWFFilter {
        public SWFRGBA ShadowColour;
        public SWFRGBA HighlightColour;
        public float BlurX;
        public float BlurY;
        public float Angle;
        public float Distance;
        public float Strength;
        public bool InnerShadow;
        public bool Knockout;
        public bool CompositeSource;
        public bool OnTop;
        public uint Passes;

        public SWFBevelFilter() {
        }

        public override bool Parse(BitwiseBinaryReader _br) {
            base.Parse(_br);
            this.ShadowColour = new SWFRGBA();
            this.ShadowColour.Parse(_br);
            this.HighlightColour = new SWFRGBA();
            this.HighlightColour.Parse(_br);
            this.BlurX = _br.ReadFixed32();
            this.BlurY = _br.ReadFixed32();
            this.Angle = _br.ReadFixed32();
            this.Distance = _br.ReadFixed32();
            this.Strength = _br.ReadFixed16();
            // There are four flag bits here instead of three, so the pass count shrinks to 4 bits
            // to keep the total at one byte.
            this.InnerShadow = _br.ReadBooleanBit();
            this.Knockout = _br.ReadBooleanBit();
            this.CompositeSource = _br.ReadBooleanBit();
            this.OnTop = _br.ReadBooleanBit();
            this.Passes = _br.ReadUInt(4);
            return true;
        }
    }

    public class SWFGradientGlowFilter : SWFFilter {
        public List<SWFRGBA> GradientColours;
        public byte[] GradientRatios;
        public float BlurX;
        public float BlurY;
        public float Angle;
        public float Distance;
        public float Strength;
        public bool InnerGlow;
        public bool Knockout;
        public bool CompositeSource;
        public bool OnTop;
        public uint Passes;

        public SWFGradientGlowFilter() {
        }

        public override bool Parse(BitwiseBinaryReader _br) {
            base.Parse(_br);
            // One count byte sizes both arrays. All colours are read first and then all ratios,
            // not as interleaved pairs. A count of 0 gives an empty list and an empty array.
            int num = _br.ReadByte();
            this.GradientColours = new List<SWFRGBA>();
            for (int i = 0; i < num; i++) {
                var c = new SWFRGBA();
                c.Parse(_br);
                this.GradientColours.Add(c);
            }
            // Ratio j belongs to colour j, so both collections always have the same length.
            this.GradientRatios = new byte[num];
            for (int j = 0; j < num; j++) {
                this.GradientRatios[j] = _br.ReadByte();
            }
            this.BlurX = _br.ReadFixed32();
            this.BlurY = _br.ReadFixed32();
            this.Angle = _br.ReadFixed32();
            this.Distance = _br.ReadFixed32();
            this.Strength = _br.ReadFixed16();
            this.InnerGlow = _br.ReadBooleanBit();
            this.Knockout = _br.ReadBooleanBit();
            this.CompositeSource = _br.ReadBooleanBit();
            this.OnTop = _br.ReadBooleanBit();
            this.Passes = _br.ReadUInt(4);
            return true;
        }
    }

    public class SWFConvolutionFilter : SWFFilter {
        public byte MatrixX;
        public byte MatrixY;
        public float Divisor;
        public float Bias;
        public float[] Matrix;
        public SWFRGBA DefaultColour;
        public bool Clamp;
        public bool PreserveAlpha;

        public SWFConvolutionFilter() {
        }

        public override bool Parse(BitwiseBinaryReader _br) {
            base.Parse(_br);
            this.MatrixX = _br.ReadByte();
            this.MatrixY = _br.ReadByte();
            this.Divisor = _br.ReadSingle();
            this.Bias = _br.ReadSingle();
            // The matrix size is the product of two bytes, for example 3 by 3 gives 9 floats.
            // Either dimension being 0 means no matrix values are read.
            int num = this.MatrixX * this.MatrixY;
            this.Matrix = new float[num];
            for (int i = 0; i < num; i++) {
                this.Matrix[i] = _br.ReadSingle();
            }
            this.DefaultColour = new SWFRGBA();
            this.DefaultColour.Parse(_br);
            // Six bits are skipped so that the two flags land in the low bits of the final byte.
            _br.ReadUInt(6);
            this.Clamp = _br.ReadBooleanBit();
            this.PreserveAlpha = _br.ReadBooleanBit();
            return true;
        }
    }

    public class SWFColourMatrixFilter : SWFFilter {
        public float[] Matrix;

        public SWFColourMatrixFilter() {
        }

        public override bool Parse(BitwiseBinaryReader _br) {
            base.Parse(_br);
            // The colour matrix always has 20 single-precision values, with no count in the data.
            this.Matrix = new float[4 * 5];
            for (int i = 0; i < 4 * 5; i++) {
                this.Matrix[i] = _br.ReadSingle();
            }
            return true;
        }
    }

    public class SWFGradientBevelFilter : SWFFilter {
        public List<SWFRGBA> GradientColours;
        public byte[] GradientRatios;
        public float BlurX;
        public float BlurY;
        public float Angle;
        public float Distance;
        public float Strength;
        public bool InnerShadow;
        public bool Knockout;
        public bool CompositeSource;
        public bool OnTop;
        public uint Passes;

        public SWFGradientBevelFilter() {
        }

        public override bool Parse(BitwiseBinaryReader _br) {
            base.Parse(_br);
            // This has the same layout as the gradient glow filter: count, colours, ratios,
            // geometry, strength, then four flags and a 4-bit pass count.
            int num = _br.ReadByte();
            this.GradientColours = new List<SWFRGBA>();
            for (int i = 0; i < num; i++) {
                var c = new SWFRGBA();
                c.Parse(_br);
                this.GradientColours.Add(c);
            }
            this.GradientRatios = new byte[num];
            for (int j = 0; j < num; j++) {
                this.GradientRatios[j] = _br.ReadByte();
            }
            this.BlurX = _br.ReadFixed32();
            this.BlurY = _br.ReadFixed32();
            this.Angle = _br.ReadFixed32();
            this.Distance = _br.ReadFixed32();
            this.Strength = _br.ReadFixed16();
            this.InnerShadow = _br.ReadBooleanBit();
            this.Knockout = _br.ReadBooleanBit();
            this.CompositeSource = _br.ReadBooleanBit();
            this.OnTop = _br.ReadBooleanBit();
            this.Passes = _br.ReadUInt(4);
            return true;
        }
    }
}
