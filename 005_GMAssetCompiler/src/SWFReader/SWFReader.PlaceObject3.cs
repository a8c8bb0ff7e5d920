using System;

namespace SWFReader
{
    /// <summary>
    /// Controls the position of a display list object in a Stage’s display list, which is formed by the collection of onscreen art. 
    /// This tag places a display object at a particular depth and can move, replace, or remove a display object already at a specified depth.
    /// </summary>
    public sealed class SWFPlaceObject3Tag : SWFPlaceObjectTag
    {
        /// <summary>
        /// Each Has* flag is read from the tag's flag bytes in Parse and decides whether the
        /// matching optional field follows in the stream.
        /// </summary>
        public bool HasClipActions = false;
        public bool HasClipDepth = false;
        public bool HasName = false;
        public bool HasRatio = false;
        public bool FlagMove = false;

        public bool FlagOpaqueBackground = false;

        public bool HasVisible = false;
        public bool HasImage = false;
        public bool HasClassName = false;
        public bool HasCacheAsBitmap = false;
        public bool HasBlendMode = false;
        public bool HasFilterList = false;

        public string ClassName; // name of class to be instantiated
        public ushort Ratio; // ratio value used in any uninterpolated shape animation
        public string Name; // name carried forward in any subsequent PlaceObject
        public ushort ClipDepth; // integer of topmost char in clipping to be applied to placed char

        public SWFFilterList SurfaceFilterList;
        public byte BlendMode;

        public byte BitmapCache;

        public SWFPlaceObject3Tag() { }

        public override bool Parse(BitwiseBinaryReader _br)
        {
            // Kept so that clip actions, which are not parsed, can be skipped by seeking past the
            // whole tag from where it began.
            long start_offset = _br.BaseStream.Position;

            bool bOK = ParseHeader(_br);

            // Flags

            HasClipActions = _br.ReadBooleanBit();
            HasClipDepth = _br.ReadBooleanBit();
            HasName = _br.ReadBooleanBit();
            HasRatio = _br.ReadBooleanBit();
            // The bit order here is the stored order; reordering these reads shifts every later
            // flag and field.
            HasColourTransform = _br.ReadBooleanBit();
            HasMatrix = _br.ReadBooleanBit();
            HasCharacter = _br.ReadBooleanBit();
            FlagMove = _br.ReadBooleanBit();

            // Reserved
            _br.ReadUInt(3);

            // The three reserved bits above and these five flags fill the second flag byte, so
            // Depth starts on a byte boundary.
            HasImage = _br.ReadBooleanBit();
            HasClassName = _br.ReadBooleanBit();
            HasCacheAsBitmap = _br.ReadBooleanBit();
            HasBlendMode = _br.ReadBooleanBit();
            HasFilterList = _br.ReadBooleanBit();

            Depth = _br.ReadUInt16(); // Depth of character

            // This tag is followed by data whose fields are optional, as indicated by the flag fields above

            if (HasClassName || ((HasImage && HasCharacter)))
            {
                ClassName = _br.ReadUTF8String(); // name of class to be instantiated (allows a single class to instantiated with different art)
            }

            if (HasCharacter)
            {
                CharacterId = _br.ReadUInt16();
            }

            if (HasMatrix)
            {
                Matrix = new SWFMatrix();
                Matrix.Parse(_br);
            }

            if (HasColourTransform)
            {
                ColourTransform = new SWFColourTransformWithAlpha();
                ColourTransform.Parse(_br);
            }

            if (HasRatio)
            {
                Ratio = _br.ReadUInt16();
            }

            if (HasName)
            {
                Name = _br.ReadUTF8String(); // name carried forward in any subsequent PlaceObject
            }

            if (HasClipDepth)
            {
                ClipDepth = _br.ReadUInt16();
            }

            if (HasFilterList)
            {
                SurfaceFilterList = new SWFFilterList();
                SurfaceFilterList.Parse(_br);
            }

            if (HasBlendMode)
            {
                BlendMode = _br.ReadByte();
            }

            if (HasCacheAsBitmap)
            {
                BitmapCache = _br.ReadByte();
            }

            if (HasClipActions)
            {
                // Seeks to the end of the tag: 2 header bytes plus Size, plus 4 more for the long
                // length form. For example, Size 20 with a short header lands 22 bytes past
                // start_offset.
                int len = 2 + (int)this.Size;
                if (LongTag)
                    len += 4;
                _br.BaseStream.Seek(start_offset + len, System.IO.SeekOrigin.Begin);
                // Drops any partly consumed bit buffer so the next tag starts reading on a byte
                // boundary.
                _br.Align();
            }

            return bOK;
        }


    }
}
