/*
 * Describes a sprite-sheet texture as a file path, a frame count, the frames per row and one
 * frame's size. It can also print itself for logging, check that it is usable and make a
 * member-wise copy of itself.
 */
using System;
using SolbeTec.Core.Utils;

namespace SolbeTec.Core.Utils
{
  public class AnimatedImageInfo : ICloneable
  {
    public string filepath;
    public int    totalImages;
    public int    imagesPerRow;
    public ipoint frameSize;

    public override string ToString()
    {
      return String.Format("{{ image:'{0}', total: {1}, row: {2}, size: [{3}, {4}] }}", filepath, totalImages, imagesPerRow, frameSize.x, frameSize.y);
    }

    /// <summary>
    /// Returns false for a null info, a null path, a null frame size, or a total or per-row count
    /// of zero or less.
    /// </summary>
    public static bool Valid(AnimatedImageInfo _info)
    {
      if (_info == null) return false;
      if (_info.filepath == null) return false;
      if (_info.totalImages <= 0) return false;
      if (_info.imagesPerRow <= 0) return false;
      if (_info.frameSize    == null) return false;

      return true;
    }

    public object Clone()
    {
      return new AnimatedImageInfo () { 
        filepath = this.filepath,
        totalImages = this.totalImages,
        imagesPerRow = this.imagesPerRow,
        frameSize = this.frameSize
      };
    }
  }
}
