using System;
using System.Collections.Generic;
using System.IO;
using Fentetix.GifUtility;

namespace SolbeTec.Core.Utils
{
	internal class GifImage
	{
		public static readonly byte[] NETSCAPE_SIGNATURE = new byte[] { 0x4E,0x45,0x54,0x53,0x43,0x41,0x50,0x45 };							// "NETSCAPE"
		public static readonly byte[] NETSCAPE_AUTHENTICATION_CODE = new byte[] { 0x32,0x2E,0x30 };											// "2.0"

		public ushort Width { get { return mWidth; } }
		public ushort Height { get { return mHeight; } }

		public int FrameCount { get { return mFrames == null ? 1 : mFrames.Count; } }

		public int PlaybackSpeed { get { return mGraphicControlExtension != null && mGraphicControlExtension.DelayTimeHundredths > 0 ? 100 / mGraphicControlExtension.DelayTimeHundredths : 0; } }

		#region Block types
		internal enum BlockType : uint
		{
			Extension = 0x21,																			// !
			Image = 0x2C,																				// ,
			Trailer = 0x3b,																				// ;
			PlainTextExtension = 0x01,
			GraphicsControlExtension = 0xf9,
			CommentExtension = 0xfe,
			ApplicationExtension = 0xff
		}
		#endregion

		internal enum DisposeMethod : uint
		{
			Unspecified = 0x00,																			// 'No action required'
			DoNotDispose = 0x01,																		// 'Do not dispose'
			RestoreToBackground = 0x02,																	// 'Restore to background colour'
			RestoreToPrevious = 0x03,																	// 'Restore to previous frame'
		}

		#region ColourTable
		internal class ColourTable
		{
			private byte[] mTable;

			internal int mTableSize { get; private set; }
			internal int mNumColours { get; private set; }
			internal bool mIsSorted { get; private set; }

			internal ColourTable(Stream _baseStream, int _numColours, bool _isSorted)
			{
				mTableSize = _numColours * 3;
				mNumColours = _numColours;
				mIsSorted = _isSorted;
				mTable = new byte[mTableSize];
				_baseStream.Read(mTable, 0, mTableSize);
			}

			internal byte GetRed(byte index)
			{
				return mTable[(index * 3) + 0];
			}

			internal byte GetGreen(byte index)
			{
				return mTable[(index * 3) + 1];
			}

			internal byte GetBlue(byte index)
			{
				return mTable[(index * 3) + 2];
			}
		}
		#endregion																						// End class ColourTable

		#region GraphicControlExtension
		internal class GraphicControlExtension
		{
			int mByteSize;																				// (always 4)			byte:  1
			int mPackedField;																			// ?					byte:  1
			int mDelayTimeHundredths;																	// hundredths of sec	byte:  2 UInt16
			int mTransparentIndex;																		// ?					byte:  1
			int mBlockTerminator;																		// (always 0)			byte:  1
			DisposeMethod mDisposalMethod;
			bool mUserInputFlag;
			bool mTransparentFlag;

		public int DelayTimeHundredths { get { return mDelayTimeHundredths; } }
		public GifImage.DisposeMethod DisposalMethod { get { return mDisposalMethod; } }

		internal GraphicControlExtension(Stream _baseStream)
			{
				BinaryReader br = new BinaryReader(_baseStream);

				mByteSize = (int)br.ReadByte();
				mPackedField = (int)br.ReadByte();
				mDelayTimeHundredths = (int)br.ReadUInt16();
				mTransparentIndex = (int)br.ReadByte();
				mBlockTerminator = (int)br.ReadByte();

				mDisposalMethod = (DisposeMethod)((mPackedField >> 2) & 0x07);							// xxxxxx_xxx_xxxxxxx<<<
				mUserInputFlag = (mPackedField & 0x02) != 0;											// 0000000_xxx_xxxxxx<
				mTransparentFlag = (mPackedField & 0x01) != 0;
			}

