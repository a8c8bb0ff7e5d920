/*
 * Parses the building blocks that SWF tag parsers share: colours, colour transforms, fill and line
 * styles with their gradients, filters, kerning records, matrices, rectangles and shape record
 * streams. Each type has a Parse method that reads its fields in stream order from a
 * BitwiseBinaryReader, mixing bit-level reads with byte reads, and most call Align first.
 * Composite types create their children and call each child's Parse in turn. A shape reads its
 * fill array, its line array and then its records, and a fill style may read a matrix and a
 * gradient. An integer shape type is passed down through these calls and picks between RGB and
 * RGBA colours and between count widths.
 */
using System;
using System.Collections.Generic;

namespace SWFReader
{
    /// <summary>
    /// Base for parsed colours. Every channel starts at 255, so any channel a subclass's Parse does
    /// not read stays fully on, such as alpha for SWFRGB.
    /// </summary>
    public abstract class SWFColour
    {
        public byte red, green, blue, alpha;

        /// <summary>
        /// Reads the colour from the current stream position. The overrides shown here always
        /// return true.
        /// </summary>
        public abstract bool Parse(BitwiseBinaryReader _br);

        public SWFColour()
        {
            // default
            red = 255;
            green = 255;
            blue = 255;
            alpha = 255;
        }
    }

    /// <summary>
    /// Three-byte colour with no alpha byte in the stream, so alpha keeps 255.
    /// </summary>
    public class SWFRGB : SWFColour
    {
        public SWFRGB() { }

        public SWFRGB(byte _red, byte _green, byte _blue)
        {
            red = _red;
            green = _green;
            blue = _blue;
            alpha = 255;
        }

        /// <summary>
        /// Aligns, then reads red, green and blue as one byte each in that order. Alpha is left
        /// untouched.
        /// </summary>
        public override bool Parse(BitwiseBinaryReader _br)
        {
            _br.Align();
            red = _br.ReadByte();
            green = _br.ReadByte();
            blue = _br.ReadByte();

            return true;
        }
    
    }

    /// <summary>
    /// Colour stored alpha first. Parse reads the alpha byte and then lets SWFRGB read red, green
    /// and blue, so the stream order is A, R, G, B.
    /// </summary>
    public sealed class SWFARGB : SWFRGB
    {
        public SWFARGB(byte _alpha, byte _red, byte _green, byte _blue)
        {
            red = _red;
            green = _green;
            blue = _blue;
            alpha = _alpha;
        }

        public override bool Parse(BitwiseBinaryReader _br)
        {
            _br.Align();
            alpha = _br.ReadByte();

            // The base Parse reads the remaining three bytes.
            return base.Parse(_br);
        }
    }

    /// <summary>
    /// Two-byte colour made of a leading unused bit, then 5 bits each of red, green and blue.
    /// Channels stay in the 0 to 31 range and are not scaled up to 0 to 255.
    /// </summary>
    public sealed class SWFRGB15 : SWFColour
    {
        public SWFRGB15(byte _byte1, byte _byte2)
        {
            // Example: _byte1 0x7F and _byte2 0xE0 give red 0x7F >> 2 = 31, green (0x3F8 | 7) &
            // 0x1F = 31, and blue 0xE0 & 0x1F = 0.
            red = (byte)((_byte1 >> 2) & 0x1F);
            // Green straddles the two bytes. The low two bits of the first byte are shifted up by
            // 3 and joined with the top three bits of the second byte.
            green = (byte)(((_byte1 << 3) | (_byte2 >> 5)) & 0x1F);
            blue = (byte)(_byte2 & 0x1F);
            alpha = 255;
        }

        /// <summary>
        /// Applies the same bit split as the constructor to two bytes read from the stream.
        /// </summary>
        public override bool Parse(BitwiseBinaryReader _br)
        {
            _br.Align();
            byte b1 = _br.ReadByte();
            byte b2 = _br.ReadByte();

            red = (byte)((b1 >> 2) & 0x1F);
            green = (byte)(((b1 << 3) | (b2 >> 5)) & 0x1F);
            blue = (byte)(b2 & 0x1F);
            alpha = 255;

            return true;
        }

    }

