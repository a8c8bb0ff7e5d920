/*
 * Holds a per-channel colour transform in 8.8 fixed point, where a multiplier of 256 means 1.0. It
 * keeps separate multiply and add terms, each indexed red, green, blue, alpha, and Mult folds two
 * such transforms into one.
 */
namespace SWFReader
{
	public sealed class ColTransform
	{
		private int[] _colmul;

		public int[] colmul
		{
			get { return _colmul; }
			set { _colmul = value; }
		}

		private int[] _coladd;

		public int[] coladd
		{
			get { return _coladd; }
			set { _coladd = value; }
		}

		/// <summary>
		/// The default is the identity: every channel is multiplied by 256/256 and nothing is
		/// added.
		/// </summary>
		public ColTransform()
		{
			this.colmul = new int[4] { 256, 256, 256, 256 };
			this.coladd = new int[4];
		}

		public ColTransform(int _redmul, int _greenmul, int _bluemul, int _alphamul, int _redadd, int _greenadd, int _blueadd, int _alphaadd)
		{
			this.colmul = new int[4] { _redmul, _greenmul, _bluemul, _alphamul };
			this.coladd = new int[4] { _redadd, _greenadd, _blueadd, _alphaadd };
		}

		/// <summary>
		/// Copies the values into new arrays, so changing the copy leaves the source unchanged.
		/// </summary>
		public ColTransform(ColTransform _coltrans)
		{
			this.colmul = new int[4] { _coltrans.colmul[0], _coltrans.colmul[1], _coltrans.colmul[2], _coltrans.colmul[3] };
			this.coladd = new int[4] { _coltrans.coladd[0], _coltrans.coladd[1], _coltrans.coladd[2], _coltrans.coladd[3] };
		}

		/// <summary>
		/// The result equals applying _c1 and then _c2, up to rounding of the shifts.
		/// ((x*m1&gt;&gt;8)+a1)*m2&gt;&gt;8+a2 expands to multiplier m1*m2&gt;&gt;8 and offset
		/// (a1*m2&gt;&gt;8)+a2. Example: m1=128, a1=10, m2=512, a2=5 gives multiplier 256 and
		/// offset 25.
		/// </summary>
		public static ColTransform Mult(ColTransform _c1, ColTransform _c2)
		{
			ColTransform Res = new ColTransform();

			Res.colmul[0] = (_c1.colmul[0] * _c2.colmul[0]) >> 8;
			Res.colmul[1] = (_c1.colmul[1] * _c2.colmul[1]) >> 8;
			Res.colmul[2] = (_c1.colmul[2] * _c2.colmul[2]) >> 8;
			Res.colmul[3] = (_c1.colmul[3] * _c2.colmul[3]) >> 8;

			Res.coladd[0] = ((_c1.coladd[0] * _c2.colmul[0]) >> 8) + _c2.coladd[0];
			Res.coladd[1] = ((_c1.coladd[1] * _c2.colmul[1]) >> 8) + _c2.coladd[1];
			Res.coladd[2] = ((_c1.coladd[2] * _c2.colmul[2]) >> 8) + _c2.coladd[2];
			Res.coladd[3] = ((_c1.coladd[3] * _c2.colmul[3]) >> 8) + _c2.coladd[3];

			return Res;
		}
	}
}
