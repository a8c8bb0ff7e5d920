/*
 * Builds a byte-per-pixel collision mask (0 empty, 255 solid) for a frame and run-length encodes
 * it. The mask comes either from rasterising the frame's shape triangles or from filling a
 * rectangle, ellipse or diamond inside a bounding box. GenerateFromFrame and
 * GenerateFromMergedMasks fill data and the size, then call GenerateCompressedMask, which fills
 * rledata. Write emits nothing but padding until rledata is set. RasteriseTri reads the bbox
 * fields and width, so those must be set before it runs. DoRLECompression and DoExpRLECompression
 * are standalone packers working on caller-supplied buffers.
 */
using System.Collections.Generic;
using System.IO;

namespace SWFReader
{
	public sealed class CollisionMask
	{
		/// <summary>
		/// Row-major pixels indexed row * width + col; only the low bit of each byte survives
		/// compression.
		/// </summary>
		private byte[] _data;
		
		public byte[] data
		{
			get { return _data; }
			set { _data = value; }
		}

		private int _width;

		public int width
		{
			get { return _width; }
			set { _width = value; }
		}

		private int _height;

		public int height
		{
			get { return _height; }
			set { _height = value; }
		}
		
		/// <summary>
		/// The bbox fields bound the fill loops: left and top are inclusive, right and bottom
		/// exclusive, since the loops stop before them.
		/// </summary>
		private int _bboxleft;

		public int bboxleft
		{
			get { return this._bboxleft; }
			set { this._bboxleft = value; }
		}

		private int _bboxright;

		public int bboxright
		{
			get { return this._bboxright; }
			set { this._bboxright = value; }
		}
		
		private int _bboxtop;

		public int bboxtop
		{
			get { return this._bboxtop; }
			set { this._bboxtop = value; }
		}

		private int _bboxbottom;

		public int bboxbottom
		{
			get { return this._bboxbottom; }
			set { this._bboxbottom = value; }
		}

		/// <summary>
		/// One byte per run as produced by GenerateCompressedMask; null until a generator has run.
		/// </summary>
		private byte[] _rledata;

		public byte[] rledata
		{
			get { return _rledata; }
			set { _rledata = value; }
		}

		public CollisionMask()
		{
			this.data = null;
			this.width = 0;
			this.height = 0;
		}

		/// <summary>
		/// Writes the byte count of the runs as an integer prefix, then the runs, then pads the
		/// stream to a 4-byte boundary; with no rledata only the padding is written.
		/// </summary>
		public void Write(System.IO.Stream _s)
		{
			if (this.rledata != null)
			{
				StreamHelper.WriteInteger(_s, rledata.Length);
				_s.Write(this.rledata, 0, rledata.Length);
			}
			StreamHelper.Align(_s, 4);
		}

