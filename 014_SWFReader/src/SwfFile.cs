/*
 * Converts a parsed SWF movie into the compiler's own shape, bitmap, font, text and sprite
 * objects, and writes them out. Load parses the file and counts tags for the console progress bar.
 * ParseTags then walks the tag list, recursing into sprite definitions, to fill DictionaryItems
 * and the root sprite's display list; it builds shape geometry on pool threads and sets bits in
 * statusFlags for features it cannot handle, and Timeline.Build turns the result into a timeline.
 * GetSWFData then calls GenerateBitmapInfo to assign texture entries to gradients and bitmaps, and
 * BuildYYSToStream writes the header, the JPEG tables and the timeline. GenerateImages and
 * GenerateShapes instead render whole frames or single items to PNG files through ShapeDrawer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using GMAssetCompiler;


namespace SWFReader
{
	/// <summary>
	/// Holds all the state of one conversion. Load fills the instance fields and the later steps
	/// read them, so GenerateBitmapInfo and BuildYYSToStream need timeline to be set first. The
	/// thread counters are static, so every instance shares them.
	/// </summary>
	public class SwfFile
	{
		/// <summary>
		/// Set by Load from the parser's header.
		/// </summary>
		public SWFHeader Header { get; private set; }
		/// <summary>
		/// Written as the second header integer by BuildYYSToStream.
		/// </summary>
		public const int FileVersion = 8;
		/// <summary>
		/// High bit of the first header integer; the low 31 bits carry the JPEG table length.
		/// </summary>
		public const int SWF_EXT_FLAG = unchecked((int)0x80000000);
		/// <summary>
		/// Every item built while parsing, in tag order, including items inside sprites. Lookups by
		/// Id take the first match, and a text tag can only find a font that was parsed before it.
		/// </summary>
		public List<DictionaryItem> DictionaryItems = new List<DictionaryItem>();
		/// <summary>
		/// Replaced by Load; ParseTags appends frame snapshots to its displayList.
		/// </summary>
		public Sprite RootSprite = new Sprite();
		/// <summary>
		/// Shared tables from the JPEG tables tag, with the four leading bytes dropped when
		/// IsBrokenJPEGData matches. They are passed to each bitmap decoder and written after the
		/// header.
		/// </summary>
		public byte[] JPEGtables = null;
		/// <summary>
		/// Built once by GenerateBitmapInfo. Index 0 is always a 1x1 white image, and each gradient
		/// or bitmap stores its own position here as tpeindex.
		/// </summary>
		public List<SwfBitmapEntry> bitmaps = null;
		/// <summary>
		/// Null means nothing is loaded yet; GetSWFData, GenerateImages and GenerateShapes call
		/// Load only while it is null.
		/// </summary>
		public Timeline timeline = null;
		/// <summary>
		/// Bit i set means Load reports SWFUsageStrings[i]; for example 1 (bit 0) is ActionScript,
		/// 256 (bit 8) is the focal radial gradient and 4096 is bit 12, the last entry.
		/// </summary>
		public int statusFlags = 0;
		/// <summary>
		/// Filled by CountTags and used only to scale the progress output, so it must equal the
		/// number of tags ParseTags steps through, nested ones included.
		/// </summary>
		public int totalNumTags;
		/// <summary>
		/// Indexed by the bit position in statusFlags, so its order must stay in step with the flag
		/// values set in ParseTags, BuildStyleLists and Load.
		/// </summary>
		public string[] SWFUsageStrings = { "ActionScript", "Video", "Audio (shouldn't cause issues but will be ignored)", "Morphing Shapes", "Filters (on a movie clip)", "Blend modes other than 'normal'", "Buttons", "9 Slice Scaling", "Radial gradient with offset focal point", "Non-embedded font characters", "Importing assets from another SWF file", "SWF file version too high - we only support up to Flash Player 11.6 (may still work however)", "" };

		/// <summary>
		/// Load overwrites this with its pixel tolerance times 20.
		/// </summary>
		public float ShapeTolerance = 10.0f;	// Size of pixel used to determine appropriate level of shape detail
		public const float GlyphTolerance = 40.0f; // Size of pixel used to detmine appropriate level of detail for font glyphs
		public static bool BigEndian = false;	// Whether shape data is stored in big-endian format (only relevant for windows build)

		/// <summary>
		/// Upper bound on concurrent shape builders, counting the thread that calls ParseTags.
		/// </summary>
		public static int NumThreadsToUse = Environment.ProcessorCount;
		/// <summary>
		/// Starts at 1 for the calling thread. Each pool worker adds 1 while it runs, so any
		/// ParseTags started meanwhile sees fewer free threads.
		/// </summary>
		public static int NumActiveThreads = 1;
		public static Object CritObj = new Object();

		/// <summary>
		/// Formats all nine elements row by row for trace output; a null matrix prints as the word
		/// null.
		/// </summary>
		private static string Matrix2String(SWFMatrix _mat)
		{
			if (_mat == null)
				return "null";
			return string.Format("[ {0} {1} {2} {3} {4} {5} {6} {7} {8} ]", _mat.elements[0, 0], _mat.elements[0, 1],
					_mat.elements[0, 2], _mat.elements[1, 0], _mat.elements[1, 1], _mat.elements[1, 2], _mat.elements[2, 0],
					_mat.elements[2, 1], _mat.elements[2, 2]);
		}

		/// <summary>
		/// Copies the SWF matrix element for element into a row-major Matrix33, with no inversion;
		/// used for placements and text matrices.
		/// </summary>
		private static Matrix33 getMatrix(SWFMatrix _mat)
		{
			return new Matrix33(_mat.elements[0, 0], _mat.elements[0, 1], _mat.elements[0, 2],
					_mat.elements[1, 0], _mat.elements[1, 1], _mat.elements[1, 2],
					_mat.elements[2, 0], _mat.elements[2, 1], _mat.elements[2, 2]);
		}

		/// <summary>
		/// Inverts the 2x2 linear part and the translation of an affine matrix, so fill styles can
		/// map shape coordinates back into bitmap or gradient space. Example: a scale of 2 with
		/// translation (10,0) gives det 4, diagonal entries 0.5 and translation -(0.5*10) = -5. The
		/// third row is taken from a fresh SWFMatrix, not from _mat.
		/// </summary>
		private static Matrix33 getInverseMatrix(SWFMatrix _mat)
		{
			SWFMatrix temp = new SWFMatrix();
			float det = _mat.elements[0, 0] * _mat.elements[1, 1] - _mat.elements[0, 1] * _mat.elements[1, 0];
			// A singular matrix has no inverse, so only the translation is negated and the linear
			// part keeps whatever a new SWFMatrix holds.
			if (det == 0)
			{
				temp.elements[0, 2] = -_mat.elements[0, 2];
				temp.elements[1, 2] = -_mat.elements[1, 2];
			}
			else
			{
				float invdet = 1 / det;
				temp.elements[0, 0] = _mat.elements[1, 1] * invdet;
				temp.elements[1, 1] = _mat.elements[0, 0] * invdet;
				temp.elements[0, 1] = -_mat.elements[0, 1] * invdet;
				temp.elements[1, 0] = -_mat.elements[1, 0] * invdet;
				// The inverse translation is -(A^-1 * t), built from the linear entries that were
				// already inverted above.
				temp.elements[0, 2] = -(temp.elements[0, 0] * _mat.elements[0, 2] + temp.elements[0, 1] * _mat.elements[1, 2]);
				temp.elements[1, 2] = -(temp.elements[1, 0] * _mat.elements[0, 2] + temp.elements[1, 1] * _mat.elements[1, 2]);
			}

			return new Matrix33(temp.elements[0, 0], temp.elements[0, 1], temp.elements[0, 2],
					temp.elements[1, 0], temp.elements[1, 1], temp.elements[1, 2],
					temp.elements[2, 0], temp.elements[2, 1], temp.elements[2, 2]);
		}

		/// <summary>
		/// Passes the multipliers in red, green, blue, alpha order, then the add terms in the same
		/// order.
		/// </summary>
		private static ColTransform getColTransform(SWFColourTransformWithAlpha _coltrans)
		{
			return new ColTransform(_coltrans.RedMult, _coltrans.GreenMult, _coltrans.BlueMult, _coltrans.AlphaMult,
					_coltrans.RedAdd, _coltrans.GreenAdd, _coltrans.BlueAdd, _coltrans.AlphaAdd);
		}

		private static string Color2String(SWFColourTransformWithAlpha _cx)
		{
			if (_cx == null)
				return "null";
			return string.Format("[ *{0} +{1}, *{2} +{3}, *{4} +{5}, *{6} +{7} ]", _cx.RedMult, _cx.RedAdd, _cx.GreenMult,
					_cx.GreenAdd, _cx.BlueMult, _cx.BlueAdd, _cx.AlphaMult, _cx.AlphaAdd);
		}

		/// <summary>
		/// Classifies image bytes by their leading signature. If the data matches all of PNGHeader
		/// the result is PNG; otherwise, if it matches GIFHeader, GIF; otherwise JPEG. Data shorter
		/// than a table fails that table, so an empty array comes out as JPEG.
		/// </summary>
		private static eBitmapType DetermineBitmapType(byte[] _imagedata)
		{
			byte[] PNGHeader = { 137, 80, 78, 71, 13, 10, 26, 10 };
			byte[] GIFHeader = { 71, 73, 70, 56, 57, 97 };
			eBitmapType retval = eBitmapType.ePNG;
			for (int i = 0; i < PNGHeader.Length; i++)
			{
				if (i >= _imagedata.Length || _imagedata[i] != PNGHeader[i])
				{
					retval = eBitmapType.eGIF;
					break;
				}
			}

			if (retval == eBitmapType.eGIF)
			{
				for (int i = 0; i < GIFHeader.Length; i++)
				{
					if (i >= _imagedata.Length || _imagedata[i] != GIFHeader[i])
					{
						retval = eBitmapType.eJPEG;
						break;
					}
				}
			}

			return retval;
		}

		/// <summary>
		/// True only when the data starts with exactly the four bytes of JPEGHeader, and callers
		/// then drop those four bytes. An array shorter than four bytes is reported as not broken.
		/// </summary>
		private static bool IsBrokenJPEGData(byte[] _imagedata)
		{
			byte[] JPEGHeader = { 255, 217, 255, 216 };
			if (_imagedata.Length < JPEGHeader.Length)
				return false;
			for (int i = 0; i < JPEGHeader.Length; i++)
			{
				if (_imagedata[i] != JPEGHeader[i])
				{
					return false;
				}
			}

			return true;
		}

		private static string BitmapType2String(eBitmapType _type)
		{
			switch (_type)
			{
				case eBitmapType.eJPEGNoHeader: return string.Format("JPEGNoHeader");
				case eBitmapType.eJPEG: return string.Format("JPEG");
				case eBitmapType.eJPEGWithAlpha: return string.Format("JPEGWithAlpha");
				case eBitmapType.ePNG: return string.Format("PNG");
				case eBitmapType.eGIF: return string.Format("GIF");
				case eBitmapType.eLossless8bit: return string.Format("Lossless8bit");
				case eBitmapType.eLossless15bit: return string.Format("Lossless15bit");
				case eBitmapType.eLossless24bit: return string.Format("Lossless24bit");
				case eBitmapType.eLossless8bitA: return string.Format("Lossless8bitA");
				case eBitmapType.eLossless32bit: return string.Format("Lossless32bit");
				default: return string.Format("Unknown");
			}
		}

		public void Trace(String _format)
		{

		}

		public void Trace(String _format, params Object[] _p)
		{

		}

		/// <summary>
		/// Flattens a quadratic Bezier into line segments by recursive halving. The test compares
		/// the chord midpoint with the curve point at t=0.5. If they are closer than
		/// _curveTolerance, only the end point is added; otherwise the curve is split at de
		/// Casteljau midpoints and both halves are processed. Example: (0,0),(40,40),(80,0)
		/// deviates by 20, which is above a tolerance of 10, so it splits; each half deviates by 5
		/// and emits one line, giving two segments.
		/// </summary>
		private static void curve(ShapeData shapedata, float p0x, float p0y, float p1x, float p1y, float p2x, float p2y, float _curveTolerance, float _HDcurveTolerance, List<Rectf> _currHDzones, List<Rectf> _newHDzones)
		{
			//parameter 0: start of line, parameter 1: curve control point, parameter 2: end of line
			float LineRoute0CenX, LineRoute0CenY, LineCenX, LineCenY;
			double LineSq, LineLength;

			// Midpoint of the chord from start to end.
			LineRoute0CenX = (p0x + p2x) / 2;
			LineRoute0CenY = (p0y + p2y) / 2;
			// For a quadratic curve this is the point at t=0.5: halfway between the chord midpoint
			// and the control point.
			LineCenX = (LineRoute0CenX + p1x) / 2;
			LineCenY = (LineRoute0CenY + p1y) / 2;
			LineSq = (LineRoute0CenX - LineCenX) * (LineRoute0CenX - LineCenX) + (LineRoute0CenY - LineCenY) * (LineRoute0CenY - LineCenY);
			LineLength = Math.Sqrt(LineSq);

			float _p2x, _p2y;

			_p2x = p2x;
			_p2y = p2y;

			float tol = _curveTolerance;

			// Flat enough, so only the end point is emitted. The start point is already the newest
			// point in shapedata, so AddLine joins index-1 to the new index. Coordinates are
			// truncated to int.
			if (LineLength < tol)
			{
				int p2_i = shapedata.AddPoint((int)_p2x, (int)_p2y);
				shapedata.AddLine(p2_i - 1, p2_i);
				return;
			}
			else
			{
				// First half: the start point, the midpoint of start and control, and the curve
				// midpoint. The second half uses the curve midpoint, the midpoint of control and
				// end, and the end point. The first half must run first so that its points come
				// before the second half's.
				curve(shapedata, p0x, p0y, (float)((double)(p0x + p1x) / 2.0), (float)((double)(p0y + p1y) / 2.0), LineCenX, LineCenY
					, _curveTolerance, _HDcurveTolerance, _currHDzones, _newHDzones);
				curve(shapedata, LineCenX, LineCenY, (float)((double)(p1x + p2x) / 2.0), (float)((double)(p1y + p2y) / 2.0), p2x, p2y
					, _curveTolerance, _HDcurveTolerance, _currHDzones, _newHDzones);
				return;
			}
		}

		/// <summary>
		/// Converts SWF fill and line style arrays into the compiler's style data, one output entry
		/// per input entry in the same order. This keeps the 1-based style indices in shape records
		/// pointing at the right entry once BuildShapeData subtracts one. Bitmap and gradient fills
		/// keep the inverse of their SWF matrix and set flag 4096.
		/// </summary>
		private void BuildStyleLists(out List<FillStyleData> _fillstyles, out List<LineStyleData> _linestyles,
				SWFFillStyleArray _fillstylecollection, SWFLineStyleArray _linestylecollection)
		{
			// Create the style lists for this grouping
			int index = 0;
			_fillstyles = new List<FillStyleData>();
			foreach (SWFFillStyle fs in _fillstylecollection.FillStyles)
			{
				FillStyleData fsd = null;
				eBitmapFillType bitmapfilltype = eBitmapFillType.eRepeat;
				eGradientType gradienttype = eGradientType.eLinear;

				switch (fs.Type)
				{
					// 0x40 to 0x43 are bitmap fills; they differ only in the fill mode chosen
					// below, with repeat as the default for 0x40.
					case 0x40:
					case 0x41:
					case 0x42:
					case 0x43:
						if (fs.Type == 0x41)
							bitmapfilltype = eBitmapFillType.eClamp;
						else if (fs.Type == 0x42)
							bitmapfilltype = eBitmapFillType.eRepeatPoint;
						else if (fs.Type == 0x43)
							bitmapfilltype = eBitmapFillType.eClampPoint;
						BitmapFillStyleData bsd = new BitmapFillStyleData();
						Trace("{0} :: BitmapFill :: (Matrix={1}, CharID={2})", index, Matrix2String(fs.BitmapMatrix), fs.BitmapId);
						bsd.bitmapFillType = bitmapfilltype;
						// The inverse maps shape-space points into bitmap space;
						// GenerateBitmapInfo later scales this by the decoded image's size.
						bsd.transMat = getInverseMatrix(fs.BitmapMatrix);
						bsd.charID = fs.BitmapId;
						fsd = bsd;
						statusFlags |= 4096;
						break;
					// 0x10 is linear and 0x12 and 0x13 are radial. 0x13 also raises flag 256
					// (offset focal point), and this code reads no focal value.
					case 0x10:
					case 0x12:
					case 0x13:
						if (fs.Type == 0x12 || fs.Type == 0x13)
							gradienttype = eGradientType.eRadial;
						if (fs.Type == 0x13)
							statusFlags |= 256;
						GradientFillStyleData gsd = new GradientFillStyleData();
						Trace("{0} :: GradientFill :: (Matrix={1}, NumRecords={2})", index, Matrix2String(fs.GradientMatrix), fs.GradientData.NumGradients);
						gsd.gradType = gradienttype;
						gsd.transMat = getInverseMatrix(fs.GradientMatrix);
						for (int i = 0; i < fs.GradientData.NumGradients; i++)
						{
							SWFGradRecord gr = fs.GradientData.GradientRecords[i];
							GradientRecord tgr = new GradientRecord();
							tgr.ratio = gr.Ratio;
							if (gr.Colour is SWFRGBA)
							{
								SWFRGBA c = (gr.Colour as SWFRGBA);
								Trace("GradientRecord :: (Ratio={0}, ({1},{2},{3},{4}))", gr.Ratio, c.red, c.green, c.blue, c.alpha);
								tgr.red = c.red;
								tgr.green = c.green;
								tgr.blue = c.blue;
								tgr.alpha = c.alpha;
							}
							else
							{
								Trace("GradientRecord :: (Ratio={0}, ({1},{2},{3}))", gr.Ratio, gr.Colour.red, gr.Colour.green, gr.Colour.blue);
								tgr.red = gr.Colour.red;
								tgr.green = gr.Colour.green;
								tgr.blue = gr.Colour.blue;
								tgr.alpha = 255;
							}

							// Check for duplicate
							bool duplicate = false;
							// A record whose ratio already appears is dropped, so the first colour
							// given for a ratio wins; for example, ratios 0, 128, 128, 255 keep
							// three records.
							for (int j = 0; j < gsd.gradRecords.Count; j++)
							{
								if (gsd.gradRecords[j].ratio == tgr.ratio)
								{
									duplicate = true;
									break;
								}
							}
							if (!duplicate)
								gsd.gradRecords.Add(tgr);
						}
						// The records are put in ratio order only after the duplicate filter.
						gsd.SortByRatio();
						fsd = gsd;
						statusFlags |= 4096;
						break;

					// Solid fill; a plain RGB colour gets alpha 255.
					case 0x00:
						{
							SolidFillStyleData ssd = new SolidFillStyleData();
							if (fs.Colour is SWFRGBA)
							{
								SWFRGBA c = (fs.Colour as SWFRGBA);
								Trace("{0} :: SolidFill :: ({1},{2},{3},{4})", index, c.red, c.green, c.blue, c.alpha);
								ssd.red = c.red;
								ssd.green = c.green;
								ssd.blue = c.blue;
								ssd.alpha = c.alpha;
							}
							else
							{
								Trace("{0} :: SolidFill :: ({1},{2},{3})", index, fs.Colour.red, fs.Colour.green, fs.Colour.blue);
								ssd.red = fs.Colour.red;
								ssd.green = fs.Colour.green;
								ssd.blue = fs.Colour.blue;
								ssd.alpha = 255;
							}
							fsd = ssd;
						}
						break;
					default: Trace(fs.ToString()); break;
				}
				// Added even when fsd is still null for an unknown type, so list positions keep
				// matching the SWF style indices.
				_fillstyles.Add(fsd);
				index++;
			}

			index = 0;
			_linestyles = new List<LineStyleData>();
			foreach (SWFLineStyle ls in _linestylecollection.LineStyles)
			{
				LineStyleData lsd = new LineStyleData();
				// Lines with a fill style keep LineStyleData's own colour values; only plain
				// coloured lines copy a colour.
				if (ls.HasFill == false)
				{
					if (ls.Colour is SWFRGBA)
					{
						SWFRGBA c = (ls.Colour as SWFRGBA);
						Trace("{0} :: LineStyle :: ({1},{2},{3},{4}), width={5}", index, c.red, c.green, c.blue, c.alpha, ls.Width);
						lsd.red = c.red;
						lsd.green = c.green;
						lsd.blue = c.blue;
						lsd.alpha = c.alpha;
					}
					else
					{
						Trace("{0} :: LineStyle :: ({1},{2},{3}), width={4}", index, ls.Colour.red, ls.Colour.green, ls.Colour.blue, ls.Width);
						lsd.red = ls.Colour.red;
						lsd.green = ls.Colour.green;
						lsd.blue = ls.Colour.blue;
						lsd.alpha = 255;
					}
				}
				else
				{
					Trace("NOT SUPPORTED! {0} :: LineStyle :: HasFill=true, width={1}", index, ls.Width);
				}
				lsd.width = ls.Width;
				// Values outside 0..2 leave the cap and join fields as LineStyleData set them.
				switch (ls.StartCapStyle)
				{
					case 0: lsd.startcapstyle = LineCapStyle.Round; break;
					case 1: lsd.startcapstyle = LineCapStyle.None; break;
					case 2: lsd.startcapstyle = LineCapStyle.Square; break;
				}
				switch (ls.EndCapStyle)
				{
					case 0: lsd.endcapstyle = LineCapStyle.Round; break;
					case 1: lsd.endcapstyle = LineCapStyle.None; break;
					case 2: lsd.endcapstyle = LineCapStyle.Square; break;
				}
				switch (ls.JoinStyle)
				{
					case 0: lsd.joinstyle = LineJoinStyle.Round; break;
					case 1: lsd.joinstyle = LineJoinStyle.Bevel; break;
					case 2: lsd.joinstyle = LineJoinStyle.Miter; break;
				}
				lsd.noclose = ls.NoClose;
				// The miter limit is read as 8.8 fixed point: 512 becomes 2.0.
				lsd.miterlimitfactor = ls.MiterLimitFactor / 256.0f;
				_linestyles.Add(lsd);
				index++;
			}
		}

		/// <summary>
		/// Turns shape records into ShapeData. Style change records open new sub-shapes and style
		/// groups, edges add points and lines in absolute coordinates scaled by _coordscale, and
		/// the end record finalises the shape through FinaliseShape. _s supplies the initial
		/// styles; it is null for font glyphs, and then the first style change record installs a
		/// single white solid fill. Null records give null. On pool workers, its only write to
		/// shared state is OR-ing bits into statusFlags inside BuildStyleLists.
		/// </summary>
		public ShapeData BuildShapeData(List<SWFShapeRecord> _records, SWFShape _s, int _flipVerts, float _curveTolerance, int _coordscale)
		{
			if (_records == null)
				return null;

			// List of the high-detail bounding zones we must obey
			List<Rectf> _currHDzones = new List<Rectf>();
			// List of the NEW high-detail bounding zones for this edge run
			List<Rectf> _newHDzones = new List<Rectf>();

			ShapeData shapedata = new ShapeData();

			// Begin a shape decomposition
			bool success = false;
			// Parallel arrays holding the coordinate scale and tolerance ratio for each attempt;
			// with one entry each, every pass uses scale 1 and ratio 1.
			int[] usedScales = { 1 };
			float[] usedTolRatios = { 1.0f };

			int currScaleIndex = 0;
			bool increaseTolerances = true;
			// Each pass rebuilds shapedata from nothing; the loop repeats only when the end-shape
			// branch clears success.
			do
			{
				success = true;
				shapedata = new ShapeData();
				int currScale = usedScales[currScaleIndex];
				float currCurveTol = usedTolRatios[currScaleIndex];
				// With _coordscale 1 and scale 1, twip coordinates go in unchanged. A larger scale
				// multiplies both the coordinates and the curve tolerance, so flattening stays the
				// same relative to the geometry.
				int coordScale = _coordscale * currScale;
				float localCurveTolerance = _curveTolerance * currScale;
				float HDcurveTolerance = (_curveTolerance / currCurveTol);

				// Compile latest list of HD zones into current list, while removing any zones that are enclosed by another rectangle
				for (int i = 0; i < _newHDzones.Count; i++)
				{
					bool enclosed = false;
					for (int j = 0; j < _currHDzones.Count; j++)
					{
						if (_currHDzones[j].Contains(_newHDzones[i]))
						{
							enclosed = true;
							break;
						}
					}
					if (!enclosed)
						_currHDzones.Add(new Rectf(_newHDzones[i]));
				}

				// Since we've just migrated our list, clear the new list again
				_newHDzones = new List<Rectf>();

				// Create a set of scaled HD zones for this pass
				List<Rectf> _scaledHDzones = new List<Rectf>();
				for (int i = 0; i < _currHDzones.Count; i++)
				{
					Rectf temprect = _currHDzones[i];
					// Rectf takes minX, maxX, minY, maxY in that order, matching the fields read
					// here.
					_scaledHDzones.Add(new Rectf(temprect.minX * currScale, temprect.maxX * currScale, temprect.minY * currScale, temprect.maxY * currScale));
				}
				// Create the style lists for this grouping
				if (_s != null)
				{
					List<FillStyleData> fillstyles;
					List<LineStyleData> linestyles;
					SWFFillStyleArray fillstylecollection = new SWFFillStyleArray();
					SWFLineStyleArray linestylecollection = new SWFLineStyleArray();
					// A plain SWFShape has no style arrays, so empty arrays are used and the group
					// starts with no styles.
					if (_s is SWFShapeWithStyle)
					{
						SWFShapeWithStyle sws = (_s as SWFShapeWithStyle);
						fillstylecollection = sws.FillStyles;
						linestylecollection = sws.LineStyles;
					}

					BuildStyleLists(out fillstyles, out linestyles, fillstylecollection, linestylecollection);

					// Begin the shape check
					shapedata.StartStyleGroup(fillstyles, linestyles);
				}
				int fillstyle0, fillstyle1, linestyle;
				// A style index of 0 means no style. x and y track the pen in scaled units across
				// all records.
				fillstyle0 = fillstyle1 = linestyle = 0;
				int x, y;
				x = 0;
				y = 0;
				int numpoints = 0;
				int points2 = 0;
				foreach (SWFShapeRecord sr in _records)
				{
					string _tempstr;
					switch (_tempstr = sr.GetType().Name)
					{
						case "SWFStyleChangeRecord":
							SWFStyleChangeRecord scr = sr as SWFStyleChangeRecord;
							bool movedir = true;
							// A move-to position is absolute, so the pen is replaced rather than
							// shifted by the delta.
							if (scr.MoveTo)
							{
								x = scr.MoveDeltaX * coordScale;
								y = scr.MoveDeltaY * coordScale;
								movedir = true;
							}
							bool newstyles = false;
							// A style group is also forced when none exists yet, which happens for
							// glyphs built with a null _s.
							if (scr.NewStyles || shapedata.StyleGroups.Count == 0)
							{
								newstyles = true;
							}
							if (movedir || newstyles)
							{
								// Closes the previous sub-shape before any style index changes.
								shapedata.FinaliseSubShape();
								if (scr.FillStyle0Change)
									fillstyle0 = (int)scr.FillStyle0;
								if (scr.FillStyle1Change)
									fillstyle1 = (int)scr.FillStyle1;
								if (scr.LineStyleChange)
									linestyle = (int)scr.LineStyle;
								if (newstyles)
								{
									// No new styles but no group yet: a single white solid fill
									// becomes style 1, and there are no line styles.
									if (scr.NewStyles == false)
									{
										SWFFillStyleArray fillstylecollection = new SWFFillStyleArray();
										SWFFillStyle cfs = new SWFFillStyle();
										cfs.Type = 0;
										cfs.Colour = new SWFRGBA(255, 255, 255, 255);
										fillstylecollection.FillStyles.Add(cfs);
										SWFLineStyleArray linestylecollection = new SWFLineStyleArray();
										List<FillStyleData> fillstyles;
										List<LineStyleData> linestyles;
										BuildStyleLists(out fillstyles, out linestyles, fillstylecollection, linestylecollection);
										shapedata.StartStyleGroup(fillstyles, linestyles);
									}
									else
									{
										List<FillStyleData> fillstyles;
										List<LineStyleData> linestyles;
										BuildStyleLists(out fillstyles, out linestyles, scr.FillStyles, scr.LineStyles);
										shapedata.StartStyleGroup(fillstyles, linestyles);
									}
								}
								// SWF style indices are 1-based with 0 for none. Subtracting 1
								// gives 0-based list positions and -1 for none; for example,
								// FillStyle1 = 3 selects fillstyles[2].
								shapedata.StartSubShape(fillstyle0 - 1, fillstyle1 - 1, linestyle - 1);
							}
							// Starting point of the new run; the edges that follow connect to it
							// through AddLine(index-1, index).
							shapedata.AddPoint(x, y);
							numpoints++;
							break;

						case "SWFStraightEdgeRecord":
							SWFStraightEdgeRecord ser = sr as SWFStraightEdgeRecord;
							// Straight edges are relative to the pen.
							x += ser.DeltaX * coordScale;
							y += ser.DeltaY * coordScale;
							points2 = shapedata.AddPoint(x, y);
							shapedata.AddLine(points2 - 1, points2);
							break;
						case "SWFCurvedEdgeRecord":
							SWFCurvedEdgeRecord cer = sr as SWFCurvedEdgeRecord;
							// The control point is the pen plus the control delta, and the end
							// point adds the anchor delta on top of the control point. Example:
							// pen (100,100), control delta (20,0) and anchor delta (0,20) give
							// control (120,100) and end (120,120).
							curve(shapedata, x, y, x + cer.ControlDeltaX * coordScale, y + cer.ControlDeltaY * coordScale,
									x + (cer.ControlDeltaX + cer.AnchorDeltaX) * coordScale, y + (cer.ControlDeltaY + cer.AnchorDeltaY) * coordScale
									, localCurveTolerance, HDcurveTolerance, _scaledHDzones, _newHDzones);
							// The pen moves to the curve's end only after flattening, because
							// curve takes the old pen as its start.
							x += (cer.ControlDeltaX + cer.AnchorDeltaX) * coordScale;
							y += (cer.ControlDeltaY + cer.AnchorDeltaY) * coordScale;
							break;
						case "SWFEndShapeRecord":
							// Closes the last sub-shape before the shape-wide finalisation.
							shapedata.FinaliseSubShape();
							// _flipVerts is passed through: 1 for shapes, 2 for font glyphs.
							if (shapedata.FinaliseShape(_flipVerts, currScale, increaseTolerances) == false)
							{
								Trace("Invalid triangulation - increasing precision............");
								if (increaseTolerances == false)
								{
									if (currScaleIndex < usedScales.Length - 1)
									{
										currScaleIndex++;
									}
									else
									{
										currScaleIndex = 0;
										increaseTolerances = true;
									}
									success = false;
								}
							}

							// Divide HD zone coordinates into pixel coordinates
							for (int i = 0; i < _newHDzones.Count; i++)
							{
								// New zones are stored back in unscaled units so the next pass can
								// scale them by its own factor.
								_newHDzones[i].minX /= currScale;
								_newHDzones[i].maxX /= currScale;
								_newHDzones[i].minY /= currScale;
								_newHDzones[i].maxY /= currScale;
							}
							// The result carries its own copy of the zones in force for this pass.
							shapedata.HDzones = new List<Rectf>();
							for (int i = 0; i < _currHDzones.Count; i++)
							{
								shapedata.HDzones.Add(new Rectf(_currHDzones[i].minX, _currHDzones[i].maxX, _currHDzones[i].minY, _currHDzones[i].maxY));
							}
							break;
						default: Trace(sr.ToString()); break;
					}
				} // run through style sets
			}
			while (success == false);

			return shapedata;
		}

		/// <summary>
		/// Lays out an edit-text field's initial text as glyph entries in a single style with the
		/// given colour, using the font with id _fontID. The font must already be in
		/// DictionaryItems; if it is not, the field is left without styles. Each character is
		/// looked up in the font's code table, and a character that is not found adds no glyph and
		/// no advance.
		/// </summary>
		public void GenerateGlyphLayout(TextField _tf, int _fontID, byte _red, byte _green, byte _blue, byte _alpha)
		{
			// Find the particular font
			Font thefont = null;
			for (int di = 0; di < DictionaryItems.Count; di++)
			{
				DictionaryItem dictitem = DictionaryItems[di];
				if (dictitem.Id == _fontID && dictitem is Font)
				{
					thefont = (dictitem as Font);
					break;
				}
			}
			if (thefont == null)
				return;
			float _scaleFactor = thefont.scaleFactor;

			// Create a matrix for scaling the font (1024x1024)
			Matrix33 scalemat = new Matrix33();
			// Glyph outlines use a 1024-unit square, further divided by the font's scaleFactor (20
			// for DefineFont3). Example: fontHeight 240 with scaleFactor 20 gives 240 / 20480 =
			// 0.01171875.
			scalemat.values[0] = (_tf.fontHeight / (1024.0f * _scaleFactor));
			scalemat.values[4] = (_tf.fontHeight / (1024.0f * _scaleFactor));

			// Create a matrix for the base textfield positioning
			Matrix33 tfmat = new Matrix33();
			// Shifts the field so its minimum bound is the origin, and moves the text down by
			// ascent + descent - leading, divided by scaleFactor.
			tfmat.values[2] = -_tf.MinX;
			tfmat.values[5] = -_tf.MinY + (thefont.ascent + thefont.descent - thefont.leading) / thefont.scaleFactor;

			Matrix33 combinedmat = Matrix33.Mult(scalemat, tfmat);

			// Create a default style entry
			TextStyleEntry style = new TextStyleEntry();
			style.fontID = _fontID;
			style.red = _red;
			style.green = _green;
			style.blue = _blue;
			style.alpha = _alpha;

			_tf.styleEntries.Add(style);

			// Direct copy the glyphs
			int advanceaccumulator = 0;
			// advanceaccumulator is in the font's advance units and becomes the x translation of
			// each glyph's advance matrix.
			for (int ti = 0; ti < _tf.text.Length; ti++)
			{
				ushort _currchar = _tf.text[ti];

				// Find the reference in the font
				int glyphindex = -1;
				// Linear search; the glyph index is the first position in glyphToCodeTable that
				// holds this character code.
				for (int ci = 0; ci < thefont.glyphToCodeTable.Count; ci++)
				{
					if (thefont.glyphToCodeTable[ci] == _currchar)
					{
						glyphindex = ci;
						break;
					}
				}
				if (glyphindex != -1)
				{
					Matrix33 advance = new Matrix33();
					advance.values[2] = advanceaccumulator;
					Matrix33 _combinedmat = Matrix33.Mult(advance, combinedmat);

					TextGlyphEntry glyph = new TextGlyphEntry();
					glyph.glyphIndex = glyphindex;
					glyph.transMat = new Matrix33(_combinedmat);
					style.glyphEntries.Add(glyph);

					// Add kerning
					int kerning = 0;
					// The last character has no following character to kern with.
					if (ti < _tf.text.Length - 1)
					{
						ushort _nextchar = _tf.text[ti + 1];
						for (int ci = 0; ci < thefont.kerningTable.Count; ci++)
						{
							if (thefont.kerningTable[ci].leftChar == _currchar && thefont.kerningTable[ci].rightChar == _nextchar)
							{
								kerning = thefont.kerningTable[ci].adjustment;
								break;
							}
						}
					}

					// Increment the advance accumulator by the font advance + kerning
					int glyphadvance = (glyphindex < thefont.advanceTable.Count) ? thefont.advanceTable[glyphindex] : 0;
					advanceaccumulator += glyphadvance + kerning;
				}
			}
		}

		/// <summary>
		/// Counts tags the same way ParseTags steps through them: each tag once, plus the control
		/// tags of every sprite definition, recursively. Example: five top-level tags, one of them
		/// a sprite holding three, give 8.
		/// </summary>
		public int CountTags(List<SWFBaseTag> _tags)
		{
			int numtags = 0;

			foreach (SWFBaseTag tag in _tags)
			{
				numtags++;
				// Matched by runtime type name, as in ParseTags, so a renamed sprite tag class
				// would drop out of both.
				if (tag.GetType().Name == "SWFDefineSpriteTag")
				{
					SWFDefineSpriteTag spritetag = (tag as SWFDefineSpriteTag);
					Sprite sprite = new Sprite();
					sprite.Id = spritetag.SpriteID;
					numtags += CountTags(spritetag.ControlTags);
				}
			}
			return numtags;
		}

		/// <summary>
		/// Applies a tag list to _sprite and DictionaryItems and returns the running tag counter
		/// for the progress output. Placement and removal tags edit _sprite.currentEntries, which
		/// is kept sorted by depth, and each show-frame tag snapshots it into displayList.
		/// Definition tags add dictionary items; shape geometry is queued for pool threads when any
		/// are free. The method waits for those threads before returning, so every shape it added
		/// has its shapeData on return. Sprite definitions recurse, passing the counter through.
		/// </summary>
		public int ParseTags(Sprite _sprite, List<SWFBaseTag> _tags, int _currTagNum)
		{
			int tasksInFlight = 0;
			// NumActiveThreads starts at 1, so on 8 processors with no workers running this gives
			// 7 groups; zero or less means shapes are built inline.
			int numAvailableThreads = NumThreadsToUse - NumActiveThreads;
			List<BuildShapeDataTask> tasklist = new List<BuildShapeDataTask>();
			List<List<int>> threadGroups = new List<List<int>>();
			for (int i = 0; i < numAvailableThreads; i++)
			{
				threadGroups.Add(new List<int>());
			}

			int frameNum = 0;
			foreach (SWFBaseTag tag in _tags)
			{
				/////////// Progress indicators in the console
				if (_currTagNum == 0)
					System.Console.Write('|');
				// One '|' marks each quarter and one '.' each hundredth. A crossing shows as the
				// fractional part of percent*4 or percent*100 wrapping to a smaller value.
				// Example: with 200 tags, moving from tag 49 to 50 takes 0.245*4 = 0.98 to 0.25*4
				// = 1.0, whose fraction 0 is below 0.98, so '|' is printed.
				float prevPercent = ((float)_currTagNum) / ((float)totalNumTags);
				_currTagNum++;
				// The last tag prints the closing bar and a newline; this lines up only when
				// totalNumTags matches CountTags.
				if (_currTagNum == totalNumTags)
				{
					System.Console.WriteLine('|');
				}
				else
				{
					float currPercent = ((float)_currTagNum) / ((float)totalNumTags);
					if ((currPercent * 4) % 1.0f < (prevPercent * 4) % 1.0f)
						System.Console.Write('|');
					else if ((currPercent * 100) % 1.0f < (prevPercent * 100) % 1.0f)
						System.Console.Write('.');
				}
				/////////// End of progress indicators in the console

				String _tempstr;
				// Dispatch is by exact runtime class name; a tag whose name matches no case goes
				// to the default branch and is only traced.
				switch (_tempstr = tag.GetType().Name)
				{
					case "SWFDefineSound":
						SWFDefineSoundTag defsound = tag as SWFDefineSoundTag;
						//This is in the actual sound file itself, no need to create the sound here
						break;

					case "SWFStartSound":
						SWFStartSound startsound = tag as SWFStartSound;
						// A start-sound entry goes into the live entries, so it is copied into
						// every following frame snapshot. Every such tag also adds a Sound item
						// with its sound id.
						DLEntry startsoundentry = new DLEntry(eDLTag.eStartSound, new Matrix33(), (int)startsound.SoundId, 0, 0, new ColTransform());
						_sprite.currentEntries.Add(startsoundentry);
						Sound yysound = new Sound();
						yysound.Id = startsound.SoundId;
						DictionaryItems.Add(yysound);
						break;

					case "SWFBaseTag":
						SWFBaseTag bt = tag;
						Trace("BaseTag :: tagcode={0} dataSize={1}", bt.Type, bt.Size);
						break;

					case "SWFSetBackgroundColourTag":
						SWFSetBackgroundColourTag sbct = tag as SWFSetBackgroundColourTag;
						Trace("BackgroundColour :: rgb=({0},{1},{2})", sbct.BackgroundColour.red, sbct.BackgroundColour.green, sbct.BackgroundColour.blue);
						// Intentionally do nothing (we dont need it)
						break;

					case "SWFPlaceObject2Tag":
						SWFPlaceObject2Tag po2t = tag as SWFPlaceObject2Tag;
						Trace("PlaceObject2 :: charId={0} Move={1} Depth={2} Matrix={3} Ratio={4} CXTransform={5}",
								po2t.CharacterId, po2t.FlagMove, po2t.Depth, Matrix2String(po2t.Matrix), po2t.Ratio, Color2String(po2t.ColourTransform as SWFColourTransformWithAlpha));
						bool hasratio = po2t.HasRatio;
						bool hascolourtrans = po2t.HasColourTransform;
						bool hasmatrix = po2t.HasMatrix;
						bool hascharacter = po2t.HasCharacter;
						bool flagmove = po2t.FlagMove;
						bool hasclipdepth = po2t.HasClipDepth;
						bool hasclipactions = po2t.HasClipActions;

						// Clip actions are script, so they raise flag 1 (ActionScript).
						if (hasclipactions)
							statusFlags |= 1;

						Matrix33 ourmat = new Matrix33();
						if (hasmatrix)
						{
							ourmat = getMatrix(po2t.Matrix);
						}
						// A new placement is inserted after every entry with a smaller depth,
						// which keeps currentEntries in ascending depth order. Example: depths 1,
						// 3, 5 and a new depth 4 give index 2. An equal depth goes before the
						// existing entry, and both stay.
						if (!flagmove && hascharacter)
						{
							// No depth already, so just create a new one
							int index = 0;
							for (int i = 0; i < _sprite.currentEntries.Count; i++)
							{
								if (_sprite.currentEntries[i].Depth < po2t.Depth)
									index++;
							}

							// Create the new coltrans entry
							ColTransform coltransp = new ColTransform();
							// Only the terms marked present are copied over the values of a new
							// ColTransform.
							if (hascolourtrans)
							{
								// Save the multcolour if necessary
								if (po2t.ColourTransform.HasAddTerms || po2t.ColourTransform.HasMultTerms)
								{
									ColTransform _coltrans = getColTransform(po2t.ColourTransform as SWFColourTransformWithAlpha);
									if (po2t.ColourTransform.HasAddTerms)
									{
										for (int i = 0; i < 4; i++)
											coltransp.coladd[i] = _coltrans.coladd[i];
									}
									if (po2t.ColourTransform.HasMultTerms)
									{
										for (int i = 0; i < 4; i++)
											coltransp.colmul[i] = _coltrans.colmul[i];
									}
								}
							}

							_sprite.currentEntries.Insert(index, new DLEntry(eDLTag.ePlace, ourmat, (int)po2t.CharacterId, (int)po2t.Depth, (int)po2t.ClipDepth, coltransp));
						}
						else if (flagmove)
						{
							// Does such an entry already exist on this depth?
							DLEntry olddlentry = null;
							// A move changes the first entry at this depth in place. Fields the
							// tag lacks keep their old values, and nothing happens if no entry has
							// this depth. Because the entry object is changed in place, show-frame
							// snapshots must copy it.
							for (int i = 0; i < _sprite.currentEntries.Count; i++)
							{
								if (_sprite.currentEntries[i].Depth == po2t.Depth)
								{
									olddlentry = _sprite.currentEntries[i];
									break;
								}
							}

							if (olddlentry != null)
							{
								if (hasmatrix)
								{
									olddlentry.Matrix = ourmat;
								}
								if (hascharacter)
								{
									olddlentry.Id = po2t.CharacterId;
								}

								// Update any colourtransform properties
								if (hascolourtrans)
								{
									// Starts from a copy of the old transform so that terms this
									// tag lacks are kept.
									ColTransform coltransp = new ColTransform(olddlentry.ColTrans);
									if (po2t.ColourTransform.HasAddTerms || po2t.ColourTransform.HasMultTerms)
									{
										ColTransform _coltrans = getColTransform(po2t.ColourTransform as SWFColourTransformWithAlpha);
										if (po2t.ColourTransform.HasAddTerms)
										{
											for (int i = 0; i < 4; i++)
												coltransp.coladd[i] = _coltrans.coladd[i];
										}
										if (po2t.ColourTransform.HasMultTerms)
										{
											for (int i = 0; i < 4; i++)
												coltransp.colmul[i] = _coltrans.colmul[i];
										}
									}
									olddlentry.ColTrans = coltransp;
								}
							}
						}
						break;

					// Handled like PlaceObject2, plus the filter and blend-mode flags below.
					case "SWFPlaceObject3Tag":
						SWFPlaceObject3Tag po3t = tag as SWFPlaceObject3Tag;
						Trace("PlaceObject3 :: charId={0} Move={1} Depth={2} Matrix={3} Ratio={4} CXTransform={5}",
								po3t.CharacterId, po3t.FlagMove, po3t.Depth, Matrix2String(po3t.Matrix), po3t.Ratio, Color2String(po3t.ColourTransform as SWFColourTransformWithAlpha));
						bool hasratio3 = po3t.HasRatio;
						bool hascolourtrans3 = po3t.HasColourTransform;
						bool hasmatrix3 = po3t.HasMatrix;
						bool hascharacter3 = po3t.HasCharacter;
						bool flagmove3 = po3t.FlagMove;
						bool hasclipdepth3 = po3t.HasClipDepth;
						bool hasclipactions3 = po3t.HasClipActions;

						if (hasclipactions3)
							statusFlags |= 1;

						Matrix33 ourmat3 = new Matrix33();
						if (hasmatrix3)
						{
							ourmat3 = getMatrix(po3t.Matrix);
						}
						if (!flagmove3 && hascharacter3)
						{
							// No depth already, so just create a new one
							int index = 0;
							for (int i = 0; i < _sprite.currentEntries.Count; i++)
							{
								if (_sprite.currentEntries[i].Depth < po3t.Depth)
									index++;
							}

							// Create the new coltrans entry
							ColTransform coltransp = new ColTransform();
							if (hascolourtrans3)
							{
								// Save the multcolour if necessary
								if (po3t.ColourTransform.HasAddTerms || po3t.ColourTransform.HasMultTerms)
								{
									ColTransform _coltrans = getColTransform(po3t.ColourTransform as SWFColourTransformWithAlpha);
									if (po3t.ColourTransform.HasAddTerms)
									{
										for (int i = 0; i < 4; i++)
											coltransp.coladd[i] = _coltrans.coladd[i];
									}
									if (po3t.ColourTransform.HasMultTerms)
									{
										for (int i = 0; i < 4; i++)
											coltransp.colmul[i] = _coltrans.colmul[i];
									}
								}
							}

							_sprite.currentEntries.Insert(index, new DLEntry(eDLTag.ePlace, ourmat3, (int)po3t.CharacterId, (int)po3t.Depth, (int)po3t.ClipDepth, coltransp));
						}
						else if (flagmove3)
						{
							// Does such an entry already exist on this depth?
							DLEntry olddlentry = null;
							for (int i = 0; i < _sprite.currentEntries.Count; i++)
							{
								if (_sprite.currentEntries[i].Depth == po3t.Depth)
								{
									olddlentry = _sprite.currentEntries[i];
									break;
								}
							}

							if (olddlentry != null)
							{
								if (hasmatrix3)
								{
									olddlentry.Matrix = ourmat3;
								}
								if (hascharacter3)
								{
									olddlentry.Id = po3t.CharacterId;
								}

								// Update any colourtransform properties
								if (hascolourtrans3)
								{
									ColTransform coltransp = new ColTransform(olddlentry.ColTrans);
									if (po3t.ColourTransform.HasAddTerms || po3t.ColourTransform.HasMultTerms)
									{
										ColTransform _coltrans = getColTransform(po3t.ColourTransform as SWFColourTransformWithAlpha);
										if (po3t.ColourTransform.HasAddTerms)
										{
											for (int i = 0; i < 4; i++)
												coltransp.coladd[i] = _coltrans.coladd[i];
										}
										if (po3t.ColourTransform.HasMultTerms)
										{
											for (int i = 0; i < 4; i++)
												coltransp.colmul[i] = _coltrans.colmul[i];
										}
									}
									olddlentry.ColTrans = coltransp;
								}
							}
						}

						if (po3t.HasFilterList) // Filters
							statusFlags |= 16;

						// Blend mode values 0 and 1 are treated as normal; anything higher sets
						// flag 32.
						if (po3t.HasBlendMode && po3t.BlendMode > 1) // Blend modes
							statusFlags |= 32;
						break;

					case "SWFRemoveObjectTag":
						SWFRemoveObjectTag rot = tag as SWFRemoveObjectTag;
						Trace("RemoveObject :: CharId={0}, Depth={1}", rot.CharacterId, rot.Depth);
						// Find the entry that has this char id and depth
						for (int i = 0; i < _sprite.currentEntries.Count; i++)
						{
							// Removes only the first entry matching both depth and character id;
							// with no match the list is unchanged.
							if (_sprite.currentEntries[i].Depth == rot.Depth && _sprite.currentEntries[i].Id == rot.CharacterId)
							{
								_sprite.currentEntries.RemoveAt(i);
								break;
							}
						}
						break;

					case "SWFRemoveObject2Tag":
						SWFRemoveObject2Tag rot2 = tag as SWFRemoveObject2Tag;
						Trace("RemoveObject2 :: Depth={0}", rot2.Depth);
						// Find the entry that has this depth
						for (int i = 0; i < _sprite.currentEntries.Count; i++)
						{
							// Removes the first entry at this depth, whatever its character.
							if (_sprite.currentEntries[i].Depth == rot2.Depth)
							{
								_sprite.currentEntries.RemoveAt(i);
								break;
							}
						}
						break;

					case "SWFDefineShapeTag":
					case "SWFDefineShape2Tag":
					case "SWFDefineShape3Tag":
					case "SWFDefineShape4Tag":
						SWFDefineShapeTag dst = tag as SWFDefineShapeTag;
						Shape newshape = new Shape();
						// Added before its geometry exists; shapeData is set either by a worker or
						// by the inline call below.
						DictionaryItems.Add(newshape);
						newshape.Id = dst.ShapeId;
						Trace("DefineShape :: charId={0}", dst.ShapeId);
						if (newshape.Id == 13)
						{
							Trace("hello");
						}
						if (numAvailableThreads > 0)
						{
							// use multithreading to process shape records
							BuildShapeDataTask task = new BuildShapeDataTask();
							task.m_Shape = newshape;
							task.m_ShapeTag = dst;
							task.m_ShapeTolerance = ShapeTolerance;
							tasklist.Add(task);
							// Tasks are dealt round-robin into the thread groups. Example: 3
							// groups and 7 shapes give {0,3,6}, {1,4} and {2,5}. tasksInFlight
							// counts the queued shapes, and the workers count it down.
							threadGroups[tasksInFlight % numAvailableThreads].Add(tasksInFlight);
							tasksInFlight++;
						}
						else
						{
							// not enough room for multithreading, do it in the main thread while parsing the tags
							newshape.shapeData = BuildShapeData(dst.Shape.ShapeRecords, dst.Shape, 1, ShapeTolerance, 1);
						}
						break;

					case "SWFJPEGTablesTag":
						SWFJPEGTablesTag jtt = tag as SWFJPEGTablesTag;
						Trace("JpegTable :: Size={0}", jtt.JPEGData.Length);
						byte[] _jpegdata = jtt.JPEGData;
						// Empty tables leave JPEGtables as it was, but flag 4096 is still set.
						if (_jpegdata != null && _jpegdata.Length > 0)
						{
							// Check for the transposed erroneous data that appears sometimes
							if (IsBrokenJPEGData(_jpegdata))
							{
								_jpegdata = new byte[jtt.JPEGData.Length - 4];
								Buffer.BlockCopy(jtt.JPEGData, 4, _jpegdata, 0, jtt.JPEGData.Length - 4);
							}

							// Copied into a new array, so JPEGtables does not share storage with
							// the tag.
							JPEGtables = new byte[_jpegdata.Length];
							Buffer.BlockCopy(_jpegdata, 0, JPEGtables, 0, _jpegdata.Length);
						}
						statusFlags |= 4096;
						break;

					case "SWFDefineBitsTag":
						SWFDefineBitsTag dbt = tag as SWFDefineBitsTag;
						Trace("DefineBits :: charId={0}, size={1}", dbt.CharacterID, dbt.JPEGData.Length);
						Bitmap bitmap = new Bitmap();
						// This tag assumes the JPEGtables are the decode
						bitmap.bitmaptype = eBitmapType.eJPEGNoHeader;

						bitmap.Id = dbt.CharacterID;

						byte[] _dbtdata = dbt.JPEGData;
						// Same four-byte repair as for the tables: the copy drops the first four
						// bytes.
						if (IsBrokenJPEGData(_dbtdata))
						{
							_dbtdata = new byte[dbt.JPEGData.Length - 4];
							Buffer.BlockCopy(dbt.JPEGData, 4, _dbtdata, 0, dbt.JPEGData.Length - 4);
						}
						bitmap.SetImageData(_dbtdata);

						DictionaryItems.Add(bitmap);
						statusFlags |= 4096;
						break;

					case "SWFDefineBitsJPEG2Tag":
						SWFDefineBitsJPEG2Tag db2 = tag as SWFDefineBitsJPEG2Tag;

						byte[] _idbtdata = db2.JPEGData;
						if (IsBrokenJPEGData(_idbtdata))
						{
							_idbtdata = new byte[db2.JPEGData.Length - 4];
							Buffer.BlockCopy(db2.JPEGData, 4, _idbtdata, 0, db2.JPEGData.Length - 4);
						}

						// The type is taken from the repaired data, so the removed prefix cannot
						// hide a PNG or GIF signature.
						eBitmapType db2type = DetermineBitmapType(_idbtdata);

						Trace("DefineBitsJPEG2 :: charId={0}, size={1}, type={2}", db2.CharacterID, db2.JPEGData.Length, BitmapType2String(db2type));
						Bitmap _bitmap = new Bitmap();
						_bitmap.bitmaptype = db2type;

						_bitmap.Id = db2.CharacterID;
						_bitmap.SetImageData(_idbtdata);

						DictionaryItems.Add(_bitmap);
						statusFlags |= 4096;
						break;

					case "SWFDefineBitsJPEG3Tag":
						SWFDefineBitsJPEG3Tag db3 = tag as SWFDefineBitsJPEG3Tag;
						byte[] _idbtdata2 = db3.ImageData;

						if (IsBrokenJPEGData(_idbtdata2))
						{
							_idbtdata2 = new byte[db3.ImageData.Length - 4];
							Buffer.BlockCopy(db3.ImageData, 4, _idbtdata2, 0, db3.ImageData.Length - 4);
						}

						eBitmapType db3type = DetermineBitmapType(_idbtdata2);
						Trace("DefineBitsJPEG3 :: charId={0}, size={1}, type={2}", db3.CharacterID, db3.ImageData.Length, BitmapType2String(db3type));
						Bitmap _bitmap2 = new Bitmap();

						// Only JPEG data gets the separate alpha plane; for PNG and GIF,
						// BitmapAlphaData is not used.
						if (db3type == eBitmapType.eJPEG)
						{
							db3type = eBitmapType.eJPEGWithAlpha;
							_bitmap2.SetImageData(_idbtdata2);
							_bitmap2.SetAlphaData(db3.BitmapAlphaData);
						}
						else
						{
							_bitmap2.SetImageData(_idbtdata2);
						}
						_bitmap2.bitmaptype = db3type;

						_bitmap2.Id = db3.CharacterID;

						DictionaryItems.Add(_bitmap2);
						statusFlags |= 4096;
						break;

					case "SWFDefineBitsLosslessTag":
						SWFDefineBitsLosslessTag lostag = tag as SWFDefineBitsLosslessTag;
						Bitmap b = new Bitmap();
						// Format 3 is palette-indexed with an RGB table, 4 is 15-bit and 5 is
						// 24-bit pixels. For any other format, this code sets neither the type nor
						// the pixel data.
						switch (lostag.BitmapFormat)
						{
							case 3:
								b.bitmaptype = eBitmapType.eLossless8bit;
								b.SetImageData(lostag.ColourPixelData);
								b.SetColourTableData(lostag.ColourTable as SWFRGB[]);
								break;
							case 4:
								b.bitmaptype = eBitmapType.eLossless15bit;
								b.SetImageData(lostag.BitmapPixelData as SWFRGB15[]);
								break;
							case 5:
								b.bitmaptype = eBitmapType.eLossless24bit;
								b.SetImageData(lostag.BitmapPixelData as SWFRGB[]);
								break;
						}
						Trace("DefineBitsLossless :: charId={0}, type={1}", lostag.CharacterID, BitmapType2String(b.bitmaptype));
						b.width = lostag.BitmapWidth;
						b.height = lostag.BitmapHeight;
						b.Id = lostag.CharacterID;
						DictionaryItems.Add(b);
						statusFlags |= 4096;
						break;

					case "SWFDefineBitsLossless2Tag":
						SWFDefineBitsLossless2Tag l2tag = tag as SWFDefineBitsLossless2Tag;
						Bitmap b2 = new Bitmap();
						// The alpha variant handles only format 3 (RGBA palette) and format 5
						// (32-bit pixels).
						switch (l2tag.BitmapFormat)
						{
							case 3:
								b2.bitmaptype = eBitmapType.eLossless8bitA;
								b2.SetImageData(l2tag.ColourPixelData);
								b2.SetColourTableData(l2tag.ColourTable as SWFRGBA[]);
								break;
							case 5:
								b2.bitmaptype = eBitmapType.eLossless32bit;
								b2.SetImageData(l2tag.BitmapPixelData as SWFRGBA[]);
								break;
						}
						Trace("DefineBitsLossless2 :: charId={0}, type={1}", l2tag.CharacterID, BitmapType2String(b2.bitmaptype));
						b2.width = l2tag.BitmapWidth;
						b2.height = l2tag.BitmapHeight;
						b2.Id = l2tag.CharacterID;
						DictionaryItems.Add(b2);
						statusFlags |= 4096;
						break;

					case "DefineBitsJPEG4Tag":
						Trace(tag.ToString());
						break;

					case "SWFDefineFontTag":
						SWFDefineFontTag fonttag = tag as SWFDefineFontTag;
						Trace("DefineFontTag :: charId={0}", fonttag.FontID);
						// Version 1 fonts here get no metrics, code table or advances, so
						// scaleFactor is 1 and GenerateGlyphLayout cannot match characters against
						// them.
						Font thefont = new Font();
						thefont.Id = fonttag.FontID;
						thefont.ascent = 0;
						thefont.descent = 0;
						thefont.leading = 0;
						thefont.scaleFactor = 1;
						// A glyph tolerance of 40 divided by 20 gives 2 units.
						float _fonttolerance = (GlyphTolerance) / 20;
						for (int i = 0; i < fonttag.GlyphShapeTable.Count; i++)
						{
							// Glyphs have no styles (_s is null) and use flip mode 2.
							ShapeData shapedata = BuildShapeData(fonttag.GlyphShapeTable[i].ShapeRecords, null, 2, _fonttolerance, 1);
							thefont.glyphs.Add(shapedata);
						}
						DictionaryItems.Add(thefont);
						// An empty glyph table raises flag 512 (non-embedded font characters).
						if (fonttag.GlyphShapeTable.Count == 0)
							statusFlags |= 512;
						break;

					case "SWFDefineFont2Tag":
					case "SWFDefineFont3Tag":
						SWFDefineFont2Tag font2tag = tag as SWFDefineFont2Tag;
						Trace("DefineFont3Tag :: charId={0}", font2tag.FontID);
						Font thefont2 = new Font();
						thefont2.Id = font2tag.FontID;
						thefont2.ascent = font2tag.Ascent;
						thefont2.descent = font2tag.Descent;
						thefont2.leading = font2tag.Leading;
						// DefineFont3 coordinates are 20 times finer, so it gets glyph scale
						// divisor 20 and keeps tolerance 40. DefineFont2 gets 1 and 40/20 = 2, so
						// both have the same tolerance relative to glyph size.
						if (font2tag as SWFDefineFont3Tag != null)
							thefont2.scaleFactor = 20;
						else
							thefont2.scaleFactor = 1;
						float _font2tolerance = (GlyphTolerance);
						// only V3 defines divided to 20 because it uses twips
						if (font2tag as SWFDefineFont3Tag == null)
							_font2tolerance /= 20;
						for (int i = 0; i < font2tag.GlyphShapeTable.Count; i++)
						{
							ShapeData shapedata = BuildShapeData(font2tag.GlyphShapeTable[i].ShapeRecords, null, 2, _font2tolerance, 1);
							thefont2.glyphs.Add(shapedata);
						}
						// Position i of the code table holds the character for glyph i.
						for (int i = 0; i < font2tag.CodeTable.Length; i++)
							thefont2.glyphToCodeTable.Add(font2tag.CodeTable[i]);
						if (font2tag.HasLayout)
						{
							for (int i = 0; i < font2tag.AdvanceTable.Length; i++)
								thefont2.advanceTable.Add(font2tag.AdvanceTable[i]);
							for (int i = 0; i < font2tag.KerningTable.Count; i++)
							{
								SWFKerningRecord swfkr = font2tag.KerningTable[i];
								// Zero adjustments are dropped because they would not change the
								// layout.
								if (swfkr.KerningAdjustment != 0)
								{
									FontKerningRecord fkr = new FontKerningRecord();
									fkr.leftChar = swfkr.KerningCode1;
									fkr.rightChar = swfkr.KerningCode2;
									fkr.adjustment = swfkr.KerningAdjustment;
									thefont2.kerningTable.Add(fkr);
								}
							}
						}

						DictionaryItems.Add(thefont2);
						if (font2tag.GlyphShapeTable.Count == 0)
							statusFlags |= 512;
						break;

					case "SWFDefineTextTag":
					case "SWFDefineText2Tag":
						SWFDefineTextTag textdeftag = tag as SWFDefineTextTag;
						if (tag as SWFDefineText2Tag != null)
						{
							Trace("DefineText2Tag :: charId={0}", textdeftag.CharacterID);
						}
						else
						{
							Trace("DefineTextTag :: charId={0}", textdeftag.CharacterID);
						}

						// A text tag with no records adds nothing to the dictionary.
						if (textdeftag.TextRecords.Count > 0)
						{
							TextField tf = new TextField();

							tf.Id = textdeftag.CharacterID;
							tf.MinX = textdeftag.TextBounds.Xmin;
							tf.MaxX = textdeftag.TextBounds.Xmax;
							tf.MinY = textdeftag.TextBounds.Ymin;
							tf.MaxY = textdeftag.TextBounds.Ymax;
							Matrix33 textmat = getMatrix(textdeftag.TextMatrix);

							for (int i = 0; i < textdeftag.TextRecords.Count; i++)
							{
								SWFTextRecord tr = textdeftag.TextRecords[i];
								TextStyleEntry style = new TextStyleEntry();
								style.fontID = tr.FontID;

								// Records without a colour fall back to opaque white.
								if (tr.HasColour == true)
								{
									if (tr.TextColour is SWFRGBA)
									{
										SWFRGBA rgba = (tr.TextColour as SWFRGBA);
										style.red = rgba.red;
										style.green = rgba.green;
										style.blue = rgba.blue;
										style.alpha = rgba.alpha;
									}
									else
									{
										style.red = tr.TextColour.red;
										style.green = tr.TextColour.green;
										style.blue = tr.TextColour.blue;
										style.alpha = 255;
									}
								}
								else
								{
									style.red = 255;
									style.green = 255;
									style.blue = 255;
									style.alpha = 255;
								}

								// Find the particular font
								Font textfont = null;
								// The font must come before the text in the tag stream; if it is
								// not found, the style is still added but has no glyphs.
								for (int di = 0; di < DictionaryItems.Count; di++)
								{
									DictionaryItem dictitem = DictionaryItems[di];
									if (dictitem.Id == style.fontID && dictitem is Font)
									{
										textfont = (dictitem as Font);
										break;
									}
								}

								// Create the glyph entries
								if (textfont != null)
								{
									float _acscale = textfont.scaleFactor;

									// Create scaling mat
									Matrix33 scalemat = new Matrix33();
									// Same 1024-unit glyph scale as in GenerateGlyphLayout, using
									// each record's TextHeight.
									scalemat.values[0] = tr.TextHeight / (1024.0f * _acscale);
									scalemat.values[4] = tr.TextHeight / (1024.0f * _acscale);

									// Create base positional mat
									Matrix33 positionmat = new Matrix33();
									positionmat.values[2] = tr.XOffset;
									positionmat.values[5] = tr.YOffset;
									Matrix33 combinedmat = Matrix33.Mult(positionmat, textmat);

									// advanceaccumulator restarts at 0 for each record. Each
									// glyph's matrix combines the scale, its advance, the record
									// offset and the text matrix.
									int advanceaccumulator = 0;
									for (int ti = 0; ti < tr.GlyphEntries.Count; ti++)
									{
										SWFGlyphEntry sge = tr.GlyphEntries[ti];
										int glyphindex = (int)sge.GlyphIndex;
										if (glyphindex != -1)
										{
											Matrix33 advance = new Matrix33();
											advance.values[2] = advanceaccumulator;
											Matrix33 _combinedmat = Matrix33.Mult(scalemat, advance);
											_combinedmat = Matrix33.Mult(_combinedmat, combinedmat);

											TextGlyphEntry glyph = new TextGlyphEntry();
											glyph.glyphIndex = glyphindex;
											glyph.transMat = new Matrix33(_combinedmat);
											style.glyphEntries.Add(glyph);
											advanceaccumulator += sge.GlyphAdvance;
										}
									}
								}

								tf.styleEntries.Add(style);

							}
							DictionaryItems.Add(tf);
						}
						break;
					case "SWFDefineEditTextTag":
						SWFDefineEditTextTag edittag = tag as SWFDefineEditTextTag;
						Trace("DefineEditTextTag :: charId={0}", edittag.CharacterID);

						// Only concerned with the initialtext field
						if (edittag.InitialText != null)
						{
							TextField etf = new TextField();
							etf.Id = edittag.CharacterID;
							etf.MinX = edittag.Bounds.Xmin;
							etf.MaxX = edittag.Bounds.Xmax;
							etf.MinY = edittag.Bounds.Ymin;
							etf.MaxY = edittag.Bounds.Ymax;

							etf.wordWrap = edittag.WordWrap;
							etf.multiline = edittag.Multiline;

							etf.border = edittag.Border;
							etf.fontHeight = edittag.FontHeight;
							etf.maxLength = edittag.MaxLength;

							// Align is cast straight to eAlignment, keeping its numeric value.
							etf.alignment = (eAlignment)edittag.Align;
							etf.leftMargin = edittag.LeftMargin;
							etf.rightMargin = edittag.RightMargin;
							etf.indent = edittag.Indent;
							etf.leading = edittag.Leading;

							etf.text = string.Copy(edittag.InitialText);

							// Needs the font to be in DictionaryItems already; the field is added
							// even when no font is found, and then it has no style entries.
							GenerateGlyphLayout(etf, edittag.FontID, edittag.TextColour.red, edittag.TextColour.green, edittag.TextColour.blue, edittag.TextColour.alpha);

							DictionaryItems.Add(etf);
						}
						break;

					case "SWFDefineSpriteTag":
						SWFDefineSpriteTag spritetag = tag as SWFDefineSpriteTag;
						Trace("DefineSpriteTag :: charId={0}", spritetag.SpriteID);

						// The nested call parses into the new sprite's own entries and display
						// list. It returns the counter after all nested tags and finishes its own
						// shape tasks before returning.
						Sprite defsprite = new Sprite();
						defsprite.Id = spritetag.SpriteID;
						_currTagNum = ParseTags(defsprite, spritetag.ControlTags, _currTagNum);
						// Added after its contents, so items defined inside the sprite come before
						// it in DictionaryItems.
						DictionaryItems.Add(defsprite);
						break;

					case "SWFShowFrameTag":
						Trace("ShowFrameTag :: {0}", frameNum++);

						// Each frame stores copies because later move tags change the live entries
						// in place; without the copies, earlier frames would change too.
						foreach (DLEntry _entry in _sprite.currentEntries)
						{
							_sprite.displayList.Entries.Add(new DLEntry(_entry));
						}

						_sprite.displayList.AddShowFrame();
						break;

					case "SWFDoActionTag":
						SWFDoActionTag doactiontag = tag as SWFDoActionTag;
						Trace("DoActionTag :: ");
						Trace(doactiontag.Dump());
						break;

					default:
						Trace(tag.ToString());
						break;
				}
				// Feature flags are set from the raw tag code of every tag, whether handled or
				// not. One code can set several flags: 7 and 34 set both 1 and 64.
				if (tag != null)
				{
					SWFBaseTag sbt = tag;
					{
						// ActionScript detected
						if (sbt.Type == 12 || sbt.Type == 59 || sbt.Type == 7 ||
								sbt.Type == 34 || sbt.Type == 82)
						{
							statusFlags |= 1;
						}

						// Video detected
						if (sbt.Type == 60 || sbt.Type == 61)
						{
							statusFlags |= 2;
						}

						// Audio detected
						if (sbt.Type == 14 || sbt.Type == 15 || sbt.Type == 18 || sbt.Type == 19 || sbt.Type == 45 || sbt.Type == 89)
						{
							statusFlags |= 4;
						}

						// Morphing shapes detected
						if (sbt.Type == 46 || sbt.Type == 84)
						{
							statusFlags |= 8;
						}

						// Buttons detected
						if (sbt.Type == 7 || sbt.Type == 34 || sbt.Type == 23 || sbt.Type == 17)
						{
							statusFlags |= 64; // Buttons
						}

						if (sbt.Type == 78)
						{
							statusFlags |= 128; // 9 Slice scaling
						}

						// Importing assets from another SWF file
						if (sbt.Type == 57 || sbt.Type == 71)
						{
							statusFlags |= 1024;
						}
					}
				}
			}

			// One pool work item is queued per group, even an empty one.
			if (numAvailableThreads > 0)
			{
				// Start tasks in threads until all groups have been completed
				for (int i = 0; i < numAvailableThreads; i++)
				{
					// Counted before queueing, so any ParseTags that computes its free threads
					// from now on sees this worker as busy.
					Interlocked.Increment(ref NumActiveThreads);
					ThreadPool.QueueUserWorkItem(
							new WaitCallback(
									delegate (Object info) 
									{
										// Each work item gets its own index list; tasklist and
										// tasksInFlight are captured from this call.
										List<int> indices = (List<int>)info;
										for (int j = 0; j < indices.Count; j++)
										{
											BuildShapeDataTask t = tasklist[indices[j]];
											t.m_Shape.shapeData = BuildShapeData(t.m_ShapeTag.Shape.ShapeRecords, t.m_ShapeTag.Shape, 1, t.m_ShapeTolerance, 1);
											// Atomic decrement, so the polling loop below sees
											// every finished shape.
											Interlocked.Decrement(ref tasksInFlight);
										}

										Interlocked.Decrement(ref NumActiveThreads);
										return;
									}
									)
		  , threadGroups[i]);
				}

				// Wait until all tasks are completed
				while (tasksInFlight > 0)
				{
					// Polled every 10 ms; returning before the count reaches zero would leave
					// shapes without shapeData.
					Thread.Sleep(10);
				}
			}

			// Returned so that the caller continues numbering after a sprite's nested tags.
			return _currTagNum;
		}

		/// <summary>
		/// Makes a 1x1 32-bit ARGB bitmap with every bit of its one pixel set, which is opaque
		/// white; used as bitmap entry 0.
		/// </summary>
		public unsafe System.Drawing.Bitmap GenerateWhiteBitmap()
		{
			// Just create a 1x1 white bitmap
			System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(1, 1, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
			BitmapData bmpdata = bmp.LockBits(new Rectangle(0, 0, 1, 1), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
			uint* source = (uint*)bmpdata.Scan0.ToPointer();
			*source = uint.MaxValue;
			bmp.UnlockBits(bmpdata);
			return bmp;
		}

		/// <summary>
		/// Takes the destination first, unlike Buffer.MemoryCopy, and passes count as the
		/// destination size as well.
		/// </summary>
		public static unsafe void CopyMemory(byte* dest, byte* src, uint count) { Buffer.MemoryCopy(src, dest, count, count); }

		/// <summary>
		/// Copies a bitmap's pixels, locked as 32-bit ARGB, row by row into the Pixels array of a
		/// new TelvoTia of the same size. Locked rows are Stride bytes apart, which can exceed
		/// Width*4, so the source steps by Stride while the destination is packed at Width*4. In
		/// total the copy writes Width*Height*4 bytes.
		/// </summary>
		public unsafe TelvoTia BitmapToTelvoTia(System.Drawing.Bitmap _bmp)
		{
			TelvoTia yybmp = new TelvoTia(_bmp.Width, _bmp.Height);

			// Pixels stays pinned while raw pointers write into it.
			fixed (byte* dest = yybmp.Pixels)
			{
				BitmapData bmpdata = _bmp.LockBits(new Rectangle(0, 0, _bmp.Width, _bmp.Height), ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
				byte* src = (byte*)bmpdata.Scan0.ToPointer();
				byte* currsrc = src;
				byte* currdst = dest;

				for (int row = 0; row < _bmp.Height; row++)
				{
					CopyMemory(currdst, currsrc, (uint)(_bmp.Width * 4));
					currsrc += bmpdata.Stride;
					currdst += (_bmp.Width * 4);
				}

				_bmp.UnlockBits(bmpdata);
			}

			return yybmp;
		}

		/// <summary>
		/// Builds the bitmaps list once. Entry 0 is white; then each gradient fill of a used shape
		/// gets a rendered image and each used bitmap a decoded image, and each owner records its
		/// index as tpeindex. A second pass maps the points of every sub-shape whose FillStyle1 is
		/// a gradient or bitmap into texture coordinates, and marks the texture SeperateTexturePage
		/// when any point falls outside 0..1. With no timeline only the white entry is made, and
		/// later calls do nothing because bitmaps is no longer null.
		/// </summary>
		public void GenerateBitmapInfo()
		{
			if (bitmaps == null)
			{
				bitmaps = new List<SwfBitmapEntry>();
				SwfBitmapEntry firstentry = new SwfBitmapEntry();
				firstentry.Image = GenerateWhiteBitmap();
				// The white image may share a page with others.
				firstentry.SeperateTexturePage = false;
				bitmaps.Add(firstentry);

				if (timeline != null && timeline.UsedItems != null)
				{
					// Create texture groups for all shapes, bitmap fills and gradients that will be used.

					// Convert all gradients and bitmaps to image format and place them in their own bitmap group
					for (int i = 0; i < timeline.UsedItems.Count; i++)
					{
						DictionaryItem item = timeline.UsedItems[i];
						switch (item.type)
						{
							case eDictionaryItemType.eShape:
								Shape shape = item as Shape;
								for (int j = 0; j < shape.shapeData.StyleGroups.Count; j++)
								{
									StyleGroup sg = shape.shapeData.StyleGroups[j];
									for (int k = 0; k < sg.FillStyles.Count; k++)
									{
										FillStyleData fsd = sg.FillStyles[k];
										// tpeindex is set before the entry is added, so it equals
										// the new entry's position.
										if (fsd.type == eFillStyleType.eGradient)
										{
											(fsd as GradientFillStyleData).tpeindex = bitmaps.Count;
											System.Drawing.Bitmap gradientmap = (fsd as GradientFillStyleData).GetGradientBitmap();
											SwfBitmapEntry gradiententry = new SwfBitmapEntry();
											gradiententry.Image = gradientmap;
											bitmaps.Add(gradiententry);
										}
									}
								}
								break;

							case eDictionaryItemType.eBitmap:
								Bitmap bitmap = item as Bitmap;
								// Same rule as for gradients: the index is taken before the add.
								bitmap.tpeindex = bitmaps.Count;
								// JPEGtables is passed so that JPEG data without its own tables
								// can be decoded.
								System.Drawing.Bitmap decodedmap = bitmap.GetDecodedBitmap(JPEGtables);
								SwfBitmapEntry bitmapentry = new SwfBitmapEntry();
								bitmapentry.Image = decodedmap;
								bitmaps.Add(bitmapentry);
								break;

							default: break;
						}
					}

					// to keep checking within bounds easy, these dont take into account the 20x multiplier introduced by the SWF format
					Matrix33 scaleOffset = new Matrix33();
					// Maps -16384..16384 to 0..1 with a 1/32768 scale plus a 0.5 offset; for
					// example, 16384 becomes 1.0 and 0 becomes 0.5.
					scaleOffset.values[0] = 1.0f / 32768;
					scaleOffset.values[4] = 1.0f / 32768;
					scaleOffset.values[2] = 0.5f;
					scaleOffset.values[5] = 0.5f;
					Matrix33 gradientScaleOffset = new Matrix33();
					gradientScaleOffset.values[0] = 1.0f / 32768;
					// Linear gradients vary along x only; a zero y scale puts every point at 0.5
					// in y, so only x can push a point off the texture.
					gradientScaleOffset.values[4] = 0.0f;
					gradientScaleOffset.values[2] = 0.5f;
					gradientScaleOffset.values[5] = 0.5f;

					// Now run through the entire set of shapes, creating groups based on available memory
					for (int i = 0; i < timeline.UsedItems.Count; i++)
					{
						DictionaryItem item = timeline.UsedItems[i];
						if (item.type == eDictionaryItemType.eShape)
						{
							Shape shape = item as Shape;
							for (int j = 0; j < shape.shapeData.StyleGroups.Count; j++)
							{
								StyleGroup sg = shape.shapeData.StyleGroups[j];
								for (int k = 0; k < sg.SubShapes.Count; k++)
								{
									SubShape ss = sg.SubShapes[k];
									// Only fill style 1 is examined; sub-shapes with only
									// FillStyle0 set are not checked here.
									if (ss.FillStyle1 >= 0)
									{
										int textureIndex = -1;
										FillStyleData _fsd1 = sg.FillStyles[ss.FillStyle1];
										Matrix33 _scaleOffset = new Matrix33();
										if (_fsd1.type == eFillStyleType.eGradient)
										{
											GradientFillStyleData gradfsd = _fsd1 as GradientFillStyleData;
											if (gradfsd.gradType == eGradientType.eLinear)
											{
												_scaleOffset = Matrix33.Mult(gradfsd.transMat, gradientScaleOffset);
											}
											else
											{
												_scaleOffset = Matrix33.Mult(gradfsd.transMat, scaleOffset);
											}
											textureIndex = gradfsd.tpeindex;
										}
										else if (_fsd1.type == eFillStyleType.eBitmap)
										{
											BitmapFillStyleData bitmapfsd = _fsd1 as BitmapFillStyleData;
											if (bitmapfsd.charID != -1)
											{
												// Find the bitmap/texture this maps to
												DictionaryItem _texture = null;
												int _dictloc;
												// The bitmap is looked up among the used items by
												// id; a missing or non-bitmap id skips this
												// sub-shape.
												for (_dictloc = 0; _dictloc < timeline.UsedItems.Count; _dictloc++)
												{
													if (timeline.UsedItems[_dictloc].Id == bitmapfsd.charID)
													{
														_texture = timeline.UsedItems[_dictloc];
														break;
													}
												}
												if (_texture == null || _texture.type != eDictionaryItemType.eBitmap)
													continue;

												// Copy out the appropriate info to the texture descriptor
												textureIndex = (_texture as Bitmap).tpeindex;
												SwfBitmapEntry bmp = bitmaps[textureIndex];
												Matrix33 scalemat = new Matrix33();
												// Dividing by the decoded image's width and height
												// turns bitmap-space coordinates into 0..1 across
												// the image.
												scalemat.values[0] = 1.0f / bmp.Image.Width;
												scalemat.values[4] = 1.0f / bmp.Image.Height;
												_scaleOffset = Matrix33.Mult(bitmapfsd.transMat, scalemat);
											}
											else
											{
												continue;
											}
										}
										else
										{
											continue;
										}

										// if vertices all fall within the range of (0,0)->(1,1) then leave on the same texture group
										// otherwise, move this shape to its own texture group
										if (bitmaps[textureIndex].SeperateTexturePage == false)
										{
											for (int p = 0; p < ss.Points.Count; p++)
											{
												Vec2f _point = new Vec2f(ss.Points[p].X, ss.Points[p].Y);
												float _x, _y;
												_scaleOffset.MultF(_point, out _x, out _y);
												if (_x < -0.001f || _x > 1.001f || _y < -0.001f || _y > 1.001f)
												{
													bitmaps[textureIndex].SeperateTexturePage = true;
													break;
												}
											}
										}
									}
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Writes to _str: a 4-byte alignment, then an int holding SWF_EXT_FLAG ORed with the JPEG
		/// table length (the flag alone when there are no tables), FileVersion, the raw tables,
		/// another alignment, then timeline.Write. Example: 574 bytes of tables give 0x8000023E. A
		/// null stream writes nothing, and timeline must already be set.
		/// </summary>
		public void BuildYYSToStream(Stream _str)
		{
			if (_str == null)
				return;

			StreamHelper.Align(_str, 4);   // Align string pool to 4 boundary ready for strings etc to be added

			// Write File Header
			int jpeginfo = SWF_EXT_FLAG;
			if (JPEGtables != null)
			{
				jpeginfo |= JPEGtables.Length;
			}
			StreamHelper.WriteInteger(_str, jpeginfo);
			StreamHelper.WriteInteger(_str, FileVersion);       // Gives us a general major version number to check for new exts

			if (JPEGtables != null)
			{
				_str.Write(JPEGtables, 0, JPEGtables.Length);
			}

			StreamHelper.Align(_str, 4);   // Align string pool to 4 boundary ready for strings etc to be added

			// Write Timeline
			timeline.Write(_str);
		}

		/// <summary>
		/// Maps a pixel tolerance to a quality figure for the console message, linear in two
		/// pieces: 0.05 gives 100, 0.5 gives 50 and 5 gives 1. Example: 0.2 gives temp 0.667, which
		/// truncates to 83. Values beyond the ends give results outside 1..100, such as -48 for
		/// 9.5.
		/// </summary>
		private int GetQualityFromPrecisionValue(float _pixeltolerance)
		{
			int precision = 50;
			if (_pixeltolerance < 0.5f)
			{
				// Higher quality region, between 100 for 0.05 and 50 for 0.5
				float temp = (_pixeltolerance - 0.5f) / -0.45f;
				precision = (int)(50.0f * temp + 50);
			}
			else
			{
				// Lower quality region, between 50 for 0.5 and 1 for 5
				float temp = (_pixeltolerance - 0.5f) / 4.50f;
				precision = (int)(-49 * temp + 50);
			}
			return precision;
		}

		/// <summary>
		/// Returns the serialised data for a SWF. It loads the file only if no timeline exists yet,
		/// with auto-save off, then builds the bitmap info and writes everything into a
		/// MemoryStream.
		/// </summary>
		public byte[] GetSWFData(String _filename, bool _generateCollisionMasks, bool _useSWFbounds,
			   int _bboxleft, int _bboxright, int _bboxtop, int _bboxbottom, int _boxmode, int _colkind, bool _sepmasks, float _pixeltolerance)
		{
			System.Console.WriteLine("Converting SWF (quality={0}): " + _filename + " ", GetQualityFromPrecisionValue(_pixeltolerance));

			if (timeline == null)
				Load(_filename, _generateCollisionMasks, _useSWFbounds, false, _bboxleft, _bboxright, _bboxtop, _bboxbottom,
					 _boxmode, _colkind, _sepmasks, _pixeltolerance);

			// Create a list of all bitmaps needed for this SWF
			GenerateBitmapInfo();

			MemoryStream ms = new MemoryStream();
			BuildYYSToStream(ms);

			byte[] result = new byte[ms.Length];
			// GetBuffer returns the stream's whole internal array, which can be longer than the
			// data, so only Length bytes are copied.
			Buffer.BlockCopy(ms.GetBuffer(), 0, result, 0, (int)ms.Length);

			return result;
		}

		/// <summary>
		/// Parses the file and builds everything the other methods read: Header, RootSprite,
		/// DictionaryItems, statusFlags and finally timeline from Timeline.Build. ShapeTolerance is
		/// set before parsing because ParseTags builds the shapes. When _useSWFbounds is true the
		/// stage size is passed on as bounds, and when _autoSave is true the result is also written
		/// to test.yys.
		/// </summary>
		public void Load(String _filename, bool _generateCollisionMasks, bool _useSWFbounds, bool _autoSave,
			   int _bboxleft, int _bboxright, int _bboxtop, int _bboxbottom, int _boxmode, int _colkind, bool _sepmasks, float _pixeltolerance)
		{

			// Load the SWF file
			SWFFileParser swfparser = new SWFFileParser();
			swfparser.ReadSWF(_filename);

			// Create header
			Header = swfparser.header;

			if (swfparser.header.Version > SWFHeader.MAX_VERSION)
				statusFlags |= 2048;

			// Handle tags
			RootSprite = new Sprite();
			// 20 twips per pixel, so a tolerance of 0.5 pixels becomes 10 units.
			ShapeTolerance = _pixeltolerance * 20.0f;
			// Must come before ParseTags, which reads totalNumTags for the progress output.
			totalNumTags = CountTags(swfparser.tagList);
			ParseTags(RootSprite, swfparser.tagList, 0);

			if (statusFlags != 0)
			{
				Console.WriteLine("Warning: Unsupported features detected in " + _filename + " (may not display properly):");
				// Bit i of statusFlags prints SWFUsageStrings[i].
				for (int i = 0; i < SWFUsageStrings.Length; i++)
				{
					if ((statusFlags & (1 << i)) != 0)
					{
						Console.WriteLine(SWFUsageStrings[i]);
					}
				}
			}

			Rect SWFbounds = null;

			// Import symbol by reference?
			if (_useSWFbounds == true)
			{
				// Signs and order are made consistent below, so that maxX >= minX and maxY >=
				// minY.
				SWFbounds = new Rect((int)(swfparser.header.FrameSize.Width()), (int)(swfparser.header.FrameSize.Height()));
				if (SWFbounds.maxX < 0)
					SWFbounds.maxX *= -1;
				if (SWFbounds.maxY < 0)
					SWFbounds.maxY *= -1;
				if (SWFbounds.maxX < SWFbounds.minX)
				{
					int swap = SWFbounds.maxX;
					SWFbounds.maxX = SWFbounds.minX;
					SWFbounds.minX = swap;
				}
				if (SWFbounds.maxY < SWFbounds.minY)
				{
					int swap = SWFbounds.maxY;
					SWFbounds.maxY = SWFbounds.minY;
					SWFbounds.minY = swap;
				}
			}
			timeline = new Timeline();
			timeline.Build(RootSprite, DictionaryItems, _generateCollisionMasks, SWFbounds, _bboxleft, _bboxright, _bboxtop, _bboxbottom, _boxmode, _colkind, _sepmasks);

			if (_autoSave == true)
			{
				Save("test.yys", _generateCollisionMasks, SWFbounds);
			}

		}

		/// <summary>
		/// Writes the same stream as GetSWFData to a file, replacing any existing one; timeline
		/// must already exist.
		/// </summary>
		public void Save(String _filename, bool _generateCollisionMasks, Rect _swfBounds)
		{
			Stream str = new FileStream(_filename, FileMode.Create);
			BuildYYSToStream(str);
			str.Close();
		}

		/// <summary>
		/// Renders each frame of the root sprite to prefix plus frame number plus .png, loading the
		/// SWF with stage bounds first if needed. Returns the number of frames found; frames beyond
		/// _maxNumImages are counted but not drawn.
		/// </summary>
		public int GenerateImages(String _filename, String _outputfileprefix, int _maxNumImages, int _maxTotalSize, float _pixelTolerance)
		{
			// Read the SWF if not already
			if (timeline == null)
				Load(_filename, false, true, false, 0, 0, 0, 0, 0, 0, false, _pixelTolerance);

			// Iterate through the various Frame Tags and generate frames as appropriate
			int frameoffset = 0;
			int currframe = 0;
			for (int i = 0; i < RootSprite.displayList.Entries.Count; i++)
			{
				// A frame spans the display-list entries from frameoffset up to the show-frame
				// marker at i.
				if (RootSprite.displayList.Entries[i].Tag == eDLTag.eShowFrame)
				{
					if (_maxNumImages >= 0 && currframe < _maxNumImages)
					{
						// Generate the image from the objects required to build it
						String _outputfilename = string.Format(_outputfileprefix + "{0}.png", currframe);

						// Create the current frame's objects
						Frame currframeobj = new Frame(null, frameoffset, i);
						frameoffset = i + 1;

						// Create a bitmap of the appropriate size
						int width = timeline.MaxX / 20;
						int height = timeline.MaxY / 20;
						int stride = width * 4;
						byte[] bufferdata = new byte[width * height * 4];
						for (int j = 0; j < bufferdata.Length; j++)
							bufferdata[j] = 0;
						// The zeroed buffer is copied into unmanaged memory that the Bitmap draws
						// into, so each image starts fully transparent. That memory is freed only
						// after the image is saved.
						IntPtr ptr = System.Runtime.InteropServices.Marshal.AllocHGlobal(bufferdata.Length);
						System.Runtime.InteropServices.Marshal.Copy(bufferdata, 0, ptr, bufferdata.Length);

						System.Drawing.Bitmap renderbitmap = new System.Drawing.Bitmap(width, height, stride, System.Drawing.Imaging.PixelFormat.Format32bppArgb, ptr);
						Graphics gbitmap = Graphics.FromImage(renderbitmap);

						Matrix33 matrix = new Matrix33();
						matrix.values[0] = 0.05f;
						matrix.values[4] = 0.05f;
						ShapeDrawer.DrawFrame(RootSprite, currframeobj, gbitmap, matrix, null, DictionaryItems);

						renderbitmap.Save(_outputfilename);

						// Free up memory
						System.Runtime.InteropServices.Marshal.FreeHGlobal(ptr);
					}
					currframe++;
				}
			}
			return currframe;
		}

		/// <summary>
		/// Renders every text field and shape in DictionaryItems to prefix_Id.png, each cropped to
		/// its own bounds, and returns how many images were written.
		/// </summary>
		public int GenerateShapes(String _filename, String _outputfileprefix, int _maxNumImages, int _maxTotalSize, float _pixelTolerance)
		{
			// Read the SWF if not already
			if (timeline == null)
				Load(_filename, false, true, false, 0, 0, 0, 0, 0, 0, false, _pixelTolerance);

			// Iterate through the text fields and shapes and render each one
			int shapecount = 0;
			for (int i = 0; i < DictionaryItems.Count; i++)
			{
				DictionaryItem it = DictionaryItems[i];
				if (it is TextField || it is Shape)
				{
					int Id = -1;
					int width = -1;
					int height = -1;
					Matrix33 matrix2 = new Matrix33();
					matrix2.values[0] = 0.05f;
					matrix2.values[4] = 0.05f;
					Matrix33 matrix1 = new Matrix33();
					if (it is TextField)
					{
						TextField tf = (it as TextField);
						Id = tf.Id;

						// Text bounds use integer division, so fractions of a pixel are dropped.
						width = (tf.MaxX - tf.MinX) / 20;
						height = (tf.MaxY - tf.MinY) / 20;
						matrix1.values[2] = -tf.MinX / 20f;
						matrix1.values[5] = -tf.MinY / 20f;
					}
					else if (it is Shape)
					{
						Shape sh = (it as Shape);
						Id = sh.Id;

						width = (int)((sh.shapeData.MaxX - sh.shapeData.MinX) / 20f);
						height = (int)((sh.shapeData.MaxY - sh.shapeData.MinY) / 20f);
						// The translation moves the bounds' minimum to the origin in pixels.
						// Example: MinX 200 and MaxX 2200 twips give width 100 and an x shift of
						// -10.
						matrix1.values[2] = -sh.shapeData.MinX / 20f;
						matrix1.values[5] = -sh.shapeData.MinY / 20f;
					}
					// At least 1x1, so an empty or tiny item still gets a usable bitmap size.
					width = Math.Max(width, 1);
					height = Math.Max(height, 1);

					// Combines the 0.05 twip-to-pixel scale with the translation.
					matrix1 = Matrix33.Mult(matrix2, matrix1);

					// Generate the image from the objects required to build it
					String _outputfilename = string.Format(_outputfileprefix + "_{0}.png", Id);

					// Create a bitmap of the appropriate size
					int stride = width * 4;
					byte[] bufferdata = new byte[width * height * 4];
					for (int j = 0; j < bufferdata.Length; j++)
						bufferdata[j] = 0;
					IntPtr ptr = System.Runtime.InteropServices.Marshal.AllocHGlobal(bufferdata.Length);
					System.Runtime.InteropServices.Marshal.Copy(bufferdata, 0, ptr, bufferdata.Length);

					System.Drawing.Bitmap renderbitmap = new System.Drawing.Bitmap(width, height, stride, System.Drawing.Imaging.PixelFormat.Format32bppArgb, ptr);
					Graphics gbitmap = Graphics.FromImage(renderbitmap);

					ColTransform colourtrans = new ColTransform();
					if (it is TextField)
					{
						ShapeDrawer.DrawTextField(it as TextField, gbitmap, matrix1, colourtrans, DictionaryItems);
					}
					else if (it is Shape)
					{
						ShapeDrawer.DrawShapeWithMatrix((it as Shape).shapeData, matrix1, colourtrans, gbitmap);
					}

					renderbitmap.Save(_outputfilename);

					// Free up memory
					System.Runtime.InteropServices.Marshal.FreeHGlobal(ptr);

					shapecount++;
				}
			}
			return shapecount;
		}
	}
}
