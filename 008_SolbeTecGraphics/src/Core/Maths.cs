using System;

namespace SolbeTec.Core.Graphics
{
    /// <summary>
    /// 4x4 matrix for row vectors (v' = v * M), translation in M41..M43, as the Direct3D-style
    /// projections in Scene expect. System.Numerics does the arithmetic.
    /// </summary>
    public struct Matrix4
    {
        public float M11, M12, M13, M14;
        public float M21, M22, M23, M24;
        public float M31, M32, M33, M34;
        public float M41, M42, M43, M44;

        public static Matrix4 Identity { get { return From(System.Numerics.Matrix4x4.Identity); } }

        internal System.Numerics.Matrix4x4 ToNumerics()
        {
            return new System.Numerics.Matrix4x4(M11, M12, M13, M14, M21, M22, M23, M24, M31, M32, M33, M34, M41, M42, M43, M44);
        }

        internal static Matrix4 From(System.Numerics.Matrix4x4 _m)
        {
            return new Matrix4 {
                M11 = _m.M11, M12 = _m.M12, M13 = _m.M13, M14 = _m.M14,
                M21 = _m.M21, M22 = _m.M22, M23 = _m.M23, M24 = _m.M24,
                M31 = _m.M31, M32 = _m.M32, M33 = _m.M33, M34 = _m.M34,
                M41 = _m.M41, M42 = _m.M42, M43 = _m.M43, M44 = _m.M44 };
        }

        public Matrix4 Clone() { return this; }

        public static Matrix4 CreateTranslation(float _x, float _y, float _z)
        {
            return From(System.Numerics.Matrix4x4.CreateTranslation(_x, _y, _z));
        }

        /// <summary>Rotation about Z by _angle radians (x toward y).</summary>
        public static Matrix4 CreateRotationZ(float _angle)
        {
            return From(System.Numerics.Matrix4x4.CreateRotationZ(_angle));
        }

        /// <summary>Right-handed view matrix looking from _eye at _target.</summary>
        public static Matrix4 LookAt(Vector3 _eye, Vector3 _target, Vector3 _up)
        {
            return From(System.Numerics.Matrix4x4.CreateLookAt(_eye.ToNumerics(), _target.ToNumerics(), _up.ToNumerics()));
        }

        /// <summary>_result = _left * _right: _left is applied first.</summary>
        public static void Mult(ref Matrix4 _left, ref Matrix4 _right, out Matrix4 _result)
        {
            _result = From(_left.ToNumerics() * _right.ToNumerics());
        }

        public static Matrix4 operator *(Matrix4 _left, Matrix4 _right)
        {
            return From(_left.ToNumerics() * _right.ToNumerics());
        }

        /// <summary>The inverse, or the zero matrix when the matrix is singular.</summary>
        public Matrix4 Inverted()
        {
            System.Numerics.Matrix4x4 inv;
            System.Numerics.Matrix4x4.Invert(ToNumerics(), out inv);
            return From(inv);
        }
    }

    public struct Vector2
    {
        public float X;
        public float Y;

        public Vector2(float _x, float _y) { X = _x; Y = _y; }

        public float Length { get { return (float)Math.Sqrt(X * X + Y * Y); } }

        /// <summary>The vector turned a quarter counter-clockwise: (-Y, X).</summary>
        public Vector2 PerpendicularLeft { get { return new Vector2(-Y, X); } }

        /// <summary>Unit vector of the same direction (zero stays zero).</summary>
        public Vector2 NormalizedFast()
        {
            float len = Length;
            return len == 0 ? this : new Vector2(X / len, Y / len);
        }

        public static Vector2 Multiply(Vector2 _v, float _scale) { return new Vector2(_v.X * _scale, _v.Y * _scale); }

        public static Vector2 operator +(Vector2 _a, Vector2 _b) { return new Vector2(_a.X + _b.X, _a.Y + _b.Y); }
        public static Vector2 operator -(Vector2 _a, Vector2 _b) { return new Vector2(_a.X - _b.X, _a.Y - _b.Y); }
        public static Vector2 operator *(Vector2 _v, float _scale) { return Multiply(_v, _scale); }
    }

    public struct Vector3
    {
        public float X;
        public float Y;
        public float Z;

        public Vector3(float _x, float _y, float _z) { X = _x; Y = _y; Z = _z; }

        internal System.Numerics.Vector3 ToNumerics() { return new System.Numerics.Vector3(X, Y, Z); }

        /// <summary>The point _v (w = 1) multiplied by _m.</summary>
        public static Vector3 Transform(Vector3 _v, Matrix4 _m)
        {
            var r = System.Numerics.Vector3.Transform(_v.ToNumerics(), _m.ToNumerics());
            return new Vector3(r.X, r.Y, r.Z);
        }
    }

    public static class MathHelper
    {
        public static int Clamp(int _value, int _min, int _max)
        {
            return _value < _min ? _min : (_value > _max ? _max : _value);
        }

        public static float DegreesToRadians(float _degrees)
        {
            return _degrees * (float)(Math.PI / 180.0);
        }
    }

    /// <summary>Cubic Bezier curve from StartAnchor to EndAnchor through two control points.</summary>
    public struct BezierCurveCubic
    {
        public Vector2 StartAnchor;
        public Vector2 EndAnchor;
        public Vector2 FirstControlPoint;
        public Vector2 SecondControlPoint;

        public BezierCurveCubic(Vector2 _startAnchor, Vector2 _endAnchor, Vector2 _firstControlPoint, Vector2 _secondControlPoint)
        {
            StartAnchor = _startAnchor;
            EndAnchor = _endAnchor;
            FirstControlPoint = _firstControlPoint;
            SecondControlPoint = _secondControlPoint;
        }

        /// <summary>The point at _t, 0 giving StartAnchor and 1 EndAnchor.</summary>
        public Vector2 CalculatePoint(float _t)
        {
            float u = 1 - _t;
            return StartAnchor * (u * u * u) + FirstControlPoint * (3 * u * u * _t) + SecondControlPoint * (3 * u * _t * _t) + EndAnchor * (_t * _t * _t);
        }
    }

    /// <summary>
    /// World matrix stack. Each pushed matrix is combined with the one below it (the pushed one
    /// applied first), so the top is the whole transform. An identity always lies under the pushed
    /// ones; Count counts the pushed matrices only.
    /// </summary>
    public class MatrixStack : ICloneable
    {
        private readonly System.Collections.Generic.List<Matrix4> m_stack = new System.Collections.Generic.List<Matrix4> { Matrix4.Identity };

        public int Count { get { return m_stack.Count - 1; } }

        public void Push(Matrix4 _matrix)
        {
            m_stack.Add(_matrix * GetTop());
        }

        /// <summary>Removes the top matrix; the identity at the bottom stays.</summary>
        public void Pop()
        {
            if (m_stack.Count > 1) m_stack.RemoveAt(m_stack.Count - 1);
        }

        public Matrix4 GetTop() { return m_stack[m_stack.Count - 1]; }

        public Matrix4 Peek() { return GetTop(); }

        public void Clear()
        {
            m_stack.RemoveRange(1, m_stack.Count - 1);
        }

        /// <summary>Empties the stack back to the identity.</summary>
        public void LoadIdentity() { Clear(); }

        public object Clone()
        {
            var copy = new MatrixStack();
            copy.m_stack.Clear();
            copy.m_stack.AddRange(m_stack);
            return copy;
        }
    }
}
