/*
 * Converts a parsed SWF movie into an in-memory model and then into the binary stream the asset
 * compiler consumes. Load runs SWFFileParser, counts the tags and walks them with ParseTags.
 * ParseTags fills DictionaryItems with shapes, bitmaps, fonts, text fields and sprites, and
 * records each frame's display list on RootSprite; BuildShapeData turns edge records into points
 * and lines, on thread-pool workers when spare threads exist. After Load builds the Timeline,
 * GenerateBitmapInfo gathers the decoded bitmaps and gradient images that used items need, and
 * BuildYYSToStream writes a header, the shared JPEG tables and the timeline. While tags are read,
 * statusFlags collects one bit per unsupported feature, and Load prints the matching messages;
 * GenerateImages and GenerateShapes render frames or single items to PNG files.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace SWFReader
{
    /// <summary>
    /// Holds all state for one conversion. The dictionary, root sprite, shared JPEG tables, bitmap
    /// list and timeline are instance fields. The thread counters are static, so every instance in
    /// the process shares them.
    /// </summary>
    public sealed class SwfFile
    {
        public const int FileVersion = 8; 
        /// <summary>
        /// Every character defined by the movie, in the order its tag was read, including items
        /// defined inside nested sprites. Lookups elsewhere scan this list and take the first item
        /// whose Id matches.
        /// </summary>
        public List<DictionaryItem> DictionaryItems = new List<DictionaryItem>();
        /// <summary>
        /// Replaced by a fresh Sprite at the start of Load; ParseTags then appends each frame's
        /// display entries to it.
        /// </summary>
        public Sprite RootSprite = new Sprite();

        /// <summary>
        /// Entry i is the warning that Load prints when bit i of statusFlags is set, so the order
        /// must match the bit values set in ParseTags, BuildStyleLists and Load. For example 0x200
        /// is bit 9 and selects the non-embedded font message, 0x800 is bit 11 and selects the
        /// version message, and 0x1000 is bit 12 and selects the last entry.
        /// </summary>
        public string[] SWFUsageStrings = {
          "ActionScript",
          "Video",
          "Audio (shouldn't cause issues but will be ignored)",
          "Morphing Shapes",
          "Filters (on a movie clip)",
          "Blend modes other than 'normal'",
          "Buttons",
          "9 Slice Scaling",
          "Radial gradient with offset focal point",
          "Non-embedded font characters",
          "Importing assets from another SWF file",
          "SWF file version too high - we only support up to Flash Player 11.6 (may still work however)",
          ""
        };

        /// <summary>
        /// Only the top bit is set, so BuildYYSToStream can OR a JPEG table length below 2^31 into
        /// the low bits of the same header word without the two overlapping.
        /// </summary>
        public const int SWF_EXT_FLAG = unchecked((int)0x80000000);
        public static bool BigEndian = false;

        /// <summary>
        /// Upper bound on concurrent shape builders. ParseTags computes its worker count as this
        /// minus NumActiveThreads, so on a four-core machine with only the calling thread counted
        /// it queues three workers.
        /// </summary>
        public static int NumThreadsToUse = Environment.ProcessorCount;
        /// <summary>
        /// Starts at 1 to count the calling thread. Each worker queued by ParseTags increments it
        /// through Interlocked before starting and decrements it when its batch is finished, and a
        /// nested ParseTags call for a sprite reads the current value.
        /// </summary>
        public static int NumActiveThreads = 1;
        public static System.Object CritObj = new System.Object();

        /// <summary>
        /// Shared JPEG encoding tables from a JPEGTables tag, with a leading four-byte prefix
        /// stripped when IsBrokenJPEGData matches. They are passed to every bitmap decode and
        /// written after the stream header.
        /// </summary>
        public byte[] JPEGtables = null;

        /// <summary>
        /// Null until GenerateBitmapInfo runs, which also makes that method run only once. Index 0
        /// is always the 1x1 white image; each bitmap and gradient stores its own index into this
        /// list as tpeindex.
        /// </summary>
        public List<SwfBitmapEntry> bitmaps = null;

        /// <summary>
        /// Null until Load has built it. GetSWFData, GenerateImages and GenerateShapes treat a null
        /// value as "not loaded yet" and call Load first.
        /// </summary>
        public Timeline timeline = null;

        /// <summary>
        /// Curve flattening distance in SWF coordinate units, passed to BuildShapeData for
        /// DefineShape tags. Load overwrites it with the pixel tolerance times 20, so a tolerance
        /// of 0.5 becomes 10.
        /// </summary>
        public float ShapeTolerance = 10.0f;

        /// <summary>
        /// Bit set of unsupported features seen so far. Bits are only ever ORed in, never cleared,
        /// and Load prints one message per set bit from SWFUsageStrings.
        /// </summary>
        public int statusFlags = 0;

        /// <summary>
        /// Base flattening tolerance for DefineFont3 glyphs; DefineFont2 glyphs divide it by 20,
        /// giving 2.
        /// </summary>
        public const float GlyphTolerance = 40.0f;
        /// <summary>
        /// Set by Load from CountTags before ParseTags runs. The progress bar divides by it and
        /// prints its closing bar when the running tag count reaches it, so it must already count
        /// nested sprite tags.
        /// </summary>
        public int totalNumTags = 0;

        /// <summary>
        /// Lays out the nine elements row by row for Trace output and returns the text "null" when
        /// there is no matrix.
        /// </summary>
        static String Matrix2String(SWFMatrix _mat)
        {
            if (_mat == null) return "null";
            return string.Format("[ {0} {1} {2} {3} {4} {5} {6} {7} {8} ]",
                _mat.elements[0, 0], _mat.elements[0, 1], _mat.elements[0, 2],
                _mat.elements[1, 0], _mat.elements[1, 1], _mat.elements[1, 2],
                _mat.elements[2, 0], _mat.elements[2, 1], _mat.elements[2, 2]);
        }

        /// <summary>
        /// Copies the SWF matrix into a Matrix33 element by element, row by row. It reads _mat
        /// without a null check, so callers only use it after testing HasMatrix or on a matrix the
        /// tag always carries.
        /// </summary>
        static Matrix33 getMatrix(SWFMatrix _mat)
        {
            return new Matrix33(
                _mat.elements[0, 0],
                _mat.elements[0, 1],
                _mat.elements[0, 2],
                _mat.elements[1, 0],
                _mat.elements[1, 1],
                _mat.elements[1, 2],
                _mat.elements[2, 0],
                _mat.elements[2, 1],
                _mat.elements[2, 2]);
        }

        /// <summary>
        /// Inverts the affine part of a SWF matrix: the 2x2 linear block and the translation
        /// column. Fill styles store this inverse so that shape coordinates can later be mapped
        /// back into bitmap or gradient space.
        /// </summary>
        static Matrix33 getInverseMatrix(SWFMatrix _mat)
        {
            SWFMatrix mat = new SWFMatrix();

            // Determinant of the 2x2 linear block only; the third row does not take part.
            float determinant = _mat.elements[0, 0] * _mat.elements[1, 1]
                              - _mat.elements[0, 1] * _mat.elements[1, 0];

            // When the block is singular, only the translation is negated, and the linear elements
            // keep whatever a new SWFMatrix starts with.
            if (determinant == 0)
            {
                mat.elements[0, 2] = -_mat.elements[0, 2];
                mat.elements[1, 2] = -_mat.elements[1, 2];
            }
            else
            {
                // Standard 2x2 inverse: swap the diagonal, negate the off-diagonal and scale by
                // 1/det. For a uniform scale of 2, det = 4 and factor = 0.25, so both diagonal
                // entries become 0.5.
                float factor = 1.0f / determinant;
                mat.elements[0, 0] = _mat.elements[1, 1] * factor;
                mat.elements[1, 1] = _mat.elements[0, 0] * factor;
                mat.elements[0, 1] = -_mat.elements[0, 1] * factor;
                mat.elements[1, 0] = -_mat.elements[1, 0] * factor;
                // The new translation is minus the inverted block applied to the old translation.
                // Continuing the scale-2 example with translation (10, 4), the inverse translation
                // is -(0.5*10 + 0*4) = -5 and -(0*10 + 0.5*4) = -2.
                mat.elements[0, 2] = -(mat.elements[0, 0] * _mat.elements[0, 2] +
                                       mat.elements[0, 1] * _mat.elements[1, 2]);
                mat.elements[1, 2] = -(mat.elements[1, 0] * _mat.elements[0, 2] +
                                       mat.elements[1, 1] * _mat.elements[1, 2]);
            }

            // The third row comes from the freshly made matrix, not from _mat.
            return new Matrix33(
                mat.elements[0, 0],
                mat.elements[0, 1],
                mat.elements[0, 2],
                mat.elements[1, 0],
                mat.elements[1, 1],
                mat.elements[1, 2],
                mat.elements[2, 0],
                mat.elements[2, 1],
                mat.elements[2, 2]);
        }

        /// <summary>
        /// Reorders the SWF fields into ColTransform's argument order: the four multipliers in RGBA
        /// order first, then the four add terms.
        /// </summary>
        static ColTransform getColTransform(SWFColourTransformWithAlpha _coltrans)
        {
            return new ColTransform(
                _coltrans.RedMult, _coltrans.GreenMult,
                _coltrans.BlueMult, _coltrans.AlphaMult,
                _coltrans.RedAdd, _coltrans.GreenAdd,
                _coltrans.BlueAdd, _coltrans.AlphaAdd);
        }

        /// <summary>
        /// Shows each channel as multiplier then add term for Trace output; a missing transform
        /// prints "null".
        /// </summary>
        static string Color2String(SWFColourTransformWithAlpha _cx)
        {
            if (_cx == null) return "null";
            return string.Format("[ *{0} +{1}, *{2} +{3}, *{4} +{5}, *{6} +{7} ]",
                _cx.RedMult, _cx.RedAdd, _cx.GreenMult, _cx.GreenAdd,
                _cx.BlueMult, _cx.BlueAdd, _cx.AlphaMult, _cx.AlphaAdd);
        }

        /// <summary>
        /// Chooses a format from the leading signature bytes. It returns PNG only if all eight PNG
        /// bytes match and GIF only if all six GIF bytes match; anything else, including data
        /// shorter than a signature or empty data, is treated as JPEG. _imagedata must not be null,
        /// because its Length is read in the first comparison.
        /// </summary>
        static eBitmapType DetermineBitmapType(byte[] _imagedata)
        {
            // PNG
            byte[] pngheader = new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            // GIF
            byte[] gifheader = new byte[] { 0x47, 0x49, 0x46, 0x38, 0x39, 0x61 };
            eBitmapType type = eBitmapType.ePNG;

            // The return sits after the mismatch check, so it fires only once the last signature
            // byte has matched; any earlier mismatch or running out of data breaks out to the next
            // test.
            for (int i = 0; i < pngheader.Length; i++)
            {
                if (i >= _imagedata.Length || _imagedata[i] != pngheader[i]) break;
                if (i == pngheader.Length - 1) return type;
            }

            type = eBitmapType.eGIF;

            for (int i = 0; i < gifheader.Length; i++)
            {
                if (i >= _imagedata.Length || _imagedata[i] != gifheader[i]) break;
                if (i == gifheader.Length - 1) return type;
            }

            return eBitmapType.eJPEG;
        }

        /// <summary>
        /// Reports true when the data starts with exactly the four bytes in markerbytes. Every tag
        /// handler that calls it then drops those four bytes before using the data.
        /// </summary>
        static bool IsBrokenJPEGData(byte[] _imagedata)
        {
            byte[] markerbytes = new byte[] { 0xFF, 0xD9, 0xFF, 0xD8 };
            // Null data and data shorter than the marker are reported as not broken, so callers
            // use them unchanged.
            if (_imagedata == null || _imagedata.Length < markerbytes.Length) return false;
            for (int i = 0; i < markerbytes.Length; i++)
            {
                if (_imagedata[i] != markerbytes[i]) break;
                if (i == markerbytes.Length - 1) return true;
            }

            return false;
        }

        /// <summary>
        /// string.Format with no arguments just returns its literal, so each case yields a fixed
        /// name; values outside the listed cases give "Unknown".
        /// </summary>
        static string BitmapType2String(eBitmapType _type)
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

        /// <summary>
        /// Both overloads have empty bodies, so Trace produces no output. Its arguments, such as
        /// Matrix2String or Dump results, are still evaluated at each call site.
        /// </summary>
        public void Trace(string _format) { }

        public void Trace(string _format, params object[] _p) { }

        /// <summary>
        /// Flattens one quadratic Bezier from p0 through control p1 to p2 into line segments
        /// appended to shapedata. It assumes the start point p0 is already the last point added,
        /// because each emitted segment links the new point to the index just before it.
        /// </summary>
        static void curve(ShapeData shapedata,
                    float p0x,
                    float p0y,
                    float p1x,
                    float p1y,
                    float p2x,
                    float p2y,
                    float _curveTolerance,
                    float _HDcurveTolerance,
                    List<Rectf> _currHDzones,
                    List<Rectf> _newHDzones)
        {
            // p01 is the midpoint of the chord p0 to p2, and p11 is the midpoint of p01 and the
            // control point, which is exactly the curve's point at t = 0.5, since (p0 + 2*p1 +
            // p2)/4 = ((p0+p2)/2 + p1)/2.
            float p01x = (p0x + p2x) * 0.5f;
            float p01y = (p0y + p2y) * 0.5f;
            float p11x = (p01x + p1x) * 0.5f;
            float p11y = (p01y + p1y) * 0.5f;

            // The flatness error is the distance between the chord midpoint and the curve
            // midpoint. For p0 = (0,0), p1 = (100,0), p2 = (100,100): p01 = (50,50), p11 = (75,25)
            // and the error is about 35.4, which exceeds a tolerance of 10, so the curve is split.
            double error = System.Math.Sqrt((p01x - p11x) * (p01x - p11x) +
                (p01y - p11y) * (p01y - p11y));

            float tol = _curveTolerance;

            // Flat enough: only the end point is added, truncated to int, and joined to the
            // previous point.
            if (error < tol)
            {
                // single line     
                int tmp2 = shapedata.AddPoint((int)p2x, (int)p2y);

                // AddPoint returns the new point's index, so tmp2 - 1 is the preceding point,
                // which is the end of the previous segment or the pen position.
                shapedata.AddLine(tmp2 - 1, tmp2);
            }
            else
            {
                // curve to
                curve(shapedata, p0x, p0y, (p0x + p1x) * 0.5f, (p0y + p1y) * 0.5f, p11x, p11y,
                    _curveTolerance, _HDcurveTolerance, _currHDzones, _newHDzones);
                // Splits the curve at t = 0.5 into two quadratics: p0, the midpoint of p0 and p1,
                // p11; then p11, the midpoint of p1 and p2, p2. Each half recurses until it is
                // within tolerance, and the halves run in order so the points stay in path order.
                curve(shapedata, p11x, p11y, (p1x + p2x) * 0.5f, (p1y + p2y) * 0.5f, p2x, p2y,
                    _curveTolerance, _HDcurveTolerance, _currHDzones, _newHDzones);
            }
        }

        /// <summary>
        /// Converts the SWF fill and line style arrays into the compiler's style lists. Output
        /// index k always corresponds to input style k, so a SWF style index n maps to list index n
        /// - 1. Bitmap and gradient fills also set bit 12 of statusFlags.
        /// </summary>
        void BuildStyleLists(out List<FillStyleData> _fillstyles, out List<LineStyleData> _linestyles, SWFFillStyleArray _fillstylecollection, SWFLineStyleArray _linestylecollection)
        {
            // Counter used only in the Trace messages.
            int i = 0;
            _fillstyles = new List<FillStyleData>();
            foreach (SWFFillStyle fs in _fillstylecollection.FillStyles)
            {
                FillStyleData fstmp = null;

                switch (fs.Type)
                {
                    case 0x40: // tiled bitmap
                    case 0x41: // clipped bitmap
                    case 0x42: // tiled bitmap, non-smoothed
                    case 0x43: // clipped bitmap, non-smoothed
                        {
                            // The low two bits of the type choose the sampling mode, with later
                            // tests overriding earlier ones. 0x40 stays eRepeat, 0x41 becomes
                            // eClamp, 0x42 becomes eRepeatPoint, and 0x43 passes all three tests
                            // and ends as eClampPoint.
                            eBitmapFillType fillType = eBitmapFillType.eRepeat;
                            if ((fs.Type & 0x1) == 0x1) fillType = eBitmapFillType.eClamp;
                            if ((fs.Type & 0x2) == 0x2) fillType = eBitmapFillType.eRepeatPoint;
                            if ((fs.Type & 0x3) == 0x3) fillType = eBitmapFillType.eClampPoint;
                            BitmapFillStyleData bfstmp = new BitmapFillStyleData();

                            Trace("{0} :: BitmapFill :: (Matrix={1}, CharID={2})", i, Matrix2String(fs.BitmapMatrix), fs.BitmapId);

                            bfstmp.bitmapFillType = fillType;
                            // The inverse of the fill matrix is stored so that GenerateBitmapInfo
                            // can take shape points into bitmap space and then scale them by the
                            // image size.
                            bfstmp.transMat = getInverseMatrix(fs.BitmapMatrix);
                            bfstmp.charID = fs.BitmapId;

                            fstmp = bfstmp;

                            // Bit 12 selects the last entry of SWFUsageStrings when Load prints
                            // warnings.
                            statusFlags |= 0x1000;
                            break;
                        }
                    case 0x12: // radial gradient
                    case 0x13:  // Focal gradient (FLASH 8)
                    case 0x10: // linear gradient
                        {
                            // Linear is the default, so only 0x12 and 0x13 become radial.
                            eGradientType gradType = eGradientType.eLinear;
                            if (fs.Type == 0x12) gradType = eGradientType.eRadial;

                            // A focal gradient is treated as an ordinary radial one; bit 8 records
                            // that the focal point is lost, matching the
                            // radial-gradient-with-offset-focal-point warning.
                            if (fs.Type == 0x13)
                            {
                                gradType = eGradientType.eRadial;
                                statusFlags |= 256;
                            }

                            GradientFillStyleData gfstmp = new GradientFillStyleData();

                            Trace("{0} :: GradientFill :: (Matrix={1}, NumRecords={2})", i, Matrix2String(fs.GradientMatrix),
                                fs.GradientData.NumGradients);

                            gfstmp.gradType = gradType;
                            gfstmp.transMat = getInverseMatrix(fs.GradientMatrix);

                            // Converts each SWF gradient record, with ratio running 0 to 255, into
                            // a GradientRecord and fills in an opaque alpha when the colour has no
                            // alpha channel.
                            for (int r = 0; r < fs.GradientData.NumGradients; r++)
                            {
                                SWFGradRecord record = fs.GradientData.GradientRecords[r];
                                GradientRecord rec = new GradientRecord();

                                rec.ratio = record.Ratio;

                                // Shape styles may carry either RGB or RGBA colours; the RGBA
                                // subclass is tested first so its alpha is kept.
                                if (record.Colour is SWFRGBA)
                                {
                                    SWFRGBA c = (SWFRGBA)((SWFRGBA)record.Colour);
                                    Trace("GradientRecord :: (Ratio={0}, ({1},{2},{3},{4}))", record.Ratio, c.red, c.green, c.blue, c.alpha);
                                    rec.red = c.red;
                                    rec.green = c.green;
                                    rec.blue = c.blue;
                                    rec.alpha = c.alpha;
                                }
                                else
                                {
                                    Trace("GradientRecord :: (Ratio={0}, ({1},{2},{3}))", record.Ratio, record.Colour.red, record.Colour.green, record.Colour.blue);
                                    rec.red = record.Colour.red;
                                    rec.green = record.Colour.green;
                                    rec.blue = record.Colour.blue;
                                    rec.alpha = 255;
                                }

                                // Check to see if this ratio has already been added (can happen, as we convert from 15 to 8bits)
                                bool bFound = false;
                                // The first record seen for a given ratio wins, and later ones
                                // with the same ratio are dropped, so a ratio appears at most once
                                // before sorting.
                                for (int k = 0; k < gfstmp.gradRecords.Count; k++)
                                {
                                    if (gfstmp.gradRecords[k].ratio == rec.ratio)
                                    {
                                        bFound = true;
                                        break;
                                    }
                                }
                                if (!bFound) gfstmp.gradRecords.Add(rec);
                            }

                            // Puts the stop records in increasing ratio order, so the later
                            // gradient image generation can rely on that order regardless of how
                            // the SWF listed them.
                            gfstmp.SortByRatio();

                            fstmp = gfstmp;

                            statusFlags |= 0x1000;
                            break;
                        }
                    // Solid colour fill. A colour without an alpha channel becomes fully opaque
                    // (255).
                    case 0x0:
                        {
                            SolidFillStyleData sfstmp = new SolidFillStyleData();

                            if (fs.Colour is SWFRGBA)
                            {
                                SWFRGBA c = (SWFRGBA)fs.Colour;

                                Trace("{0} :: SolidFill :: ({1},{2},{3},{4})", i, c.red, c.green, c.blue, c.alpha);

                                sfstmp.red = c.red;
                                sfstmp.green = c.green;
                                sfstmp.blue = c.blue;
                                sfstmp.alpha = c.alpha;
                            }
                            else
                            {
                                Trace("{0} :: SolidFill :: ({1},{2},{3})", i, fs.Colour.red, fs.Colour.green, fs.Colour.blue);

                                sfstmp.red = fs.Colour.red;
                                sfstmp.green = fs.Colour.green;
                                sfstmp.blue = fs.Colour.blue;
                                sfstmp.alpha = 255;
                            }

                            fstmp = sfstmp;
                            break;
                        }
                    // Unsupported fill types leave fstmp null, and the null is still added below.
                    default:
                        Trace(fs.ToString());
                        break;
                }

                // Null entries keep the list positions aligned with SWF style indices;
                // GenerateBitmapInfo skips null fill styles.
                _fillstyles.Add(fstmp);
                ++i;
            }

            int j = 0;
            _linestyles = new List<LineStyleData>();
            // Builds one LineStyleData per SWF line style, in the same order, so indices stay
            // aligned like the fill list.
            foreach (SWFLineStyle ls in _linestylecollection.LineStyles)
            {
                LineStyleData lstmp = new LineStyleData();

                // Lines drawn with a fill style are not converted; only their width, caps, join
                // and miter settings are copied, and the colour keeps LineStyleData's defaults.
                if (!ls.HasFill)
                {
                    if (ls.Colour is SWFRGBA)
                    {
                        SWFRGBA c = (SWFRGBA)ls.Colour;

                        Trace("{0} :: LineStyle :: ({1},{2},{3},{4}), width={5}", j, c.red, c.green, c.blue,
                                                                                         c.alpha, ls.Width);
                        lstmp.red = c.red;
                        lstmp.green = c.green;
                        lstmp.blue = c.blue;
                        lstmp.alpha = c.alpha;
                    }
                    else
                    {
                        Trace("{0} :: LineStyle :: ({1},{2},{3}), width={4}", j, ls.Colour.red,
                                                                              ls.Colour.green,
                                                                              ls.Colour.blue, ls.Width);
                        lstmp.red = ls.Colour.red;
                        lstmp.green = ls.Colour.green;
                        lstmp.blue = ls.Colour.blue;
                        lstmp.alpha = 255;
                    }
                }
                else
                    Trace("NOT SUPPORTED! {0} :: LineStyle :: HasFill=true, width={1}", j, ls.Width);

                lstmp.width = ls.Width;

                // SWF cap codes 0, 1 and 2 map to round, none and square; any other value leaves
                // the default set by LineStyleData.
                switch (ls.StartCapStyle)
                {
                    case 0: lstmp.startcapstyle = LineCapStyle.Round; break;
                    case 1: lstmp.startcapstyle = LineCapStyle.None; break;
                    case 2: lstmp.startcapstyle = LineCapStyle.Square; break;
                }

                switch (ls.EndCapStyle)
                {
                    case 0: lstmp.endcapstyle = LineCapStyle.Round; break;
                    case 1: lstmp.endcapstyle = LineCapStyle.None; break;
                    case 2: lstmp.endcapstyle = LineCapStyle.Square; break;
                }

                // Join codes 0, 1 and 2 map to round, bevel and miter; other values keep the
                // default.
                switch (ls.JoinStyle)
                {
                    case 0: lstmp.joinstyle = LineJoinStyle.Round; break;
                    case 1: lstmp.joinstyle = LineJoinStyle.Bevel; break;
                    case 2: lstmp.joinstyle = LineJoinStyle.Miter; break;
                }

                lstmp.noclose = ls.NoClose;
                // The miter limit is an 8.8 fixed-point value, so dividing by 256 gives the
                // factor: 768 becomes 3.0.
                lstmp.miterlimitfactor = ls.MiterLimitFactor / 256.0f;

                _linestyles.Add(lstmp);
                ++j;
            }
        }

        /// <summary>
        /// Walks a shape's edge records with a pen position and builds a ShapeData of points,
        /// lines, style groups and sub-shapes. Edges are scaled by _coordscale, and curves are
        /// flattened with _curveTolerance scaled the same way. Returns null when there are no
        /// records; otherwise it returns the ShapeData from the last pass of the retry loop.
        /// </summary>
        public ShapeData BuildShapeData(List<SWFShapeRecord> _records, SWFShape _s, int _flipVerts,
                                        float _curveTolerance, int _coordscale)
        {
            if (_records == null) return null;

            List<Rectf> HDzones = new List<Rectf>();

            List<Rectf> areasToDisplay = new List<Rectf>();

            ShapeData shapedata = new ShapeData();

            bool done = false;

            // One entry each, so each pass uses a coordinate multiplier of 1 and a tolerance
            // divisor of 1.0. The loop can only advance scaleidx while more entries remain.
            int[] coordscales = { 1 };
            float[] tolscales = { 1.0f };

            int scaleidx = 0;
            bool highDefDetect = true;

            // Each pass rebuilds the shape from scratch. A pass ends with done still true unless
            // the SWFEndShapeRecord handling resets it after a failed FinaliseShape.
            while (!done)
            {
                done = true;

                // A fresh ShapeData per pass, so nothing from a failed pass leaks into the next.
                shapedata = new ShapeData();

                int coordscale = coordscales[scaleidx];
                float tolscale = tolscales[scaleidx];

                // apply seperate inputted scales, this is mostly use for fonts which need higher definition

                int convertedcoordscale = _coordscale * coordscale;
                // Curve tolerance grows with the coordinate multiplier so the flattening error
                // stays the same relative to the scaled coordinates.
                float curveTolerance = _curveTolerance * coordscale;
                float HDcurveTolerance = _curveTolerance / tolscale;

                // ---------------------------

                // merge the areas found on the previous pass into the high-def zones
                for (int i = 0; i < areasToDisplay.Count; i++)
                {
                    bool bFound = false;
                    for (int z = 0; z < HDzones.Count; z++)
                    {
                        if (HDzones[z].Contains(areasToDisplay[i]))
                        {
                            bFound = true;
                            break;
                        }
                    }
                    // An area is added only if no existing zone already contains it, so repeated
                    // passes do not pile up duplicate zones.
                    if (!bFound) HDzones.Add(new Rectf(areasToDisplay[i]));
                }

                // Reset so this pass collects only its own areas.
                areasToDisplay = new List<Rectf>();

                // scale the high-def zones to the current coordinate scale
                List<Rectf> currHDzones = new List<Rectf>();
                for (int i = 0; i < HDzones.Count; i++)
                {
                    Rectf zone = HDzones[i];
                    // Zones are kept in unscaled units and scaled here to match this pass's
                    // coordinate multiplier.
                    currHDzones.Add(new Rectf(zone.minX * coordscale,
                                              zone.maxX * coordscale,
                                              zone.minY * coordscale,
                                              zone.maxY * coordscale));
                }

                // start with the styles defined on the shape itself
                if (_s != null)
                {
                    // A plain SWFShape carries no style arrays, so it gets empty lists and its
                    // first group has no styles.
                    SWFFillStyleArray shapeFillStyles = new SWFFillStyleArray();
                    SWFLineStyleArray shapeLineStyles = new SWFLineStyleArray();

                    if (_s is SWFShapeWithStyle)
                    {
                        SWFShapeWithStyle styledShape = _s as SWFShapeWithStyle;
                        shapeFillStyles = styledShape.FillStyles;
                        shapeLineStyles = styledShape.LineStyles;
                    }

                    List<FillStyleData> shapeFillList;
                    List<LineStyleData> shapeLineList;
                    BuildStyleLists(out shapeFillList, out shapeLineList, shapeFillStyles, shapeLineStyles);
                    // The shape's own styles become the first style group; glyph shapes pass a
                    // null _s and get their first group from the first style change record
                    // instead.
                    shapedata.StartStyleGroup(shapeFillList, shapeLineList);
                }

                // Zero means no style is selected for that slot; StartSubShape receives these
                // minus one.
                int FillStyle0Index = 0;
                int FillStyle1Index = 0;
                int LineStyleIndex = 0;

                // Pen position in scaled units, starting at the shape origin. Edge records are
                // relative to it.
                int penx = 0;
                int peny = 0;

                int NumVerts = 0;

                foreach (SWFShapeRecord record in _records)
                {
                    // Dispatch is by exact runtime type name, so a record of any other type,
                    // including a subclass of a handled one, falls to the default branch and is
                    // only traced.
                    string recordtype = record.GetType().Name;

                    switch (recordtype)
                    {
                        default:
                            {
                                Trace(record.ToString());
                                break;
                            }
                        case "SWFCurvedEdgeRecord":
                            {
                                SWFCurvedEdgeRecord r = record as SWFCurvedEdgeRecord;

                                // In SWF the control point is relative to the pen and the anchor
                                // is relative to the control point. With pen (0,0), control delta
                                // (10,0) and anchor delta (0,10) at scale 1, curve gets p1 =
                                // (10,0) and p2 = (10,10).
                                curve(shapedata, penx,
                                                 peny,
                                                 penx + (r.ControlDeltaX * convertedcoordscale),
                                                 peny + (r.ControlDeltaY * convertedcoordscale),
                                                 penx + ((r.ControlDeltaX + r.AnchorDeltaX) * convertedcoordscale),
                                                 peny + ((r.ControlDeltaY + r.AnchorDeltaY) * convertedcoordscale),
                                                 curveTolerance,
                                                 HDcurveTolerance,
                                                 currHDzones,
                                                 areasToDisplay);

                                // The pen moves to the anchor, which is the sum of both deltas, so
                                // the next edge starts where the curve ended.
                                penx += (r.ControlDeltaX + r.AnchorDeltaX) * convertedcoordscale;
                                peny += (r.ControlDeltaY + r.AnchorDeltaY) * convertedcoordscale;

                                break;
                            }
                        case "SWFStraightEdgeRecord":
                            {
                                SWFStraightEdgeRecord r = record as SWFStraightEdgeRecord;

                                // Straight edges are a single delta from the pen; the new pen
                                // position is added as a point and linked to the previous point.
                                penx += r.DeltaX * convertedcoordscale;
                                peny += r.DeltaY * convertedcoordscale;

                                int tmpvert = shapedata.AddPoint(penx, peny);

                                shapedata.AddLine(tmpvert-1, tmpvert);

                                break;
                            }
                        case "SWFStyleChangeRecord":
                            {
                                SWFStyleChangeRecord r = (record as SWFStyleChangeRecord);

                                // Starts true and is set true again below, so every style change
                                // record ends the current sub-shape and starts a new one.
                                bool bNewPath = true;

                                if (r.MoveTo)
                                {
                                    // MoveTo is absolute from the shape origin, not relative to
                                    // the pen, so the pen is assigned rather than incremented.
                                    penx = r.MoveDeltaX * convertedcoordscale;
                                    peny = r.MoveDeltaY * convertedcoordscale;
                                    bNewPath = true;
                                }

                                // changing fill style, line style or both, must be a new shape
                                bool bChangeStyles = false;
                                // A new style group is also forced when none exists yet, which is
                                // the case for glyph shapes built with a null _s.
                                if (r.NewStyles || shapedata.StyleGroups.Count == 0) bChangeStyles = true;

                                // The previous sub-shape is finalised before the indices change,
                                // so it keeps the styles it was drawn with.
                                if (bNewPath || bChangeStyles)
                                {
                                    // finalise the sub shape
                                    shapedata.FinaliseSubShape();

                                    #region // set fill and line style indices
                                    // set fill and line style indecies
                                    if (r.FillStyle0Change) FillStyle0Index = (int)r.FillStyle0;
                                    // Indices only change when the record says so; unchanged ones
                                    // carry over from earlier records.
                                    if (r.FillStyle1Change) FillStyle1Index = (int)r.FillStyle1;

                                    if (r.LineStyleChange) LineStyleIndex = (int)r.LineStyle;
                                    #endregion

                                    // complete this subshape, and begin the new one
                                    if (bChangeStyles)
                                    {
                                        // The record has no style arrays of its own, so a group
                                        // with a single white solid fill and no line styles is
                                        // made instead.
                                        if (!r.NewStyles)
                                        {
                                            // in this case we clear the fill and line style and set the fill0 style to white
                                            SWFFillStyleArray newStyles = new SWFFillStyleArray();
                                            SWFFillStyle newStyle = new SWFFillStyle();
                                            newStyle.Type = 0x0;
                                            newStyle.Colour = new SWFRGBA(255, 255, 255, 255);
                                            newStyles.FillStyles.Add(newStyle);
                                            SWFLineStyleArray newLineStyles = new SWFLineStyleArray();
                                            List<FillStyleData> fillStyleList;
                                            List<LineStyleData> lineStyleList;
                                            BuildStyleLists(out fillStyleList, out lineStyleList, newStyles, newLineStyles);
                                            shapedata.StartStyleGroup(fillStyleList, lineStyleList);
                                        }
                                        else
                                        {
                                            // Styles defined inside the record start a new group,
                                            // and later sub-shape indices refer to that group's
                                            // lists.
                                            List<FillStyleData> fillStyleList;
                                            List<LineStyleData> lineStyleList;
                                            BuildStyleLists(out fillStyleList, out lineStyleList, r.FillStyles, r.LineStyles);
                                            shapedata.StartStyleGroup(fillStyleList, lineStyleList);
                                        }
                                    }

                                    // Subtracting one turns SWF's 1-based style indices into list
                                    // indices, with 0 (no style) becoming -1; GenerateBitmapInfo
                                    // tests FillStyle1 >= 0 for this.
                                    shapedata.StartSubShape(FillStyle0Index - 1, FillStyle1Index - 1, LineStyleIndex - 1);
                                }

                                // add a point at the position we moved to
                                shapedata.AddPoint(penx, peny);

                                // The point added just above is the starting vertex of the new
                                // sub-shape, so the next edge can link to the index before it.
                                ++NumVerts;
                                break;
                            }
                        case "SWFEndShapeRecord":
                            {
                                // this will end the subshape if its not a complete shape (which it shouldn't be)
                                shapedata.FinaliseSubShape();

                                // FinaliseShape reports whether the shape could be finished. On
                                // failure with highDefDetect false, the pass is retried with the
                                // next scale entry or, after the last one, with highDefDetect
                                // switched on and the scales reset.
                                if (!shapedata.FinaliseShape(_flipVerts, coordscale, highDefDetect))
                                {
                                    Trace("Invalid triangulation - increasing precision............");

                                    if (!highDefDetect)
                                    {
                                        if (scaleidx < coordscales.Length - 1)
                                        {
                                            scaleidx++;
                                            done = false;
                                        }
                                        else
                                        {
                                            scaleidx = 0;
                                            highDefDetect = true;
                                            done = false;
                                        }
                                    }
                                }

                                // rescale the areas
                                for (int i = 0; i < areasToDisplay.Count; i++)
                                {
                                    // The collected areas are divided back to unscaled units so
                                    // the next pass can merge them with HDzones.
                                    areasToDisplay[i].minX /= coordscale;
                                    areasToDisplay[i].maxX /= coordscale;
                                    areasToDisplay[i].minY /= coordscale;
                                    areasToDisplay[i].maxY /= coordscale;
                                }

                                // The ShapeData gets its own copies of the zones, so later changes
                                // to HDzones do not alter a finished shape.
                                shapedata.HDzones = new List<Rectf>();

                                for (int i = 0; i < HDzones.Count; i++)
                                {
                                    shapedata.HDzones.Add(new Rectf(HDzones[i].minX,
                                                                    HDzones[i].maxX,
                                                                    HDzones[i].minY,
                                                                    HDzones[i].maxY));
                                }

                                break;

                            }
                    }


                }
            }
            // With a retry, only the ShapeData from the final pass is returned.
            return shapedata;
        }

        /// <summary>
        /// Lays out a text field's string with one embedded font and appends a single
        /// TextStyleEntry holding one glyph entry per character the font can draw. If no Font with
        /// _fontID exists in DictionaryItems, it returns without adding any style entry.
        /// </summary>
        public void GenerateGlyphLayout(TextField _tf, int _fontID, byte _red, byte _green, byte _blue, byte _alpha)
        {
            // find the font with _fontID
            Font font = null;

            // The first dictionary item with the ID that is also a Font wins, so the font must
            // have been read before the text field.
            for (int i = 0; i < DictionaryItems.Count; i++)
            {
                DictionaryItem di = DictionaryItems[i];

                if (di.Id == _fontID && di is Font)
                {
                    font = di as Font;
                    break;
                }
            }

            if (font == null) return;

            float fontsizefactor = font.scaleFactor;

            Matrix33 textScale = new Matrix33();
            // Glyph outlines use a 1024-unit em square, multiplied by scaleFactor, so a 240-unit
            // font height with a scale factor of 20 gives 240 / 20480, about 0.0117.
            textScale.values[0] = _tf.fontHeight / (1024.0f * fontsizefactor);
            textScale.values[4] = _tf.fontHeight / (1024.0f * fontsizefactor);

            Matrix33 scaleAndTranslate = new Matrix33();
            // Moves the field's top-left bound to the origin and drops the baseline by (ascent +
            // descent - leading) / scaleFactor.
            scaleAndTranslate.values[2] = -_tf.MinX;
            scaleAndTranslate.values[5] = -_tf.MinY + ((font.ascent + font.descent - font.leading) / font.scaleFactor);

            // The scale and the translation are combined once and reused for every glyph.
            Matrix33 fontScaleAndTranslateMatrix = Matrix33.Mult(textScale, scaleAndTranslate);

            // All glyphs of the field share this one colour and font entry.
            TextStyleEntry ts = new TextStyleEntry();
            ts.fontID = _fontID;
            ts.red = _red;
            ts.green = _green;
            ts.blue = _blue;
            ts.alpha = _alpha;

            _tf.styleEntries.Add(ts);

            // Running pen offset along x in font units, before the font scale is applied.
            int currentAdvance = 0;

            for (int i = 0; i < _tf.text.Length; i++)
            {
                // Characters are matched as 16-bit codes against the font's code table, where
                // glyph index j draws code glyphToCodeTable[j].
                UInt16 currChar = (UInt16)_tf.text[i];

                int glyphIndex = -1;

                for (int j = 0; j < font.glyphToCodeTable.Count; j++)
                {
                    if (font.glyphToCodeTable[j] == currChar)
                    {
                        glyphIndex = j;
                        break;
                    }
                }

                // Characters missing from the code table, or whose index has no glyph shape,
                // produce nothing and do not advance the pen.
                if (glyphIndex != -1 && glyphIndex < font.glyphs.Count)
                {
                    Matrix33 trans = new Matrix33();

                    trans.values[2] = currentAdvance;

                    // Each glyph gets its own offset, combined with the shared font matrix.
                    Matrix33 matrix = Matrix33.Mult(trans, fontScaleAndTranslateMatrix);

                    TextGlyphEntry tge = new TextGlyphEntry();
                    tge.glyphIndex = glyphIndex;
                    tge.transMat = new Matrix33(matrix);

                    ts.glyphEntries.Add(tge);

                    int kerningValue = 0;

                    // apply any kerning adjustment
                    if (i < _tf.text.Length - 1)
                    {
                        UInt16 nextChar = (UInt16)_tf.text[i + 1];
                        int nextIndex = 0;

                        for (nextIndex = 0; nextIndex < font.glyphToCodeTable.Count; nextIndex++)
                        {
                            if (font.glyphToCodeTable[nextIndex] == nextChar)
                            {
                                break;
                            }

                        }

                        // Kerning pairs are matched by character code, not by glyph index, and the
                        // first matching pair is used; DefineFont2/3 loading keeps only non-zero
                        // adjustments.
                        for (int q = 0; q < font.kerningTable.Count; q++)
                        {
                            FontKerningRecord rec = font.kerningTable[q];

                            if (rec.leftChar == currChar && rec.rightChar == nextChar)
                            {
                                kerningValue = rec.adjustment;
                                break;
                            }

                        }
                    }   // end test for next char != end

                    // Glyphs without an advance entry advance by 0, so a font without layout data
                    // stacks every glyph at the same x.
                    int glyphAdvance = glyphIndex < font.advanceTable.Count ? font.advanceTable[glyphIndex] : 0;
                    currentAdvance += glyphAdvance + kerningValue;
                }

            }

        }

        /// <summary>
        /// Counts tags the same way ParseTags consumes them: one for each tag plus, recursively,
        /// each control tag inside a DefineSprite. Ten top-level tags including a sprite with five
        /// control tags give 15.
        /// </summary>
        public int CountTags(List<SWFBaseTag> _tags)
        {
            int Count = 0;

            foreach (SWFBaseTag tag in _tags)
            {
                ++Count;

                string tagtype = tag.GetType().Name;

                if (tagtype == "SWFDefineSpriteTag")
                {
                    SWFDefineSpriteTag dst = (tag as SWFDefineSpriteTag);

                    Sprite cs = new Sprite();

                    cs.Id = dst.SpriteID;

                     // Nested tags are added so the progress bar, which ParseTags advances for
                     // nested tags too, ends exactly at totalNumTags.
                     Count += CountTags(dst.ControlTags);
                }
            }

            return Count;
        }


        /// <summary>
        /// Walks one tag list and applies each tag to _sprite's display list or to DictionaryItems,
        /// recursing into sprite definitions. Shape tessellation may be handed to thread-pool
        /// workers, which start only after every tag in this list has been read, and the method
        /// waits for them before returning. It returns the running tag count, so a nested call
        /// carries the progress counter on.
        /// </summary>
        public int ParseTags(Sprite _sprite, List<SWFBaseTag> _tags, int _currTagNum)
        {
            // Build the list of shapedatas on multiple threads
            int tasksInFlight = 0;

            // Zero or less means no spare threads, and shapes are built inline as their tags are
            // read.
            int numLeft = NumThreadsToUse - NumActiveThreads;

            List<BuildShapeDataTask> tasklist = new List<BuildShapeDataTask>();

            List<List<int>> taskallocation = new List<List<int>>();
            // One job list per worker; shape jobs are dealt round-robin into these lists.
            for (int i = 0; i < numLeft; i++) taskallocation.Add(new List<int>());
            // end initialisations for shapedata worker group

            int showframectr = 0;

            foreach (SWFBaseTag tag in _tags)
            {
                // The opening bar is printed only before the very first tag of the whole movie.
                if (_currTagNum == 0) Console.Write('|');

                // Progress is measured against totalNumTags, which includes nested tags.
                float oldperc = (float)_currTagNum / (float)totalNumTags;

                _currTagNum++;

                if (_currTagNum == totalNumTags) Console.WriteLine('|');
                else
                {

                    float newperc = (float)_currTagNum / (float)totalNumTags;

                    // this ugly bit just converts a percentage to printing a series of char's for a progress indicator

                    float percentagepermark = 1.0f / 4.0f;

                    // The fraction of the way through the current quarter; when it wraps around, a
                    // quarter boundary was crossed and a bar is printed. With 200 tags, going from
                    // 49 to 50 moves frac(0.245*4) = 0.98 to frac(0.25*4) = 0, so a bar appears.
                    float ffmodold = (oldperc * (1.0f / percentagepermark)) % 1.0f;
                    float ffmodnew = (newperc * (1.0f / percentagepermark)) % 1.0f;

                    if (ffmodnew < ffmodold) Console.Write('|');
                    else
                    {
                        // When no quarter was crossed, the same wrap test at 1% steps prints a dot
                        // for each percent passed.
                        percentagepermark = 0.01f;

                        ffmodold = (oldperc * (1.0f / percentagepermark)) % 1.0f;
                        ffmodnew = (newperc * (1.0f / percentagepermark)) % 1.0f;

                        if (ffmodnew < ffmodold) Console.Write('.');
                    }
                }

                // As in BuildShapeData, tags are matched by exact runtime type name; unmatched
                // ones are only traced.
                string tagtype = tag.GetType().Name;

                switch (tagtype)
                {
                    default:
                        {
                            Trace(tag.ToString());
                            break;
                        }
                    case "SWFBaseTag":
                        {
                            SWFBaseTag t = tag;

                            Trace("BaseTag :: tagcode={0} dataSize={1}", t.Type, t.Size);
                            break;
                        }
                    case "SWFSetBackgroundColourTag":
                        {
                            SWFSetBackgroundColourTag t = tag as SWFSetBackgroundColourTag;

                            Trace("BackgroundColour :: rgb=({0},{1},{2})", t.BackgroundColour.red, t.BackgroundColour.green,
                                                                            t.BackgroundColour.blue);
                            break;
                        }
                    // Handles both new placements and moves at a depth in the sprite's current
                    // display entries, which are kept sorted by increasing depth.
                    case "SWFPlaceObject2Tag":
                        {
                            SWFPlaceObject2Tag t = (tag as SWFPlaceObject2Tag);

                            Trace("PlaceObject2 :: charId={0} Move={1} Depth={2} Matrix={3} Ratio={4} CXTransform={5}",
                                                        t.CharacterId, t.FlagMove, t.Depth,
                                                        Matrix2String(t.Matrix), t.Ratio, Color2String(t.ColourTransform as SWFColourTransformWithAlpha));

                            bool bHasColourTrans = t.HasColourTransform;
                            bool bHasMatrix = t.HasMatrix;
                            bool bHasChar = t.HasCharacter;
                            bool bFlagMove = t.FlagMove;
                            // Clip actions count as script use, bit 0.
                            if (t.HasClipActions) statusFlags |= 1;

                            Matrix33 mat = new Matrix33();
                            // Without a matrix, a new placement uses a default Matrix33 and a move
                            // keeps the entry's existing matrix.
                            if (bHasMatrix) mat = getMatrix(t.Matrix);

                            // A new placement needs a character. A tag with neither FlagMove nor
                            // HasCharacter changes nothing.
                            if (!bFlagMove && bHasChar)
                            {
                                // The insert index is the number of entries with smaller depth,
                                // which keeps the list sorted. Depths [1,3,5] with a new depth 4
                                // give index 2 and [1,3,4,5]; an equal depth is inserted before
                                // the existing entry.
                                int insertIndex = 0;
                                for (int i = 0; i < _sprite.currentEntries.Count; i++)
                                    if (_sprite.currentEntries[i].Depth < t.Depth) ++insertIndex;

                                // Starts from a default transform, and only the term groups the
                                // tag actually has are copied over it.
                                ColTransform coltrans = new ColTransform();

                                if (bHasColourTrans)
                                {
                                    if (t.ColourTransform.HasAddTerms || t.ColourTransform.HasMultTerms)
                                    {
                                        ColTransform tmpcoltrans = getColTransform(t.ColourTransform as SWFColourTransformWithAlpha);

                                        if (t.ColourTransform.HasAddTerms)
                                        {
                                            for (int i = 0; i < 4; i++) coltrans.coladd[i] = tmpcoltrans.coladd[i];
                                        }

                                        if (t.ColourTransform.HasMultTerms)
                                        {
                                            for (int i = 0; i < 4; i++) coltrans.colmul[i] = tmpcoltrans.colmul[i];
                                        }
                                    }

                                }

                                // The entry stores the clip depth as given by the tag for later
                                // use by display code.
                                _sprite.currentEntries.Insert(insertIndex, new DLEntry(eDLTag.ePlace,
                                                                                        mat,
                                                                                        (int)t.CharacterId,
                                                                                        (int)t.Depth,
                                                                                        (int)t.ClipDepth,
                                                                                        coltrans));
                            }

                            // A move changes the first entry at the tag's depth, replacing only
                            // the matrix, character or colour terms the tag carries.
                            if (bFlagMove)
                            {
                                DLEntry dl = null;

                                for (int i = 0; i < _sprite.currentEntries.Count; i++)
                                    if (_sprite.currentEntries[i].Depth == t.Depth)
                                    {
                                        dl = _sprite.currentEntries[i];
                                        break;
                                    }

                                // Moving a depth that has nothing on it is ignored; this leaves
                                // the switch, and the unsupported-feature checks below still run.
                                if (dl == null) break;

                                if (bHasMatrix) dl.Matrix = mat;
                                if (bHasChar) dl.Id = t.CharacterId;

                                if (bHasColourTrans)
                                {
                                    // Copies the entry's current transform so that terms the tag
                                    // omits are kept, and overwrites only the add or multiply
                                    // group present.
                                    ColTransform tmpcoltrans = new ColTransform(dl.ColTrans);

                                    if (t.ColourTransform.HasAddTerms || t.ColourTransform.HasMultTerms)
                                    {
                                        ColTransform newcoltrans = getColTransform(t.ColourTransform as SWFColourTransformWithAlpha);

                                        if (t.ColourTransform.HasAddTerms)
                                        {
                                            for (int i = 0; i < 4; i++) tmpcoltrans.coladd[i] = newcoltrans.coladd[i];
                                        }

                                        if (t.ColourTransform.HasMultTerms)
                                        {
                                            for (int i = 0; i < 4; i++) tmpcoltrans.colmul[i] = newcoltrans.colmul[i];
                                        }
                                    }

                                    dl.ColTrans = tmpcoltrans;
                                }
                            }

                            break;
                        }
                    // Same placement and move logic as PlaceObject2, plus feature detection for
                    // filters and blend modes.
                    case "SWFPlaceObject3Tag":
                        {
                            SWFPlaceObject3Tag t = (tag as SWFPlaceObject3Tag);

                            Trace("PlaceObject3 :: charId={0} Move={1} Depth={2} Matrix={3} Ratio={4} CXTransform={5}",
                                                        t.CharacterId, t.FlagMove, t.Depth,
                                                        Matrix2String(t.Matrix), t.Ratio, Color2String(t.ColourTransform as SWFColourTransformWithAlpha));

                            bool bHasColourTrans = t.HasColourTransform;
                            bool bHasMatrix = t.HasMatrix;
                            bool bHasChar = t.HasCharacter;
                            bool bFlagMove = t.FlagMove;
                            if (t.HasClipActions) statusFlags |= 1;

                            Matrix33 mat = new Matrix33();
                            if (bHasMatrix) mat = getMatrix(t.Matrix);

                            if (!bFlagMove && bHasChar)
                            {
                                int insertIndex = 0;
                                for (int i = 0; i < _sprite.currentEntries.Count; i++)
                                    if (_sprite.currentEntries[i].Depth < t.Depth) ++insertIndex;

                                ColTransform coltrans = new ColTransform();

                                // Colour terms are copied only when present, exactly as for
                                // PlaceObject2.
                                if (bHasColourTrans && (t.ColourTransform.HasAddTerms || t.ColourTransform.HasMultTerms))
                                {
                                    ColTransform placecoltrans = getColTransform(t.ColourTransform as SWFColourTransformWithAlpha);

                                    if (t.ColourTransform.HasAddTerms)
                                    {
                                        for (int i = 0; i < 4; i++) coltrans.coladd[i] = placecoltrans.coladd[i];
                                    }

                                    if (t.ColourTransform.HasMultTerms)
                                    {
                                        for (int i = 0; i < 4; i++) coltrans.colmul[i] = placecoltrans.colmul[i];
                                    }
                                }

                                _sprite.currentEntries.Insert(insertIndex, new DLEntry(eDLTag.ePlace, mat, (int)t.CharacterId,
                                                                                        (int)t.Depth, (int)t.ClipDepth, coltrans));
                            }
                            else if (bFlagMove)
                            {
                                DLEntry entry = null;

                                for (int i = 0; i < _sprite.currentEntries.Count; i++)
                                {
                                    if (_sprite.currentEntries[i].Depth == t.Depth)
                                    {
                                        entry = _sprite.currentEntries[i];
                                        break;
                                    }
                                }

                                if (entry != null)
                                {
                                    if (bHasMatrix) entry.Matrix = mat;
                                    if (bHasChar) entry.Id = t.CharacterId;

                                    if (bHasColourTrans)
                                    {
                                        ColTransform movecoltrans = new ColTransform(entry.ColTrans);

                                        if (t.ColourTransform.HasAddTerms || t.ColourTransform.HasMultTerms)
                                        {
                                            ColTransform srccoltrans = getColTransform(t.ColourTransform as SWFColourTransformWithAlpha);

                                            if (t.ColourTransform.HasAddTerms)
                                            {
                                                for (int i = 0; i < 4; i++) movecoltrans.coladd[i] = srccoltrans.coladd[i];
                                            }

                                            if (t.ColourTransform.HasMultTerms)
                                            {
                                                for (int i = 0; i < 4; i++) movecoltrans.colmul[i] = srccoltrans.colmul[i];
                                            }
                                        }

                                        entry.ColTrans = movecoltrans;
                                    }
                                }
                            }

                            // Filters set bit 4 and any blend mode value above 1 sets bit 5;
                            // values 0 and 1 leave the flag clear.
                            if (t.HasFilterList) statusFlags |= 16;
                            if (t.HasBlendMode && t.BlendMode > 1) statusFlags |= 32;

                            break;
                        }
                    // Removes the first entry that matches both depth and character ID; if nothing
                    // matches, the list is unchanged.
                    case "SWFRemoveObjectTag":
                        {
                            SWFRemoveObjectTag t = tag as SWFRemoveObjectTag;

                            Trace("RemoveObject :: CharId={0}, Depth={1}", t.CharacterId, t.Depth);

                            for (int i = 0; i < _sprite.currentEntries.Count; i++)
                            {
                                if (_sprite.currentEntries[i].Depth == t.Depth && _sprite.currentEntries[i].Id == t.CharacterId)
                                {
                                    _sprite.currentEntries.RemoveAt(i);
                                    break;
                                }
                            }
                            break;
                        }
                    // Removes the first entry at the depth, whatever character it holds.
                    case "SWFRemoveObject2Tag":
                        {
                            SWFRemoveObject2Tag t = tag as SWFRemoveObject2Tag;

                            Trace("RemoveObject2 :: Depth={0}", t.Depth);

                            for (int i = 0; i < _sprite.currentEntries.Count; i++)
                            {
                                if (_sprite.currentEntries[i].Depth == t.Depth)
                                {
                                    _sprite.currentEntries.RemoveAt(i);
                                    break;
                                }
                            }
                            break;
                        }
                    // Closes a frame: every current entry is copied into displayList.Entries,
                    // followed by a show-frame marker. The display list is therefore a flat
                    // sequence of complete frame snapshots, which GenerateImages splits at each
                    // marker.
                    case "SWFShowFrameTag":
                        {
                            Trace("ShowFrameTag :: {0}", showframectr++);

                            List<DLEntry> currlist = new List<DLEntry>();

                            // Copies are stored, so later moves on currentEntries do not change
                            // frames already recorded.
                            foreach (DLEntry dl in _sprite.currentEntries)
                                _sprite.displayList.Entries.Add(new DLEntry(dl));

                            _sprite.displayList.AddShowFrame();

                            break;
                        }
                    // All four DefineShape versions are read as SWFDefineShapeTag.
                    case "SWFDefineShapeTag":
                    case "SWFDefineShape2Tag":
                    case "SWFDefineShape3Tag":
                    case "SWFDefineShape4Tag":
                        {
                            SWFDefineShapeTag t = (tag as SWFDefineShapeTag);

                            // The Shape is added to the dictionary before its shapeData exists;
                            // with workers it is filled in later, but before this ParseTags call
                            // returns.
                            Shape newshape = new Shape();
                            DictionaryItems.Add(newshape);
                            newshape.Id = t.ShapeId;

                            Trace("DefineShape :: charId={0}", t.ShapeId);
                            if (newshape.Id == 13) Trace("hello");
                            // With spare threads the build is queued as a job, recording the
                            // tolerance now, and otherwise it is built at once with flip mode 1
                            // and scale 1.
                            if (numLeft > 0)
                            {
                                // We're using multiple threads, so add this to the list of jobs ; 
                                BuildShapeDataTask tsk = new BuildShapeDataTask();
                                tsk.m_Shape = newshape;
                                tsk.m_ShapeTag = t;
                                tsk.m_ShapeTolerance = ShapeTolerance;

                                tasklist.Add(tsk);

                                // Job k goes to worker k % numLeft. With three workers, jobs 0 to
                                // 6 split as [0,3,6], [1,4] and [2,5]; tasksInFlight counts the
                                // queued jobs for the wait at the end.
                                taskallocation[tasksInFlight % numLeft].Add(tasksInFlight);
                                tasksInFlight++;
                            }
                            else
                                newshape.shapeData = BuildShapeData(t.Shape.ShapeRecords, t.Shape, 1, ShapeTolerance, 1);

                            break;
                        }

                    // Stores the shared encoding tables for later decodes. An empty or null table
                    // leaves JPEGtables as it was, but bit 12 is still set.
                    case "SWFJPEGTablesTag":
                        {
                            SWFJPEGTablesTag t = tag as SWFJPEGTablesTag;

                            Trace("JpegTable :: Size={0}", t.JPEGData.Length);

                            // store them for SetImageData later
                            byte[] thedata = t.JPEGData;
                            // IsBrokenJPEGData returns true only for data at least four bytes
                            // long, so the length minus 4 below is never negative.
                            if (thedata != null && thedata.Length != 0)
                            {
                                // check for broken data 
                                if (IsBrokenJPEGData(thedata))
                                {
                                    thedata = new byte[t.JPEGData.Length - 4];
                                    Buffer.BlockCopy(t.JPEGData, 4, thedata, 0, t.JPEGData.Length - 4);
                                }

                                // A separate copy is kept, so JPEGtables does not share the tag's
                                // array.
                                JPEGtables = new byte[thedata.Length];
                                Buffer.BlockCopy(thedata, 0, JPEGtables, 0, thedata.Length);
                            }

                            statusFlags |= 0x1000;

                            break;
                        }

                    // Image data may hold JPEG, PNG or GIF bytes; the format is detected after any
                    // leading four-byte prefix is dropped.
                    case "SWFDefineBitsJPEG2Tag":
                        {
                            SWFDefineBitsJPEG2Tag t = tag as SWFDefineBitsJPEG2Tag;

                            byte[] thedata = t.JPEGData;

                            // check for broken data 
                            if (IsBrokenJPEGData(thedata))
                            {
                                thedata = new byte[t.JPEGData.Length - 4];
                                Buffer.BlockCopy(t.JPEGData, 4, thedata, 0, t.JPEGData.Length - 4);
                            }

                            // The detection runs on the stripped data, so the prefix does not hide
                            // a PNG or GIF signature.
                            eBitmapType type = DetermineBitmapType(thedata);

                            Trace("DefineBitsJPEG2 :: charId={0}, size={1}, type={2}", t.CharacterID, t.JPEGData.Length,
                                                                                        BitmapType2String(type));

                            Bitmap bitmap = new Bitmap();
                            bitmap.bitmaptype = type;
                            bitmap.Id = t.CharacterID;
                            bitmap.SetImageData(thedata);

                            DictionaryItems.Add(bitmap);
                            statusFlags |= 0x1000;

                            break;
                        }
                    // Lossless bitmaps with alpha. Only formats 5 and 3 set a type and image data;
                    // any other format leaves the Bitmap's defaults while width, height and ID are
                    // still set.
                    case "SWFDefineBitsLossless2Tag":
                        {
                            SWFDefineBitsLossless2Tag t = tag as SWFDefineBitsLossless2Tag;

                            //t.BitmapFormat
                            //3   8-bit colormapped image (color table = RGBA)
                            //5   32-bit image (format = ARGB)

                            Bitmap bitmap = new Bitmap();

                            // 5 :: 32bit, Alpha-Red-Green-Blue
                            // 3 :: 8bit with colour table set (colour table = RGBA)
                            switch (t.BitmapFormat)
                            {
                                // Format 5 pixels are passed as an RGBA array, and format 3 as
                                // palette indices plus an RGBA colour table.
                                case 5:
                                    bitmap.bitmaptype = eBitmapType.eLossless32bit;
                                    bitmap.SetImageData(t.BitmapPixelData as SWFRGBA[]);
                                    break;
                                case 3:
                                    bitmap.bitmaptype = eBitmapType.eLossless8bitA;
                                    bitmap.SetImageData(t.ColourPixelData);
                                    bitmap.SetColourTableData(t.ColourTable as SWFRGBA[]);
                                    break;

                            }

                            Trace("DefineBitsLossless2 :: charId={0}, type={1}", t.CharacterID, BitmapType2String(bitmap.bitmaptype));

                            bitmap.width = t.BitmapWidth;
                            bitmap.height = t.BitmapHeight;
                            bitmap.Id = t.CharacterID;

                            DictionaryItems.Add(bitmap);
                            statusFlags |= 0x1000;

                            break;
                        }
                    // Lossless bitmaps without alpha, in 8-bit palette, 15-bit and 24-bit forms;
                    // other formats leave the type unset.
                    case "SWFDefineBitsLosslessTag":
                        {
                            SWFDefineBitsLosslessTag t = tag as SWFDefineBitsLosslessTag;

                            //t.BitmapFormat
                            //3   8-bit colormapped image (color table = RGB)
                            //4   15-bit image      (data format = 16bit MSB->LSB?)
                            //5   24-bit image      (data format = xRGB, little endian (LSB->MSB) ordering)

                            Bitmap bitmap = new Bitmap();

                            switch (t.BitmapFormat)
                            {
                                case 3:
                                    bitmap.bitmaptype = eBitmapType.eLossless8bit;
                                    bitmap.SetImageData(t.ColourPixelData);
                                    bitmap.SetColourTableData(t.ColourTable as SWFRGB[]);
                                    break;
                                case 4:
                                    bitmap.bitmaptype = eBitmapType.eLossless15bit;
                                    bitmap.SetImageData(t.BitmapPixelData as SWFRGB15[]);
                                    break;
                                case 5:
                                    bitmap.bitmaptype = eBitmapType.eLossless24bit;
                                    bitmap.SetImageData(t.BitmapPixelData as SWFRGB[]);
                                    break;
                            }

                            Trace("DefineBitsLossless :: charId={0}, type={1}", t.CharacterID, BitmapType2String(bitmap.bitmaptype));

                            bitmap.width = t.BitmapWidth;
                            bitmap.height = t.BitmapHeight;
                            bitmap.Id = t.CharacterID;

                            DictionaryItems.Add(bitmap);
                            statusFlags |= 0x1000;

                            break;
                        }
                    // JPEG data plus a separate alpha plane; the alpha plane is used only when the
                    // image data turns out to be JPEG.
                    case "SWFDefineBitsJPEG3Tag":
                        {
                            SWFDefineBitsJPEG3Tag t = (tag as SWFDefineBitsJPEG3Tag);

                            // check for broken data 
                            byte[] thedata = t.ImageData;
                            if (IsBrokenJPEGData(thedata))
                            {
                                thedata = new byte[t.ImageData.Length - 4];
                                Buffer.BlockCopy(t.ImageData, 4, thedata, 0, t.ImageData.Length - 4);
                            }

                            eBitmapType type = DetermineBitmapType(thedata);

                            Trace("DefineBitsJPEG3 :: charId={0}, size={1}, type={2}", t.CharacterID, t.ImageData.Length,
                                                                                        BitmapType2String(type));

                            Bitmap bitmap = new Bitmap();

                            // For JPEG data the type becomes eJPEGWithAlpha so the alpha plane is
                            // applied; PNG or GIF data keeps its own type and the alpha bytes are
                            // not stored.
                            if (type == eBitmapType.eJPEG)
                            {
                                type = eBitmapType.eJPEGWithAlpha;
                                bitmap.SetImageData(thedata);
                                bitmap.SetAlphaData(t.BitmapAlphaData);
                            }
                            else
                                bitmap.SetImageData(thedata);

                            bitmap.bitmaptype = type;
                            bitmap.Id = t.CharacterID;

                            DictionaryItems.Add(bitmap);
                            statusFlags |= 0x1000;

                            break;
                        }
                    // Image data without its own tables; the eJPEGNoHeader type causes the shared
                    // JPEGtables to be needed when GetDecodedBitmap runs.
                    case "SWFDefineBitsTag":
                        {
                            SWFDefineBitsTag t = (tag as SWFDefineBitsTag);

                            Trace("DefineBits :: charId={0}, size={1}", t.CharacterID, t.JPEGData.Length);

                            Bitmap bm = new Bitmap();
                            bm.bitmaptype = eBitmapType.eJPEGNoHeader;
                            bm.Id = t.CharacterID;
                            byte[] thedata = t.JPEGData;
                            if (IsBrokenJPEGData(thedata))
                            {
                                thedata = new byte[t.JPEGData.Length - 4];
                                Buffer.BlockCopy(t.JPEGData, 4, thedata, 0, t.JPEGData.Length - 4);
                            }
                            bm.SetImageData(thedata);

                            DictionaryItems.Add(bm);
                            statusFlags |= 0x1000;

                            break;
                        }

                    // Original font format: glyph outlines only, with no code table, advances or
                    // metrics.
                    case "SWFDefineFontTag":
                        {
                            SWFDefineFontTag t = tag as SWFDefineFontTag;

                            Trace("DefineFontTag :: charId={0}", t.FontID);

                            Font font = new Font();
                            font.Id = t.FontID;
                            // Zero metrics and a scale factor of 1; since glyphToCodeTable stays
                            // empty, GenerateGlyphLayout can place no glyph from this font.
                            font.ascent = 0;
                            font.descent = 0;
                            font.leading = 0;
                            font.scaleFactor = 1;

                            float TOLERANCE = GlyphTolerance;
                            TOLERANCE = 2;

                            for (int i = 0; i < t.GlyphShapeTable.Count; i++)
                            {
                                // Glyphs are built with tolerance 2, flip mode 2 and no shape
                                // styles, so each gets its style group from its first style change
                                // record.
                                ShapeData tmpshapedata = BuildShapeData(t.GlyphShapeTable[i].ShapeRecords, null, 2, TOLERANCE, 1);

                                font.glyphs.Add(tmpshapedata);
                            }

                            DictionaryItems.Add(font);

                            // A font with no glyphs sets bit 9, the non-embedded font warning.
                            if (t.GlyphShapeTable.Count == 0) statusFlags |= 0x200;

                            break;
                        }

                    // DefineFont3 is handled as a DefineFont2Tag subclass; the type test below
                    // tells them apart.
                    case "SWFDefineFont2Tag":
                    case "SWFDefineFont3Tag":
                        {
                            SWFDefineFont2Tag t = tag as SWFDefineFont2Tag;

                            Trace("DefineFont3Tag :: charId={0}", t.FontID);

                            Font font = new Font();
                            font.Id = t.FontID;
                            font.ascent = t.Ascent;
                            font.descent = t.Descent;
                            font.leading = t.Leading;

                            // DefineFont3 outlines use a 20 times finer em square, so scaleFactor
                            // 20 is divided out again in the layout code.
                            if (t is SWFDefineFont3Tag) font.scaleFactor = 20; else font.scaleFactor = 1;

                            float TOLERANCE = GlyphTolerance;
                            // Tolerance 40 for DefineFont3 and 40 / 20 = 2 for DefineFont2,
                            // keeping it the same relative to the glyph units.
                            if (!(t is SWFDefineFont3Tag)) TOLERANCE /= 20.0f;

                            for (int i = 0; i < t.GlyphShapeTable.Count; i++)
                            {
                                ShapeData tmpshapedata = BuildShapeData(t.GlyphShapeTable[i].ShapeRecords, null, 2, TOLERANCE, 1);

                                font.glyphs.Add(tmpshapedata);
                            }

                            // Glyph index j draws character code CodeTable[j]; GenerateGlyphLayout
                            // scans this table to map text to glyphs.
                            for (int j = 0; j < t.CodeTable.Length; j++)
                                font.glyphToCodeTable.Add(t.CodeTable[j]);

                            // Advances and kerning exist only when the font has layout data;
                            // without it the advance table stays empty and glyphs advance by 0.
                            if (t.HasLayout)
                            {
                                for (int j = 0; j < t.AdvanceTable.Length; j++)
                                    font.advanceTable.Add(t.AdvanceTable[j]);

                                for (int i = 0; i < t.KerningTable.Count; i++)
                                {
                                    SWFKerningRecord kr = t.KerningTable[i];

                                    // Pairs with zero adjustment are dropped because they would
                                    // not change the advance.
                                    if (kr.KerningAdjustment != 0)
                                    {
                                        FontKerningRecord fkr = new FontKerningRecord();
                                        fkr.leftChar = kr.KerningCode1;
                                        fkr.rightChar = kr.KerningCode2;
                                        fkr.adjustment = kr.KerningAdjustment;

                                        font.kerningTable.Add(fkr);
                                    }
                                }

                            }

                            // The font is added after its glyphs are built, so a shape or text
                            // field that refers to it must come later in the tag stream.
                            DictionaryItems.Add(font);
                            // set a warning if there are no glyphs used
                            if (t.GlyphShapeTable.Count == 0) statusFlags |= 0x200;

                            break;
                        }

                    // Editable text is turned into a static glyph layout using its initial text,
                    // bounds and a single colour.
                    case "SWFDefineEditTextTag":
                        {
                            SWFDefineEditTextTag t = tag as SWFDefineEditTextTag;

                            Trace("DefineEditTextTag :: charId={0}", t.CharacterID);

                            // A field without initial text gets no dictionary item at all.
                            if (t.InitialText == null) break;

                            TextField tf = new TextField();

                            tf.Id = t.CharacterID;
                            tf.MinX = t.Bounds.Xmin;
                            tf.MaxX = t.Bounds.Xmax;
                            tf.MinY = t.Bounds.Ymin;
                            tf.MaxY = t.Bounds.Ymax;

                            // ignoring matrix completely as this should be identity

                            tf.wordWrap = t.WordWrap;
                            tf.multiline = t.Multiline;
                            tf.border = t.Border;
                            tf.fontHeight = t.FontHeight;
                            tf.maxLength = t.MaxLength;
                            tf.alignment = (eAlignment)t.Align;
                            tf.leftMargin = t.LeftMargin;
                            tf.rightMargin = t.RightMargin;
                            tf.indent = t.Indent;
                            tf.leading = t.Leading;

                            // string.Copy gives the TextField its own string instance.
                            tf.text = string.Copy(t.InitialText);

                            // Layout needs the font to be in DictionaryItems already; if it is
                            // missing, the field is still added but has no style entries.
                            GenerateGlyphLayout(tf, t.FontID, t.TextColour.red, t.TextColour.green, t.TextColour.blue, t.TextColour.alpha);

                            DictionaryItems.Add(tf);
                            break;
                        }

                    // Static text: each text record becomes one TextStyleEntry with its own
                    // colour, font and glyph placements.
                    case "SWFDefineTextTag":
                    case "SWFDefineText2Tag":
                        {
                            SWFDefineTextTag t = tag as SWFDefineTextTag;

                            if (tag as SWFDefineText2Tag != null)
                                Trace("DefineText2Tag :: charId={0}", t.CharacterID);
                            else
                                Trace("DefineTextTag :: charId={0}", t.CharacterID);

                            // A text tag without records adds no dictionary item.
                            if (t.TextRecords.Count <= 0) break;

                            TextField tf = new TextField();
                            tf.Id = t.CharacterID;
                            tf.MinX = t.TextBounds.Xmin;
                            tf.MaxX = t.TextBounds.Xmax;
                            tf.MinY = t.TextBounds.Ymin;
                            tf.MaxY = t.TextBounds.Ymax;

                            // The tag's matrix is applied to every record on top of its per-record
                            // offsets.
                            Matrix33 TextMatrix = getMatrix(t.TextMatrix);

                            for (int i = 0; i < t.TextRecords.Count; i++)
                            {
                                SWFTextRecord tr = t.TextRecords[i];

                                TextStyleEntry ts = new TextStyleEntry();

                                ts.fontID = tr.FontID;

                                // A record without a colour defaults to opaque white, and an RGB
                                // colour gets alpha 255.
                                if (tr.HasColour)
                                {
                                    if (tr.TextColour is SWFRGBA)
                                    {
                                        SWFRGBA c = tr.TextColour as SWFRGBA;
                                        ts.red = c.red;
                                        ts.green = c.green;
                                        ts.blue = c.blue;
                                        ts.alpha = c.alpha;
                                    }
                                    else
                                    {
                                        ts.red = tr.TextColour.red;
                                        ts.green = tr.TextColour.green;
                                        ts.blue = tr.TextColour.blue;
                                        ts.alpha = (int)255;
                                    }
                                }
                                else
                                {
                                    // no colour given, default to white
                                    ts.red = 255;
                                    ts.green = 255;
                                    ts.blue = 255;
                                    ts.alpha = 255;
                                }

                                Font thefont = null;

                                // The first Font in DictionaryItems with the record's font ID is
                                // used; without one, the style entry is still added but holds no
                                // glyphs.
                                for (int j = 0; j < DictionaryItems.Count; j++)
                                {
                                    DictionaryItem di = DictionaryItems[j];

                                    if (di.Id == ts.fontID && di is Font)
                                    {
                                        thefont = di as Font;
                                        break;
                                    }
                                }

                                if (thefont != null)
                                {
                                    float fontsizefactor = thefont.scaleFactor;

                                    Matrix33 textScale = new Matrix33();
                                    // Same em-square scaling as GenerateGlyphLayout: text height /
                                    // (1024 * scaleFactor).
                                    textScale.values[0] = tr.TextHeight / (1024.0f * fontsizefactor);
                                    textScale.values[4] = tr.TextHeight / (1024.0f * fontsizefactor);

                                    Matrix33 globalTrans = new Matrix33();
                                    // The record's x and y offsets place its first glyph, and the
                                    // result is combined with the tag matrix once per record.
                                    globalTrans.values[2] = tr.XOffset;
                                    globalTrans.values[5] = tr.YOffset;

                                    Matrix33 matrix = Matrix33.Mult(globalTrans, TextMatrix);

                                    int currentAdvance = 0;
                                    // Glyph indices here come straight from the record, not from a
                                    // code table, so they are checked only against the font's
                                    // glyph count.
                                    for (int j = 0; j < tr.GlyphEntries.Count; j++)
                                    {
                                        SWFGlyphEntry ge = tr.GlyphEntries[j];

                                        int glyphIndex = (int)ge.GlyphIndex;

                                        if (glyphIndex != -1 && glyphIndex >= 0 && glyphIndex < thefont.glyphs.Count)
                                        {
                                            Matrix33 trans = new Matrix33();
                                            trans.values[2] = currentAdvance;

                                            // Per glyph: the scale and the advance offset are
                                            // combined, then the record and tag matrix, in the
                                            // order shown.
                                            Matrix33 localmat = Matrix33.Mult(textScale, trans);
                                            localmat = Matrix33.Mult(localmat, matrix);

                                            TextGlyphEntry tge = new TextGlyphEntry();
                                            tge.glyphIndex = glyphIndex;
                                            tge.transMat = new Matrix33(localmat);

                                            ts.glyphEntries.Add(tge);

                                            // Advances are the per-glyph values stored in the
                                            // record and are added only for glyphs that were
                                            // placed.
                                            currentAdvance += ge.GlyphAdvance;
                                        }
                                    }
                                }

                                // Records are added in order, so styleEntries follows the tag's
                                // record order.
                                tf.styleEntries.Add(ts);
                            }

                            DictionaryItems.Add(tf);

                            break;
                        }


                    // Script is only traced; the tag still sets the script bit in the feature
                    // checks below.
                    case "SWFDoActionTag":
                        {
                            SWFDoActionTag t = (tag as SWFDoActionTag);

                            Trace("DoActionTag :: ");
                            Trace(t.Dump());

                            break;
                        }

                    // A sprite is parsed into its own Sprite with its own display list, and its
                    // nested definitions go into the shared DictionaryItems.
                    case "SWFDefineSpriteTag":
                        {
                            SWFDefineSpriteTag dst = (tag as SWFDefineSpriteTag);

                            Trace("DefineSpriteTag :: charId={0}", dst.SpriteID);

                            Sprite cs = new Sprite();

                            cs.Id = dst.SpriteID;

                            // The nested call takes and returns the running tag count so the
                            // progress bar continues, and it waits for its own shape workers
                            // before returning.
                            _currTagNum = ParseTags(cs, dst.ControlTags, _currTagNum);

                            // The sprite is added after its children, so its definitions come
                            // before it in DictionaryItems.
                            DictionaryItems.Add(cs);

                            break;
                        }

                    case "DefineBitsJPEG4Tag":
                        Trace(tag.ToString());
                        break;
                }

                // The next section just detects the use of unsupported features

                if (tag != null)
                {
                    // Runs for every tag, including nested ones and ones handled above, and maps
                    // tag codes onto statusFlags bits. Codes 7 and 34 set both the script bit and
                    // the button bit.
                    SWFBaseTag t = tag;

                    // DoAction, DoInitAction, DefineButton, DefineButton2, DoABC
                    if (t.Type == 12
                     || t.Type == 59
                     || t.Type == 7
                     || t.Type == 34
                     || t.Type == 82) statusFlags |= 0x1;

                    // DefineVideoStream, VideoFrame
                    if (t.Type == 60 || t.Type == 61) statusFlags |= 0x2;

                    // DefineSound, StartSound, SoundStreamHead, SoundStreamBlock, SoundStreamHead2, StartSound2
                    if (t.Type == 14
                     || t.Type == 15
                     || t.Type == 18
                     || t.Type == 19
                     || t.Type == 45
                     || t.Type == 89) statusFlags |= 0x4;

                    // DefineMorphShape, DefineMorphShape2
                    if (t.Type == 46 || t.Type == 84) statusFlags |= 0x8;

                    // DefineButton, DefineButton2, DefineButtonCxform, DefineButtonSound
                    if (t.Type == 7
                     || t.Type == 34
                     || t.Type == 23
                     || t.Type == 17) statusFlags |= 0x40;

                    // DefineScalingGrid
                    if (t.Type == 78) statusFlags |= 0x80;

                    // ImportAssets, ImportAssets2
                    if (t.Type == 57 || t.Type == 71) statusFlags |= 0x400;

                }
            }

            // start the workers
            if (numLeft > 0)
            {
                // Workers start only after the whole tag list is read, so every job list is
                // complete when it is handed over.
                for(int i = 0; i < numLeft; ++i)
                {
                    // Each worker receives its own list of job indices into tasklist, which the
                    // delegate reads through its closure.
                    List<int> currList = taskallocation[i];

                    // Counted before queuing so that any ParseTags that starts after this sees
                    // fewer spare threads.
                    System.Threading.Interlocked.Increment(ref NumActiveThreads);

                    // tasklist and tasksInFlight are captured locals. C# hoists captured locals
                    // into a shared closure object, so the Interlocked decrement in the worker
                    // changes the same counter that the wait loop reads.
                    System.Threading.ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback(delegate(System.Object oo)
                    {
                        List<int> tasks = (List<int>)oo;

                        for(int j = 0; j < tasks.Count; ++j)
                        {
                            BuildShapeDataTask tk = tasklist[tasks[j]];

                            tk.m_Shape.shapeData = BuildShapeData(tk.m_ShapeTag.Shape.ShapeRecords, tk.m_ShapeTag.Shape,
                                                                  1, tk.m_ShapeTolerance, 1);

                            // Decremented once per finished job, so it reaches zero only when
                            // every job has run.
                            System.Threading.Interlocked.Decrement(ref tasksInFlight);
                        }

                        System.Threading.Interlocked.Decrement(ref NumActiveThreads);
                    }), currList);
                }
            }

            // spin waiting
            while (tasksInFlight > 0)
            {
                // Polls every 10 ms until all jobs finish; only after that are all Shape.shapeData
                // values set and the method returns.
                System.Threading.Thread.Sleep(10);
            }

            return _currTagNum;
        }

        /// <summary>
        /// Makes a 1x1 32-bit ARGB image and writes 0xFFFFFFFF into its only pixel, which is opaque
        /// white. The caller owns the returned bitmap.
        /// </summary>
        public System.Drawing.Bitmap GenerateWhiteBitmap()
        {
            // Create required image
            System.Drawing.Bitmap whiteImage = new System.Drawing.Bitmap(1, 1, System.Drawing.Imaging.PixelFormat.Format32bppArgb);

            // Lock the bitmap's bits.  
            System.Drawing.Imaging.BitmapData whiteImageData = whiteImage.LockBits(new Rectangle(0, 0, 1, 1),
                                        System.Drawing.Imaging.ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);

            // The pixel is written through a raw pointer to the locked bits, so the project must
            // allow unsafe code.
            unsafe
            {
                uint* pixelCol = (uint*)(whiteImageData.Scan0.ToPointer());

                *pixelCol = 0xFFFFFFFF;
            }

            // Unlock the bits.
            whiteImage.UnlockBits(whiteImageData);

            return whiteImage;
        }

        /// <summary>
        /// Builds the list of images that used items draw from: a shared white pixel first, then
        /// each used bitmap decoded, then one gradient image for each gradient fill in a used
        /// shape. Each source keeps its list index as tpeindex. A second pass then marks which
        /// images need their own texture page. It runs only once, while bitmaps is still null, and
        /// needs the timeline from Load.
        /// </summary>
        public void GenerateBitmapInfo()
        {
            if (bitmaps == null)
            {
                bitmaps = new List<SwfBitmapEntry>();

                // Add one white pixel first so we have something that shared between the various shapes/images
                SwfBitmapEntry bitmapEntry = new SwfBitmapEntry();
                bitmapEntry.Image = GenerateWhiteBitmap();
                bitmapEntry.SeperateTexturePage = false;
                // The white pixel is index 0 and never has its own page.
                bitmaps.Add(bitmapEntry);

                // Now go through the dictionary items to find all the bitmaps and save them in the bitmap list
                if (timeline != null && timeline.UsedItems != null)
                {
                    // Only items the timeline marks as used get images; unused dictionary bitmaps
                    // are never decoded.
                    for (int i = 0; i < timeline.UsedItems.Count; ++i)
                    {
                        DictionaryItem item = timeline.UsedItems[i];

                        switch (item.ItemType)
                        {
                            case eDictionaryItemType.eBitmap:
                                    Bitmap itemBitmap = item as Bitmap;
                                    // Decoding receives the shared JPEGtables, which eJPEGNoHeader
                                    // data relies on.
                                    System.Drawing.Bitmap decodedBitmap = itemBitmap.GetDecodedBitmap(JPEGtables);

                                    // Recorded before the Add, so it equals the index the decoded
                                    // image receives.
                                    itemBitmap.tpeindex = bitmaps.Count;                        // save the bitmap entry index for easy look-up later
                                    bitmapEntry = new SwfBitmapEntry();
                                    bitmapEntry.Image = decodedBitmap;
                                    bitmaps.Add(bitmapEntry);
                                break;
                            case eDictionaryItemType.eShape:
                                Shape shape = item as Shape;

                                // Find any gradients inside the shape
                                for (int j = 0; j < shape.shapeData.StyleGroups.Count; ++j)
                                {
                                    StyleGroup styleGroup = shape.shapeData.StyleGroups[j];

                                    for (int k = 0; k < styleGroup.FillStyles.Count; ++k)
                                    {
                                        FillStyleData fillStyle = styleGroup.FillStyles[k];

                                        if (fillStyle != null && fillStyle.type == eFillStyleType.eGradient)
                                        {
                                            GradientFillStyleData gradientStyle = fillStyle as GradientFillStyleData;
                                            // As with bitmaps, the index is taken before the Add,
                                            // so it points at this gradient's image.
                                            gradientStyle.tpeindex = bitmaps.Count;                     // save the bitmap entry index for easy look-up later
                                            System.Drawing.Bitmap gradientBitmap = gradientStyle.GetGradientBitmap();
                                            bitmapEntry = new SwfBitmapEntry();
                                            bitmapEntry.Image = gradientBitmap;
                                            bitmaps.Add(bitmapEntry);
                                        }

                                    }
                                }
                                break;
                        }
                    }

                    // create matrices for gradients
                    Matrix33 mat = new Matrix33();
                    // Takes gradient coordinates onto 0 to 1: x = -16384 gives -16384/32768 + 0.5
                    // = 0 and x = 16384 gives 1, and y is handled the same way.
                    mat.values[0] = 1 / 32768.0f;
                    mat.values[4] = 1 / 32768.0f;
                    mat.values[2] = 0.5f;
                    mat.values[5] = 0.5f;

                    // create matrices for linear gradients
                    Matrix33 mat2 = new Matrix33();
                    // For linear gradients the y scale is 0, so the second output coordinate is
                    // always 0.5 and only x selects the colour.
                    mat2.values[0] = 1 / 32768.0f;
                    mat2.values[4] = 0;
                    mat2.values[2] = 0.5f;
                    mat2.values[5] = 0.5f;

                    // Work out if bitmaps should have their own texture page, or use the global texture page for shared tiny bitmaps
                    for (int i = 0; i < timeline.UsedItems.Count; ++i)
                    {
                        // Must run after the first loop, because it reads the tpeindex values that
                        // loop assigned.
                        DictionaryItem item = timeline.UsedItems[i];
                        if (item.ItemType == eDictionaryItemType.eShape)
                        {
                            Shape shape = item as Shape;

                            // Find any gradients inside the shape
                            for (int j = 0; j < shape.shapeData.StyleGroups.Count; ++j)
                            {
                                StyleGroup styleGroup = shape.shapeData.StyleGroups[j];

                                for (int k = 0; k < styleGroup.SubShapes.Count; ++k)
                                {
                                    SubShape subShape = styleGroup.SubShapes[k];

                                    // Only the FillStyle1 slot is checked; -1 (no fill) and
                                    // indices past the group's list are skipped.
                                    if (subShape.FillStyle1 >= 0 && subShape.FillStyle1 < styleGroup.FillStyles.Count)
                                    {
                                        int bitmapEntryIndex = -1;
                                        FillStyleData fillStyle = styleGroup.FillStyles[subShape.FillStyle1];
                                        Matrix33 matrix = new Matrix33();

                                        // Null entries are the unsupported fill types kept for
                                        // index alignment in BuildStyleLists.
                                        if (fillStyle == null) continue;

                                        if (fillStyle.type == eFillStyleType.eGradient)
                                        {
                                            GradientFillStyleData gradientStyle = fillStyle as GradientFillStyleData;
                                            // Each fill's inverse matrix is combined with the
                                            // linear or radial mapping onto 0 to 1.
                                            if (gradientStyle.gradType == eGradientType.eLinear) matrix = Matrix33.Mult(gradientStyle.transMat, mat2);
                                            else matrix = Matrix33.Mult(gradientStyle.transMat, mat);
                            
                                            bitmapEntryIndex = gradientStyle.tpeindex;
                                        }
                                        else if (fillStyle.type == eFillStyleType.eBitmap)
                                        {
                                            BitmapFillStyleData bitmapStyle = fillStyle as BitmapFillStyleData;
                                            if (bitmapStyle.charID == -1) continue;         // -1 indicates a solid color, as we treat those as regular shapes with a white bg

                                            DictionaryItem bitmapitem = null;

                                            // The first used item with the bitmap's ID is taken,
                                            // and it is skipped below if it is not a bitmap.
                                            for (int bit = 0; bit < timeline.UsedItems.Count; bit++)
                                                if (timeline.UsedItems[bit].Id == bitmapStyle.charID)
                                                {
                                                    bitmapitem = timeline.UsedItems[bit];
                                                    break;
                                                }

                                            if (bitmapitem == null || bitmapitem.ItemType != eDictionaryItemType.eBitmap) continue;

                                            bitmapEntryIndex = (bitmapitem as Bitmap).tpeindex;

                                            SwfBitmapEntry bitmapEntry2 = bitmaps[bitmapEntryIndex];

                                            // Divides by the image size so pixel positions become
                                            // 0 to 1: for a 64x32 image the x scale is 1/64 and
                                            // the y scale 1/32.
                                            Matrix33 mat3 = new Matrix33();
                                            mat3.values[0] = 1.0f / bitmapEntry2.Image.Width;
                                            mat3.values[4] = 1.0f / bitmapEntry2.Image.Height;

                                            matrix = Matrix33.Mult(bitmapStyle.transMat, mat3);
                                        }
                                        else
                                            continue;

                                        // Once an entry is marked it stays marked, so later shapes
                                        // do not check it again.
                                        if (!bitmaps[bitmapEntryIndex].SeperateTexturePage)
                                        {
                                            for (int cv = 0; cv < subShape.Points.Count; ++cv)
                                            {
                                                Vec2f tri = new Vec2f(subShape.Points[cv].X, subShape.Points[cv].Y);

                                                float outx, outy;

                                                matrix.MultF(tri, out outx, out outy);

                                                // Any point that maps outside 0 to 1, with 0.001
                                                // slack for rounding, means the fill repeats or
                                                // reaches beyond the image, so that image is marked
                                                // for its own texture page.
                                                if (outx < -0.001f || outx > 1.001f || outy < -0.001f || outy > 1.001f) 
                                                {
                                                     bitmaps[bitmapEntryIndex].SeperateTexturePage = true;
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
        /// Writes the stream in a fixed order: alignment, header word, structure version 8, the
        /// JPEG tables if any, alignment again, then the timeline. A null stream writes nothing,
        /// and timeline must already be built.
        /// </summary>
        public void BuildYYSToStream(Stream _str)
        {
            if (_str == null) return;

            // Align to 4 bytes just to make sure
            StreamHelper.Align(_str, 4);

            // The header keeps the extension bit and carries the JPEG table length in the low
            // bits; with no tables the low bits are 0.
            int newhdr = SWF_EXT_FLAG;

            // A 600-byte table gives 0x80000000 | 0x258 = 0x80000258, and exactly 600 bytes of
            // tables follow the version.
            if (JPEGtables != null) newhdr |= JPEGtables.Length;


            StreamHelper.WriteInteger(_str, newhdr);

            // structure version
            StreamHelper.WriteInteger(_str, 8);

            //  write overall jpeg tables
            if (JPEGtables != null) _str.Write(JPEGtables, 0, JPEGtables.Length);

            // align overall jpeg tables to 4 bytes
            StreamHelper.Align(_str, 4);

            // The timeline is written last, starting on a 4-byte boundary.
            timeline.Write(_str);
        }

        /// <summary>
        /// Maps the pixel tolerance onto a 0 to 100 quality value that is only printed by
        /// GetSWFData. The result is truncated toward zero, and tolerances below 0.05 or above 5 go
        /// past the ends.
        /// </summary>
        private int GetQualityFromPrecisionValue(float _pixeltolerance)
        {
            //
            // there is a slight jump from 0.49 to 0.5, so we need to normalise on one somewhere
            // but originally, precision goes:
            //
            // 0.05unit to 0.45 ~= values 100 to 90 inclusive (10 values)
            // 0.45 to 5.0 ~= values 89 to 53 inclusive (37 values)
            //
            // using this prevision as default, so the trick is to make a linear type graph
            // which returns almost exactly these precision values
            //

            int _qual = 50;
            // Below 0.5 the line runs from 100 at 0.05 to 50 at 0.5: for 0.05, s = 1 and the
            // quality is 100; for 0.45, s is about 0.111 and the quality is 55.
            if (_pixeltolerance < 0.5f)
            {
                float s = (_pixeltolerance - 0.50f) / -0.45f;
                _qual = (int)((50.0f * s) + 50.0f);
            }
            else
            {
                // From 0.5 upward the line runs from 50 down to 1 at 5.0: for 1.0, s is about
                // 0.111 and the quality is 44.
                float s = (_pixeltolerance - 0.50f) / 4.5f;
                _qual = (int)((-49.0f * s) + 50.0f);
            }
            return _qual;
        }

        /// <summary>
        /// Loads the movie if needed, builds the image list and returns the whole output stream as
        /// a byte array. Loading happens only on the first call; later calls reuse the timeline and
        /// ignore the other arguments.
        /// </summary>
        public byte[] GetSWFData(string _filename, bool _generateCollisionMasks, bool _useSWFbounds,
                                                    int _bboxleft, int _bboxright, int _bboxtop, int _bboxbottom,
                                                    int _boxmode, int _colkind, bool _sepmasks, float _pixeltolerance)
        {
            // called to retrieve the .yys in bytes bc we want to integrate this functionality into gamemaker
            // so that is just one .exe for the end user

            Console.WriteLine("Converting SWF (quality=" + GetQualityFromPrecisionValue(_pixeltolerance) + "): " + _filename + " ");

            // if we haven't loaded yet load the swf
            if (timeline == null) Load(_filename, _generateCollisionMasks, _useSWFbounds, false,
                                      _bboxleft, _bboxright, _bboxtop, _bboxbottom,
                                      _boxmode, _colkind, _sepmasks,
                                       _pixeltolerance);

            // find all the bitmaps
            GenerateBitmapInfo();

            // save YYS to byte array and return it
            MemoryStream str = new MemoryStream();
            // GenerateBitmapInfo has already run, and it must run before this because the
            // timeline's output can depend on the image indices.
            BuildYYSToStream(str);

            // copy it over
            byte[] myArray = new byte[str.Length];
            // GetBuffer returns the stream's whole internal buffer, which can be longer than the
            // data, so exactly Length bytes are copied.
            System.Buffer.BlockCopy(str.GetBuffer(), 0, myArray, 0, (int)str.Length);

            return myArray;
        }

        /// <summary>
        /// Reads the SWF, parses every tag into the dictionary and root sprite, prints any
        /// unsupported-feature warnings, and builds the Timeline. totalNumTags must be counted
        /// before parsing because the progress bar divides by it.
        /// </summary>
        public void Load(
            string _filename,
            bool _generateCollisionMasks,
            bool _useSWFbounds,
            bool _autoSave,
            int _bboxleft, int _bboxright, int _bboxtop, int _bboxbottom,
            int _boxmode, int _colkind, bool _sepmasks, float _pixeltolerance)
        {
            // read the SWF from file

            SWFFileParser parser = new SWFFileParser();
            // The parser reads the whole file up front; its header and tag list are used below.
            parser.ReadSWF(_filename);

            // A version newer than SWFHeader.MAX_VERSION sets bit 11, the version warning.
            if (parser.header.Version > SWFHeader.MAX_VERSION) statusFlags |= 0x800;

            // A fresh root sprite per load; DictionaryItems is not cleared here.
            RootSprite = new Sprite();

            // for now, just use 20x default for shape tolerance
            ShapeTolerance = _pixeltolerance * 20.0f;

            // count all the tags
            totalNumTags = CountTags(parser.tagList);

            // build shape datas
            ParseTags(RootSprite, parser.tagList, 0);

            // print any features we don't support
            if (statusFlags != 0)
            {
                Console.WriteLine("Warning: Unsupported features detected in " + _filename + " (may not display properly):");

                // Checks bits 0 to 12, one per SWFUsageStrings entry, and prints each set bit's
                // message on its own line.
                for (int i = 0; i < 13; i++)
                    if ((statusFlags & (1 << i)) != 0) Console.WriteLine(SWFUsageStrings[i]);

            }

            // build SWF bounds if needed
            Rect SWFbounds = null;

            // The SWF frame size becomes an optional bounds rectangle for Timeline.Build; without
            // _useSWFbounds, null is passed.
            if (_useSWFbounds)
            {
                SWFbounds = new Rect(parser.header.FrameSize.Width(), parser.header.FrameSize.Height());

                // Negative maxima are flipped to positive before ordering.
                if (SWFbounds.maxX < 0) SWFbounds.maxX *= -1;
                if (SWFbounds.maxY < 0) SWFbounds.maxY *= -1;

                // Swaps so that min never exceeds max on either axis.
                if (SWFbounds.maxX < SWFbounds.minX)
                {
                    int t = SWFbounds.maxX;
                    SWFbounds.maxX = SWFbounds.minX;
                    SWFbounds.minX = t;
                }

                if (SWFbounds.maxY < SWFbounds.minY)
                {
                    int t = SWFbounds.maxY;
                    SWFbounds.maxY = SWFbounds.minY;
                    SWFbounds.minY = t;
                }
            }

            // build the timeline
            timeline = new Timeline();
            // The timeline is built from the parsed root sprite and dictionary; Timeline.Build
            // receives the collision-mask and bounding-box options.
            timeline.Build(RootSprite, DictionaryItems, _generateCollisionMasks, SWFbounds,
                                                    _bboxleft, _bboxright, _bboxtop, _bboxbottom,
                                                    _boxmode, _colkind, _sepmasks);

            // save it if required
            if (_autoSave) Save("test.yys", _generateCollisionMasks, SWFbounds);
        }


        /// <summary>
        /// Writes the stream to the named file, creating or overwriting it. Only the file name is
        /// used here; the other arguments are not read.
        /// </summary>
        public void Save(string _filename, bool _generateCollisionMasks, Rect _swfBounds)
        {
            Stream str = new FileStream(_filename, FileMode.Create);

            BuildYYSToStream(str);

            str.Close();
        }


        /// <summary>
        /// Renders each frame of the root sprite to a PNG named from the prefix and frame number.
        /// It returns the total number of frames, which can exceed the number of images written
        /// when _maxNumImages limits output.
        /// </summary>
        public int GenerateImages(string _filename, string _outputfileprefix, int _maxNumImages, int _maxTotalSize, float _pixelTolerance)
        {
            if (timeline == null) Load(_filename, false, true, false, 0, 0, 0, 0, 0, 0, false, _pixelTolerance);

            int lastframepos = 0;

            int imgcount = 0;

            // Each show-frame marker ends a frame, whose entries run from the previous marker to
            // this one.
            for (int i = 0; i < RootSprite.displayList.Entries.Count; i++)
            {
                if (RootSprite.displayList.Entries[i].Tag == eDLTag.eShowFrame)
                {
                    // A negative limit writes no images but frames are still counted.
                    if (_maxNumImages >= 0 && imgcount < _maxNumImages)
                    {
                        string filename = string.Format(_outputfileprefix + "{0}.png", imgcount); 

                        // Spans the entries since the last marker, and lastframepos moves past the
                        // marker for the next frame.
                        Frame frame = new Frame(null, lastframepos, i);
                        lastframepos = i + 1;

                        // SWF coordinates are in twips, 20 per pixel; a timeline width of 11000
                        // gives a 550-pixel image, with integer division.
                        int width = timeline.MaxX / 20;
                        int height = timeline.MaxY / 20;

                        int stride = (width * 4);
                        // Zeroed pixels mean the canvas starts fully transparent.
                        byte[] tmp = new byte[width * height * 4];
                        for (int j = 0; j < tmp.Length; j++) tmp[j] = 0;

                        // The bitmap wraps unmanaged memory instead of owning its pixels, so the
                        // buffer must live until after Save and is freed just after it.
                        IntPtr tmpBuffer = System.Runtime.InteropServices.Marshal.AllocHGlobal(tmp.Length);
                        System.Runtime.InteropServices.Marshal.Copy(tmp, 0, tmpBuffer, tmp.Length);

                        System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(width, height, stride,
                                                      System.Drawing.Imaging.PixelFormat.Format32bppArgb,
                                                      tmpBuffer);

                        Graphics gfx = Graphics.FromImage(bitmap);

                        // A scale of 0.05 turns twips into pixels, matching the division by 20
                        // above.
                        Matrix33 flipmat = new Matrix33();
                        flipmat.values[0] = 0.05f;
                        flipmat.values[4] = 0.05f;

                        ShapeDrawer.DrawFrame(RootSprite, frame, gfx, flipmat, null, DictionaryItems);

                        bitmap.Save(filename);

                        // Freed only after Save, since the bitmap reads its pixels from this
                        // buffer.
                        System.Runtime.InteropServices.Marshal.FreeHGlobal(tmpBuffer);
                    }
                    imgcount++;
                }
            }

            return imgcount;
        }

        /// <summary>
        /// Renders every Shape and TextField in the dictionary to its own PNG named from the prefix
        /// and the item ID, cropped to the item's bounds. Returns how many items were drawn.
        /// </summary>
        public int GenerateShapes(string _filename, string _outputfileprefix, int _maxNumImages, int _maxTotalSize, float _pixelTolerance)
        {
            if (timeline == null) Load(_filename, false, true, false, 0, 0, 0, 0, 0, 0, false, _pixelTolerance);

            int imgcount = 0;

            for (int i = 0; i < DictionaryItems.Count; i++)
            {
                DictionaryItem item = DictionaryItems[i];

                // Bitmaps, fonts and sprites are skipped.
                if (item is TextField || item is Shape)
                {
                    int id = -1;

                    int width = -1;
                    int height = -1;

                    Matrix33 flipmat = new Matrix33();
                    flipmat.values[0] = 0.05f;
                    flipmat.values[4] = 0.05f;

                    Matrix33 mat = new Matrix33();

                    if (item is TextField)
                    {
                        TextField tf = item as TextField;

                        id = tf.Id;
                        // Width and height come from the bounds in twips divided by 20; the
                        // translation below moves the minimum corner to the image origin.
                        width = (tf.MaxX - tf.MinX) / 20;
                        height = (tf.MaxY - tf.MinY) / 20;

                        mat.values[2] = -(tf.MinX / 20.0f);
                        mat.values[5] = -(tf.MinY / 20.0f);
                    }
                    else if (item is Shape)
                    {
                        Shape s = item as Shape;

                        id = s.Id;
                        // A shape spanning x = 200 to 2200 twips gives a 100-pixel width and an x
                        // offset of -10 pixels.
                        width = (int)((s.shapeData.MaxX - s.shapeData.MinX) / 20.0f);
                        height = (int)((s.shapeData.MaxY - s.shapeData.MinY) / 20.0f);

                        mat.values[2] = -(s.shapeData.MinX / 20.0f);
                        mat.values[5] = -(s.shapeData.MinY / 20.0f);
                    }

                    // Empty or tiny items still get a 1x1 image so the bitmap can be created.
                    width = Math.Max(width, 1);
                    height = Math.Max(height, 1);

                    {
                        // Combined as flipmat then mat, in the order Matrix33.Mult receives them.
                        mat = Matrix33.Mult(flipmat, mat);

                        string filename = string.Format(_outputfileprefix + "_{0}.png", id);

                        int stride = width * 4;
                        // A zero-filled buffer gives a transparent background, as in
                        // GenerateImages, and is freed after saving.
                        byte[] tmp = new byte[width * height * 4];
                        for (int j = 0; j < tmp.Length; j++) tmp[j] = 0;

                        IntPtr tmpBuffer = System.Runtime.InteropServices.Marshal.AllocHGlobal(tmp.Length);
                        System.Runtime.InteropServices.Marshal.Copy(tmp, 0, tmpBuffer, tmp.Length);

                        System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(width, height, stride,
                                                      System.Drawing.Imaging.PixelFormat.Format32bppArgb,
                                                      tmpBuffer);

                        Graphics gfx = Graphics.FromImage(bitmap);

                        ColTransform cx = new ColTransform();

                        // Text fields are drawn with the dictionary so their fonts can be found;
                        // shapes only need their own shapeData and a default colour transform.
                        if (item is TextField) ShapeDrawer.DrawTextField(item as TextField, gfx, mat, cx, DictionaryItems);
                        else if (item is Shape) ShapeDrawer.DrawShapeWithMatrix((item as Shape).shapeData, mat, cx, gfx);

                        bitmap.Save(filename);

                        System.Runtime.InteropServices.Marshal.FreeHGlobal(tmpBuffer);
                    }

                    // Counted once per rendered item, whether or not the file was saved.
                    imgcount++;
                }
            }

            return imgcount;
        }
    }
}
