/*
 * The tests run SWFReader's jobs on movies in the data folder: loading with console reporting,
 * drawing a frame, writing the YYS byte image, writing PNGs, and handling bad input. Load and Data
 * are internal static so RuleTests can reuse them, and Frames cuts the root display list into
 * frames the way the drawing and image code need. Where output is checked, Console.Out is
 * redirected to a StringWriter and restored in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using SWFReader;
using Xunit;
using Bitmap = System.Drawing.Bitmap;

namespace SWFReaderTests
{
    // The three jobs of SWFReader on the test movies in data/ (made by data/make_swf.py).
    public class JobTests
    {
        internal static string Data(string _name) { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", _name); }

        internal static SwfFile Load(string _name)
        {
            SwfFile f = new SwfFile();
            // The last argument, 0.5, is the value RuleTests raises to 5.0 to get coarser curves.
            f.Load(Data(_name), false, true, false, 0, 0, 0, 0, 0, 0, false, 0.5f);
            return f;
        }

        /// <summary>
        /// Each Frame runs from the entry after the previous ShowFrame up to and including the next
        /// one; for entries Place, Show, Place, Show it gives (0,1) and (2,3). Entries after the
        /// last ShowFrame form no frame.
        /// </summary>
        internal static List<Frame> Frames(SwfFile _f)
        {
            List<Frame> frames = new List<Frame>();
            int start = 0;
            for (int i = 0; i < _f.RootSprite.displayList.Entries.Count; i++)
            {
                if (_f.RootSprite.displayList.Entries[i].Tag == eDLTag.eShowFrame)
                {
                    frames.Add(new Frame(null, start, i));
                    start = i + 1;
                }
            }
            return frames;
        }

        // What Program does before the window: load, progress bar, warnings; then the frame ShapeView paints.
        [Fact]
        public void LoadReportsAndFrameDrawsWithShapeDrawer()
        {
            TextWriter old = Console.Out;
            StringWriter sw = new StringWriter();
            // Load prints its progress bar and warnings to the console; this captures them for the
            // checks below.
            Console.SetOut(sw);
            SwfFile f;
            try { f = Load("shapes_cws.swf"); }
            finally { Console.SetOut(old); }

            // The captured output begins with the progress bar.
            Assert.StartsWith("|", sw.ToString());
            Assert.Contains("Warning: Unsupported features detected in", sw.ToString());
            Assert.Contains("ActionScript", sw.ToString());
            Assert.Equal(2, Frames(f).Count);

            using (Bitmap bmp = new Bitmap(400, 300))
            using (Graphics g = Graphics.FromImage(bmp))
            {
                // Entries 0 and 4 are the x and y scales; 0.05 turns twips (1/20 pixel) into
                // pixels, so a 1200-twip radius draws as 60 pixels.
                Matrix33 m = new Matrix33();
                m.values[0] = 0.05f;
                m.values[4] = 0.05f;
                ShapeDrawer.DrawFrame(f.RootSprite, Frames(f)[0], g, m, null, f.DictionaryItems);
                Assert.Equal(Color.FromArgb(220, 30, 30).ToArgb(), bmp.GetPixel(100, 100).ToArgb()); // curved circle
                Assert.Equal(Color.FromArgb(30, 60, 220).ToArgb(), bmp.GetPixel(225, 45).ToArgb());  // ring
                // Alpha 0 means nothing was drawn inside the ring's hole.
                Assert.Equal(0, bmp.GetPixel(280, 100).A);                                          // its hole
                Color text = bmp.GetPixel(228, 240);                                                  // text glyph, green
                // Glyph edges are antialiased, so the check allows a range and names the colour
                // found if it fails.
                Assert.True(text.A > 250 && text.R == 0 && text.G > 150 && text.B == 0, text.ToString());
            }
        }

        // The YYS byte image and the PNG writers.
        [Fact]
        public void GetSWFDataAndImageWriters()
        {
            SwfFile f = new SwfFile();
            byte[] yys = f.GetSWFData(Data("shapes.swf"), false, true, 0, 0, 0, 0, 0, 0, false, 0.5f);
            // The byte image starts with the extension flag, then the file version, each as a
            // 32-bit integer.
            Assert.Equal(SwfFile.SWF_EXT_FLAG, BitConverter.ToInt32(yys, 0));
            Assert.Equal(SwfFile.FileVersion, BitConverter.ToInt32(yys, 4));
            // The image length is a whole number of 4-byte words.
            Assert.Equal(0, yys.Length % 4);
            Assert.Equal(2, f.bitmaps.Count); // the white page and the 8x8 bitmap
            Assert.Equal(8, f.bitmaps[1].Image.Width);

            string dir = Path.Combine(Path.GetTempPath(), "swfreader_tests_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                // One PNG per frame (two) and one per shape (four) are written under the given
                // name prefixes.
                Assert.Equal(2, f.GenerateImages(null, Path.Combine(dir, "frame"), 10, 0, 0.5f));
                Assert.Equal(4, f.GenerateShapes(null, Path.Combine(dir, "shape"), 10, 0, 0.5f));
                using (Bitmap png = new Bitmap(Path.Combine(dir, "frame1.png")))
                {
                    Assert.Equal(400, png.Width);
                    // The file suffixed 1 is the second of the two frames written, where the red
                    // circle has moved.
                    Assert.Equal(Color.FromArgb(220, 30, 30).ToArgb(), png.GetPixel(100, 180).ToArgb()); // moved in frame 2
                }
                using (Bitmap png = new Bitmap(Path.Combine(dir, "shape_2.png")))
                {
                    Assert.Equal(120, png.Width);
                }
            }
            finally { Directory.Delete(dir, true); }
        }

        // A file cut short, or one that is no SWF, takes the code's own path.
        [Fact]
        public void TruncatedFilesThrowBeforeAnyWindow()
        {
            byte[] swf = File.ReadAllBytes(Data("shapes.swf"));
            byte[] cws = File.ReadAllBytes(Data("shapes_cws.swf"));
            // ReadSWF leaves its file open, so each case gets its own file.
            string cut = Path.GetTempFileName(), cutz = Path.GetTempFileName();
            try
            {
                File.WriteAllBytes(cut, swf.Take(150).ToArray()); // inside a DefineShape3
                Assert.Throws<EndOfStreamException>(() => new SwfFile().Load(cut, false, true, false, 0, 0, 0, 0, 0, 0, false, 0.5f));
                File.WriteAllBytes(cutz, cws.Take(100).ToArray()); // zlib stream cut short
                // ThrowsAny accepts whatever exception type the cut-off zlib stream raises.
                Assert.ThrowsAny<Exception>(() => new SwfFile().Load(cutz, false, true, false, 0, 0, 0, 0, 0, 0, false, 0.5f));
            }
            finally { File.Delete(cut); File.Delete(cutz); }
        }

        [Fact]
        public void NonSwfFileIsFlaggedAsTooNewVersion()
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, "hello, this is not a flash movie at all\n");
            try
            {
                SwfFile f = new SwfFile();
                TextWriter old = Console.Out;
                Console.SetOut(new StringWriter());
                try { f.Load(path, false, true, false, 0, 0, 0, 0, 0, 0, false, 0.5f); }
                finally { Console.SetOut(old); }
                // Text that is not a SWF must set status bit 2048, which marks a version too new,
                // and load nothing into the dictionary.
                Assert.NotEqual(0, f.statusFlags & 2048);
                Assert.Empty(f.DictionaryItems);
            }
            finally { File.Delete(path); }
        }
    }
}
