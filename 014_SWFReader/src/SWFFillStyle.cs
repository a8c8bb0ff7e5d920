/*
 * Reads shape fill styles. The parsing tag type selects 3-byte RGB or RGBA colours. A style's type
 * byte chooses between a solid colour, a gradient (a matrix followed by gradient records) and a
 * bitmap reference (a 16-bit id followed by a matrix). The fill style array reads a count and then
 * that many styles in order.
 */
using System;
using System.Collections.Generic;

namespace SWFReader {
    public class SWFFillStyle {
        public byte Type;
        public SWFRGB Colour;
        public SWFMatrix GradientMatrix;
        public SWFGradient GradientData;
        public ushort BitmapId;
        public SWFMatrix BitmapMatrix;

        public SWFFillStyle() {
        }

        public virtual bool Parse(BitwiseBinaryReader _br, int _shapeType) {
            _br.Align();
            this.Type = _br.ReadByte();
            // The tag type decides the colour size. DefineShape and DefineShape2 use 3-byte RGB,
            // and every other shape tag uses RGBA.
            if (this.Type == 0x00) {
                if (_shapeType == SWFTagTypes.Stag_DefineShape || _shapeType == SWFTagTypes.Stag_DefineShape2) {
                    this.Colour = new SWFRGB();
                } else {
                    this.Colour = new SWFRGBA();
                }
                this.Colour.Parse(_br);
            }
            // For gradient fills, the fill type is passed on so that type 0x13 can read its extra
            // focal point after the gradient records.
            if (this.Type == 0x10 || this.Type == 0x12 || this.Type == 0x13) {
                this.GradientMatrix = new SWFMatrix();
                this.GradientMatrix.Parse(_br);
                this.GradientData = new SWFGradient();
                this.GradientData.Parse(_br, _shapeType, this.Type);
            }
            // Bitmap fill types 0x40-0x43 carry a character id and a matrix. A type byte that
            // matches none of these branches consumes only that one byte.
            if (this.Type == 0x40 || this.Type == 0x41 || this.Type == 0x42 || this.Type == 0x43) {
                this.BitmapId = _br.ReadUInt16();
                this.BitmapMatrix = new SWFMatrix();
                this.BitmapMatrix.Parse(_br);
            }
            return true;
        }
    }

    public class SWFGradRecord {
        public byte Ratio;
        public SWFColour Colour;

        public SWFGradRecord() {
        }

        public bool Parse(BitwiseBinaryReader _br, int _shapeType) {
            _br.Align();
            this.Ratio = _br.ReadByte();
            // Gradient record colours follow the same rule as solid fills: RGB for DefineShape and
            // DefineShape2, and RGBA otherwise.
            if (_shapeType == SWFTagTypes.Stag_DefineShape || _shapeType == SWFTagTypes.Stag_DefineShape2) {
                this.Colour = new SWFRGB();
            } else {
                this.Colour = new SWFRGBA();
            }
            this.Colour.Parse(_br);
            return true;
        }
    }

    public class SWFGradient {
        public byte SpreadMode;
        public byte InterpolationMode;
        public byte NumGradients;
        public List<SWFGradRecord> GradientRecords;
        public ushort FocalPoint;

        public SWFGradient() {
        }

        public bool Parse(BitwiseBinaryReader _br, int _shapeType, int _fillType) {
            // No Align is done here because SWFMatrix.Parse, which runs just before this, finishes
            // aligned. Spread mode, interpolation mode and count fill exactly one byte.
            this.SpreadMode = (byte) _br.ReadUInt(2);
            this.InterpolationMode = (byte) _br.ReadUInt(2);
            // The count is 4 bits, so at most 15 gradient records are read.
            this.NumGradients = (byte) _br.ReadUInt(4);
            this.GradientRecords = new List<SWFGradRecord>();
            for (int i = 0; i < this.NumGradients; i++) {
                var g = new SWFGradRecord();
                g.Parse(_br, _shapeType);
                this.GradientRecords.Add(g);
            }
            if (_fillType == 0x13) {
                this.FocalPoint = _br.ReadUInt16();
            }
            return true;
        }
    }

    public class SWFFillStyleArray {
        public List<SWFFillStyle> FillStyles;

        public SWFFillStyleArray() {
            this.FillStyles = new List<SWFFillStyle>();
        }

        public bool Parse(BitwiseBinaryReader _br, int _shapeType) {
            _br.Align();
            uint Count = _br.ReadByte();
            // A first byte of 0xFF escapes to a 16-bit count for every tag except DefineShape. In
            // DefineShape, 0xFF simply means 255 styles.
            if (Count == 0xFF && _shapeType != SWFTagTypes.Stag_DefineShape) {
                Count = _br.ReadUInt16();
            }
            // When the count is zero, the list created by the constructor is kept, so FillStyles
            // is empty and never null.
            if (Count > 0) {
                this.FillStyles = new List<SWFFillStyle>();
                for (int i = 0; i < Count; i++) {
                    var f = new SWFFillStyle();
                    f.Parse(_br, _shapeType);
                    this.FillStyles.Add(f);
                }
            }
            return true;
        }
    }
}
