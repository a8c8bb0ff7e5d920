/*
 * Holds per-frame and per-sprite timeline data: a frame lists its timeline objects together with
 * the frame's bounds and serialises them, and a sprite description groups objects with overall
 * bounds and the largest depth.
 */
using System;
using System.IO;
using System.Collections.Generic;

namespace SWFReader
{
    #region "timeline data structures"
    public sealed class TimelineFrame
    {
        private List<TimelineObject> m_objects;
        private int m_minX;
        private int m_maxX;
        private int m_minY;
        private int m_maxY;

        public List<TimelineObject> Objects { get { return m_objects; } set { m_objects = value; } }
        public int MinX { get { return m_minX; } set { m_minX = value; } }
        public int MaxX { get { return m_maxX; } set { m_maxX = value; } }
        public int MinY { get { return m_minY; } set { m_minY = value; } }
        public int MaxY { get { return m_maxY; } set { m_maxY = value; } }

        public TimelineFrame()
        {
            Objects = new List<TimelineObject>();
            // Bounds start inverted, marking an empty frame until extents are stored.
            MinX = int.MaxValue;
            MaxX = int.MinValue;
            MinY = int.MaxValue;
            MaxY = int.MinValue;
        }

        /// <summary>
        /// Writes the object count first, then the four bounds through WriteSingle, then each
        /// object's own record, so a reader learns how many object records follow before reading
        /// them.
        /// </summary>
        public void Write(Stream _s)
        {
            StreamHelper.WriteInteger(_s, Objects.Count);
            StreamHelper.WriteSingle(_s, MinX);
            StreamHelper.WriteSingle(_s, MaxX);
            StreamHelper.WriteSingle(_s, MinY);
            StreamHelper.WriteSingle(_s, MaxY);
            for (int i = 0; i < Objects.Count; ++i)
                Objects[i].Write(_s);
        }
    }

    /// <summary>
    /// Has no constructor, so objList starts null and the bounds and largestDepth start at 0,
    /// unlike the inverted bounds of TimelineFrame.
    /// </summary>
    public sealed class SpriteDescription
    {
        private List<TimelineObject> m_objList;
        private int m_minX;
        private int m_maxX;
        private int m_minY;
        private int m_maxY;
        private int m_largestDepth;

        public List<TimelineObject> objList { get { return m_objList; } set { m_objList = value; } }
        public int minX { get { return m_minX; } set { m_minX = value; } }
        public int maxX { get { return m_maxX; } set { m_maxX = value; } }
        public int minY { get { return m_minY; } set { m_minY = value; } }
        public int maxY { get { return m_maxY; } set { m_maxY = value; } }
        public int largestDepth { get { return m_largestDepth; } set { m_largestDepth = value; } }
    }

    #endregion
}
