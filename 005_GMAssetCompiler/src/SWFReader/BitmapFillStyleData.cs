/*
 * Holds a bitmap fill for a shape: which bitmap character it uses, how the fill is applied and its
 * 3x3 transform. The copy constructor copies the matrix into a new instance. Matches checks the
 * bitmap fields before deferring to the base fill comparison. Write emits the base fields and then
 * the fill type, character id and nine matrix floats.
 */
namespace SWFReader
{
	using System;
	using System.IO;

	/// <summary>
	/// Defines a flash bitmap fill style: the bitmap's character id, fill type and transform.
	/// </summary>
	public sealed class BitmapFillStyleData : FillStyleData
	{
		private eBitmapFillType mBitmapFillType;
		private int mCharID;
		private Matrix33 mTransMat;

		public eBitmapFillType bitmapFillType { get { return mBitmapFillType; } set { mBitmapFillType = value; } }
		public int charID { get { return mCharID; } set { mCharID = value; } }
		public Matrix33 transMat { get { return mTransMat; } set { mTransMat = value; } }

		public BitmapFillStyleData()
		{
			// A new bitmap fill defaults to repeating; charID stays 0 and transMat stays null
			// until set.
			type = eFillStyleType.eBitmap;
			bitmapFillType = eBitmapFillType.eRepeat;
		}

		public BitmapFillStyleData(BitmapFillStyleData _src) : base(_src)
		{
			this.bitmapFillType = _src.bitmapFillType;
			this.charID = _src.charID;
			// A new Matrix33 is built, so the copy does not share the source's value array.
			this.transMat = new Matrix33(_src.transMat);
		}

		public override bool Matches(FillStyleData _src)
		{
			if (_src == null)
			{
				return false;
			}

			if (!(_src is BitmapFillStyleData))
			{
				return false;
			}

			BitmapFillStyleData src = _src as BitmapFillStyleData;

			if (this.bitmapFillType != src.bitmapFillType)
			{
				return false;
			}
			if (this.charID != src.charID)
			{
				return false;
			}
			// Matrices match only if both are null or both are set with equal values.
			if ((this.transMat == null) != (src.transMat == null))
			{
				return false;
			}
			if ((this.transMat != null) && (!this.transMat.Equals(src.transMat)))
			{
				return false;
			}

			return base.Matches(_src);
		}

		public override void Write(Stream _s)
		{
			base.Write(_s);

			StreamHelper.WriteInteger(_s, (int)this.bitmapFillType);
			StreamHelper.WriteInteger(_s, this.charID);
			// The nine floats go out in array order, so transMat must be set before Write is
			// called.
			for (int i = 0; i < 9; i++)
			{
				StreamHelper.WriteSingle(_s, this.transMat.values[i]);
			}
		}
	}
}