		/// <summary>
		/// Sets every pixel covered by the triangle to 255, scanline by scanline, clipped to the
		/// bbox. Rows run from ceil(top Y) up to but not including ceil(bottom Y); within a row,
		/// columns run from ceil(left X) to before ceil(right X).
		/// </summary>
		public void RasteriseTri(Vec2f[] _points)
		{
			int TopPoint = 0;
			int BottomPoint = 0;
			float TopY = _points[0].Y;
			float BottomY = _points[0].Y;

			// Finds the indices of the highest and lowest vertex; ties keep the earlier index.
			for (int loop = 1; loop < 3; loop++)
			{
				if (_points[loop].Y < TopY)
				{
					TopPoint = loop;
					TopY = _points[loop].Y;
				}

				if (_points[loop].Y > BottomY)
				{
					BottomPoint = loop;
					BottomY = _points[loop].Y;
				}
			}

			// Yields the index that is neither top nor bottom. With top 0 and bottom 2: 0 - 2 =
			// -2, +3 = 1, mod 3 = 1. Adding 3 keeps the value non-negative before the modulo. If
			// all three Y values are equal, both indices are 0, but then no row is drawn.
			int MiddlePoint = TopPoint - (BottomPoint - TopPoint);
			MiddlePoint = (MiddlePoint + 3) % 3;

			float yTop = (float)System.Math.Ceiling(_points[TopPoint].Y);
			float yBottom = (float)System.Math.Ceiling(_points[BottomPoint].Y);

			yTop = System.Math.Max(yTop, this.bboxtop);
			yBottom = System.Math.Min(yBottom, this.bboxbottom);

			// Each Vec2 holds a pair of vertex indices for one edge: the long edge from top to
			// bottom, and the short edge that starts from top to middle.
			Vec2[] points = new Vec2[2]
			{
				new Vec2(TopPoint, BottomPoint),
				new Vec2(TopPoint, MiddlePoint)
			};

			for (int row = (int)yTop; row < (int)yBottom; row++)
			{
				// Once the row reaches the middle vertex, the short edge becomes middle to bottom.
				if (row >= _points[points[1].Y].Y)
				{
					points[1].X = points[1].Y;
					points[1].Y = BottomPoint;
				}

				// Fraction of the way along each edge at this row, used to interpolate the X where
				// the row crosses it.
				float[] progress = new float[2]
				{
					(row - _points[points[0].X].Y) / (_points[points[0].Y].Y - _points[points[0].X].Y),
					(row - _points[points[1].X].Y) / (_points[points[1].Y].Y - _points[points[1].X].Y)
				};

				float xLeft = _points[points[0].X].X + (_points[points[0].Y].X - _points[points[0].X].X) * progress[0];
				float xRight = _points[points[1].X].X + (_points[points[1].Y].X - _points[points[1].X].X) * progress[1];

				// Either edge may be on the left, so min and max order the span.
				float xLeftf = (float)System.Math.Ceiling(System.Math.Min(xLeft, xRight));
				float xRightf = (float)System.Math.Ceiling(System.Math.Max(xLeft, xRight));

				xLeftf = System.Math.Max(xLeftf, this.bboxleft);
				xRightf = System.Math.Min(xRightf, this.bboxright);

				for (int col = (int)xLeftf; col < (int)xRightf; col++)
				{
					this.data[(row * this.width) + col] = 255;
				}
			}
		}

		/// <summary>
		/// Packs runs of equal low bits from _src into fixed-width codes of _bitsPerRun bits,
		/// written LSB first across the bytes of _dest. A code's top bit is the run value and its
		/// lower bits the run counter, which counts repeats after the first sample, so counter 3
		/// covers 4 samples. A null _dest only measures. The return value counts completely filled
		/// bytes; a trailing partial byte is not counted. Widths outside 2..32 return 0.
		/// </summary>
		public int DoRLECompression(byte[] _src, byte[] _dest, int _bitsPerRun)
		{
			if (_bitsPerRun < 2)
				return 0;

			if (_bitsPerRun > 32)
				return 0;

			// Codes are ORed into _dest, so it has to start zeroed.
			if (_dest != null)
			{
				for (int i = 0; i < _dest.Length; i++)
				{
					_dest[i] = 0;
				}
			}

			// Largest counter that fits below the value bit: 127 when _bitsPerRun is 8.
			int maxlength = 0;

			for (int i = 0; i < _bitsPerRun - 1; i++)
				maxlength |= 1 << i;

			int srclength = _src.Length;

			int destpos = 0;
			int destpos_bit = 0;

			byte firstval = _src[0];
			int length = 0;
			for (int i = 1; i < srclength; i++)
			{
				// A run ends on a value change or when the counter is full; the current sample
				// then starts the next run.
				if (_src[i] != firstval || length == maxlength)
				{
					uint dword = ((uint)(firstval & 1) << (_bitsPerRun - 1)) | (uint)length;

					// Spreads one code over as many bytes as needed. Each pass writes the
					// remaining bits at destpos_bit, with the byte cast dropping the overflow,
					// then either finishes inside this byte or moves on. Example with 5 bits at
					// destpos_bit 6: 2 bits land in bits 6-7, j becomes 2, and the last 3 bits go
					// to bits 0-2 of the next byte, leaving destpos_bit at 3.
					for (int j = 0; j < _bitsPerRun; )
					{
						if (_dest != null)
							_dest[destpos] |= (byte)(dword >> j << destpos_bit);

						if (destpos_bit + (_bitsPerRun - j) >= 8)
						{
							j += 8 - destpos_bit;
							destpos++;
							destpos_bit = 0;
						}
						else
						{
							destpos_bit += _bitsPerRun - j;
							j = _bitsPerRun;
						}
					}

					firstval = _src[i];
					length = 0;
				}
				else
				{
					length++;
				}
			}

			{
				// Flushes the last run, which the loop never emits because it only emits when a
				// later sample differs or the counter fills.
				uint dword = ((uint)(firstval & 1) << (_bitsPerRun - 1)) | (uint)length;

				for (int j = 0; j < _bitsPerRun; )
				{
					if (_dest != null)
						_dest[destpos] |= (byte)(dword >> j << destpos_bit);

					if (destpos_bit + (_bitsPerRun - j) >= 8)
					{
						j += 8 - destpos_bit;
						destpos++;
						destpos_bit = 0;
					}
					else
					{
						destpos_bit += _bitsPerRun - j;
						j = _bitsPerRun;
					}
				}
			}

			return destpos;
		}