			/// <summary>Query the transparency for a colour</summary>
			/// <returns>0x00 for transparent; 0xFF otherwise</returns>
			internal byte GetAlpha(byte colourTableIdx)
			{
				// transparent flag indicates we're transparent
				if (mTransparentFlag && colourTableIdx == mTransparentIndex)
				{
					return 0x00;
				}
				return 0xFF;
			}

		}
		#endregion

		#region GifFrame
		internal class GifFrame
		{
			private ushort mImageLeft;
			private ushort mImageTop;
			private ushort mImageWidth;
			private ushort mImageHeight;

			internal DisposeMethod mDisposeMethod;

			private byte[] mPixels;

			private readonly byte[] mInterlaceStride = new byte[] { 8, 8, 4, 2 };						// a byte supports values in range[0,255], so use byte
			private readonly byte[] mInterlacePassStartRow = new byte[] { 4, 2, 1, 0 };
			private readonly int mBytesPerAlphaPixel = 4;												// RGBA = 4 bytes

			public GifFrame(GifImage _gifImage, Stream _baseStream, ColourTable _table, GraphicControlExtension _control, GifFrame _previousFrame)
			{
				BinaryReader br = new BinaryReader(_baseStream);

				mImageLeft = br.ReadUInt16();
				mImageTop = br.ReadUInt16();
				mImageWidth = br.ReadUInt16();
				mImageHeight = br.ReadUInt16();

				mDisposeMethod = (GifImage.DisposeMethod)(_control != null ? _control.DisposalMethod : 0);

				byte imagePackedField = br.ReadByte();
				bool colourTableFlag = (imagePackedField & 0x80) != 0;
				bool interlaceFlag = (imagePackedField & 0x40) != 0;

				ColourTable colourTable;
				if (colourTableFlag)
				{
					int numColours = 1 << ((imagePackedField & 0x7) + 1);								// number of bits per pixel
					bool isSorted = (imagePackedField & 0x20) != 0;
					colourTable = new ColourTable(_baseStream, numColours, isSorted);

				}
				else
				{
					colourTable = _table;
				}

				var lZWDecoder = new LZWDecoder(_baseStream);
				byte lzwMinimumCodeSize = br.ReadByte();
				byte[] indexStream = lZWDecoder.DecodeImageData(mImageWidth, mImageHeight, lzwMinimumCodeSize);

				int interlacePass = 0;
				int interlaceRow = 0;

				int colourIndex = 0;
				int bytesPerRow = _gifImage.Width * mBytesPerAlphaPixel;							// pixel = { r, g, b, a }
				int numRows = _gifImage.Height;
				mPixels = new byte[numRows * bytesPerRow];

				colourIndex = (mImageLeft * mBytesPerAlphaPixel) + (mImageTop * bytesPerRow);		// <<< fixed for all gifs I've seen thus far...

				byte mRed = 0x00;																	// default init as black (sonar yellow pleaz)
				byte mGreen = 0x00;
				byte mBlue = 0x00;
				byte mAlpha = 0xFF;																	// default init as opaque

				try
				{
					// parse the compressed stream of pixels
					for (int y = 0; y < mImageHeight; ++y)
					{
						int lookup = y * mImageWidth;

						for (int x = 0; x < mImageWidth; ++x)
						{
							int index = (int)indexStream[lookup];
							mRed = colourTable.GetRed((byte)index);
							mGreen = colourTable.GetGreen((byte)index);
							mBlue = colourTable.GetBlue((byte)index);
							if (_control != null)
							{
								mAlpha = _control.GetAlpha((byte)index);
							}
							mPixels[colourIndex++] = mRed;
							mPixels[colourIndex++] = mGreen;
							mPixels[colourIndex++] = mBlue;
							mPixels[colourIndex++] = mAlpha;
							lookup++;
						}

						#region interlace algorithm
						if (interlaceFlag)													// optional interlace algorithm
						{
							interlaceRow += mInterlaceStride[interlacePass];				// causal y position = current y + subpixel offset
							if (interlaceRow >= mImageHeight)								// out of bounds? 
							{
								interlaceRow = mInterlacePassStartRow[interlacePass];		// start back from top with next smaller offset
								interlacePass++;
							}
						}
						else
						{
							interlaceRow++;
						}
						#endregion

						// calculate colour index for start of next pixel
						// colour index = (current row + positional adjustment) * number of rows + horizontal offset (in pixel/bit-depth multiple)
						colourIndex = ((interlaceRow + mImageTop) * bytesPerRow) + (mImageLeft * mBytesPerAlphaPixel);
					}

					if (_previousFrame != null)
					{
						byte[] tempBuffer;

						switch (_previousFrame.mDisposeMethod)
						{
						case DisposeMethod.RestoreToBackground:										// zero out the previous frame only

							tempBuffer = _previousFrame.GetPixelsCopy();								// DEEP COPY again = CPU taxing!!!
							int startIndex = _previousFrame.mImageTop * bytesPerRow + _previousFrame.mImageLeft * mBytesPerAlphaPixel;
							int rowSize = _previousFrame.mImageWidth * mBytesPerAlphaPixel;

							for (int i = 0; i < _previousFrame.mImageHeight; ++i)
							{
								Array.Clear(tempBuffer, startIndex, rowSize);
								startIndex += bytesPerRow;
							}

							break;

						case DisposeMethod.RestoreToPrevious:
							// get the pixels from the frame displayed before the (at least) one
							// previous frame that had DisposeMethod.DoNotDispose
							GifFrame lastUndisposedFrame = _gifImage.mLastUndisposedFrame;
							if (lastUndisposedFrame == null)
							{
								lastUndisposedFrame = _previousFrame;
							}

							tempBuffer = lastUndisposedFrame.GetPixelsCopy();
							break;

						default:
							// carry the rendering of the previous frame
							tempBuffer = _previousFrame.GetPixelsCopy();
							break;
						}

						// draw the current frame on top of the background, using alpha to control region of data sub-set
						for (int e1 = 0; e1 < mImageHeight; ++e1)
						{
							// frame index
							int stride = (e1 + mImageTop) * _gifImage.Width * 4;
							int idx0 = stride;

							// pixel index
							for (int e0 = 0; e0 < mImageWidth; ++e0)
							{
								int pixelLookup = (e0 + mImageLeft) * 4;
								int pixelIndex = stride + pixelLookup;

								// alpha lookup
								if (mPixels[pixelIndex + 3] > 0)
								{
									int idx1 = (pixelLookup);
									int idx2 = idx0 + idx1;
									Array.Copy(mPixels, pixelIndex, tempBuffer, idx2, 4);
								}
							}
						}

						mPixels = tempBuffer;
					}
				}

				catch (Exception e)
				{
					Log.WriteLine(eLog.Default, "Error parsing gif frame: {0}", e.ToString());
				}

			}