    /// <summary>
    /// Colour transform without alpha. Multipliers default to 256 and add terms to 0, and a term
    /// whose flag is clear keeps that default after Parse.
    /// </summary>
    public class SWFColourTransform
    {
        public bool HasAddTerms;
        public bool HasMultTerms;
        public int RedMult = 256;
        public int GreenMult = 256;
        public int BlueMult = 256;
        public int RedAdd = 0;
        public int GreenAdd = 0;
        public int BlueAdd = 0;

        /// <summary>
        /// Reads two flag bits and a 4-bit field width (0 to 15). It then reads three signed
        /// multipliers and three signed add terms of that width, each group only when its flag is
        /// set. Multipliers come before add terms in the stream, although the add flag is read
        /// first. Nothing realigns at the end, so the next byte-level read depends on its own
        /// Align.
        /// </summary>
        public virtual bool Parse(BitwiseBinaryReader _br)
        {
            _br.Align();
            HasAddTerms = _br.ReadBooleanBit();
            HasMultTerms = _br.ReadBooleanBit();
            // Example: a width of 9 with both flags set reads 2 + 4 + 6 × 9 = 60 bits.
            int nbits = (int)_br.ReadUInt(4);
            if (HasMultTerms)
            {
                RedMult = _br.ReadSInt(nbits);
                GreenMult = _br.ReadSInt(nbits);
                BlueMult = _br.ReadSInt(nbits);
            }

            if (HasAddTerms)
            {
                RedAdd = _br.ReadSInt(nbits);
                GreenAdd = _br.ReadSInt(nbits);
                BlueAdd = _br.ReadSInt(nbits);
            }

            return true;
        }
    }

    /// <summary>
    /// Same layout as SWFColourTransform with an alpha term added to each group. With both flags
    /// set it reads four multipliers, then four add terms.
    /// </summary>
    public sealed class SWFColourTransformWithAlpha : SWFColourTransform
    {
        /// <summary>
        /// Defaults match the other channels: multiplier 256 and add 0.
        /// </summary>
        public int AlphaMult = 256;
        public int AlphaAdd = 0;

        public override bool Parse(BitwiseBinaryReader _br)
        {
            _br.Align();
            HasAddTerms = _br.ReadBooleanBit();
            HasMultTerms = _br.ReadBooleanBit();
            int nbits = (int)_br.ReadUInt(4);
            if (HasMultTerms)
            {
                RedMult = _br.ReadSInt(nbits);
                GreenMult = _br.ReadSInt(nbits);
                BlueMult = _br.ReadSInt(nbits);
                AlphaMult = _br.ReadSInt(nbits);
            }

            if (HasAddTerms)
            {
                RedAdd = _br.ReadSInt(nbits);
                GreenAdd = _br.ReadSInt(nbits);
                BlueAdd = _br.ReadSInt(nbits);
                AlphaAdd = _br.ReadSInt(nbits);
            }

            return true;
        }
    }

    /// <summary>
    /// One fill style. Which fields get set depends on the type byte, and the rest stay null or
    /// zero.
    /// </summary>
    public sealed class SWFFillStyle
    {
        /// <summary>
        /// Fill type byte read from the stream. Only 0x00, 0x10, 0x12, 0x13 and 0x40 to 0x43 lead
        /// to further reads.
        /// </summary>
        public byte Type;

        public SWFRGB Colour;

        public SWFMatrix GradientMatrix;
        public SWFGradient GradientData;

        public ushort BitmapId;
        public SWFMatrix BitmapMatrix;

        public SWFFillStyle() { }

        /// <summary>
        /// Reads the type byte, then the data that type needs: a colour for 0x00, a matrix and
        /// gradient for 0x10, 0x12 and 0x13, or a bitmap id and matrix for 0x40 to 0x43. Any other
        /// type reads nothing more and still returns true, so the caller goes on reading straight
        /// after the type byte.
        /// </summary>
        public bool Parse(BitwiseBinaryReader _br, int _shapeType)
        {
            _br.Align();
            Type = _br.ReadByte();
            if (Type == 0x00)
            {
                // Shape types 2 and 22 use three-byte SWFRGB colours. Every other value, such as
                // 32, uses SWFRGBA.
                if ((_shapeType == 2) || (_shapeType == 22))
                {
                    Colour = new SWFRGB();
                }
                else
                {
                    Colour = new SWFRGBA();
                }

                Colour.Parse(_br);
            }

            if (Type == 0x10 || Type == 0x12 || Type == 0x13)
            {
                GradientMatrix = new SWFMatrix();
                GradientMatrix.Parse(_br);
                GradientData = new SWFGradient();
                // The fill type is passed on because only 0x13 adds a focal point.
                GradientData.Parse(_br, _shapeType, Type);
            }

            if (Type == 0x40 || Type == 0x41 || Type == 0x42 || Type == 0x43)
            {
                // The bitmap id is read before its matrix.
                BitmapId = _br.ReadUInt16();
                BitmapMatrix = new SWFMatrix();
                BitmapMatrix.Parse(_br);
            }

            return true;
        }
    }

