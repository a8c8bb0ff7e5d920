/*
 * Describes how frames are laid out in a strip image (count, size, cell and pixel offsets, gaps)
 * and computes how many frames fit across an image's width.
 */
using System;

namespace SolbeTec.Core.Utils
{
	public class StripImportParams
	{
		public int FrameCount = 1;
        public int FramesPerRow = 1;
        public int FrameWidth = 32;
        public int FrameHeight = 32;
        public int HCellOffset = 0;
        public int VCellOffset = 0;
        public int HPixelOffset = 0;
        public int VPixelOffset = 0;
        public int HSeparation = 0;
        public int VSeparation = 0;
		public int MaxFramesPerRow(int _imageWidth)
        {
            int frameWidthPlus = FrameWidth + HSeparation;
            int offset = HCellOffset * frameWidthPlus + HPixelOffset;
            // Counts from the first frame's start; e.g. width 100, FrameWidth 32, no offsets or
            // gaps gives ceil(100/32) = 4, a partial last frame included.
            return (int)Math.Ceiling((float)(_imageWidth - offset) / frameWidthPlus);
        }
	}
}
