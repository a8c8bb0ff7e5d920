/*
 * Represents a 3x3 float matrix as a nine-element array and uses it as a 2D affine transform. The
 * point methods read it row by row, with the translation in elements 2 and 5, and never read the
 * last row. The default constructor gives the identity, and the static Mult builds a new matrix
 * from two without changing either.
 */
namespace SWFReader
{
	public class Matrix33
	{
		public float[] values { get; set; }

		public Matrix33()
		{
			values = new float[9];
			for (int i = 0; i < 9; i++)
			{
				values[i] = 0.0f;
			}
			values[0] = values[4] = values[8] = 1.0f;
		}

        public Matrix33(float _v00, float _v01, float _v02, float _v10, float _v11, float _v12, float _v20, float _v21, float _v22)
        {
            values = new float[9];
            values[0] = _v00;
            values[1] = _v01;
            values[2] = _v02;
            values[3] = _v10;
            values[4] = _v11;
            values[5] = _v12;
            values[6] = _v20;
            values[7] = _v21;
            values[8] = _v22;
        }

        public Matrix33(Matrix33 _m)
        {
            values = new float[9];
            values[0] = _m.values[0];
            values[1] = _m.values[1];
            values[2] = _m.values[2];
            values[3] = _m.values[3];
            values[4] = _m.values[4];
            values[5] = _m.values[5];
            values[6] = _m.values[6];
            values[7] = _m.values[7];
            values[8] = _m.values[8];
        }

        /// <summary>
        /// Compares all nine elements with exact float equality. Two matrices whose arrays are both
        /// null count as equal, and a null argument never does.
        /// </summary>
        public bool Equals(Matrix33 _src)
        {
            if (_src == null)
            {
                return false;
            }
            if (values == null && _src.values != null || values != null && _src.values == null)
            {
                return false;
            }
            if (values != null)
            {
                for (int i = 0; i < 9; i++)
                {
                    if (values[i] != _src.values[i])
                    {
                        return false;
                    }
                }

            }
            return true;
        }

        /// <summary>
        /// With the row-major layout the point methods use, the result is m2 times m1, so a point
        /// transformed by it gets m1 first and m2 second. Example: m1 translates x by 10 (element 2
        /// = 10) and m2 scales by 2 (elements 0 and 4 = 2). The result has element 0 = 2 and
        /// element 2 = 10*2 = 20, so x becomes 2x + 20.
        /// </summary>
        public static Matrix33 Mult(Matrix33 _m1, Matrix33 _m2)
        {
            Matrix33 result = new Matrix33();
            result.values[0] = _m1.values[0] * _m2.values[0] + _m1.values[3] * _m2.values[1] + _m1.values[6] * _m2.values[2];
            result.values[1] = _m1.values[1] * _m2.values[0] + _m1.values[4] * _m2.values[1] + _m1.values[7] * _m2.values[2];
            result.values[2] = _m1.values[2] * _m2.values[0] + _m1.values[5] * _m2.values[1] + _m1.values[8] * _m2.values[2];
            result.values[3] = _m1.values[0] * _m2.values[3] + _m1.values[3] * _m2.values[4] + _m1.values[6] * _m2.values[5];
            result.values[4] = _m1.values[1] * _m2.values[3] + _m1.values[4] * _m2.values[4] + _m1.values[7] * _m2.values[5];
            result.values[5] = _m1.values[2] * _m2.values[3] + _m1.values[5] * _m2.values[4] + _m1.values[8] * _m2.values[5];
            result.values[6] = _m1.values[0] * _m2.values[6] + _m1.values[3] * _m2.values[7] + _m1.values[6] * _m2.values[8];
            result.values[7] = _m1.values[1] * _m2.values[6] + _m1.values[4] * _m2.values[7] + _m1.values[7] * _m2.values[8];
            result.values[8] = _m1.values[2] * _m2.values[6] + _m1.values[5] * _m2.values[7] + _m1.values[8] * _m2.values[8];
            return result;
        }

        /// <summary>
        /// Casting to int truncates toward zero, so 2.7 becomes 2 and -2.7 becomes -2.
        /// </summary>
        public void Mult(Vec2 v, out int x, out int y)
        {
            x = (int)(values[0] * v.X + values[1] * v.Y + values[2]);
            y = (int)(values[3] * v.X + values[4] * v.Y + values[5]);
        }

        public void MultF(Vec2f v, out float x, out float y)
        {
            x = values[0] * v.X + values[1] * v.Y + values[2];
            y = values[3] * v.X + values[4] * v.Y + values[5];
        }

        /// <summary>
        /// Uses only the linear part and skips the translation, so direction vectors are rotated
        /// and scaled but not moved.
        /// </summary>
        public void MultNormalF(Vec2f v, out float x, out float y)
        {
            x = values[0] * v.X + values[1] * v.Y;
            y = values[3] * v.X + values[4] * v.Y;
        }
    }
}
