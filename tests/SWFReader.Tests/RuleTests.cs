/*
 * The tests check the layers SWFReader's jobs stand on, from reading single bits up to
 * triangulating shapes. Bit reading and tag parsing run on byte streams built in the test; curve
 * flattening and triangulation run on shapes loaded from shapes.swf through JobTests' helpers.
 * Filled picks a shape's one filled sub-shape, and Inside tests whether a point lies strictly
 * inside a triangle.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SWFReader;
using Xunit;

namespace SWFReaderTests
{
    // The rules the jobs rest on: bit reading, tag parsing, curve flattening, triangulation.
    public class RuleTests
    {
        [Fact]
        public void BitReaderReadsAcrossBytesAndSignExtends()
        {
            // 0xB3 is 10110011 and 0x40 is 01000000; the reads below take bits from the high end
            // of each byte.
            BitwiseBinaryReader br = new BitwiseBinaryReader(new MemoryStream(new byte[] { 0xB3, 0x40, 0x7F }));
            Assert.Equal(5u, br.ReadUInt(3));     // 101
            // 10011 is 19; its top bit is set, so it is sign-extended to 19 − 32 = −13.
            Assert.Equal(-13, br.ReadSInt(5));    // 10011
            Assert.Equal(1u, br.ReadUInt(2));     // 01
            // Skips the six unread bits of 0x40 so the next read starts at 0x7F.
            br.Align();
            Assert.Equal(0x7F, br.ReadByte());
        }

        [Fact]
        public void ParserSkipsUnknownTagsAndReadsLongHeaders()
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            // A tag header packs the type into the top ten bits and the length into the low six;
            // type 77 with length 3 is followed by its 3 bytes.
            w.Write((ushort)((77 << 6) | 3)); w.Write(new byte[] { 1, 2, 3 }); // unknown tag, short header
            // A length field of 0x3F means the real length follows as a 32-bit value, here 0.
            w.Write((ushort)((1 << 6) | 0x3F)); w.Write(0u);                    // ShowFrame, long header
            // Type 0 with length 0 ends the tag list.
            w.Write((ushort)0);                                                 // End
            ms.Position = 0;

            List<SWFBaseTag> tags = new List<SWFBaseTag>();
            SWFFileParser.ParseTags(new BitwiseBinaryReader(ms), tags);

            Assert.Equal(new[] { typeof(SWFUnknownTag), typeof(SWFShowFrameTag), typeof(SWFEndTag) }, tags.Select(t => t.GetType()));
            Assert.Equal(77, tags[0].Type);
            Assert.Equal(3u, tags[0].Size);
            Assert.True(tags[1].LongTag);
        }

        static SubShape Filled(SwfFile _f, int _id)
        {
            Shape s = _f.DictionaryItems.OfType<Shape>().Single(x => x.Id == _id);
            // Single throws unless exactly one sub-shape of the shape has triangles.
            return s.shapeData.StyleGroups.SelectMany(g => g.SubShapes).Single(ss => ss.Triangles.Count > 0);
        }

        [Fact]
        public void CurvesAreFlattenedOnTheArcWithinTolerance()
        {
            SubShape fine = Filled(JobTests.Load("shapes.swf"), 1);
            SwfFile coarseFile = new SwfFile();
            coarseFile.Load(JobTests.Data("shapes.swf"), false, true, false, 0, 0, 0, 0, 0, 0, false, 5.0f);
            SubShape coarse = Filled(coarseFile, 1);

            Assert.True(fine.Points.Count > 16, fine.Points.Count.ToString());     // 8 quadratic edges, split up
            // A tolerance ten times larger must leave fewer points on the same curve.
            Assert.True(coarse.Points.Count < fine.Points.Count);
            foreach (Vec2 p in fine.Points)
            {
                // Coordinates are widened to double before squaring so the products cannot
                // overflow.
                double r = Math.Sqrt((double)p.X * p.X + (double)p.Y * p.Y);
                // Every point must lie in a narrow band around the radius, so flattening adds
                // points only on the arc.
                Assert.InRange(r, 1150, 1210);  // on the 1200-twip circle
            }
        }

        [Fact]
        public void ShapeWithHoleTriangulatesTheRingOnly()
        {
            SubShape ring = Filled(JobTests.Load("shapes.swf"), 2);
            double area = 0;
            bool holeCovered = false, ringCovered = false;
            // Triangles holds three point indices per triangle.
            for (int i = 0; i < ring.Triangles.Count; i += 3)
            {
                Vec2 a = ring.Points[ring.Triangles[i]], b = ring.Points[ring.Triangles[i + 1]], c = ring.Points[ring.Triangles[i + 2]];
                // Half the absolute cross product of two edges is the triangle's area.
                area += Math.Abs((double)(b.X - a.X) * (c.Y - a.Y) - (double)(c.X - a.X) * (b.Y - a.Y)) / 2;
                holeCovered |= Inside(a, b, c, 1200, 1200);
                ringCovered |= Inside(a, b, c, 310, 1030);
            }
            // 2400 × 2400 − 1200 × 1200 = 4,320,000 square twips: the ring's outer area less its
            // hole, exact to a whole twip.
            Assert.Equal(2400.0 * 2400 - 1200.0 * 1200, area, 0);
            Assert.False(holeCovered);
            Assert.True(ringCovered);
            // ShapeView steps through these: the start ring, then one snapshot per ear clipped.
            Assert.Equal(ring.Triangles.Count / 3 + 1, ring.DebugSnapshots.Count);
        }

        /// <summary>
        /// A point is inside when all three edge cross products share one sign; a zero, meaning the
        /// point is on an edge, counts as outside. The long casts keep the products from
        /// overflowing int.
        /// </summary>
        static bool Inside(Vec2 a, Vec2 b, Vec2 c, int x, int y)
        {
            long d1 = (long)(b.X - a.X) * (y - a.Y) - (long)(b.Y - a.Y) * (x - a.X);
            long d2 = (long)(c.X - b.X) * (y - b.Y) - (long)(c.Y - b.Y) * (x - b.X);
            long d3 = (long)(a.X - c.X) * (y - c.Y) - (long)(a.Y - c.Y) * (x - c.X);
            return (d1 > 0 && d2 > 0 && d3 > 0) || (d1 < 0 && d2 < 0 && d3 < 0);
        }
    }
}