    /// <summary>
    /// One gradient stop: a ratio byte and a colour whose kind follows the same shape-type rule as
    /// SWFFillStyle.
    /// </summary>
    public sealed class SWFGradRecord
    {
        public byte Ratio;
        public SWFColour Colour;

        public SWFGradRecord() { }

        public bool Parse(BitwiseBinaryReader _br, int _shapeType)
        {
            _br.Align();
            Ratio = _br.ReadByte();
            if ((_shapeType == 2) || (_shapeType == 22))
            {
                Colour = new SWFRGB();
            }
            else
            {
                Colour = new SWFRGBA();
            }

            Colour.Parse(_br);

            return true;
        }
    }

    /// <summary>
    /// Gradient header and stops, parsed right after the gradient matrix.
    /// </summary>
    public sealed class SWFGradient
    {
        public byte SpreadMode;
        public byte InterpolationMode;
        public byte NumGradients;
        public List<SWFGradRecord> GradientRecords;

        public ushort FocalPoint;


        public SWFGradient() { }

        /// <summary>
        /// Reads a 2-bit spread mode, a 2-bit interpolation mode and a 4-bit stop count without
        /// aligning first. This relies on SWFMatrix.Parse ending with Align, as it does when called
        /// from SWFFillStyle. The 4-bit count caps the stops at 15, and each stop calls Align
        /// before its ratio byte. A UInt16 focal point follows only for fill type 0x13.
        /// </summary>
        public bool Parse(BitwiseBinaryReader _br, int _shapeType, int _fillType)
        {
            SpreadMode = (byte)_br.ReadUInt(2);
            InterpolationMode = (byte)_br.ReadUInt(2);
            NumGradients = (byte)_br.ReadUInt(4);
            GradientRecords = new List<SWFGradRecord>();
            for (int i = 0; i < NumGradients; i++)
            {
                SWFGradRecord g = new SWFGradRecord();
                g.Parse(_br, _shapeType);
                GradientRecords.Add(g);
            }

            if (_fillType == 0x13)
            {
                FocalPoint = _br.ReadUInt16();
            }

            return true;
        }
    }

    /// <summary>
    /// Fill styles for a shape. The constructor's empty list stays in place when the stream's count
    /// is zero.
    /// </summary>
    public sealed class SWFFillStyleArray
    {
        public List<SWFFillStyle> FillStyles;

        public SWFFillStyleArray()
        {
            FillStyles = new List<SWFFillStyle>();
            return;
        }

        public bool Parse(BitwiseBinaryReader _br, int _shapeType)
        {
            _br.Align();
            // The count byte value 0xFF is an escape to a UInt16 count for every shape type except
            // 2. Example: a first byte of 0xFF under shape type 22 makes the next UInt16 the
            // count, while under type 2 the count is simply 255.
            uint fillcount = _br.ReadByte();
            if ((fillcount == 0xFF) && (_shapeType != 2)) fillcount = _br.ReadUInt16();
            if (fillcount > 0)
            {
                FillStyles = new List<SWFFillStyle>();
                for (int i = 0; i < fillcount; i++)
                {
                    SWFFillStyle f = new SWFFillStyle();
                    f.Parse(_br, _shapeType);
                    FillStyles.Add(f);
                }
            }
            return true;
        }
    }

    /// <summary>
    /// Filter list from a placement tag: a count byte followed by that many filters, each starting
    /// with its id byte.
    /// </summary>
    public sealed class SWFFilterList
    {
        public List<SWFFilter> Filters;

        public SWFFilterList() { }