		/// <summary>
		/// Packs the same way as DoRLECompression, but splits each run counter into its set bits.
		/// Each set bit j becomes its own code, holding the value bit plus the exponent j in the
		/// low bits. Widths are limited to 2..8.
		/// </summary>
		public int DoExpRLECompression(byte[] _src, byte[] _dest, int _bitsPerRun)
		{
			if (_bitsPerRun < 2)
				return 0;

			if (_bitsPerRun > 8)
				return 0;

			if (_dest != null)
			{
				for (int i = 0; i < _dest.Length; i++)
				{
					_dest[i] = 0;
				}
			}

			int maxlength = 0;

			for (int i = 0; i < _bitsPerRun - 1; i++)
				maxlength |= 1 << i;

			// The counter cap becomes a power of two whose exponent is the largest code field: for
			// _bitsPerRun 4 the field maximum is 7, so the cap is 128.
			maxlength = 1 << maxlength;

			int srclength = _src.Length;

			// note: bits are written from the LSB up to MSB.
			int destpos = 0;
			int destpos_bit = 0;

			byte firstval = _src[0];
			int length = 0;
			for (int i = 1; i < srclength; i++)
			{
				if (_src[i] != firstval || length == maxlength)
				{
					// Emits one code per set bit, lowest first, clearing each bit so the loop ends
					// when the counter reaches zero. Example: counter 5 (binary 101) gives codes
					// with exponents 0 and 2.
					for (int j = 0; length != 0; j++)
					{
						if ((length & (1 << j)) != 0)
						{
							uint dword = ((uint)(firstval & 1) << (_bitsPerRun - 1)) | (uint)j;

							for (int k = 0; k < _bitsPerRun; )
							{
								if (_dest != null)
									_dest[destpos] |= (byte)(dword >> k << destpos_bit);

								if (destpos_bit + (_bitsPerRun - k) >= 8)
								{
									k += 8 - destpos_bit;
									destpos++;
									destpos_bit = 0;
								}
								else
								{
									destpos_bit += _bitsPerRun - k;
									k = _bitsPerRun;
								}
							}

							length &= ~(1 << j);
						}
					}

					firstval = _src[i];
					length = 0;
				}
				else
				{
					length++;
				}
			}

			// Flushes the final run's counter the same way.
			for (int j = 0; length != 0; j++)
			{
				if ((length & (1 << j)) != 0)
				{
					uint dword = ((uint)(firstval & 1) << (_bitsPerRun - 1)) | (uint)j;

					for (int k = 0; k < _bitsPerRun; )
					{
						if (_dest != null)
							_dest[destpos] |= (byte)(dword >> k << destpos_bit);

						if (destpos_bit + (_bitsPerRun - k) >= 8)
						{
							k += 8 - destpos_bit;
							destpos++;
							destpos_bit = 0;
						}
						else
						{
							destpos_bit += _bitsPerRun - k;
							k = _bitsPerRun;
						}
					}

					length &= ~(1 << j);
				}
			}

			return destpos;
		}

		/// <summary>
		/// Encodes data as one byte per run. Bit 7 is the low bit of the pixel value and bits 0-6
		/// count repeats after the first pixel, capped at 127, so one byte covers up to 128 pixels.
		/// Example: pixels 0,0,0,255 give 0x02 then 0x80. The scratch buffer allows one run per
		/// pixel, and rledata is trimmed to the runs used.
		/// </summary>
		public void GenerateCompressedMask()
		{
			int datasize = this.width * this.height;
			byte[] dwords = new byte[this.width * this.height];

			int dwordpos = 0;

			byte firstval = this.data[0];
			byte length = 0;
			for (int i = 1; i < datasize; i++)
			{
				if (this.data[i] != firstval || length == 127)
				{
					dwords[dwordpos++] = (byte)(((firstval & 1) << 7) | length);
					firstval = this.data[i];
					length = 0;
				}
				else
				{
					length++;
				}
			}

			dwords[dwordpos++] = (byte)(((firstval & 1) << 7) | length);

			this.rledata = new byte[dwordpos];

			System.Buffer.BlockCopy(dwords, 0, this.rledata, 0, dwordpos);
		}

