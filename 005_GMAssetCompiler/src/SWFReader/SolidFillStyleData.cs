/*
 * Solid fill style holding one RGBA colour, opaque white by default. Matches is true only for
 * another solid fill with the same four channels and type. Write appends the channels as four
 * bytes after the base type integer.
 */
namespace SWFReader
{
	public sealed class SolidFillStyleData : FillStyleData
	{
		public byte red;
		public byte green;
		public byte blue;
		public byte alpha;

		public SolidFillStyleData() : base()
		{
			this.type = eFillStyleType.eSolid;

			this.red = 255;
			this.green = 255;
			this.blue = 255;
			this.alpha = 255;
		}

		/// <summary>
		/// The base copy constructor copies the type.
		/// </summary>
		public SolidFillStyleData(SolidFillStyleData _src) : base(_src)
		{
			this.red = _src.red;
			this.green = _src.green;
			this.blue = _src.blue;
			this.alpha = _src.alpha;
		}

		public override bool Matches(FillStyleData _src)
		{
			if (_src == null)
				return false;

			if (!(_src is SolidFillStyleData))
				return false;

			SolidFillStyleData SolidFill = _src as SolidFillStyleData;

			if (this.red != SolidFill.red)
				return false;

			if (this.green != SolidFill.green)
				return false;

			if (this.blue != SolidFill.blue)
				return false;

			if (this.alpha != SolidFill.alpha)
				return false;

			return base.Matches(_src);
		}

		public override void Write(System.IO.Stream _s)
		{
			base.Write(_s);

			_s.WriteByte(this.red);
			_s.WriteByte(this.green);
			_s.WriteByte(this.blue);
			_s.WriteByte(this.alpha);
		}
	}
}