        /// <summary>
        /// Returns false at the first id above 0x07, and Filters keeps the filters parsed before
        /// it. A count of zero gives an empty list and true.
        /// </summary>
        public bool Parse(BitwiseBinaryReader _br)
        {
            _br.Align();
            int n = _br.ReadByte();

            Filters = new List<SWFFilter>();
            for (int i = 0; i < n; i++)
            {
                SWFFilter f = null;

                // The id is only peeked, because each filter's Parse reads it again through
                // SWFFilter.Parse into FilterID.
                int filterId = _br.PeekByte();
                switch (filterId)
                {
                    case 0x00: f = new SWFDropShadowFilter(); break;
                    case 0x01: f = new SWFBlurFilter(); break;
                    case 0x02: f = new SWFGlowFilter(); break;
                    case 0x03: f = new SWFBevelFilter(); break;
                    case 0x04: f = new SWFGradientGlowFilter(); break;
                    case 0x05: f = new SWFConvolutionFilter(); break;
                    case 0x06: f = new SWFColourMatrixFilter(); break;
                    case 0x07: f = new SWFGradientBevelFilter(); break;
                }

                if (f != null)
                {
                    f.Parse(_br);
                    Filters.Add(f);
                }
                else
                {
                    return false;
                }
            }
            return true;
        }
    }

    /// <summary>
    /// Base filter that reads the id byte SWFFilterList peeked at. Subclasses call it first and
    /// then read their own fields.
    /// </summary>
    public class SWFFilter
    {
        public byte FilterID;

        public SWFFilter() { }

        public virtual bool Parse(BitwiseBinaryReader _br)
        {
            _br.Align();
            FilterID = _br.ReadByte();

            return true;
        }
    }

    /// <summary>
    /// Drop shadow: an RGBA colour, four 32-bit fixed values and a 16-bit fixed strength. A final
    /// byte of bits holds three flags and a 5-bit pass count.
    /// </summary>
    public sealed class SWFDropShadowFilter : SWFFilter
    {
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

        public SWFDropShadowFilter() { }

        public override bool Parse(BitwiseBinaryReader _br)
        {
            base.Parse(_br);
            DropShadowColour = new SWFRGBA();
            DropShadowColour.Parse(_br);
            BlurX = _br.ReadFixed32();
            BlurY = _br.ReadFixed32();
            Angle = _br.ReadFixed32();
            Distance = _br.ReadFixed32();
            Strength = _br.ReadFixed16();
            InnerShadow = _br.ReadBooleanBit();
            Knockout = _br.ReadBooleanBit();
            CompositeSource = _br.ReadBooleanBit();
            Passes = _br.ReadUInt(5);
            return true;
        }
    }

    /// <summary>
    /// Blur: two 32-bit fixed radii, then a 5-bit pass count and 3 reserved bits that fill one
    /// byte.
    /// </summary>
    public sealed class SWFBlurFilter : SWFFilter
    {
        public float BlurX;
        public float BlurY;
        public uint Passes;

        public SWFBlurFilter() { }

        public override bool Parse(BitwiseBinaryReader _br)
        {
            base.Parse(_br);
            BlurX = _br.ReadFixed32();
            BlurY = _br.ReadFixed32();
            Passes = _br.ReadUInt(5);

            _br.ReadUInt(3); // Reserved

            return true;
        }
    }

    /// <summary>
    /// Glow: like the drop shadow but with no angle or distance. Its last byte is again three flags
    /// and a 5-bit pass count.
    /// </summary>
    public sealed class SWFGlowFilter : SWFFilter
    {
        public SWFRGBA GlowColour;
        public float BlurX;
        public float BlurY;
        public float Strength;
        public bool InnerGlow;
        public bool Knockout;
        public bool CompositeSource;
        public uint Passes;

        public SWFGlowFilter() { }

        public override bool Parse(BitwiseBinaryReader _br)
        {
            base.Parse(_br);
            GlowColour = new SWFRGBA();
            GlowColour.Parse(_br);
            BlurX = _br.ReadFixed32();
            BlurY = _br.ReadFixed32();
            Strength = _br.ReadFixed16();
            InnerGlow = _br.ReadBooleanBit();
            Knockout = _br.ReadBooleanBit();
            CompositeSource = _br.ReadBooleanBit();
            Passes = _br.ReadUInt(5);
            return true;
        }
    }

    /// <summary>
    /// Bevel: the shadow colour comes before the highlight colour, followed by the same fixed
    /// values as the drop shadow. The last byte holds four flags and a 4-bit pass count.
    /// </summary>
    public sealed class SWFBevelFilter : SWFFilter
    {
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

        public SWFBevelFilter() { }

