/*
 * Describes one object on a timeline, with IDs, depth, clip depth, colour transform, transform
 * matrix and bounds, and writes it to a stream in a fixed field order. Whatever reads that stream
 * has to follow the same order and count of values.
 */
using System.IO;

namespace SWFReader
{
    public sealed class TimelineObject
    {
        private int m_charID;
        private int m_charIndex;
        private int m_depth;
        private int m_clipDepth;
        private Matrix33 m_transMat;
        private ColTransform m_colTrans;
        private int m_minX;
        private int m_maxX;
        private int m_minY;
        private int m_maxY;

        public int CharID { get { return m_charID; } set { m_charID = value; } }
        public int CharIndex { get { return m_charIndex; } set { m_charIndex = value; } }
        public int Depth { get { return m_depth; } set { m_depth = value; } }
        public int ClipDepth { get { return m_clipDepth; } set { m_clipDepth = value; } }
        public Matrix33 transMat { get { return m_transMat; } set { m_transMat = value; } }
        public ColTransform colTrans { get { return m_colTrans; } set { m_colTrans = value; } }
        public int MinX { get { return m_minX; } set { m_minX = value; } }
        public int MaxX { get { return m_maxX; } set { m_maxX = value; } }
        public int MinY { get { return m_minY; } set { m_minY = value; } }
        public int MaxY { get { return m_maxY; } set { m_maxY = value; } }

        /// <summary>
        /// IDs and depths default to -1, bounds start inverted, and a fresh ColTransform is made,
        /// but transMat stays null until it is set.
        /// </summary>
        public TimelineObject()
        {
            CharID = -1;
            CharIndex = -1;
            colTrans = new ColTransform();
            Depth = -1;
            ClipDepth = -1;
            MinX = int.MaxValue;
            MaxX = int.MinValue;
            MinY = int.MaxValue;
            MaxY = int.MinValue;
        }

        public TimelineObject(TimelineObject _src)
        {
            CharID = _src.CharID;
            CharIndex = _src.CharIndex;
            Depth = _src.Depth;
            ClipDepth = _src.ClipDepth;
            // The matrix and colour transform are copied through their own constructors rather
            // than sharing the source's instances.
            transMat = new Matrix33(_src.transMat);
            colTrans = new ColTransform(_src.colTrans);
            MinX = _src.MinX;
            MaxX = _src.MaxX;
            MinY = _src.MinY;
            MaxY = _src.MaxY;
        }

        /// <summary>
        /// Writes 12 integers (IDs, depths, four colour multipliers, four colour additions), then
        /// 13 values through WriteSingle: the four bounds and nine matrix entries. transMat must be
        /// set before this call or the matrix loop throws a NullReferenceException.
        /// </summary>
        public void Write(Stream _s)
        {
            StreamHelper.WriteInteger(_s, CharID);
            StreamHelper.WriteInteger(_s, CharIndex);
            StreamHelper.WriteInteger(_s, Depth);
            StreamHelper.WriteInteger(_s, ClipDepth);
            for (int i = 0; i < 4; ++i)
                StreamHelper.WriteInteger(_s, colTrans.colmul[i]);
            for (int i = 0; i < 4; ++i)
                StreamHelper.WriteInteger(_s, colTrans.coladd[i]);
            // The integer bounds go through WriteSingle, unlike the IDs above; if no bounds were
            // stored, the inverted defaults int.MaxValue and int.MinValue are what get written.
            StreamHelper.WriteSingle(_s, MinX);
            StreamHelper.WriteSingle(_s, MaxX);
            StreamHelper.WriteSingle(_s, MinY);
            StreamHelper.WriteSingle(_s, MaxY);
            for (int i = 0; i < 3 * 3; ++i)
                StreamHelper.WriteSingle(_s, transMat.values[i]);
        }
    }
}