		/// <summary>
		/// Builds the mask for one frame at the given scale. With _bboxmode 0 the bounds are the
		/// frame's extent times _scale. Other modes take the given inclusive bounds and make them
		/// exclusive by adding 1 to right and bottom. _colkind 0 rasterises each Shape's triangles,
		/// 1 fills the box, and 2 and 3 fill an inscribed ellipse or diamond. Other values leave
		/// the mask empty. The result is compressed into rledata in every case.
		/// </summary>
		public void GenerateFromFrame(TimelineFrame _frame, List<DictionaryItem> _dis, int _width, int _height, float _scale, int _bboxleft, int _bboxright, int _bboxtop, int _bboxbottom, int _bboxmode, int _colkind)
		{
			this.data = new byte[_width * _height];
			this.width = _width;
			this.height = _height;

			for (int i = 0; i < _width * _height; i++)
				this.data[i] = 0;

			if (_bboxmode == 0)
			{
				this.bboxleft = (int)(_frame.MinX * _scale);
				this.bboxright = (int)(_frame.MaxX * _scale);
				this.bboxtop = (int)(_frame.MinY * _scale);
				this.bboxbottom = (int)(_frame.MaxY * _scale);
			}
			else
			{
				this.bboxleft = _bboxleft;
				this.bboxright = _bboxright;
				this.bboxtop = _bboxtop;
				this.bboxbottom = _bboxbottom;

				this.bboxright += 1;
				this.bboxbottom += 1;
			}

			// Clamps the sides that can leave the mask, keeping the fill loops inside data.
			if (this.bboxleft < 0)
				this.bboxleft = 0;

			if (this.bboxright > this.width)
				this.bboxright = this.width;

			if (this.bboxtop < 0)
				this.bboxtop = 0;

			if (this.bboxbottom > this.height)
				this.bboxbottom = this.height;

			if (_colkind == 0) // precise
			{
				// Objects whose dictionary entry is not a Shape contribute nothing. Each
				// triangle's index triple is transformed by the object's matrix to integer
				// coordinates, then scaled into mask pixels.
				for (int i = 0; i < _frame.Objects.Count; i++)
				{
					TimelineObject Entry = _frame.Objects[i];
					DictionaryItem Entity = _dis[Entry.CharIndex];

					if (Entity is Shape)
					{
						Shape shape = Entity as Shape;

						for (int j = 0; j < shape.shapeData.StyleGroups.Count; j++)
						{
							StyleGroup Group = shape.shapeData.StyleGroups[j];

							for (int k = 0; k < Group.SubShapes.Count; k++)
							{
								SubShape Part = Group.SubShapes[k];

								for (int l = 0; l < Part.Triangles.Count; l += 3)
								{
									int index1 = Part.Triangles[l];
									int index2 = Part.Triangles[l + 1];
									int index3 = Part.Triangles[l + 2];

									int xt1, xt2, xt3;
									int yt1, yt2, yt3;

									Entry.transMat.Mult(Part.Points[index1], out xt1, out yt1);
									Entry.transMat.Mult(Part.Points[index2], out xt2, out yt2);
									Entry.transMat.Mult(Part.Points[index3], out xt3, out yt3);

									Vec2f[] points = new Vec2f[3]
									{
										new Vec2f(),
										new Vec2f(),
										new Vec2f(),
									};

									points[0].X = xt1 * _scale;
									points[0].Y = yt1 * _scale;
									points[1].X = xt2 * _scale;
									points[1].Y = yt2 * _scale;
									points[2].X = xt3 * _scale;
									points[2].Y = yt3 * _scale;

									RasteriseTri(points);
								}

								// Line geometry is rasterised the same way, so strokes count as
								// solid too.
								for (int l = 0; l < Part.LineTriangles.Count; l += 3)
								{
									int index1 = Part.LineTriangles[l];
									int index2 = Part.LineTriangles[l + 1];
									int index3 = Part.LineTriangles[l + 2];

									int xt1, xt2, xt3;
									int yt1, yt2, yt3;

									Entry.transMat.Mult(Part.LinePoints[index1], out xt1, out yt1);
									Entry.transMat.Mult(Part.LinePoints[index2], out xt2, out yt2);
									Entry.transMat.Mult(Part.LinePoints[index3], out xt3, out yt3);

									Vec2f[] points = new Vec2f[3]
									{
										new Vec2f(),
										new Vec2f(),
										new Vec2f(),
									};

									points[0].X = xt1 * _scale;
									points[0].Y = yt1 * _scale;
									points[1].X = xt2 * _scale;
									points[1].Y = yt2 * _scale;
									points[2].X = xt3 * _scale;
									points[2].Y = yt3 * _scale;

									RasteriseTri(points);
								}
							}
						}
					}
				}
			}
			else if (_colkind == 1) // rectangle
			{
				for (int yrow = this.bboxtop; yrow < this.bboxbottom; yrow++)
				{
					for (int xcol = this.bboxleft; xcol < this.bboxright; xcol++)
					{
						this.data[yrow * this.width + xcol] = 255;
					}
				}
			}
			else if (_colkind == 2) // ellipse
			{
				// halfwidth and halfheight hold the box centre, found with integer division before
				// conversion, and the 0.5 added to the radii reaches the pixel edges. Example:
				// left 0 and right 10 give centre 4 and radius 4.5, so on the centre row columns 0
				// to 8 fall inside.
				float halfwidth = (this.bboxleft + (this.bboxright - 1)) / 2;
				float halfheight = (this.bboxbottom - 1 + this.bboxtop) / 2;

				float rhalfwidth = (halfwidth - this.bboxleft) + 0.5f;
				float rhalfheight = (halfheight - this.bboxtop) + 0.5f;

				for (int yrow = this.bboxtop; yrow < this.bboxbottom; yrow++)
				{
					for (int xcol = this.bboxleft; xcol < this.bboxright; xcol++)
					{
						// The positive-radius check keeps the division off an inverted box; a
						// pixel is set when its normalised squared distance from the centre is at
						// most 1.
						if (rhalfwidth > 0 && rhalfheight > 0)
							if (System.Math.Pow(((xcol - halfwidth) / rhalfwidth), 2) + System.Math.Pow(((yrow - halfheight) / rhalfheight), 2) <= 1)
								this.data[yrow * this.width + xcol] = 255;
					}
				}
			}
			else if (_colkind == 3) // diamond
			{
				float halfwidth = (this.bboxleft + (this.bboxright - 1)) / 2;
				float halfheight = (this.bboxbottom - 1 + this.bboxtop) / 2;

				float rhalfwidth = (halfwidth - this.bboxleft) + 0.5f;
				float rhalfheight = (halfheight - this.bboxtop) + 0.5f;

				for (int yrow = this.bboxtop; yrow < this.bboxbottom; yrow++)
				{
					for (int xcol = this.bboxleft; xcol < this.bboxright; xcol++)
					{
						// Uses the same centre and radii as the ellipse, but the test sums
						// absolute normalised offsets, which gives a diamond.
						if (rhalfwidth > 0 && rhalfheight > 0)
							if (System.Math.Abs((xcol - halfwidth) / rhalfwidth) + System.Math.Abs((yrow - halfheight) / rhalfheight) <= 1)
								this.data[yrow * this.width + xcol] = 255;
					}
				}
			}

			this.GenerateCompressedMask();
		}

		/// <summary>
		/// ORs the pixel data of every given mask into one, taking the size from the first mask, so
		/// each mask needs at least that many pixels. A null list leaves this mask unchanged, and
		/// the bbox fields are not touched.
		/// </summary>
		public void GenerateFromMergedMasks(List<CollisionMask> _masks)
		{
			if (_masks == null)
				return;

			this.width = _masks[0].width;
			this.height = _masks[0].height;

			this.data = new byte[this.width * this.height];

			for (int i = 0; i < this.width * this.height; i++)
				this.data[i] = 0;

			for (int i = 0; i < _masks.Count; i++)
			{
				byte[] m = _masks[i].data;

				for (int j = 0; j < this.width * this.height; j++)
				{
					this.data[j] |= m[j];
				}
			}

			this.GenerateCompressedMask();
		}
	}
}
