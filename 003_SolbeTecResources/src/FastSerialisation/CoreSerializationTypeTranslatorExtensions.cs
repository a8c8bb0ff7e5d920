using System;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using GMSCLibrary;

namespace SolbeTec.Resources.FastSerialisation
{
    #region FontRange

    [DataContract] // utilisation of FastSerialisation tech (as supercedes YYPSerializer tech). So these objects & their relative members must now be marked DataContract or DataMember.
    [GMSCTypeTranslator]
    public struct FontRangeTypeTranslator
    {
        [DataMember] public int lower;
        [DataMember] public int upper;

        public FontRangeTypeTranslator()
        {
            lower = 0;
            upper = 0;
        }

        /// <summary>
        /// Copies the bounds as they are, with no check that lower is at most upper.
        /// </summary>
        public FontRangeTypeTranslator(FontRange fontRange)
        {
            lower = 0;
            upper = 0;
            lower = fontRange.lower;
            upper = fontRange.upper;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public FontRange GetTranslation()
        {
            return new FontRange(lower, upper);
        }

    } // end of struct FontRangeTypeTranslator

    #endregion
    #region Matrix3d

    /// <summary>
    /// Stores the three rows as Vector3d, so a serialiser needs a translator for Vector3d to write
    /// this one out.
    /// </summary>
    [DataContract] // utilisation of FastSerialisation tech (as supercedes YYPSerializer tech). So these objects & their relative members must now be marked DataContract or DataMember.
    [GMSCTypeTranslator]
    public struct Matrix3dTypeTranslator
    {
        [DataMember] public Vector3d Row0;
        [DataMember] public Vector3d Row1;
        [DataMember] public Vector3d Row2;

        public Matrix3dTypeTranslator()
        {
            Row0 = default;
            Row1 = default;
            Row2 = default;
        }

        public Matrix3dTypeTranslator(Matrix3d source)
        {
            Row0 = default;
            Row1 = default;
            Row2 = default;
            Row0 = source.Row0;
            Row1 = source.Row1;
            Row2 = source.Row2;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Matrix3d GetTranslation()
        {
            return new Matrix3d(Row0, Row1, Row2);
        }

    } // end of struct Matrix3dTypeTranslator

    #endregion
    #region Vector3d

    /// <summary>
    /// Serialisable form of Vector3d using lower-case x, y and z, which come from X, Y and Z.
    /// </summary>
    [DataContract] // utilisation of FastSerialisation tech (as supercedes YYPSerializer tech). So these objects & their relative members must now be marked DataContract or DataMember.
    [GMSCTypeTranslator]
    public struct Vector3dTypeTranslator
    {
        [DataMember] public double x;
        [DataMember] public double y;
        [DataMember] public double z;

        public Vector3dTypeTranslator()
        {
            x = 0;
            y = 0;
            z = 0;
        }

        public Vector3dTypeTranslator(Vector3d source)
        {
            x = 0;
            y = 0;
            z = 0;
            x = source.X;
            y = source.Y;
            z = source.Z;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Vector3d GetTranslation()
        {
            return new Vector3d(x, y, z);
        }

    } // end of struct Vector3dTypeTranslator

    #endregion
    #region PathPoint

    /// <summary>
    /// Member order here is speed, x, y, while the PathPoint constructor takes x, y, speed.
    /// </summary>
    [DataContract] // utilisation of FastSerialisation tech (as supercedes YYPSerializer tech). So these objects & their relative members must now be marked DataContract or DataMember.
    [GMSCTypeTranslator]
    public struct PathPointTypeTranslator
    {
        [DataMember] public float speed;
        [DataMember] public float x;
        [DataMember] public float y;

        public PathPointTypeTranslator()
        {
            speed = 0;
            x = 0;
            y = 0;
        }

        public PathPointTypeTranslator(PathPoint source)
        {
            speed = 0;
            x = 0;
            y = 0;
            speed = source.speed;
            x = source.x;
            y = source.y;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public PathPoint GetTranslation()
        {
            // Arguments are reordered to match the constructor, so swapping them would mix up
            // speed and position.
            return new PathPoint(x, y, speed);
        }

    } // end of struct PathPointTypeTranslator

    #endregion
    #region System.Guid

    /// <summary>
    /// Keeps the Guid as its string form, which Guid.Parse reads back.
    /// </summary>
    [DataContract] // utilisation of FastSerialisation tech (as supercedes YYPSerializer tech). So these objects & their relative members must now be marked DataContract or DataMember.
    [GMSCStepThrough]
    [GMSCTypeTranslator]
    public struct SystemGuidTypeTranslator
    {
        [DataMember] public string? Value { get; set; }

        public SystemGuidTypeTranslator()
        {
            Value = null;
        }

        public SystemGuidTypeTranslator(System.Guid source)
        {
            Value = source.ToString();
        }

        public Guid GetTranslation()
        {
            // Throws when Value is null or not a valid Guid string, which includes the
            // parameterless-constructed instance.
            return System.Guid.Parse(Value!);
        }

    } // end of struct SystemGuidTypeTranslator

    #endregion

} // end of namespace SolbeTec.Resources.FastSerialisation