        public override bool Parse(BitwiseBinaryReader _br)
        {
            base.Parse(_br);

            ShadowColour = new SWFRGBA();
            ShadowColour.Parse(_br);
            HighlightColour = new SWFRGBA();
            HighlightColour.Parse(_br);

            BlurX = _br.ReadFixed32();
            BlurY = _br.ReadFixed32();
            Angle = _br.ReadFixed32();
            Distance = _br.ReadFixed32();
            Strength = _br.ReadFixed16();
            InnerShadow = _br.ReadBooleanBit();
            Knockout = _br.ReadBooleanBit();
            CompositeSource = _br.ReadBooleanBit();
            OnTop = _br.ReadBooleanBit();
            Passes = _br.ReadUInt(4);
            return true;
        }
    }

    /// <summary>
    /// Gradient glow: a count byte n (0 to 255), n RGBA colours, then n ratio bytes, so colours and
    /// ratios pair up by index. The fixed values, four flags and a 4-bit pass count follow as in
    /// the bevel.
    /// </summary>
    public sealed class SWFGradientGlowFilter : SWFFilter
    {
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

        public SWFGradientGlowFilter() { }

        public override bool Parse(BitwiseBinaryReader _br)
        {
            base.Parse(_br);
            int n = _br.ReadByte();

            GradientColours = new List<SWFRGBA>();
            for (int i = 0; i < n; i++)
            {
                SWFRGBA grcol = new SWFRGBA();
                grcol.Parse(_br);
                GradientColours.Add(grcol);
            }
            GradientRatios = new byte[n];
            for (int i = 0; i < n; i++)
            {
                GradientRatios[i] = _br.ReadByte();
            }

            BlurX = _br.ReadFixed32();
            BlurY = _br.ReadFixed32();
            Angle = _br.ReadFixed32();
            Distance = _br.ReadFixed32();
            Strength = _br.ReadFixed16();
            InnerGlow = _br.ReadBooleanBit();
            Knockout = _br.ReadBooleanBit();
            CompositeSource = _br.ReadBooleanBit();
            OnTop = _br.ReadBooleanBit();
            Passes = _br.ReadUInt(4);

            return true;
        }
    }

    /// <summary>
    /// Convolution: two matrix size bytes, divisor and bias as floats, then MatrixX × MatrixY
    /// floats. For example, sizes 3 and 3 read 9 floats. A default colour and one byte of 6
    /// reserved bits plus the clamp and preserve-alpha flags end it.
    /// </summary>
    public sealed class SWFConvolutionFilter : SWFFilter
    {
        public byte MatrixX;
        public byte MatrixY;
        public float Divisor;
        public float Bias;
        public float[] Matrix;
        public SWFRGBA DefaultColour;
        public bool Clamp;
        public bool PreserveAlpha;

        public SWFConvolutionFilter() { }

        public override bool Parse(BitwiseBinaryReader _br)
        {
            base.Parse(_br);

            MatrixX = _br.ReadByte();
            MatrixY = _br.ReadByte();
            Divisor = _br.ReadSingle();
            Bias = _br.ReadSingle();

            // A zero in either dimension gives an empty matrix and no reads.
            Matrix = new float[MatrixX * MatrixY];
            for (int i = 0; i < (MatrixX * MatrixY); i++)
            {
                Matrix[i] = _br.ReadSingle();
            }

            DefaultColour = new SWFRGBA();
            DefaultColour.Parse(_br);
            _br.ReadUInt(6);
            Clamp = _br.ReadBooleanBit();
            PreserveAlpha = _br.ReadBooleanBit();

            return true;
        }
    }

    /// <summary>
    /// Colour matrix: always 20 floats, with no count in the stream.
    /// </summary>
    public sealed class SWFColourMatrixFilter : SWFFilter
    {
        public float[] Matrix;

        public SWFColourMatrixFilter() { }

        public override bool Parse(BitwiseBinaryReader _br)
        {
            base.Parse(_br);

            Matrix = new float[20];

            for (int i = 0; i < 20; i++)
            {
                Matrix[i] = _br.ReadSingle();
            }

            return true;
        }
    }

    /// <summary>
    /// Gradient bevel: same layout as the gradient glow, with the first flag stored as InnerShadow.
    /// </summary>
    public sealed class SWFGradientBevelFilter : SWFFilter
    {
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

        public SWFGradientBevelFilter() { }