			internal byte[] GetPixelsCopy()
			{
				return (byte[])mPixels.Clone();
			}

		}
		#endregion

		#region Private fields

		private byte[] mTempBuffer = new byte[0x100];													// 256 bytes

		private byte mPackedField;
		private byte mBackgroundColourIndex;
		private float mPixelAspectRatio;

		private bool mGlobalColorTableUseFlag;
		private ushort mAnimationLoopCount;

		private GraphicControlExtension mGraphicControlExtension;
		private ColourTable mGlobalColourTable;

		private List<GifFrame> mFrames = new List<GifFrame>();

		private ushort mWidth;
		private ushort mHeight;

		private GifFrame mLastUndisposedFrame = null;														// the very last frame that has DisposeMethod.DoNotDispose
		#endregion																						// End Private Fields

		#region CONSTRUCTION
		public GifImage(Stream _baseStream)
		{
			ParseHeader(_baseStream);

			// scan the remainder of the file
			while (_baseStream.Position != _baseStream.Length)
			{
				int blockType = (int)_baseStream.ReadByte();
				switch ((BlockType)blockType)
				{
				case BlockType.Extension:
					ParseExtension(_baseStream);
					break;

				case BlockType.Image:
					ParseImage(_baseStream);
					break;

				case BlockType.Trailer:
					Console.WriteLine("GifImage: Loading complete");
					break;

				default:
					Console.WriteLine("Unhandled block code: {0:X}", blockType);
					break;
				}
			}
			mLastUndisposedFrame = null;
		}

