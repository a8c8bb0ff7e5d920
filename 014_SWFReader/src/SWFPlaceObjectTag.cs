/*
 * Reads PlaceObject2 and PlaceObject3 tags. Each notes the stream position, reads the common
 * header through ParseHeader, and reads one or two bytes of presence flags followed by a 16-bit
 * depth. It then reads each optional field whose flag is set, in a fixed order that differs from
 * the order of the flag bits. Clip action data is not decoded: when it is present, the reader
 * seeks to the end of the tag computed from the header's size. The header's result is what gets
 * returned.
 */
namespace SWFReader {
    public class SWFPlaceObject2Tag : SWFPlaceObjectTag {
        public bool HasClipActions;
        public bool HasClipDepth;
        public bool HasName;
        public bool HasRatio;
        public bool FlagMove;
        public ushort Ratio;
        public string Name;
        public ushort ClipDepth;

        public SWFPlaceObject2Tag() {
        }

        public override bool Parse(BitwiseBinaryReader _br) {
            // The position before the header is saved so that the end of the tag can be found
            // later if clip actions need to be skipped.
            int pos = (int) _br.BaseStream.Position;
            bool ok = this.ParseHeader(_br);
            // The eight flags are read from the most significant bit down, so together with the
            // depth they follow directly after the header.
            this.HasClipActions = _br.ReadBooleanBit();
            this.HasClipDepth = _br.ReadBooleanBit();
            this.HasName = _br.ReadBooleanBit();
            this.HasRatio = _br.ReadBooleanBit();
            this.HasColourTransform = _br.ReadBooleanBit();
            this.HasMatrix = _br.ReadBooleanBit();
            this.HasCharacter = _br.ReadBooleanBit();
            this.FlagMove = _br.ReadBooleanBit();

            this.Depth = _br.ReadUInt16();

            if (this.HasCharacter) {
                this.CharacterId = _br.ReadUInt16();
            }
            if (this.HasMatrix) {
                this.Matrix = new SWFMatrix();
                this.Matrix.Parse(_br);
            }
            // Place tags always use the colour transform with alpha. This reads alpha terms that
            // the plain transform would not.
            if (this.HasColourTransform) {
                this.ColourTransform = new SWFColourTransformWithAlpha();
                this.ColourTransform.Parse(_br);
            }
            if (this.HasRatio) {
                this.Ratio = _br.ReadUInt16();
            }
            if (this.HasName) {
                this.Name = _br.ReadUTF8String();
            }
            if (this.HasClipDepth) {
                this.ClipDepth = _br.ReadUInt16();
            }
            if (this.HasClipActions) {
                // The end of the tag is the start position plus 2 header bytes plus the body size,
                // with 4 more bytes when a 32-bit length follows. For example, a start of 100 and
                // a Size of 30 give 132 for a short tag and 136 for a long one.
                int len = pos + 2 + (int) this.Size;
                if (this.LongTag) {
                    len += 4;
                }
                _br.BaseStream.Seek(len, System.IO.SeekOrigin.Begin);
                // The seek moves the byte stream, so Align drops any partial bit state the reader
                // still holds from before it.
                _br.Align();
            }
            return ok;
        }
    }

    public class SWFPlaceObject3Tag : SWFPlaceObjectTag {
        public bool HasClipActions;
        public bool HasClipDepth;
        public bool HasName;
        public bool HasRatio;
        public bool FlagMove;
        public bool FlagOpaqueBackground;
        public bool HasVisible;
        public bool HasImage;
        public bool HasClassName;
        public bool HasCacheAsBitmap;
        public bool HasBlendMode;
        public bool HasFilterList;
        public string ClassName;
        public ushort Ratio;
        public string Name;
        public ushort ClipDepth;
        public SWFFilterList SurfaceFilterList;
        public byte BlendMode;
        public byte BitmapCache;
        public byte Visible;
        public uint BackgroundColour;

        public SWFPlaceObject3Tag() {
        }

        public override bool Parse(BitwiseBinaryReader _br) {
            int pos = (int) _br.BaseStream.Position;
            bool ok = this.ParseHeader(_br);
            this.HasClipActions = _br.ReadBooleanBit();
            this.HasClipDepth = _br.ReadBooleanBit();
            this.HasName = _br.ReadBooleanBit();
            this.HasRatio = _br.ReadBooleanBit();
            this.HasColourTransform = _br.ReadBooleanBit();
            this.HasMatrix = _br.ReadBooleanBit();
            this.HasCharacter = _br.ReadBooleanBit();
            this.FlagMove = _br.ReadBooleanBit();

            // One reserved bit skipped so the seven flags after it line up.
            uint reservedBit = _br.ReadUInt(1);
            // This is the second flag byte: the reserved bit, opaque background, visible, image,
            // class name, cache as bitmap, blend mode, and filter list.
            this.FlagOpaqueBackground = _br.ReadBooleanBit();
            this.HasVisible = _br.ReadBooleanBit();

            this.HasImage = _br.ReadBooleanBit();
            this.HasClassName = _br.ReadBooleanBit();
            this.HasCacheAsBitmap = _br.ReadBooleanBit();
            this.HasBlendMode = _br.ReadBooleanBit();
            this.HasFilterList = _br.ReadBooleanBit();

            this.Depth = _br.ReadUInt16();

            // A class name is read when its own flag is set, and also when both the image and
            // character flags are set. It comes before the character id.
            if (this.HasClassName || (this.HasImage && this.HasCharacter)) {
                this.ClassName = _br.ReadUTF8String();
            }
            if (this.HasCharacter) {
                this.CharacterId = _br.ReadUInt16();
            }
            if (this.HasMatrix) {
                this.Matrix = new SWFMatrix();
                this.Matrix.Parse(_br);
            }
            if (this.HasColourTransform) {
                this.ColourTransform = new SWFColourTransformWithAlpha();
                this.ColourTransform.Parse(_br);
            }
            if (this.HasRatio) {
                this.Ratio = _br.ReadUInt16();
            }
            if (this.HasName) {
                this.Name = _br.ReadUTF8String();
            }
            if (this.HasClipDepth) {
                this.ClipDepth = _br.ReadUInt16();
            }
            // The fields from here on come after clip depth, in the reverse order of their flag
            // bits: filters, blend mode, cache, visible, then background.
            if (this.HasFilterList) {
                this.SurfaceFilterList = new SWFFilterList();
                this.SurfaceFilterList.Parse(_br);
            }
            if (this.HasBlendMode) {
                this.BlendMode = _br.ReadByte();
            }
            if (this.HasCacheAsBitmap) {
                this.BitmapCache = _br.ReadByte();
            }
            if (this.HasVisible) {
                this.Visible = _br.ReadByte();
            }
            if (this.FlagOpaqueBackground) {
                // The background colour is kept as one raw 32-bit value rather than split into
                // channels.
                this.BackgroundColour = _br.ReadUInt(32);
            }
            if (this.HasClipActions) {
                // This is the same end-of-tag computation as in PlaceObject2. When there are no
                // clip actions, the reader simply stays just after the last optional field.
                int len = pos + 2 + (int) this.Size;
                if (this.LongTag) {
                    len += 4;
                }
                _br.BaseStream.Seek(len, System.IO.SeekOrigin.Begin);
                _br.Align();
            }

            return ok;
        }
    }
}
