/*
 * Loads an SWF file into a header object and a flat list of tag objects. ReadSWF opens the file
 * and checks the first byte. If it is 'C', everything after the 8-byte prefix is inflated with
 * zlib and joined back behind the original 8 bytes as an in-memory stream. The header is parsed
 * from that reader, and ParseTags then walks the tags that follow. For each tag, ParseTags peeks
 * the 16-bit tag header, picks a tag class from its upper bits and lets that tag parse itself. It
 * then moves the stream to the end position it computed for the tag.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace SWFReader
{
	public class SWFFileParser
	{
		public SWFHeader header;
		/// <summary>
		/// Only used during ReadSWF, which replaces it for compressed input and sets it to null at
		/// the end.
		/// </summary>
		private BitwiseBinaryReader reader;
		public List<SWFBaseTag> tagList = new List<SWFBaseTag>();



		public SWFFileParser()
		{
		}



		~SWFFileParser()
		{
		}



		public void ReadSWF(string _filename)
		{
			// Load SWF file
			//
			Stream fileStream = File.OpenRead(_filename);
			// Create bitwise reader
			reader = new BitwiseBinaryReader(fileStream);

			// If compressed, uncompress!
			//
			if( (char)reader.PeekChar() == 'C' )
			{
				// The 32-bit length field follows the 3-byte signature and 1-byte version of the
				// SWF prefix.
				reader.BaseStream.Position = 4;
				uint fileSize = (uint)reader.ReadUInt32();

				List<byte> compressedSWF = new List<byte>();

				reader.BaseStream.Position = 8;
				// Remaining bytes after the prefix, clamped to 0..int.MaxValue because ReadBytes
				// takes an int; a 1000-byte file gives 992.
				long compressedLength = Math.Min(Math.Max(reader.BaseStream.Length - 8, 0), (long)int.MaxValue);
				compressedSWF.AddRange(reader.ReadBytes((int)compressedLength));
				byte[] uncompressedSWFArray = Ionic.Zlib.ZlibStream.UncompressBuffer(compressedSWF.ToArray());

				List<byte> uncompressedHeaderList = new List<byte>();
				reader.BaseStream.Position = 0;
				// The first 8 bytes are copied unchanged, so the rebuilt image still starts with
				// 'C' and its original length field.
				uncompressedHeaderList.AddRange( reader.ReadBytes(8) );
				uncompressedHeaderList.AddRange(uncompressedSWFArray);
				byte[] uncompressedSWFFile = uncompressedHeaderList.ToArray();

				MemoryStream uncompressedStream;
				uncompressedStream = new MemoryStream(uncompressedSWFFile);
				// The reader now reads the memory copy, but fileStream stays open until the Close
				// call below.
				reader = new BitwiseBinaryReader(uncompressedStream);
			}


			// Extract header
			//
			header = new SWFHeader();
			// Parse must leave the reader positioned at the first tag, since ParseTags starts from
			// the current position.
			header.Parse(reader);

			// Extract tags
			//
			ParseTags(reader, tagList);

			// Close!
			//
			fileStream.Close();
			reader = null;
		}



		// Static so it can be used for extracting other tags that contain tag lists
		// (i.e. a Defined Sprite contains a list of tags)
		//
		public static bool ParseTags(BitwiseBinaryReader _br, List<SWFBaseTag> _taglist)
		{
			bool endFound = false;

			// The loop stops after an End tag, at the end of the stream, or when a tag's computed
			// end does not move forward.
			while(endFound == false)
			{
				if(_br.BaseStream.Position >= _br.BaseStream.Length)
				{
					break;
				}

				int tagStart = (int)_br.BaseStream.Position;
				// The upper 10 bits of the record header are the tag code and the lower 6 bits are
				// the short length; 0x0040 gives code 1. The header is peeked, not consumed, so
				// the stream is still at tagStart when the tag's Parse runs.
				int tagheader = (_br.PeekUInt16()) >> 6;

				SWFBaseTag tag = null;

				switch(tagheader)
				{
					case SWFTagTypes.Stag_End:
						{
							tag = new SWFEndTag();
						}
						break;

					case SWFTagTypes.Stag_ShowFrame:
						{
							tag = new SWFShowFrameTag();
						}
						break;

					case SWFTagTypes.Stag_DefineShape:
						{
							tag = new SWFDefineShapeTag();
						}
						break;

					case SWFTagTypes.Stag_RemoveObject:
						{
							tag = new SWFRemoveObjectTag();
						}
						break;
				
					case SWFTagTypes.Stag_DefineBits:
						{
							tag = new SWFDefineBitsTag();
						}
						break;

				    case SWFTagTypes.Stag_JPEGTables:
					    {
						   tag = new SWFJPEGTablesTag();
					    }
					    break;

					case SWFTagTypes.Stag_PlaceObject:
						{
							tag = new SWFPlaceObjectTag();
						}
						break;

					case SWFTagTypes.Stag_SetBackgroundColour:
						{
							tag = new SWFSetBackgroundColourTag();
						}
						break;

					case SWFTagTypes.Stag_DefineFont:
						{
							tag = new SWFDefineFontTag();
						}
						break;

					case SWFTagTypes.Stag_DefineText:
						{
							tag = new SWFDefineTextTag();
						}
						break;

					case SWFTagTypes.Stag_DefineBitsLossless:
						{
							tag = new SWFDefineBitsLosslessTag();
						}
						break;

					case SWFTagTypes.Stag_DefineBitsJPEG2:
						{
							tag = new SWFDefineBitsJPEG2Tag();
						}
						break;

					case SWFTagTypes.Stag_DefineShape2:
						{
							tag = new SWFDefineShape2Tag();
						}
						break;

					case SWFTagTypes.Stag_PlaceObject2:
						{
							tag = new SWFPlaceObject2Tag();
						}
						break;

					case SWFTagTypes.Stag_RemoveObject2:
						{
							tag = new SWFRemoveObject2Tag();
						}
						break;

					case SWFTagTypes.Stag_DefineShape3:
						{
							tag = new SWFDefineShape3Tag();
						}
						break;

					case SWFTagTypes.Stag_DefineText2:
						{
							tag = new SWFDefineText2Tag();
						}
						break;

					case SWFTagTypes.Stag_DefineBitsJPEG3:
						{
							tag = new SWFDefineBitsJPEG3Tag();
						}
						break;

					case SWFTagTypes.Stag_DefineBitsLossless2:
						{
							tag = new SWFDefineBitsLossless2Tag();
						}
						break;

					case SWFTagTypes.Stag_DefineEditText:
						{
							tag = new SWFDefineEditTextTag();
						}
						break;

					case SWFTagTypes.Stag_DefineSprite:
						{
							tag = new SWFDefineSpriteTag();
						}
						break;

					case SWFTagTypes.Stag_FrameLabel:
						{
							tag = new SWFFrameLabelTag();
						}
						break;

					case SWFTagTypes.Stag_DefineFont2:
						{
							tag = new SWFDefineFont2Tag();
						}
						break;

					case SWFTagTypes.Stag_FileAttributes:
						{
							tag = new SWFFileAttributesTag();
						}
						break;

					case SWFTagTypes.Stag_PlaceObject3:
						{
							tag = new SWFPlaceObject3Tag();
						}
						break;

					case SWFTagTypes.Stag_DefineFont3:
						{
							tag = new SWFDefineFont3Tag();
						}
						break;

					case SWFTagTypes.Stag_DefineShape4:
						{
							tag = new SWFDefineShape4Tag();
						}
						break;

					case SWFTagTypes.Stag_DoAction:
						{
							tag = new SWFDoActionTag();
						}
						break;

					case SWFTagTypes.Stag_DefineSound:
						{
							tag = new SWFDefineSoundTag();
						}
						break;

					case SWFTagTypes.Stag_StartSound:
						{
							tag = new SWFStartSound();
						}
						break;

					// Unrecognised codes still get a tag object, so the walk can step over them
					// using their size.
					default:
						{
							// Read the tag
							//
							tag = new SWFUnknownTag();
						}
						break;
				}

				tag.Parse(_br);
				_taglist.Add(tag);

				if(tag is SWFEndTag)
				{
					endFound = true;
				}

				long tagEnd;
				// The tag ends after the 2-byte header plus Size, with 4 more bytes for the 32-bit
				// length of a long tag; a long tag at 100 with Size 20 ends at 126.
				tagEnd = (long)tagStart + 2 + (long)tag.Size;
				
				if(tag.LongTag == true)
				{
					tagEnd += 4;
				}

				// Prevents an endless loop when a tag's size would not move the position past its
				// own start.
				if(tagEnd <= tagStart)
				{
					break;
				}

				// Jumps to the computed end regardless of how much Parse consumed; clamping to
				// Length makes the next check end the loop.
				_br.BaseStream.Position = Math.Min(tagEnd, _br.BaseStream.Length);
			}

			// Every path through the loop reaches this, so the result is always true.
			return true;
		}
		
	}
}