        public override bool Parse(BitwiseBinaryReader _br)
        {
            base.Parse(_br);
            int n = _br.ReadByte();

            GradientColours = new List<SWFRGBA>();
            for (int i = 0; i < n; i++)
            {
                SWFRGBA grcol = new SWFRGBA();
                grcol.Parse(_br);
                GradientColours.Add(grcol);
            }
            GradientRatios = new byte[n];
            for (int i = 0; i < n; i++)
            {
                GradientRatios[i] = _br.ReadByte();
            }

            BlurX = _br.ReadFixed32();
            BlurY = _br.ReadFixed32();
            Angle = _br.ReadFixed32();
            Distance = _br.ReadFixed32();
            Strength = _br.ReadFixed16();
            InnerShadow = _br.ReadBooleanBit();
            Knockout = _br.ReadBooleanBit();
            CompositeSource = _br.ReadBooleanBit();
            OnTop = _br.ReadBooleanBit();
            Passes = _br.ReadUInt(4);

            return true;
        }
    }

    /// <summary>
    /// Kerning pair between two character codes, with a signed adjustment.
    /// </summary>
    public sealed class SWFKerningRecord
    {
        public ushort KerningCode1;
        public ushort KerningCode2;
        public short KerningAdjustment;

        public SWFKerningRecord() { }

        /// <summary>
        /// _widecodes picks 16-bit codes; otherwise each code is one byte widened to ushort. The
        /// signed 16-bit adjustment follows in both cases, so a record is 4 or 6 bytes.
        /// </summary>
        public bool Parse(BitwiseBinaryReader _br, bool _widecodes)
        {
            _br.Align();
            if (_widecodes)
            {
                KerningCode1 = _br.ReadUInt16();
                KerningCode2 = _br.ReadUInt16();
            }
            else
            {
                KerningCode1 = _br.ReadByte();
                KerningCode2 = _br.ReadByte();
            }
            KerningAdjustment = _br.ReadInt16();

            return true;
        }
    }

    /// <summary>
    /// Line style in one of two layouts, chosen by shape type.
    /// </summary>
    public sealed class SWFLineStyle
    {
        public ushort Width;
        public SWFColour Colour;

        public byte StartCapStyle;
        public byte JoinStyle;
        public bool HasFill;
        public bool NoHScale;
        public bool NoVScale;
        public bool PixelHinting;
        //Reserved
        public bool NoClose;
        public byte EndCapStyle;
        public ushort MiterLimitFactor;

        /// <summary>
        /// Set only when HasFill is read as true in the extended layout. The short layout clears it
        /// to null.
        /// </summary>
        public SWFFillStyle Fill;

        public SWFLineStyle() { }

        /// <summary>
        /// Shape types 2, 22 and 32 read a UInt16 width and a colour (RGB for 2 and 22, RGBA for
        /// 32) and reset the extended fields, with MiterLimitFactor 256. Any other type reads the
        /// width, then 16 bits of flags, an optional miter limit, and either an RGBA colour or a
        /// full fill style.
        /// </summary>
        public bool Parse(BitwiseBinaryReader _br, int _shapeType)
        {
            _br.Align();
            Width = _br.ReadUInt16();
            if ((_shapeType == 2) || (_shapeType == 22) || (_shapeType == 32))
            {
                if ((_shapeType == 2) || (_shapeType == 22))
                {
                    Colour = new SWFRGB();
                }
                else
                {
                    Colour = new SWFRGBA();
                }
                Colour.Parse(_br);
                // The short layout has no flags in the stream, so these are set to fixed values
                // each time.
                StartCapStyle = 0;
                JoinStyle = 0;
                HasFill = false;
                NoHScale = false;
                NoVScale = false;
                PixelHinting = false;
                NoClose = false;
                EndCapStyle = 0;
                MiterLimitFactor = 256;
                Fill = null;
            }
            else
            {
                // 2 + 2 + 1 + 1 + 1 + 1 + 5 reserved + 1 + 2 bits makes exactly 16 bits of flags.
                StartCapStyle = (byte)_br.ReadUInt(2);
                JoinStyle = (byte)_br.ReadUInt(2);
                HasFill = _br.ReadBooleanBit();
                NoHScale = _br.ReadBooleanBit();
                NoVScale = _br.ReadBooleanBit();
                PixelHinting = _br.ReadBooleanBit();
                _br.ReadUInt(5);
                NoClose = _br.ReadBooleanBit();
                EndCapStyle = (byte)_br.ReadUInt(2);

                // Only join style 2 carries a miter limit. Otherwise MiterLimitFactor keeps
                // whatever it held, which is 0 on a fresh instance.
                if (JoinStyle == 2)
                {
                    _br.Align();
                    MiterLimitFactor = _br.ReadUInt16();
                }

                // HasFill picks exactly one of two reads: a plain RGBA colour, or a fill style
                // parsed with the same shape type, which may pull in a gradient or bitmap.
                if (!HasFill)
                {
                    Colour = new SWFRGBA();
                    Colour.Parse(_br);
                }

                if (HasFill)
                {
                    Fill = new SWFFillStyle();
                    Fill.Parse(_br, _shapeType);
                }
            }

            return true;
        }
    }

