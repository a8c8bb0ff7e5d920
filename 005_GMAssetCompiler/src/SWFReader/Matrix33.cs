/*
 * A 3x3 float matrix stored as a nine-element array, where _vRC from the element constructor goes
 * to index R*3+C. The point transforms read rows 0 and 1 with the translation in values[2] and
 * values[5], and never read the third row. Mult combines two matrices so that the first argument
 * is applied before the second.
 */
namespace SWFReader
{
	/// <summary>
	/// Defines a 3x3 Matrix.
	/// </summary>
	public sealed class Matrix33
	{
		private float[] mValues;
		public float[] values { get { return mValues; } set { mValues = value; } }

		// Constructor sets identity.
		public Matrix33()
		{
			this.values = new float[9];
			for (int i = 0; i < 9; i++)
			{
				this.values[i] = 0;
			}
			// Indices 0, 4 and 8 are the diagonal, so this gives the identity.
			this.values[0] = this.values[4] = this.values[8] = 1.0f;
		}

		public Matrix33(float _v00, float _v01, float _v02, 
						float _v10, float _v11, float _v12,
						float _v20, float _v21, float _v22)
		{
			this.values = new float[9];
			this.values[0] = _v00;
			this.values[1] = _v01;
			this.values[2] = _v02;
			this.values[3] = _v10;
			this.values[4] = _v11;
			this.values[5] = _v12;
			this.values[6] = _v20;
			this.values[7] = _v21;
			this.values[8] = _v22;
		}

		// Copy constructor.
		public Matrix33(Matrix33 _m)
		{
			this.values = new float[9];
			this.values[0] = _m.values[0];
			this.values[1] = _m.values[1];
			this.values[2] = _m.values[2];
			this.values[3] = _m.values[3];
			this.values[4] = _m.values[4];
			this.values[5] = _m.values[5];
			this.values[6] = _m.values[6];
			this.values[7] = _m.values[7];
			this.values[8] = _m.values[8];
		}

		/// <summary>
		/// Values are compared exactly and both arrays are assumed to hold nine elements. Two
		/// matrices whose arrays are both null count as equal.
		/// </summary>
		public bool Equals(Matrix33 _src)
		{
			if (_src == null)
			{
				return false;
			}

			if ((this.values == null) != (_src.values == null))
			{
				return false;
			}

			if (this.values != null)
			{
				for (int i = 0; i < 9; i++)
				{
					if (this.values[i] != _src.values[i])
					{
						return false;
					}
				}
			}

			return true;
		}

		/// <summary>
		/// In the row layout the point methods use, the result is _m2 times _m1, so _m1 acts first.
		/// For example, _m1 translates x by 5 (values[2]=5) and _m2 scales by 2
		/// (values[0]=values[4]=2). Then r.values[2] = 5*2 = 10, and the point (1,0) maps to 2*1+10
		/// = 12, which is (1+5)*2.
		/// </summary>
		public static Matrix33 Mult(Matrix33 _m1, Matrix33 _m2)
		{
			Matrix33 r = new Matrix33();

			r.values[0] = _m1.values[0] * _m2.values[0] + _m1.values[3] * _m2.values[1] + _m1.values[6] * _m2.values[2];
			r.values[1] = _m1.values[1] * _m2.values[0] + _m1.values[4] * _m2.values[1] + _m1.values[7] * _m2.values[2];
			r.values[2] = _m1.values[2] * _m2.values[0] + _m1.values[5] * _m2.values[1] + _m1.values[8] * _m2.values[2];

			r.values[3] = _m1.values[0] * _m2.values[3] + _m1.values[3] * _m2.values[4] + _m1.values[6] * _m2.values[5];
			r.values[4] = _m1.values[1] * _m2.values[3] + _m1.values[4] * _m2.values[4] + _m1.values[7] * _m2.values[5];
			r.values[5] = _m1.values[2] * _m2.values[3] + _m1.values[5] * _m2.values[4] + _m1.values[8] * _m2.values[5];

			r.values[6] = _m1.values[0] * _m2.values[6] + _m1.values[3] * _m2.values[7] + _m1.values[6] * _m2.values[8];
			r.values[7] = _m1.values[1] * _m2.values[6] + _m1.values[4] * _m2.values[7] + _m1.values[7] * _m2.values[8];
			r.values[8] = _m1.values[2] * _m2.values[6] + _m1.values[5] * _m2.values[7] + _m1.values[8] * _m2.values[8];

			return r;
		}

		public void Mult(Vec2 v, out int x, out int y)
		{
			// The casts truncate toward zero, so 2.7 becomes 2 and -2.7 becomes -2.
			x = (int)(values[0] * v.X + values[1] * v.Y + values[2]);
			y = (int)(values[3] * v.X + values[4] * v.Y + values[5]);
		}

		public void MultF(Vec2f v, out float x, out float y)
		{
			x = values[0] * v.X + values[1] * v.Y + values[2];
			y = values[3] * v.X + values[4] * v.Y + values[5];
		}

		/// <summary>
		/// Leaves out values[2] and values[5], so directions are rotated and scaled but not
		/// translated.
		/// </summary>
		public void MultNormalF(Vec2f v, out float x, out float y)
		{
			x = values[0] * v.X + values[1] * v.Y;
			y = values[3] * v.X + values[4] * v.Y;
		}
	}
}
