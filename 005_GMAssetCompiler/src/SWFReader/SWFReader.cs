/*
 * Parses SWF files into a header and a flat list of tag objects. ReadSWF opens the file and, when
 * the first byte is 'C', inflates everything after the 8-byte prefix with zlib and builds an
 * in-memory stream of the prefix plus the inflated body; SWFHeader then reads the header and
 * ParseTags walks the tag records. BitwiseBinaryReader supplies bit fields read most significant
 * bit first on top of BinaryReader's little-endian byte reads, and each tag's Parse begins with
 * SWFBaseTag.Parse, which aligns and reads the tag code and length. ParseTags picks a tag class by
 * code, lets it parse, then seeks to the end given by the declared length, so a tag that reads too
 * little or too much does not shift the next one; DefineSprite reuses ParseTags for its nested
 * tags.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using Ionic.Zlib;

namespace SWFReader
{


    /// <summary>
    /// Snapshot of a reader's bit position, saved by PushState and restored by PopState.
    /// </summary>
    public sealed class BitwiseBinaryReaderState
    {
        /// <summary>
        /// Copy of the byte that bits are currently being taken from.
        /// </summary>
        public byte buff;
        /// <summary>
        /// Number of bits of buff already consumed; 0 means the next bit read fetches a fresh byte.
        /// </summary>
        public int currbit;
        /// <summary>
        /// Absolute stream position at the time of the snapshot, restored by seeking from the
        /// beginning.
        /// </summary>
        public long pos;

        public BitwiseBinaryReaderState( ) { }
    }

   

    /// <summary>
    /// BinaryReader that can also read bit fields of 0 to 32 bits, most significant bit first; the
    /// inherited byte-level reads go straight to the stream and never look at or change the bit
    /// buffer.
    /// </summary>
    public sealed class BitwiseBinaryReader : BinaryReader
    {
        // bit buffer
        private byte buff;
        // current bit in the buffer
        private int currbit;

        /// <summary>
        /// Saved states for PushState and PopState; the most recently pushed state is restored
        /// first.
        /// </summary>
        private Stack<BitwiseBinaryReaderState> statestack;

        /// <summary>
        /// Creates an instance of the SWFReader.BitwiseBinaryReader class
        /// containing the specified data.
        /// </summary>
        /// <param name="_stream">
        /// Specifies the Stream to use as the backing store for the new
        /// BitwiseBinaryReader instance.
        /// </param>
        public BitwiseBinaryReader( Stream _stream )
            : base( _stream )
        {
            statestack = new Stack<BitwiseBinaryReaderState>( );
        }

        /// <summary>
        /// Discards any buffered bits, advancing the stream to the next byte boundary.
        /// </summary>
        public void Align() { currbit = 0; }

        /// <summary>
        /// Reads a signed integer value from the stream, using the specified
        /// number of bits.
        /// </summary>
        /// <param name="_numbits">Specifies the number of bits to read.</param>
        /// <returns>
        /// The signed integer represented by _numbits bits at the current location in the stream.
        /// </returns>
        public int ReadSInt( int _numbits ) { return ( (int)ReadUInt( _numbits ) << ( 32 - _numbits ) ) >> ( 32 - _numbits ); }

        /// <summary>
        /// Reads an unsigned integer value from the stream, using the specified
        /// number of bits.
        /// </summary>
        /// <param name="_numbits">Specifies the number of bits to read.</param>
        /// <returns>
        /// The unsigned integer represented by _numbits bits at the current location in the stream.
        /// </returns>

        // NOTE: bit reading is specifically not endian-aware, it's written
        // to work in a big-endian mode regardless of the underlying platform.

        public uint ReadUInt( int _numbits )
        {
            // Counts how many of the requested bits have been gathered so far.
            int maskidx = 0;
            uint result = 0;

            while( maskidx < _numbits )
            {
                // A zero bit offset means the previous byte is used up or Align was called, so a
                // new byte is loaded. Because byte-level reads in between do not reset currbit,
                // callers must Align before starting a new bit-packed structure or stale bits from
                // buff would be reused.
                if( currbit == 0 )
                    buff = ReadByte( );

                // Bits still needed to complete the field.
                int bitstosample = _numbits - maskidx;

                // Bits of buff not yet consumed, counted from its low end.
                int bitsavail = 8 - currbit;

                // Takes as many bits as both the byte and the request allow.
                int maxsamples = Math.Min( bitsavail, bitstosample );

                // Shifting right drops the bits below the wanted ones but keeps already consumed
                // bits above them; those appear only on the first pass, end up above bit _numbits,
                // and are cleared by the mask below. Example: currbit 3 and a 2-bit read give
                // bitsavail 5 and sample = buff >> 3, whose low 2 bits are the new ones.
                uint sample = (uint)buff >> ( bitsavail - maxsamples );
                maskidx += maxsamples;
                currbit += maxsamples;

                // Wrapping to 0 marks the byte as exhausted so the next pass or call loads
                // another.
                if( currbit == 8 )
                    currbit = 0;

                // Places the new bits just below those already gathered, filling the result from
                // its top requested bit downward, so a field split across bytes comes out
                // big-endian.
                result |= sample << ( _numbits - maskidx );
            }

            // mask off bits above the requested width
            if( _numbits < 32 )
            {
                // An arithmetic shift of int.MinValue sets the top 32 - _numbits bits and the
                // inversion leaves exactly the low _numbits bits. Example: _numbits 2 shifts by 29
                // giving 0xFFFFFFFC, inverted to 0x3. With _numbits 0 the mask is 0 and the result
                // is 0.
                int mask = int.MinValue >> ( (32 - 1) - _numbits );
                mask = ~mask;
                result &= (uint)mask;
            }

            return result;
        }

        /// <summary>
        /// Reads a 32-bit 16.16 fixed point value from the stream.
        /// </summary>
        /// <returns>
        /// The 32-bit fixed point value from the current location in the stream.
        /// </returns>
        public float ReadFixed32( )
        {
            // Aligns so the 32-bit value starts at a byte boundary; BinaryReader then reads it
            // little-endian and it is treated as unsigned.
            Align( );

            uint tmp = ReadUInt32( );

            // NOTE: explicit float to force float division
            float fixed1616 = (float)( 0x10000 & 0xFFFFFFFF );

            // Divides by 65536, so the high 16 bits are the integer part; for example a raw
            // 0x00018000 gives 1.5.
            return ( (float)tmp ) / fixed1616;
        }

        /// <summary>
        /// Reads a signed 16.16 fixed point value of the given bit width from the stream.
        /// </summary>
        /// <returns>
        /// The signed fixed point value from the current location in the stream.
        /// </returns>
        public float ReadFixed32( int _numbits )
        {
            // Reads a sign-extended bit field without aligning, so it continues from the current
            // bit position; its low 16 bits are the fraction.
            int tmp = ReadSInt( _numbits );

            // NOTE: explicit float to force float division,
            // and ( x << 16 ) == 65536
            float fixed1616 = (float)( 0x10000 & 0xFFFFFFFF );

            // Example: a raw field of 0x8000 gives 0.5, and a field with its top bit set gives a
            // negative result because ReadSInt sign-extends it.
            return ( (float)tmp ) / fixed1616;
        }

        /// <summary>
        /// Reads a 16-bit signed 8.8 fixed point value from the stream.
        /// </summary>
        /// <returns>
        /// The 16-bit fixed point value from the current location in the stream.
        /// </returns>
        public float ReadFixed16( )
        {
            // Aligns, then reads a little-endian signed 16-bit value.
            Align( );

            short tmp = ReadInt16( );

            // NOTE: explicit float to force float division,
            // and ( x << 8 ) == 256.
            float fixed88 = (float)( 0x100 & 0xFFFF );

            // Divides by 256, so the high byte is the integer part; for example 0x1800 gives 24.0.
            return ( (float)tmp ) / fixed88;
        }

        /// <summary>
        /// Reads a 1-bit boolean value from the stream.
        /// </summary>
        /// <returns>
        /// The 1-bit boolean value from the stream.
        /// </returns>
        public bool ReadBooleanBit( )
        {
            // True only when the single bit read is 1.
            return ( ReadUInt( 1 ) == 1 ? true : false );
        }

        /// <summary>
        /// Reads a null-terminated string from the stream.
        /// </summary>
        /// <returns>
        /// The string value from the current location in the stream.
        /// </returns>
        public string ReadUTF8String( )
        {
            StringBuilder sb = new StringBuilder( );

            // Characters are decoded with BinaryReader's encoding, UTF-8 for the constructor used
            // here, until a zero character; the terminator is consumed but not appended.
            for( char ch = ReadChar( ); ch != 0; ch = ReadChar( ) )
                sb.Append( ch );

            return sb.ToString( );
        }

        /// <summary>
        /// Returns the next available byte without actually reading from the stream.
        /// </summary>
        /// <returns>
        /// An integer representing the next byte available in the stream.
        /// </returns>
        public byte PeekByte( )
        {
            // Reads the byte and seeks back one, so the stream must be seekable; the bit buffer is
            // neither consulted nor changed.
            byte b = ReadByte( );

            BaseStream.Seek( -1, SeekOrigin.Current );

            return b;
        }

        /// <summary>
        /// Same seek-back peek for a little-endian 16-bit value; ParseTags uses it to learn a tag
        /// code before the tag reads its own header.
        /// </summary>
        public UInt16 PeekUInt16()
        {
            UInt16 ret = ReadUInt16();
            BaseStream.Seek(-2, SeekOrigin.Current);

            return ret;
        }

        /// <summary>
        /// Peeks a bit field by saving the bit state and position, reading, and restoring them, so
        /// the reader ends exactly where it started.
        /// </summary>
        public uint PeekUInt( int _numbits )
        {
            PushState();

            uint ret = ReadUInt(_numbits);

            PopState();

            return ret;
        }


        /// <summary>
        /// Saves buff, currbit and the stream position; each call needs a matching PopState or the
        /// stack keeps growing.
        /// </summary>
        public void PushState()
        {
            BitwiseBinaryReaderState s = new BitwiseBinaryReaderState();

            s.buff = this.buff;
            s.currbit = this.currbit;
            s.pos = BaseStream.Position;

            statestack.Push(s);
        }

        public void PopState()
        {
            // Popping an empty stack does nothing and leaves the reader where it is.
            if (statestack.Count > 0)
            {
                BitwiseBinaryReaderState s = statestack.Pop();

                this.buff = s.buff;
                this.currbit = s.currbit;

                // Restores the saved absolute position so bytes read since PushState are read
                // again.
                BaseStream.Seek(s.pos, SeekOrigin.Begin);
            }
        }
    }

    /// <summary>
    /// Holds the result of reading one SWF file: the parsed header and the top-level tags in file
    /// order.
    /// </summary>
    public sealed class SWFFileParser
    {
        /// <summary>
        /// Only used while ReadSWF runs and cleared at its end.
        /// </summary>
        private BitwiseBinaryReader reader;

        public SWFHeader header = null;
        /// <summary>
        /// ReadSWF appends to this list without clearing it, so reading a second file adds its tags
        /// after the first file's.
        /// </summary>
        public List<SWFBaseTag> tagList = new List<SWFBaseTag>();

        public SWFFileParser()
        {
        }

        public void ReadSWF(string _filename)
        {
            FileStream sfile = File.OpenRead( _filename );

            reader = new BitwiseBinaryReader( sfile );

            // file is compressed
            if (reader.PeekChar() == 'C')
            {
                // setup the reader to start reading from after the header
                reader.BaseStream.Position = 4;

                // Bytes 4 to 7 hold the declared uncompressed file size, little-endian.
                uint uncompressedsize = reader.ReadUInt32( );
                reader.BaseStream.Position = 8;

                // Everything after the 8-byte prefix is zlib data; the read is capped at the
                // smaller of the declared size and the bytes left in the file.
                long compressedlength = Math.Min( (long)uncompressedsize, reader.BaseStream.Length - 8 );

                byte[] filecrap = reader.ReadBytes((int)compressedlength);
                // Inflates the whole zlib stream in memory in one call.
                byte[] unzip = ZlibStream.UncompressBuffer( filecrap );
                
                // Rebuilds a buffer holding the original 8-byte prefix followed by the inflated
                // body, so the header parser sees the same layout as an uncompressed file, with
                // the signature still starting with 'C'.
                byte[] dataout = new byte[8 + unzip.Length];

                reader.BaseStream.Position = 0;
                reader.ReadBytes(8).CopyTo(dataout, 0 );
                unzip.CopyTo(dataout, 8 );

                MemoryStream msave = new MemoryStream( dataout );
                // Replaces the reader; from here on all parsing reads the in-memory copy.
                reader = new BitwiseBinaryReader(msave);
            }

            header = new SWFHeader();
            // Reads from offset 0 and leaves the stream at the first tag record.
            header.Parse(reader);

            // read the tags
            ParseTags( reader, tagList );

            // The reader is only needed for the duration of this call.
            reader = null;
        }

        /// <summary>
        /// Reads tag records into _taglist until an End tag has been added or the stream ends, and
        /// always returns true. Serves both the top level and, through DefineSprite, nested tag
        /// lists that share the same reader.
        /// </summary>
        public static bool ParseTags( BitwiseBinaryReader _br, List<SWFBaseTag> _taglist )
        {
            bool endfound = false;

            while( !endfound )
            {
                // Running out of data ends the list even without an End tag.
                if( _br.BaseStream.Position >= _br.BaseStream.Length )
                    break;

                // peek the tag ID
                int tagpos = (int)_br.BaseStream.Position;
                // The tag header is a little-endian 16-bit value whose top 10 bits are the tag
                // code; peeking leaves the header for the tag's own Parse. Example: 0x0243 gives
                // code 9 with a short length of 3.
                int tagtype = _br.PeekUInt16( ) >> 6;

                SWFBaseTag tag = null;

                // Codes without a case become SWFUnknownTag; whatever that class reads, the seek
                // at the end of the loop moves on to the next tag.
                switch( tagtype )
                {
                    case 6:     // DefineBits
                        tag = new SWFDefineBitsTag();
                        break;

                    case 35:    // DefineBitsJPEG3
                        tag = new SWFDefineBitsJPEG3Tag();
                        break;

                    case 20:    // DefineBitsLossless
                        tag = new SWFDefineBitsLosslessTag();
                        break;

                    case 36:    // DefineBitsLossless2
                        tag = new SWFDefineBitsLossless2Tag();
                        break;

                    case 37:    // DefineEditText
                        tag = new SWFDefineEditTextTag();
                        break;

                    case 48:    // DefineFont2
                        tag = new SWFDefineFont2Tag();
                        break;

                    case 75:    // DefineFont3
                        tag = new SWFDefineFont3Tag();
                        break;

                    case 10:    // DefineFont
                        tag = new SWFDefineFontTag();
                        break;

                    case 2:     // DefineShape
                        tag = new SWFDefineShapeTag();
                        break;

                    case 83:    // DefineShape4
                        tag = new SWFDefineShape4Tag();
                        break;

                    case 39:    // DefineSprite
                        tag = new SWFDefineSpriteTag();
                        break;

					case 11:    // DefineText
                        tag = new SWFDefineTextTag();
                        break;

					case 12:    // DoAction
                        tag = new SWFDoActionTag();
                        break;

                    case 0:     // End
                        tag = new SWFEndTag();
                        break;

                    case 69:    // FileAttributes
                        tag = new SWFFileAttributesTag();
                        break;

                    case 43:    // FrameLabel
                        tag = new SWFFrameLabelTag();
                        break;

					case 8:     // JPEGTables
                        tag = new SWFJPEGTablesTag();
                        break;
                    
					case 4:     // PlaceObject
                        tag = new SWFPlaceObjectTag();
                        break;

                    case 26:    // PlaceObject2
                        tag = new SWFPlaceObject2Tag();
                        break;

                    case 70:    // PlaceObject3
                        tag = new SWFPlaceObject3Tag();
                        break;

					case 5:     // RemoveObject
                        tag = new SWFRemoveObjectTag();
                        break;

					case 28:    // RemoveObject2
                        tag = new SWFRemoveObject2Tag();
                        break;

                    case 9:     // SetBackgroundColor
                        tag = new SWFSetBackgroundColourTag();
                        break;

                    case 1:     // ShowFrame
                        tag = new SWFShowFrameTag();
                        break;

                    case 21:    // DefineBitsJPEG2
                        tag = new SWFDefineBitsJPEG2Tag();
                        break;

                    case 22:    // DefineShape2
                        tag = new SWFDefineShape2Tag();
                        break;

                    case 32:    // DefineShape3
                        tag = new SWFDefineShape3Tag();
                        break;

					case 33:    // DefineText2
                        tag = new SWFDefineText2Tag();
                        break;

					default:
	                    tag = new SWFUnknownTag();
	                    break;
                }

                // Each tag reads its own header and body from the tag start.
                tag.Parse( _br );
                _taglist.Add( tag );

                // The End tag is added to the list before the loop stops.
                if( tag is SWFEndTag )
                    endfound = true;


                // The next tag starts after the 2-byte header and the declared body, plus 4 when
                // the length was stored as a separate 32-bit field. Example: a long tag at 100
                // with Size 500 gives 100 + 2 + 500 + 4 = 606.
                int nextpos = tagpos + 2 + (int)tag.Size;

                if( tag.LongTag )
                    nextpos += 4;

                // Seeking to the computed end resynchronises after tags that read less or more
                // than their declared body, such as tags whose trailing fields are not read.
                _br.BaseStream.Position = nextpos;
            }

            return true;
        }

    }


    /// <summary>
    /// Fixed fields at the start of an SWF file, read in order by Parse.
    /// </summary>
    public sealed class SWFHeader
    {
        public static int MAX_VERSION = 20;

        // 'SWF', signature
        public string Signature;
        
        // Version of the SWF specification this file implements.
        public byte Version;
        
        // Uncompressed filesize
        public uint FileLength;
        
        // Size of flash movie, SWFRECT structure
        public SWFRect FrameSize;
        
        // frame/sec framerate
        public float FrameRate;
        
        // Total frames contained in the file
        public ushort FrameCount;

        public SWFHeader( ) { }

        /// <summary>
        /// Expects the stream at offset 0 and leaves it at the first tag record; always returns
        /// true.
        /// </summary>
        public bool Parse( BitwiseBinaryReader _br )
        {
            StringBuilder sb = new StringBuilder();
            // The signature is ASCII, so each ReadChar takes one byte under UTF-8.
            sb.Append( _br.ReadChar( ) );
            sb.Append( _br.ReadChar( ) );
            sb.Append( _br.ReadChar( ) );

            // 'FWS' in plain or 'CWS' in decompressed
            Signature = sb.ToString();

            // single byte version number
            Version = _br.ReadByte( );

            // uncompressed size of the file, in bytes
            FileLength = _br.ReadUInt32( );

            // bit size of member fields
            FrameSize = new SWFRect();
            // FrameSize is a bit-packed rectangle whose width varies, so the following fields can
            // only be located after it has been read.
            FrameSize.Parse(_br);

            // Moves past the rectangle's last partial byte so the frame rate and count are read
            // from a byte boundary.
            _br.Align( );

            // Frames per second and total frame count
            FrameRate = _br.ReadFixed16( );
            FrameCount = _br.ReadUInt16( );

            return true;
        }
    }

    // SWF DefineBitsTag with JPEGEncoding version 1 
    public class SWFDefineBitsTag : SWFBaseTag
    {
        public ushort CharacterID;
        /// <summary>
        /// Body bytes after the 2-byte character id; DefineBitsJPEG2 tags reuse this layout.
        /// </summary>
        public byte[] JPEGData;


        public SWFDefineBitsTag() { }
        
        public override bool Parse(BitwiseBinaryReader _br)
        {
            bool ret = base.Parse(_br);

            CharacterID = _br.ReadUInt16();
            // Reads everything after the 2-byte id up to the declared body length.
            JPEGData = _br.ReadBytes((int)Size - 2);

            return ret;
        }

    }


    // SWF Tag, 
    public class SWFBaseTag
    {
        /// <summary>
        /// Tag code from the header's top 10 bits; -1 until Parse runs.
        /// </summary>
        public int Type;
        /// <summary>
        /// Body length in bytes, not counting the 2-byte header or the 4-byte long length field.
        /// </summary>
        public uint Size;
        /// <summary>
        /// True when the length came from the separate 32-bit field; ParseTags needs this to find
        /// the next tag.
        /// </summary>
        public bool LongTag;

        public SWFBaseTag()
        {
            Type = -1;
        }

        public virtual bool Parse( BitwiseBinaryReader _br )
        {
            // Aligns so leftover bits from an earlier bit-packed read cannot shift the header.
            _br.Align( );

            ushort tagheader = _br.ReadUInt16( );

            Type = ( tagheader >> 6 );

            // A short length of 0x3F is an escape meaning the real length follows as a 32-bit
            // value. Example: header 0x053F gives code 20 with a long length, while 0x0040 gives
            // code 1 with length 0.
            if( ( tagheader & 0x3F ) == 0x3F )
            {
                Size = _br.ReadUInt32( );
                LongTag = true;
            }
            else
            {
                Size = ( uint )( tagheader & 0x3F );
                LongTag = false;
            }

            return true;
        }

    }

    /// <summary>
    /// Shares the id-plus-data layout of DefineBits, so it adds nothing of its own.
    /// </summary>
    public sealed class SWFDefineBitsJPEG2Tag : SWFDefineBitsTag
    {
        public SWFDefineBitsJPEG2Tag() { }

    }


    /// <summary>
    /// Image tag whose body is a character id, a 32-bit image length, the image bytes and then
    /// alpha bytes.
    /// </summary>
    public sealed class SWFDefineBitsJPEG3Tag : SWFBaseTag
    {
        public ushort CharacterID;
        public byte[] ImageData;
        public byte[] BitmapAlphaData;


        public SWFDefineBitsJPEG3Tag() { }

        public override bool Parse( BitwiseBinaryReader _br )
        {
            bool ret = base.Parse(_br);

            this.CharacterID = _br.ReadUInt16();

            // Length of the image data that follows.
            int datalen = (int)_br.ReadUInt32();
            this.ImageData = _br.ReadBytes(datalen);
            // Alpha data is what remains of the body after the 2-byte id, the 4-byte length and
            // the image; Size 1000 with datalen 700 leaves 294 bytes.
            this.BitmapAlphaData = _br.ReadBytes((int)this.Size - datalen - 6);

            return ret;
        }
    }


    // SWF DefineBitsLosslessTag
    public class SWFDefineBitsLosslessTag : SWFBaseTag
    {
        public ushort CharacterID;
        /// <summary>
        /// 3 selects the palette layout, 4 and 5 the direct-colour layouts; any other value leaves
        /// all pixel arrays null.
        /// </summary>
        public byte BitmapFormat;
        public ushort BitmapWidth;
        public ushort BitmapHeight;
        /// <summary>
        /// Palette entries, SWFRGB or SWFRGBA depending on the tag class; set for format 3 only.
        /// </summary>
        public SWFColour[] ColourTable;
        /// <summary>
        /// Palette indices, one per pixel, row-major with row padding removed; format 3 only.
        /// </summary>
        public byte[] ColourPixelData;
        /// <summary>
        /// Direct-colour pixels, row-major and unpadded; formats 4 and 5 only.
        /// </summary>
        public SWFColour[] BitmapPixelData;
        public SWFDefineBitsLosslessTag() 
        {
            ColourTable = null;
            ColourPixelData = null;
            BitmapPixelData = null;
        }

        public override bool Parse(BitwiseBinaryReader _br)
        {
            bool ret = base.Parse(_br);

            // Body offsets are measured from this point, just after the tag header, to work out
            // how much compressed data remains.
            int headerstart = (int)_br.BaseStream.Position;

            CharacterID = _br.ReadUInt16();
            BitmapFormat = _br.ReadByte();
            BitmapWidth = _br.ReadUInt16();
            BitmapHeight = _br.ReadUInt16();

            if (BitmapFormat == 3)  // palette
            {
                // Stored as count minus one, so 0 means one entry and 255 means 256.
                int numentries = _br.ReadByte() + 1;
                int datastart = (int)_br.BaseStream.Position;

                // The fixed fields used 8 bytes (id 2, format 1, width 2, height 2, count 1), and
                // the rest of the body is zlib data.
                int datasize = (int)this.Size - (datastart - headerstart);
                byte[] rawdata = ZlibStream.UncompressBuffer(_br.ReadBytes(datasize));

                int colourfactor = 3; // +1 for alpha channel for defineBitsLossless2
                // Lossless2 palettes take 4 bytes per entry, passed to SWFRGBA in stored order.
                if (this is SWFDefineBitsLossless2Tag)
                {
                    colourfactor = 4;

                    // Checks the inflated buffer holds the whole palette before indexing it; with
                    // zero width or height only the palette size is required.
                    CheckBitmapData(rawdata, numentries * 4, 0, 0);
                    ColourTable = new SWFRGBA[numentries];
                    for (int i = 0; i < numentries; i++)
                        ColourTable[i] = new SWFRGBA(rawdata[i * 4], rawdata[i * 4 + 1], rawdata[i * 4 + 2], rawdata[i * 4 + 3]);
                }
                else
                {
                    CheckBitmapData(rawdata, numentries * 3, 0, 0);
                    ColourTable = new SWFRGB[numentries];
                    for (int i = 0; i < numentries; i++)
                        ColourTable[i] = new SWFRGB(rawdata[i * 3], rawdata[i * 3 + 1], rawdata[i * 3 + 2]);
                }

                // Index rows are padded to a multiple of 4 bytes; width 5 gives 8 bytes per row.
                int rounded = (BitmapWidth + 3) & ~3;
                // Requires the palette plus every padded row except the last, which needs only its
                // width. Example: 4 RGB entries, width 5, height 3 need 12 + 8 * 2 + 5 = 33 bytes.
                CheckBitmapData(rawdata, numentries * colourfactor, rounded, 1);

                ColourPixelData = new byte[BitmapWidth * BitmapHeight];

                for (int i = 0; i < BitmapHeight; i++)
                {
                    // Start of row i in the inflated data: past the palette, then i padded rows.
                    int tmp = numentries * colourfactor + rounded * i;

                    for (int j = 0; j < BitmapWidth; j++)
                        ColourPixelData[(i * BitmapWidth) + j] = rawdata[tmp + j];
                }
            }

            if (BitmapFormat == 4 || BitmapFormat == 5)
            {
                // The fixed fields used 7 bytes here, since these formats have no palette count.
                int pos = (int)_br.BaseStream.Position;

                int datalen = (int)this.Size - (pos - headerstart);
                byte[] colourdata = ZlibStream.UncompressBuffer(_br.ReadBytes(datalen));

                bool rgb15 = false;
                // SWFDefineBitsLossless2Tag derives from this class, so this type test holds for
                // both tag kinds and format 4 selects the 15-bit branch for either.
                if (this is SWFDefineBitsLosslessTag && BitmapFormat == 4)
                    rgb15 = true;

                if (rgb15)      // 16 bits per pixel, 5 bits per colour component
                {
                    // Rows of 2-byte pixels are padded to an even pixel count; width 3 rounds to
                    // 4, giving 8 bytes per row.
                    int rounded = (BitmapWidth + 1) & ~1;
                    CheckBitmapData(colourdata, 0, rounded * 2, 2);

                    BitmapPixelData = new SWFRGB15[BitmapWidth * BitmapHeight];

                    for (int y = 0; y < BitmapHeight; y ++)
                    {
                        int ytmp = rounded * y;
                        for (int x = 0; x < BitmapWidth; x ++)
                        {
                            int curroffset = (ytmp + x) * 2;
                            // Passes the pixel's two bytes to SWFRGB15 in stream order.
                            BitmapPixelData[ y *BitmapWidth + x ] = new SWFRGB15( colourdata[curroffset], colourdata[curroffset+1] );
                        }
                    }
                }
                else if (this is SWFDefineBitsLossless2Tag)
                {
                    // Four bytes per pixel already keep rows on 4-byte boundaries, so no padding
                    // is applied and the row stride equals the width.
                    CheckBitmapData(colourdata, 0, BitmapWidth * 4, 4);

                    BitmapPixelData = new SWFRGBA[ BitmapWidth * BitmapHeight ];

                    int rounded = BitmapWidth;

                    for (int y = 0; y < BitmapHeight; y++)
                    {
                        int ytmp = rounded * y;
                        for (int x = 0; x < BitmapWidth; x++)
                        {
                            int curroffset = (ytmp + x ) * 4;
                            // The first byte of each pixel is passed last, so stored bytes (b0,
                            // b1, b2, b3) become the SWFRGBA arguments (b1, b2, b3, b0).
                            BitmapPixelData[y * BitmapWidth + x] = new SWFRGBA(colourdata[curroffset+1], colourdata[curroffset+2], colourdata[curroffset+3], colourdata[curroffset] );
                        }
                    }
                }
                else
                {
                    // Format 5 in a DefineBitsLossless tag still stores 4 bytes per pixel.
                    CheckBitmapData(colourdata, 0, BitmapWidth * 4, 4);

                    BitmapPixelData = new SWFRGB[ BitmapWidth * BitmapHeight ];

                    int rounded = BitmapWidth;

                    for (int y = 0; y < BitmapHeight; y++)
                    {
                        int ytmp = rounded * y;
                        for (int x = 0; x < BitmapWidth; x++)
                        {
                            int curroffset = (ytmp + x) * 4;
                            // The first byte of each pixel is skipped and the next three go to
                            // SWFRGB.
                            BitmapPixelData[y * BitmapWidth + x] = new SWFRGB(colourdata[curroffset+1], colourdata[curroffset+2], colourdata[curroffset+3]);
                        }
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Throws InvalidDataException when _data is shorter than _offset plus height - 1 rows of
        /// _rowbytes plus a last row of width times _pixelbytes, the last row counted without
        /// padding. The sum is computed in long, so even width 65535 at 4 bytes by height 65535
        /// fits.
        /// </summary>
        private void CheckBitmapData(byte[] _data, long _offset, int _rowbytes, int _pixelbytes)
        {
            long required = _offset;
            // Zero width or height needs no pixel bytes beyond the offset.
            if (BitmapWidth > 0 && BitmapHeight > 0)
                required += (long)_rowbytes * (BitmapHeight - 1) + (long)BitmapWidth * _pixelbytes;

            if (required > _data.Length)
                throw new InvalidDataException("Bitmap data is shorter than its declared dimensions.");
        }
    }

    /// <summary>
    /// Marker subclass; the base Parse tests for this type to read 4-byte palette entries and
    /// SWFRGBA pixels.
    /// </summary>
    public sealed class SWFDefineBitsLossless2Tag : SWFDefineBitsLosslessTag
    {
        public SWFDefineBitsLossless2Tag() { }
     
    }
    /// <summary>
    /// Editable text field whose optional fields are each gated by a flag bit.
    /// </summary>
    public sealed class SWFDefineEditTextTag : SWFBaseTag
    {
        public ushort CharacterID;

        public SWFRect Bounds;

        public bool HasText;
        public bool WordWrap;
        public bool Multiline;
        public bool Password;
        public bool ReadOnly;
        public bool HasTextColour;

        public bool HasMaxLength;
        public bool HasFont;
        public bool HasFontClass;
        public bool AutoSize;
        public bool HasLayout;

        public bool NoSelect;
        public bool Border;
        public bool WasStatic;
        public bool HTML;
        public bool UseOutlines;

        public ushort FontID;
        public string FontClass;
        public ushort FontHeight;

        /// <summary>
        /// Starts as a fresh SWFRGBA so it holds a value even when the tag carries no colour.
        /// </summary>
        public SWFRGBA TextColour;
        public ushort MaxLength;

        public byte Align;

        public ushort LeftMargin;
        public ushort RightMargin;
        public ushort Indent;
        public short Leading;

        public string VariableName;
        public string InitialText;

        /// <summary>
        /// Defaults stand for fields the flags leave out; InitialText starts empty so a tag without
        /// text yields an empty string rather than null.
        /// </summary>
        public SWFDefineEditTextTag() 
        {
            FontID = 0;
            FontHeight = 0;
            TextColour = new SWFRGBA();
            MaxLength = 0;
            Align = 0;
            LeftMargin = 0;
            RightMargin = 0;
            Indent = 0;
            Leading = 0;
            InitialText = "";
        }

        public override bool Parse(BitwiseBinaryReader _br)
        {
            bool ret = base.Parse(_br);

            this.CharacterID = _br.ReadUInt16();
            this.Bounds = new SWFRect();
            this.Bounds.Parse(_br);

            // The 16 flags are read one bit at a time, and the order of these reads must match the
            // stored layout.
            this.HasText = _br.ReadBooleanBit();
            this.WordWrap = _br.ReadBooleanBit();
            this.Multiline = _br.ReadBooleanBit();
            this.Password = _br.ReadBooleanBit();
            this.ReadOnly = _br.ReadBooleanBit();

            this.HasTextColour = _br.ReadBooleanBit();
            this.HasMaxLength = _br.ReadBooleanBit();
            this.HasFont = _br.ReadBooleanBit();
            this.HasFontClass = _br.ReadBooleanBit();
            this.AutoSize = _br.ReadBooleanBit();

            this.HasLayout = _br.ReadBooleanBit();
            this.NoSelect = _br.ReadBooleanBit();
            this.Border = _br.ReadBooleanBit();
            this.WasStatic = _br.ReadBooleanBit();
            this.HTML = _br.ReadBooleanBit();

            this.UseOutlines = _br.ReadBooleanBit();

            // Aligns after the flag bits so the optional fields are read from a byte boundary.
            _br.Align();

            // FontID and FontHeight are both gated by HasFont, but FontClass sits between them in
            // the stream, so their reads are split.
            if( this.HasFont )
                this.FontID = _br.ReadUInt16();

            if( this.HasFontClass )
                this.FontClass = _br.ReadUTF8String();

            if( this.HasFont )
                this.FontHeight = _br.ReadUInt16();

            if( this.HasTextColour )
            {
                this.TextColour = new SWFRGBA();
                this.TextColour.Parse(_br);
            }

            if( this.HasMaxLength )
                this.MaxLength = _br.ReadUInt16();

            if( this.HasLayout )
            {
                this.Align = _br.ReadByte();
                this.LeftMargin = _br.ReadUInt16();
                this.RightMargin = _br.ReadUInt16();
                this.Indent = _br.ReadUInt16();
                this.Leading = _br.ReadInt16();
            }

            // The variable name is always present; the initial text only when HasText is set.
            this.VariableName = _br.ReadUTF8String();

            if (this.HasText)
                this.InitialText = _br.ReadUTF8String();

            return ret;
        }
    }


    /// <summary>
    /// Original font tag: a glyph offset table followed by the glyph shapes.
    /// </summary>
    public class SWFDefineFontTag : SWFBaseTag
    {
        public ushort FontID;
        /// <summary>
        /// Per-glyph offsets as stored; parsing reads the shapes one after another and does not
        /// seek with them.
        /// </summary>
        public uint[] OffsetTable;

        public List<SWFShape> GlyphShapeTable;

        public SWFDefineFontTag() { }

        public override bool Parse(BitwiseBinaryReader _br)
        {
            bool ret = base.Parse(_br);

            this.FontID = _br.ReadUInt16();

            // offsettable
            uint firstbytesize = (uint)( _br.PeekUInt16() / 2 );
            // The first offset points just past the offset table and each entry is 2 bytes, so
            // half of it is the glyph count; peeking leaves that first entry for the loop.
            // Example: a first offset of 16 means 8 glyphs, and 0 gives empty tables.
            this.OffsetTable = new uint[firstbytesize];
            for ( int i = 0; i < firstbytesize; i ++)
            {
                uint temp1 = _br.ReadUInt16();
                this.OffsetTable[i] = temp1;
            }

            this.GlyphShapeTable = new List<SWFShape>();

            // Glyph shapes follow the table back to back, each parsed with this tag's code.
            for (int i = 0; i < firstbytesize; i++)
            {
                SWFShape shape = new SWFShape();
                shape.Parse(_br, this.Type);
                this.GlyphShapeTable.Add(shape);
            }

            return ret;
        }

        /// <summary>
        /// Lets subclasses read only the common tag header, skipping the DefineFont body parsing
        /// that base.Parse would run.
        /// </summary>
        protected bool ParseHeader( BitwiseBinaryReader _br )
        {
            return base.Parse( _br );
        }
    }

    /// <summary>
    /// DefineFont2 layout with flags, a name, width-selectable offset and code tables and optional
    /// layout data.
    /// </summary>
    public class SWFDefineFont2Tag : SWFDefineFontTag
    {
        // flags
        public bool HasLayout;
        public bool ShiftJIS;
        public bool SmallText;
        public bool ANSI;
        public bool WideOffsets;
        public bool WideCodes;
        public bool Italic;
        public bool Bold;

        public byte LanguageCode;
        
        // name of the font
        public byte NameLen;
        /// <summary>
        /// Raw name bytes, as many as NameLen.
        /// </summary>
        public byte[] Name;
        
        public ushort NumGlyphs;
        public uint CodeTableOffset;
        
        public ushort[] CodeTable;

        // Layout & (offset|bounds|kerning)
        //-------------------------------
        public ushort Ascent;
        public ushort Descent;
        public short Leading;

        public short[] AdvanceTable;

        public List<SWFRect> BoundsTable;

        public ushort KerningCount;
        public List<SWFKerningRecord> KerningTable;

        public SWFDefineFont2Tag() { }

        public override bool Parse(BitwiseBinaryReader _br)
        {
            // Calls ParseHeader rather than base.Parse, since base.Parse would also read the body
            // with the DefineFont layout.
            bool ret = ParseHeader( _br );

            this.FontID = _br.ReadUInt16();

            // flags
            this.HasLayout = _br.ReadBooleanBit();
            this.ShiftJIS = _br.ReadBooleanBit();
            this.SmallText = _br.ReadBooleanBit();
            this.ANSI = _br.ReadBooleanBit();
            this.WideOffsets = _br.ReadBooleanBit();
            this.WideCodes = _br.ReadBooleanBit();
            this.Italic = _br.ReadBooleanBit();
            this.Bold = _br.ReadBooleanBit();

            // The eight flag bits fill one byte; aligning makes the next bit read, if any, start
            // from a fresh byte.
            _br.Align();

            this.LanguageCode = _br.ReadByte();

            this.NameLen = _br.ReadByte();
            // The name length is a single byte, so the name is at most 255 bytes.
            this.Name = _br.ReadBytes((int)this.NameLen);

            this.NumGlyphs = _br.ReadUInt16();

            // offset table
            OffsetTable = new uint[this.NumGlyphs];
            // Offsets, and the code table offset after them, are 4 bytes when WideOffsets is set
            // and 2 otherwise.
            for (int i = 0; i < this.NumGlyphs; i++)
                if( this.WideOffsets )
                    this.OffsetTable[i] = _br.ReadUInt32();
                else
                    this.OffsetTable[i] = _br.ReadUInt16();

            // code table offset
            if( this.WideOffsets )
                this.CodeTableOffset = _br.ReadUInt32();
            else
                this.CodeTableOffset = _br.ReadUInt16();

            this.GlyphShapeTable = new List<SWFShape>();

            // Shapes are read in sequence right after the code table offset, without seeking to
            // the stored offsets.
            for ( int i = 0; i < this.NumGlyphs; i ++ )
            {
                SWFShape shape = new SWFShape();
                shape.Parse(_br, this.Type);
                this.GlyphShapeTable.Add(shape);
            }

            // code table
            CodeTable = new ushort[this.NumGlyphs];
            // Character codes are 2 bytes with WideCodes, otherwise 1 byte widened to ushort.
            for (int i = 0; i < this.NumGlyphs; i++)
                if (WideCodes)
                    CodeTable[i] = _br.ReadUInt16();
                else
                    CodeTable[i] = _br.ReadByte();

            // Layout data follows only when HasLayout is set; otherwise AdvanceTable, BoundsTable
            // and KerningTable stay null.
            if( this.HasLayout )
            {
                Ascent = _br.ReadUInt16();
                Descent = _br.ReadUInt16();
                Leading = _br.ReadInt16();

                this.AdvanceTable = new short[this.NumGlyphs];
                for (int i = 0; i < this.NumGlyphs; i++)
                    AdvanceTable[i] = _br.ReadInt16();

                this.BoundsTable = new List<SWFRect>();
                for (int i = 0; i < this.NumGlyphs; i++)
                {
                    SWFRect rect = new SWFRect();
                    rect.Parse(_br);
                    this.BoundsTable.Add(rect);
                }

                this.KerningCount = _br.ReadUInt16();
                this.KerningTable = new List<SWFKerningRecord>();
                for (int i = 0; i < this.KerningCount; i ++ )
                {
                    SWFKerningRecord record = new SWFKerningRecord();
                    record.Parse(_br, this.WideCodes);
                    this.KerningTable.Add(record);
                }
            }

            return ret;
        }
    }

    /// <summary>
    /// Same layout as DefineFont2; only the tag code passed to SWFShape.Parse differs.
    /// </summary>
    public sealed class SWFDefineFont3Tag : SWFDefineFont2Tag
    {
		public SWFDefineFont3Tag() {}
    }

    /// <summary>
    /// Shared parser for DefineShape, DefineShape2 and DefineShape3; within this class they differ
    /// only in the tag code passed to SWFShapeWithStyle.Parse.
    /// </summary>
    public class SWFDefineShapeTag : SWFBaseTag
    {
        public ushort ShapeId;
        public SWFRect ShapeBounds;
        public SWFShapeWithStyle Shape;

        public SWFDefineShapeTag() { }

        public override bool Parse( BitwiseBinaryReader _br )
        {
            bool ret = base.Parse( _br );

            this.ShapeId = _br.ReadUInt16( );

            ShapeBounds = new SWFRect( );
            ShapeBounds.Parse( _br );

            this.Shape = new SWFShapeWithStyle( );
            this.Shape.Parse( _br, this.Type );

            return ret;
        }

        /// <summary>
        /// Lets DefineShape4 read only the common tag header and then its own longer layout.
        /// </summary>
        protected bool ParseHeader( BitwiseBinaryReader _br )
        {
            return base.Parse( _br );
        }
    }

    public sealed class SWFDefineShape2Tag : SWFDefineShapeTag
    {
        public SWFDefineShape2Tag()
        {
        }
    }

    public sealed class SWFDefineShape3Tag : SWFDefineShapeTag
    {
		public SWFDefineShape3Tag()
		{
		}
    }

    public sealed class SWFDefineShape4Tag : SWFDefineShapeTag
    {
        public SWFRect EdgeBounds;

        public bool UsesFillWindingRules;
        public bool UsesNonScalingStrokes;
        public bool UsesScalingStrokes;

        public SWFDefineShape4Tag( )
        {
        }

        public override bool Parse(BitwiseBinaryReader _br)
        {
            // ParseHeader reads just the tag header; base.Parse would also read the body with the
            // DefineShape layout.
            bool ret = ParseHeader( _br );

            ShapeId = _br.ReadUInt16();

            ShapeBounds = new SWFRect();
            ShapeBounds.Parse(_br);

            EdgeBounds = new SWFRect();
            EdgeBounds.Parse(_br);

            // Five reserved bits are read and discarded; with the three flags they make up one
            // byte.
            _br.ReadUInt(5);

            UsesFillWindingRules = _br.ReadBooleanBit();
            UsesNonScalingStrokes = _br.ReadBooleanBit();
            UsesScalingStrokes = _br.ReadBooleanBit();

            this.Shape = new SWFShapeWithStyle();
            this.Shape.Parse(_br, Type);

            return ret;
        }

    }

    /// <summary>
    /// Sprite holding its own nested tag list.
    /// </summary>
    public sealed class SWFDefineSpriteTag : SWFBaseTag
    {
        public ushort SpriteID;
        public ushort FrameCount;

        /// <summary>
        /// Nested tags of the sprite, ending with its own End tag when present.
        /// </summary>
        public List<SWFBaseTag> ControlTags = new List<SWFBaseTag>();

        public SWFDefineSpriteTag()
        {
        }

        public override bool Parse(BitwiseBinaryReader _br)
        {
            // The header result is ignored and Parse always returns true.
            base.Parse( _br );

            this.SpriteID = _br.ReadUInt16();
            this.FrameCount = _br.ReadUInt16();

            this.ControlTags = new List<SWFBaseTag>();
            // Nested tags are read by the same loop as the top level, on the same reader;
            // afterwards the outer ParseTags still seeks to the end given by the sprite's own
            // length.
            SWFFileParser.ParseTags(_br, this.ControlTags);

            return true;
        }
    }

    /// <summary>
    /// Static text: bounds, a matrix and text records terminated by a zero byte.
    /// </summary>
    public class SWFDefineTextTag : SWFBaseTag
    {
        public ushort CharacterID;
        public SWFRect TextBounds;
        public SWFMatrix TextMatrix;
        public byte GlyphBits;
        public byte AdvanceBits;

        public List<SWFTextRecord> TextRecords;

        public SWFDefineTextTag() { }

        public override bool Parse(BitwiseBinaryReader _br)
        {
            bool ret = base.Parse(_br);

            this.CharacterID = _br.ReadUInt16();
            
            this.TextBounds = new SWFRect();
            this.TextBounds.Parse(_br);

            this.TextMatrix = new SWFMatrix();
            this.TextMatrix.Parse(_br);

            // Bit widths for glyph indices and advances, passed to every SWFTextRecord.
            this.GlyphBits = _br.ReadByte();
            this.AdvanceBits = _br.ReadByte();

            this.TextRecords = new List<SWFTextRecord>();
            
            // Records continue until a zero byte; PeekByte looks at the next whole byte in the
            // stream, not at the bit buffer.
            while (_br.PeekByte() != 0)
            {
                SWFTextRecord record = new SWFTextRecord();

                // NOTE: an ugly hack to tell the caller whether this is
                // a DefineText tag or a DefineText2Tag, the latter of
                // which has Alpha on the glyph colours.
                record.Parse(_br, this.Type, this.GlyphBits, this.AdvanceBits);

                this.TextRecords.Add(record);
            }

            // end record array
            _br.ReadByte();

            return ret;
        }
    }

    /// <summary>
    /// Same layout as DefineText; its tag code is passed to each record.
    /// </summary>
    public sealed class SWFDefineText2Tag : SWFDefineTextTag
    {
        public SWFDefineText2Tag( ) { }
    }

    /// <summary>
    /// Action bytecode block.
    /// </summary>
    public sealed class SWFDoActionTag : SWFBaseTag
    {
        /// <summary>
        /// Action records with their length fields removed; null until Parse runs.
        /// </summary>
        private byte[] ActionCode;

        public SWFDoActionTag()
        {
        }

        public override bool Parse(BitwiseBinaryReader _br)
        {
             bool ret;
             
             if ( ret = base.Parse( _br ) )
             {
                 // The capacity is only a size hint; the stream grows if needed.
                 MemoryStream ms = new MemoryStream( (int) Size );

                 // loop through the opcodes until we find the terminating action
                 for ( byte b = _br.ReadByte(); b != 0x00; b = _br.ReadByte() )
                 {
                     // Each action code is stored; the zero code that ends the loop is not.
                     ms.WriteByte( b );


                     // Codes above 128 carry a 16-bit length and that many payload bytes; the
                     // length is not written, so ActionCode holds each code followed directly by
                     // its payload. Example: 96 03 00 AA BB CC 07 00 yields 96 AA BB CC 07.
                     if (b > 128)
                     {
                         int len = _br.ReadUInt16();

                         for (int i = 0; i < len; i ++)
                             ms.WriteByte(_br.ReadByte());

                     }
                 }

                 ActionCode = ms.ToArray( );    
             }

             return ret;
        } 

        protected bool ParseHeader( BitwiseBinaryReader _br )
        {
            return base.Parse( _br );
        }

        /// <summary>
        /// Formats ActionCode as a hex dump with an 8-digit offset, 16 bytes per line and a text
        /// column.
        /// </summary>
        public string Dump()
        {
            StringBuilder sb = new StringBuilder();

            int count = 0;
            while (count < ActionCode.Length)
            {
                sb.AppendFormat("{0:x8} :: ", count );

                // Full lines of 16 while at least 16 bytes remain, then Length % 16 for the last
                // line. Example: 20 bytes give a line of 16, then a line of 4 padded with twelve
                // 'xx' entries.
                int maxbytes = (count <= ActionCode.Length - 16 ? 16 : ActionCode.Length % 16);

                // Guards against a zero-length line, which would otherwise loop forever.
                if (maxbytes == 0)
                    break;

                // print opcodes
                for (int i = 0; i < maxbytes; ++i)
                    sb.AppendFormat("{0:x2} ", ActionCode[count + i]);

                // Pads short lines with 'xx' so the text column that follows, where bytes above 32
                // print as characters and the rest as '.', stays aligned.
                for (int i = maxbytes; i < 16; i ++)
                    sb.AppendFormat("xx ");

                // print ACII portion
                for (int i = 0; i < maxbytes; ++i)
                    sb.AppendFormat("{0}", (char)(ActionCode[count + i] > 32 ? ActionCode[count + i] : (byte)'.') );

                sb.AppendLine();
                count += maxbytes;
            }

            return sb.ToString();
        }
    }

    /// <summary>
    /// Has no body; ParseTags stops after adding it.
    /// </summary>
    public sealed class SWFEndTag : SWFBaseTag
    {
        public SWFEndTag() { }

        public override bool Parse(BitwiseBinaryReader _br)
        {
            return base.Parse(_br);
        }
    }
    /// <summary>
    /// File-wide flags packed into a 32-bit body.
    /// </summary>
    public sealed class SWFFileAttributesTag : SWFBaseTag
    {
        private bool UseDirectBlit;
        private bool UseGPU;
        private bool HasMetadata;
        private bool ActionScript3;
        private bool UseNetwork;


        /*
            UB[1]	Reserved; must be 0
            UB[1]	UseDirectBlit If 1, the SWF file will use hardware acceleration to draw vector graphics and bitmaps to the display, if possible.
            UB[1]	UseGPU If 1, the SWF file will use GPU acceleration to render filter effects or 3D perspective transformable display objects, if possible.
            UB[1]	HasMetadata If 1, the SWF file contains a Metadata object with information on the SWF file.
            UB[1]	ActionScript3
            UB[2]	Reserved; must be 0
            UB[1]	UseNetwork If 1, the SWF file can access network resources.
            UB[24]	Reserved; must be 0
        */

        public SWFFileAttributesTag() { }

        /// <summary>
        /// Reads the four flags and UseNetwork, discarding the reserved bits around them, and
        /// always returns true.
        /// </summary>
        public override bool Parse(BitwiseBinaryReader _br)
        {
            base.Parse(_br);

            // Leading reserved bit.
            _br.ReadUInt(1);
            UseDirectBlit = _br.ReadBooleanBit();
            UseGPU = _br.ReadBooleanBit();
            HasMetadata = _br.ReadBooleanBit();
            ActionScript3 = _br.ReadBooleanBit();

            _br.ReadUInt(2);

            UseNetwork = _br.ReadBooleanBit();

            // Remaining 24 reserved bits, completing the 32-bit body.
            _br.ReadUInt(24);

            return true;
        }
    }

    public sealed class SWFFrameLabelTag : SWFBaseTag
    {
		public string Name;

        public SWFFrameLabelTag()
        {
            
        }

        /// <summary>
        /// Any anchor byte after the name is not read here; ParseTags' seek to the tag end skips
        /// it.
        /// </summary>
        public override bool Parse(BitwiseBinaryReader _br)
        {
            bool ret = base.Parse(_br);

            // single string, SWF5 optional to have the name anchor byte
            Name = _br.ReadUTF8String();

            return ret;
        }
    }

    public sealed class SWFJPEGTablesTag : SWFBaseTag
    {
        public byte[] JPEGData;

        public SWFJPEGTablesTag() { }

        public override bool Parse(BitwiseBinaryReader _br)
        {
            bool ret = base.Parse(_br);

            // Keeps the whole body as-is.
            JPEGData = _br.ReadBytes((int)Size);

            return ret;
        }
    }
    /// <summary>
    /// Original place-object tag: id, depth and matrix always present, colour transform only if
    /// body bytes remain.
    /// </summary>
    public class SWFPlaceObjectTag : SWFBaseTag
    {
        public ushort CharacterId;
        public ushort Depth;
        public SWFMatrix Matrix;
        public SWFColourTransform ColourTransform;

        public bool HasCharacter;
        public bool HasMatrix;
        public bool HasColourTransform;

        public SWFPlaceObjectTag() { }

        public override bool Parse(BitwiseBinaryReader _br)
        {
            bool ret = base.Parse(_br);

            // Position just after the tag header, used to tell whether body bytes remain after the
            // matrix.
            int pos = (int)_br.BaseStream.Position;

            this.CharacterId = _br.ReadUInt16();
            // The id, depth and matrix are always present in this tag, so their flags are set
            // unconditionally.
            HasCharacter = true;

            this.Depth = _br.ReadUInt16();

            this.Matrix = new SWFMatrix();
            this.Matrix.Parse(_br);
            HasMatrix = true;

            // A colour transform is read only if part of the declared body is still unread.
            // Example: with Size 12 and 8 bytes used so far one is read; with all 12 used, none.
            if ((int)_br.BaseStream.Position - pos < (int)Size)
            {
                this.ColourTransform = new SWFColourTransform();
                this.ColourTransform.Parse(_br);
                HasColourTransform = true;
            }
            else
                HasColourTransform = false;

            return ret;
        }

        /// <summary>
        /// Lets PlaceObject2 read only the common header and skip this class's fixed layout.
        /// </summary>
        protected bool ParseHeader( BitwiseBinaryReader _br )
        {
            return base.Parse( _br );
        }

    }

    /// <summary>
    /// Place-object tag whose fields are each gated by a flag bit.
    /// </summary>
    public sealed class SWFPlaceObject2Tag : SWFPlaceObjectTag
    {
        public bool HasClipActions;
        public bool HasClipDepth;
        public bool HasName;
        public bool HasRatio;
        public bool FlagMove;

        public ushort Ratio;
        public string Name;
        public ushort ClipDepth;

        public SWFPlaceObject2Tag() { }

        public override bool Parse(BitwiseBinaryReader _br)
        {
            // Captured before the header, so it is the tag start used to find the tag end below.
            int pos = (int)_br.BaseStream.Position;

            // ParseHeader avoids the PlaceObject body parse that base.Parse would run.
            bool ret = this.ParseHeader( _br );

            // Flag bits are read in stored order, HasClipActions first and FlagMove last, and each
            // gates one optional field below.
            HasClipActions = _br.ReadBooleanBit();
            HasClipDepth = _br.ReadBooleanBit();
            HasName = _br.ReadBooleanBit();
            HasRatio = _br.ReadBooleanBit();
            HasColourTransform = _br.ReadBooleanBit();
            HasMatrix = _br.ReadBooleanBit();
            HasCharacter = _br.ReadBooleanBit();
            FlagMove = _br.ReadBooleanBit();

            // Depth is always present and starts at the byte after the flag bits.
            this.Depth = _br.ReadUInt16();

            if (HasCharacter)
            {
                CharacterId = _br.ReadUInt16();
            }

            if( HasMatrix )
            {
                Matrix = new SWFMatrix();
                Matrix.Parse( _br );
            }

            if( HasColourTransform )
            {
                // Uses the alpha-carrying colour transform subclass, stored in the inherited
                // ColourTransform field.
                ColourTransform = new SWFColourTransformWithAlpha();
                ColourTransform.Parse( _br );
            }

            if (HasRatio)
                Ratio = _br.ReadUInt16();

            if( HasName )
                Name = _br.ReadUTF8String();

            if (HasClipDepth)
                ClipDepth = _br.ReadUInt16();

            if (HasClipActions)
            {
                // skip the clipactions array, not yet supported in the flash runtime
                int nextpos = pos + 2 + (int)Size;

                if (LongTag)
                    nextpos += 4;

                // Seeks to the tag end with the same sum ParseTags uses, so the clip action bytes
                // are skipped.
                _br.BaseStream.Seek(nextpos, SeekOrigin.Begin);
                // Aligns so a stale bit buffer is not reused after the seek.
                _br.Align();
            }

            return ret;
        }
    }

}