    /// <summary>
    /// Line styles for a shape. Like SWFFillStyleArray, except that the 0xFF escape to a UInt16
    /// count applies to every shape type, including 2.
    /// </summary>
    public sealed class SWFLineStyleArray
    {
        public List<SWFLineStyle> LineStyles;

        public SWFLineStyleArray()
        {
            LineStyles = new List<SWFLineStyle>();
            return;
        }

        public bool Parse(BitwiseBinaryReader _br, int _shapeType)
        {
            _br.Align();
            uint linecount = _br.ReadByte();
            if (linecount == 0xFF) linecount = _br.ReadUInt16();
            if (linecount > 0)
            {
                LineStyles = new List<SWFLineStyle>();
                for (int i = 0; i < linecount; i++)
                {
                    SWFLineStyle l = new SWFLineStyle();
                    l.Parse(_br, _shapeType);
                    LineStyles.Add(l);
                }
            }
            return true;
        }
    }

    /// <summary>
    /// 2D transform kept as a 3×3 array that starts as identity, so parts absent from the stream
    /// keep their identity values.
    /// </summary>
    public sealed class SWFMatrix
    {
        public float[,] elements = new float[,] { { 1.0f, 0, 0 }, { 0, 1.0f, 0 }, { 0, 0, 1.0f } };

        public SWFMatrix() { }

        /// <summary>
        /// Reads an optional scale pair into [0,0] and [1,1], an optional rotate pair into [1,0]
        /// then [0,1], and a translate pair into [0,2] and [1,2] that is always present. Each group
        /// has its own 5-bit field width, so widths run 0 to 31. Example: with no scale or rotate
        /// and a width of 11, the matrix takes 1 + 1 + 5 + 22 = 29 bits, and the final Align moves
        /// on from there.
        /// </summary>
        public bool Parse(BitwiseBinaryReader _br)
        {
            _br.Align();
            if (_br.ReadBooleanBit())
            {
                // HasScale
                uint NScaleBits = _br.ReadUInt(5);
                elements[0, 0] = _br.ReadFixed32((int)NScaleBits);
                elements[1, 1] = _br.ReadFixed32((int)NScaleBits);
            }
            if (_br.ReadBooleanBit())
            {
                // HasRotate
                uint NRotateBits = _br.ReadUInt(5);
                // The first rotate value goes to row 1, column 0, and the second to row 0, column
                // 1.
                elements[1, 0] = _br.ReadFixed32((int)NRotateBits);
                elements[0, 1] = _br.ReadFixed32((int)NRotateBits);
            }
            uint NTranslateBits = _br.ReadUInt(5);
            // Translation is read as signed integers and stored as floats, unlike scale and
            // rotate, which use the fixed-point reader.
            elements[0, 2] = _br.ReadSInt((int)NTranslateBits);
            elements[1, 2] = _br.ReadSInt((int)NTranslateBits);

            // Aligning at the end lets callers that read bit fields next, such as
            // SWFGradient.Parse, start on a byte boundary.
            _br.Align();
            return true;
        }
    }

    /// <summary>
    /// Rectangle read as a 5-bit field width followed by four signed values of that width.
    /// </summary>
    public sealed class SWFRect
    {
        public int Xmin;
        public int Xmax;
        public int Ymin;
        public int Ymax;

        public SWFRect() { }

