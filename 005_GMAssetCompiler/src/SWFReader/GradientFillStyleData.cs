/*
 * Describes a gradient fill made of colour stops (a ratio plus RGBA), a gradient type, a matrix
 * and an index. The class compares, serialises and renders it to a bitmap. GetGradientBitmap
 * samples colours through SampleGradient, whose search assumes the stops are in ascending ratio
 * order, as SortByRatio leaves them.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;

namespace SWFReader
{
	public sealed class GradientRecord
	{
		public int ratio;

		public byte red;
		public byte green;
		public byte blue;
		public byte alpha;

		public GradientRecord()
		{
			this.ratio = 0;

			this.red = 255;
			this.green = 255;
			this.blue = 255;
			this.alpha = 255;
		}

		public GradientRecord(int _ratio, byte _red, byte _green, byte _blue, byte _alpha)
		{
			this.ratio = _ratio;

			this.red = _red;
			this.green = _green;
			this.blue = _blue;
			this.alpha = _alpha;
		}

		public GradientRecord(GradientRecord _src)
		{
			this.ratio = _src.ratio;

			this.red = _src.red;
			this.green = _src.green;
			this.blue = _src.blue;
			this.alpha = _src.alpha;
		}

		public bool Matches(GradientRecord _src)
		{
			if (_src == null)
				return false;

			if (this.ratio != _src.ratio)
				return false;

			if (this.red != _src.red)
				return false;

			if (this.green != _src.green)
				return false;

			if (this.blue != _src.blue)
				return false;

			if (this.alpha != _src.alpha)
				return false;

			return true;
		}

		/// <summary>
		/// Packs as ARGB, with alpha in the top byte, then red, green and blue. Example: opaque red
		/// gives 0xFFFF0000.
		/// </summary>
		public uint GetUintCol()
		{
			return (uint)(this.blue | (this.green << 8) | (this.red << 16) | (this.alpha << 24));
		}

		/// <summary>
		/// Serialised as the ratio integer followed by bytes in red, green, blue, alpha order, not
		/// in the packed order.
		/// </summary>
		public void Write(System.IO.Stream _s)
		{
			StreamHelper.WriteInteger(_s, this.ratio);

			_s.WriteByte(this.red);
			_s.WriteByte(this.green);
			_s.WriteByte(this.blue);
			_s.WriteByte(this.alpha);
		}
	}

	public sealed class GradientFillStyleData : FillStyleData
	{
		private eGradientType _gradType;

		public eGradientType gradType
		{
			get { return _gradType; }
			set { _gradType = value; }
		}

		private Matrix33 _transMat;

		public Matrix33 transMat
		{
			get { return _transMat; }
			set { _transMat = value; }
		}

		private List<GradientRecord> _gradRecords;

		public List<GradientRecord> gradRecords
		{
			get { return _gradRecords; }
			set { _gradRecords = value; }
		}

        /// <summary>
        /// Starts at -1; this class only copies, compares and serialises it.
        /// </summary>
        private int _tpeindex;

        public int tpeindex
        {
            get { return _tpeindex; }
            set { _tpeindex = value; }
        }

		/// <summary>
		/// Bitmap sizes: a linear gradient is a 256-pixel strip, a radial one a 64-by-64 square.
		/// </summary>
		private const int GRAD_LINEAR_WIDTH = 256;
		private const int GRAD_LINEAR_HEIGHT = 1;

		private const int GRAD_RADIAL_WIDTH = 64;
		private const int GRAD_RADIAL_HEIGHT = 64;

		public GradientFillStyleData() : base()
		{
			this.type = eFillStyleType.eGradient;
			this.gradType = eGradientType.eLinear;
			this.gradRecords = new List<GradientRecord>();
            this.tpeindex = -1;
		}

		public GradientFillStyleData(GradientFillStyleData _src) : base(_src)
		{
			this.gradType = _src.gradType;
			this.transMat = new Matrix33(_src.transMat);
			this.gradRecords = new List<GradientRecord>();

			for (int i = 0; i < _src.gradRecords.Count; i++)
			{
				this.gradRecords.Add(new GradientRecord(_src.gradRecords[i]));
			}

            this.tpeindex = _src.tpeindex;
		}

		/// <summary>
		/// Checks the type and counts first, then compares stops pairwise by position, so the same
		/// stops in another order do not match. After that it checks the matrix through Equals,
		/// then the index, and finally the base type.
		/// </summary>
		public override bool Matches(FillStyleData _src)
		{
			if (_src == null)
				return false;

			if (!(_src is GradientFillStyleData))
				return false;

			GradientFillStyleData GradFill = _src as GradientFillStyleData;

			if (this.gradType != GradFill.gradType)
				return false;

			if ((this.transMat == null) != (GradFill.transMat == null))
				return false;

			if (this.gradRecords.Count != GradFill.gradRecords.Count)
				return false;

			for (int i = 0; i < this.gradRecords.Count; i++)
			{
				if (!this.gradRecords[i].Matches(GradFill.gradRecords[i]))
					return false;
			}

			if (this.transMat != null)
				if (!this.transMat.Equals(GradFill.transMat))
					return false;

            if (tpeindex != GradFill.tpeindex)
                return false;

			return base.Matches(_src);
		}

		public void AddRecord(int _ratio, byte _red, byte _green, byte _blue, byte _alpha)
		{
			this.gradRecords.Add(new GradientRecord(_ratio, _red, _green, _blue, _alpha));
		}

		private static int SortFunc(GradientRecord _x, GradientRecord _y)
		{
			if (_x.ratio < _y.ratio)
				return -1;
			else if (_x.ratio > _y.ratio)
				return 1;

			return 0;
		}

		public void SortByRatio()
		{
			this.gradRecords.Sort(SortFunc);
		}

		/// <summary>
		/// Layout: base type, gradient type, index, the nine matrix values as singles, the stop
		/// count, then each stop. transMat has to be set, since it is read without a null check.
		/// </summary>
		public override void Write(System.IO.Stream _s)
		{
			base.Write(_s);

			StreamHelper.WriteInteger(_s, (int)this.gradType);
            StreamHelper.WriteInteger(_s, this.tpeindex);

			for (int i = 0; i < 9; i++)
			{
				StreamHelper.WriteSingle(_s, this.transMat.values[i]);
			}

			StreamHelper.WriteInteger(_s, gradRecords.Count);

			for (int i = 0; i < this.gradRecords.Count; i++)
			{
				this.gradRecords[i].Write(_s);
			}
		}

		/// <summary>
		/// Returns a packed colour for a ratio. Ratios below the first stop get the first colour,
		/// and ratios past the last stop get the last colour. Otherwise it takes the first stop
		/// from index 1 whose ratio is not below _ratio and blends it with the stop before it.
		/// </summary>
		private uint SampleGradient(int _ratio)
		{
			if (this.gradRecords.Count <= 0)
				return 0;

			if (_ratio < this.gradRecords[0].ratio)
				return this.gradRecords[0].GetUintCol();

			int gradRecordIndex = 1;
			for (; gradRecordIndex < this.gradRecords.Count && this.gradRecords[gradRecordIndex].ratio < _ratio; gradRecordIndex++) { }

			if (gradRecordIndex >= this.gradRecords.Count)
				return this.gradRecords[this.gradRecords.Count - 1].GetUintCol();

			GradientRecord Grad1 = this.gradRecords[gradRecordIndex];
			GradientRecord Grad0 = this.gradRecords[gradRecordIndex - 1];

			uint progress = 0;

			// progress is the blend weight from 0 to 256; equal ratios leave it at 0, giving the
			// earlier stop's colour. Example: stops at 0 and 255 sampled at 128 give (128 << 8) /
			// 255 = 128, so each colour contributes half.
			if (Grad1.ratio != Grad0.ratio)
				progress = (uint)((_ratio - Grad0.ratio) << 8) / (uint)(Grad1.ratio - Grad0.ratio);

			uint iProgress = 256 - progress;

			uint uCol1 = Grad1.GetUintCol();
			uint uCol0 = Grad0.GetUintCol();

			// Each byte of the packed colour is blended on its own and put back in the same
			// position, so the result keeps GetUintCol's layout.
			uint r = (uint)((((uCol1 >> (0 * 8)) & 255) * progress) >> 8);
			uint g = (uint)((((uCol1 >> (1 * 8)) & 255) * progress) >> 8);
			uint b = (uint)((((uCol1 >> (2 * 8)) & 255) * progress) >> 8);
			uint a = (uint)((((uCol1 >> (3 * 8)) & 255) * progress) >> 8);

			r += (uint)((((uCol0 >> (0 * 8)) & 255) * iProgress) >> 8);
			g += (uint)((((uCol0 >> (1 * 8)) & 255) * iProgress) >> 8);
			b += (uint)((((uCol0 >> (2 * 8)) & 255) * iProgress) >> 8);
			a += (uint)((((uCol0 >> (3 * 8)) & 255) * iProgress) >> 8);

			return r | (g << 8) | (b << 16) | (a << 24);
		}

		/// <summary>
		/// Renders into a 32-bit ARGB bitmap by writing packed colours straight into locked pixel
		/// memory, which needs the unsafe context.
		/// </summary>
		public unsafe System.Drawing.Bitmap GetGradientBitmap()
		{
			int gradWidth, gradHeight;

			if (this.gradType == eGradientType.eLinear)
			{
				gradWidth = GRAD_LINEAR_WIDTH;
				gradHeight = GRAD_LINEAR_HEIGHT;

				#region LINEAR

				System.Drawing.Bitmap linearGradient = new System.Drawing.Bitmap(GRAD_LINEAR_WIDTH, GRAD_LINEAR_HEIGHT, PixelFormat.Format32bppArgb);
				BitmapData linearBitmapData = linearGradient.LockBits(new Rectangle(0, 0, GRAD_LINEAR_WIDTH, GRAD_LINEAR_HEIGHT), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
				uint* linearData = (uint*)linearBitmapData.Scan0.ToPointer();

				for (int x = 0; x < gradWidth; x++)
				{
					// Maps columns 0..255 onto ratios 0..255; with 256 columns the ratio equals x.
					int ratio = (x * 0xff) / (gradWidth - 1);

					// get sample
					linearData[x] = this.SampleGradient(ratio);
				}
					
				linearGradient.UnlockBits(linearBitmapData);

				return linearGradient;

				#endregion
			}
			else
			{
				gradWidth = GRAD_RADIAL_WIDTH;
				gradHeight = GRAD_RADIAL_HEIGHT;

				#region RADIAL

				System.Drawing.Bitmap radialGradient = new System.Drawing.Bitmap(GRAD_RADIAL_WIDTH, GRAD_RADIAL_HEIGHT, PixelFormat.Format32bppArgb);
				BitmapData radialData = radialGradient.LockBits(new Rectangle(0, 0, GRAD_RADIAL_WIDTH, GRAD_RADIAL_HEIGHT), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
				uint* radialPixels = (uint*)radialData.Scan0.ToPointer();

				// The centre and radius are 31 pixels, and the ratio is the distance from the
				// centre divided by 31, times 255. Pixel (62,31) gives 255, while a corner such as
				// (0,0) gives about 360 and takes the last stop's colour.
				int cx = 31;
				int cy = 31;
				float cr = 31;

				for (int y = 0; y < gradHeight; y++)
				{
					// Rows are addressed through Stride because bitmap rows can be padded.
					uint* dataPtr = (uint*)((long)radialPixels + (y * radialData.Stride));

					for (int x = 0; x < gradWidth; x++)
					{
						float _x = x - cx;
						float _y = y - cy;

						float ratio = (float)System.Math.Sqrt(_x * _x + _y * _y);

						ratio /= cr;

						int _r = (int)(255d * ratio);

						// get sample
						dataPtr[x] = this.SampleGradient(_r);
					}
				}

				radialGradient.UnlockBits(radialData);

				return radialGradient;

				#endregion
			}
		}
	}
}
