/*
 * Parses an icon stream into its images and exposes the widest one that loaded. The constructor
 * reads a six-byte header and builds one IcoImage per counted entry in a first pass. A second pass
 * then reads each image's pixel data, so the stream must start at the header. Width, Height and
 * Pixels all forward to the image picked by activeImage.
 */
using System;
using System.IO;

namespace SolbeTec.Core.Utils
{
    class IcoImageContainer
    {
        private ushort type;
        private ushort imageCount;
        private IcoImage[] images;
        private int activeImage;

        /// <summary>
        /// Constructs an icon image container given the stream to read from.
        /// </summary>
        public IcoImageContainer(Stream _stream)
        {
            byte[] headerBuf = new byte[6];
            // The image count comes from bytes 4 and 5 of the header; the type word from bytes 2
            // and 3 is stored but not used again here.
            _stream.Read(headerBuf, 0, 6);

            type = BitConverter.ToUInt16(headerBuf, 2);
            imageCount = BitConverter.ToUInt16(headerBuf, 4);

            images = new IcoImage[imageCount];
            for (int a = 0; a < imageCount; a++)
            {
                images[a] = new IcoImage(_stream);
            }

            try
            {
                //Images have to be read in order, 
                //not randomly
                for (int a = 0; a < imageCount; a++)
                {
                    images[a].ReadPixelData(_stream);
                }
            }
            catch
            {
                // A throw ends the pass, so images after the failing one never get ReadPixelData,
                // but construction still goes on to pick an image.
                YYDebug.BreakDebugger();
                Log.WriteLine(eLog.Default, "An image in an .ico file failed to load.");
                StudioConsole.WriteLine(Language.GetString("IcoFailedLoad", ".ico"));
            }

            //Find the biggest image
            activeImage = 0;
            // Index 0 is the starting pick even if its pixels did not load; later images need
            // non-null Pixels and a strictly greater Width, so widths 16, 48, 48 pick index 1.
            IcoImage biggest = images[activeImage];
            for (int a = 1; a < imageCount; a++)
            {
                IcoImage test = images[a];
                if (test.Pixels != null)
                {
                    if (test.Width > biggest.Width)
                    {
                        activeImage = a;
                        biggest = test;
                    }
                }
            }
        }

        public int Width
        {
            get
            {
                return images[activeImage].Width;
            }
        }

        public int Height
        {
            get
            {
                return images[activeImage].Height;
            }
        }

        public byte[] Pixels
        {
            get
            {
                return images[activeImage].Pixels;
            }
        }
    }
}