        /// <summary>
        /// Values are read in the order Xmin, Xmax, Ymin, Ymax. Example: a width of 15 takes 5 + 4
        /// × 15 = 65 bits, so from an aligned start the final Align skips to the end of the ninth
        /// byte.
        /// </summary>
        public bool Parse(BitwiseBinaryReader _br)
        {
            _br.Align();
            int nbits = (int)_br.ReadUInt(5);
            Xmin = _br.ReadSInt(nbits);
            Xmax = _br.ReadSInt(nbits);
            Ymin = _br.ReadSInt(nbits);
            Ymax = _br.ReadSInt(nbits);

            _br.Align();
            return true;
        }



        /// <summary>
        /// Example: Xmin -20 and Xmax 380 give 400. The result is negative if Xmax is below Xmin.
        /// </summary>
        public int Width()
        {
            return Xmax - Xmin;
        }
        
        public int Height()
        {
            return Ymax - Ymin;
        }
    }

    /// <summary>
    /// Shape record stream without style arrays, read until an end record.
    /// </summary>
    public class SWFShape
    {
        public List<SWFShapeRecord> ShapeRecords;

        public SWFShape() { }

        /// <summary>
        /// Reads the 4-bit fill and line index widths, then parses records one at a time and
        /// appends each one, end record included, to ShapeRecords. The widths are passed by ref, so
        /// a record's Parse can change them for the records after it. The loop stops only when an
        /// end record has been parsed.
        /// </summary>
        public virtual bool Parse(BitwiseBinaryReader _br, int _shapeType)
        {
            _br.Align();
            uint fillbits = _br.ReadUInt(4);
            uint linebits = _br.ReadUInt(4);

            ShapeRecords = new List<SWFShapeRecord>();

            bool endshape = false;

            while (!endshape)
            {
                SWFShapeRecord r;

                // Peek at the record type, then rewind so the record reads its own flags
                _br.PushState();
                // The bit pattern decides the record type. 1 then 1 is a straight edge, 1 then 0 a
                // curved edge, 0 followed by five zero bits an end record, and 0 with any nonzero
                // five bits a style change.
                if (_br.ReadBooleanBit())
                {
                    if (_br.ReadBooleanBit())
                    {
                        r = new SWFStraightEdgeRecord();
                    }
                    else
                    {
                        r = new SWFCurvedEdgeRecord();
                    }
                }
                else if (_br.ReadUInt(5) == 0)
                {
                    r = new SWFEndShapeRecord();
                }
                else
                {
                    r = new SWFStyleChangeRecord();
                }
                _br.PopState();

                // The record reads from the position where the peek started, including its own
                // type bits.
                r.Parse(_br, _shapeType, ref fillbits, ref linebits);
                ShapeRecords.Add(r);

                if (r is SWFEndShapeRecord)
                {
                    endshape = true;
                }
            }

            return true;
        }
    }

    /// <summary>
    /// Shape preceded by its fill style array and line style array, in the order they appear in the
    /// stream.
    /// </summary>
    public sealed class SWFShapeWithStyle : SWFShape
    {
        public SWFFillStyleArray FillStyles;
        public SWFLineStyleArray LineStyles;

        public SWFShapeWithStyle() { }

        public override bool Parse(BitwiseBinaryReader _br, int _shapeType)
        {
            FillStyles = new SWFFillStyleArray();
            FillStyles.Parse(_br, _shapeType);
            LineStyles = new SWFLineStyleArray();
            LineStyles.Parse(_br, _shapeType);
            return base.Parse(_br, _shapeType);
        }
    }

    /// <summary>
    /// Base shape record that reads the single type bit into IsEdgeRecord. Subclasses read the
    /// rest.
    /// </summary>
    public class SWFShapeRecord
    {
        public bool IsEdgeRecord;

        public SWFShapeRecord() { }

        public virtual bool Parse(BitwiseBinaryReader _br, int _shapeType, ref uint _fillbits, ref uint _linebits)
        {
            IsEdgeRecord = _br.ReadBooleanBit();

            return true;
        }
    }

    public sealed class SWFEndShapeRecord : SWFShapeRecord
    {
        public SWFEndShapeRecord() { }

        /// <summary>
        /// An end record is the 0 type bit plus five zero bits, six bits in all. The field widths
        /// are left unchanged.
        /// </summary>
        public override bool Parse(BitwiseBinaryReader _br, int _shapeType, ref uint _fillbits, ref uint _linebits)
        {
            bool bRet = base.Parse(_br, _shapeType, ref _fillbits, ref _linebits);
            // Read End Shape
            _br.ReadUInt(5);
            return bRet;
        }
    }
}