		private void ParseHeader(Stream _baseStream)
		{
			// read in header
			_baseStream.Read(mTempBuffer, 0, 13);																// 6 + 7

			// get the image size information
			mWidth = BitConverter.ToUInt16(mTempBuffer, 6);
			mHeight = BitConverter.ToUInt16(mTempBuffer, 8);

			mPackedField = mTempBuffer[10];
			mBackgroundColourIndex = mTempBuffer[11];
			mPixelAspectRatio = (mTempBuffer[12] + 15) / 64.0f;

			// check for the presence of the global colour table
			mGlobalColorTableUseFlag = (mPackedField & 0x80) != 0;

			// create the global color table if we have one
			if (mGlobalColorTableUseFlag)
			{
				int numColours = 1 << ((mPackedField & 0x7) + 1);                               // number of bits per pixel
				bool isSorted = ((mPackedField & 0x08) != 0);
				mGlobalColourTable = new ColourTable(_baseStream, numColours, isSorted);
			}
			else
			{
				mGlobalColourTable = null;
			}
		}

		private void ParseExtension(Stream _baseStream)
		{
			int extensionType = (int)_baseStream.ReadByte();
			switch ((BlockType)extensionType)
			{
			case BlockType.GraphicsControlExtension:
				mGraphicControlExtension = new GraphicControlExtension(_baseStream);
				break;

			case BlockType.ApplicationExtension:
				_baseStream.Read(mTempBuffer, 0, 12);													// read header
				if (TelvoTiaUtils.SigMatch(mTempBuffer, NETSCAPE_SIGNATURE, 0x01) && TelvoTiaUtils.SigMatch(mTempBuffer, NETSCAPE_AUTHENTICATION_CODE, 0x09))
				{
					_baseStream.Seek(0x02, SeekOrigin.Current);											// 1 byte length (2), 1 byte look-up index (1)
					_baseStream.Read(mTempBuffer, 0, 2);												// read ushort (2 bytes) ... this is the looping count

					mAnimationLoopCount = BitConverter.ToUInt16(mTempBuffer, 0x00);						// 0 = infinite; otherwise the number of times to play the entire sequence before ending
					_baseStream.Seek(1, SeekOrigin.Current);											// read terminator
				}
				else
				{
					SkipBlock(_baseStream);																// unknown application - skip
				}
				break;

			default:
				SkipBlock(_baseStream);																	// toss away unknown blocks
				break;
			}
		}

		private void ParseImage(Stream _baseStream)
		{
			GifFrame previousFrame = mFrames.Count > 0 ? mFrames[mFrames.Count - 1] : null;				// if we've bigger than 1 then back-up is last element in list

			GifFrame current = new GifFrame(
				this,
				_baseStream,
				mGlobalColourTable,          // global colour table (can be null if local image data has a local colour table)
				mGraphicControlExtension,    // can be null
				previousFrame				// passing in last frame because current GifFrame can change it
			);

			mFrames.Add(current);

			if (current.mDisposeMethod == DisposeMethod.DoNotDispose)													// added for correctness... surprised support isn't already here
				mLastUndisposedFrame = current;
		}

		#endregion

		#region Reading utilities
		private void SkipBlock(Stream _baseStream)
		{
			for (int i = _baseStream.ReadByte(); i != 0; i = _baseStream.ReadByte())					// zero terminated
			{
				byte[] buf = new byte[i];
				_baseStream.Read(buf, 0, i);
				Console.WriteLine("");
			}
		}
		#endregion

		#region Drawing code

		public byte[] GetFramePixelsCopy(int _frameNumber)														// byte[] = pixels in RGBA
		{
			byte[] pixels = null;
			if (_frameNumber < mFrames.Count)
			{
				pixels = mFrames[_frameNumber].GetPixelsCopy();
			}
			return pixels;
		}
		#endregion

	}

}
