/*
 * Static helpers for images held at four bytes per pixel. They cover header signature matching,
 * YCbCr and CMYK colour conversion, nearest-neighbour resizing, and splitting or assembling
 * animation strips through TelvoTia. The two async entry points lazily create one shared
 * AsyncQueue and queue a request object, whose Execute does the work on a thread-pool task. Tick
 * asks that queue to dispatch completed requests, and each request's ResultOperation passes its
 * result to the caller's delegate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using SolbeTec;
using SolbeTec.FileAPI;

namespace SolbeTec.Core.Utils
{
  public class TelvoTiaUtils
  {
    /// <summary>
    /// Receives the encoded bytes from ConvertImageAsync.
    /// </summary>
    public delegate void ConvertImageResult(byte[] _data);
    /// <summary>
    /// Receives the decoded image, or null when the buffer was empty or decoding threw.
    /// </summary>
    public delegate void LoadImageDataResult(TelvoTia _yyimage);
    
    /// <summary>
    /// Passed to the AsyncQueue constructor when the shared queue is first created.
    /// </summary>
    public const int kQueueSize = 8;

    /// <summary>
    /// Null until the first call to ConvertImageAsync or LoadImageDataAsync; after that, every
    /// request shares it.
    /// </summary>
    private static AsyncQueue m_asyncQueue;

    //------------------------------------------
    public static bool SigMatch(byte[] _header, byte[] _sig, int _offset = 0)
    {
      // Compares each signature byte with _header starting at _offset, so an empty signature
      // always matches; _header must hold at least _offset plus the signature's length in bytes,
      // or the indexing throws.
      int n = _sig.Length;
      for (int i = 0; i < n; i += 1)
      {
        if (_header[i + _offset] != _sig[i])
        {
          return false;
        }
      }
      return true;
    }
    
    //------------------------------------------
    public static byte[] YCbCr2RGB(int y, int cb, int cr)
    {
      // Uses full-range JPEG-style coefficients; for example, y=128, cb=128, cr=128 gives
      // 128,128,128, while y=255, cr=255 gives a red near 433 before it is clamped to 255.
      int r = Convert.ToInt32(y + 1.402 * (cr - 128));
      int g = Convert.ToInt32(y - 0.34414 * (cb - 128) - 0.71414 * (cr - 128));
      int b = Convert.ToInt32(y + 1.772 * (cb - 128));

      byte[] ret = new byte[3];

      r = Math.Max(0, Math.Min(255, r));
      g = Math.Max(0, Math.Min(255, g));
      b = Math.Max(0, Math.Min(255, b));

      ret[0] = (byte)r;
      ret[1] = (byte)g;
      ret[2] = (byte)b;

      return ret;
    }
    
    //------------------------------------------
    public static byte[] CMYK2RGB(byte c, byte m, byte y, byte k)
    {
      // Inputs are treated as inverted, with 255 meaning no ink: c=m=y=k=255 gives 255,255,255,
      // and k=0 gives K=1 and therefore 0,0,0 whatever the other values are.
      float C = (255 - c) / 255.0f;
      float M = (255 - m) / 255.0f;
      float Y = (255 - y) / 255.0f;
      float K = (255 - k) / 255.0f;

      float ROut = C * (1.0f - K) + K;
      float GOut = M * (1.0f - K) + K;
      float BOut = Y * (1.0f - K) + K;

      // Adding 0.5 before the byte cast rounds each channel to the nearest value.
      ROut = (1.0f - ROut) * 255.0f + 0.5f;
      GOut = (1.0f - GOut) * 255.0f + 0.5f;
      BOut = (1.0f - BOut) * 255.0f + 0.5f;

      return new byte[]{
        (byte)ROut,
        (byte)GOut,
        (byte)BOut};
    }
    
    //------------------------------------------
    public static uint[] ByteToUintArray(int _width, int _height, byte[] _pixels)
    {
      // Copies width*height*4 bytes so that each uint holds one pixel's four bytes in the
      // machine's byte order; _pixels must hold at least that many bytes.
      int pixelCount = _width * _height;
      int pixelBytes = pixelCount * 4;

      uint[] uintPixels = new uint[pixelCount];
      Buffer.BlockCopy(_pixels, 0, uintPixels, 0, pixelBytes);
      return uintPixels;
    }

    //------------------------------------------
    public static byte[] ResizeImage(int _destWidth, int _destHeight, int _srcWidth, int _srcHeight, byte[] _srcPixels)
    {
      // simple nearest valid neighbour
      byte[] bytes = new byte[_destWidth * _destHeight * 4];
      // The ratios map the first and last destination pixel onto the first and last source pixel;
      // for example, source width 4 to destination 7 gives 0.5, so column 3 rounds 1.5 to source
      // column 2. The Max guard stops a one-pixel destination from dividing by zero, and that
      // pixel samples column 0.
      float x_ratio = (_srcWidth - 1) / (float)Math.Max(_destWidth - 1, 1);
      float y_ratio = (_srcHeight - 1) / (float)Math.Max(_destHeight - 1, 1);

      int dp = 0;
      for (int row = 0; row < _destHeight; row++)
      {
        for (int col = 0; col < _destWidth; col++)
        {
          int xi = (int)Math.Round(x_ratio * col);
          int yi = (int)Math.Round(y_ratio * row);
          // Each destination pixel copies one whole 4-byte source pixel, so channels are never
          // blended.
          Buffer.BlockCopy(_srcPixels, ((xi + (yi * _srcWidth)) * 4), bytes, dp, 4);

          dp += 4;
        }
      }
      return bytes;
    }

    //------------------------------------------
    public static FrameCountResult GetStripFrameCount(string _filename, int _imageWidth, out int frameCount)
    {
      // frameCount stays 1 for names without a usable suffix; InvalidImageSize comes back only
      // when a suffix parses but does not divide the width.
      frameCount = 1;
      string s    = MacroPath.GetFileNameWithoutExtension(_filename);
      int    x    = s.LastIndexOf("_strip");

      // Parses everything after the last "_strip" (6 characters). For example, "walk_strip8" with
      // width 64 gives 8 and OK, but width 60 gives InvalidImageSize with frameCount still 8.
      // "walk_strip" and "walk_strip0" both fall back to 1.
      if(x >= 0)
      {
        // It's a sprite strip add stuff
        if (int.TryParse(s.Substring(x + 6), out frameCount) && frameCount > 0)
        {
          // Check image width
          if ((_imageWidth % frameCount) != 0) return FrameCountResult.InvalidImageSize;
        }
        else
        {
          frameCount = 1;
        }
      }

      return FrameCountResult.OK;
    }

    //------------------------------------------
    public static List<TelvoTia> SplitStripImage(TelvoTia _srcImage, int _frameCount)
    {
      List<TelvoTia> result = new List<TelvoTia>();

      // A frame count of 1 or less, or one that does not divide the width, returns a list holding
      // the source image itself.
      if (_frameCount <= 1 || _srcImage.Width % _frameCount != 0)
      {
        result.Add(_srcImage);
      }
      else
      {
        // Seperate strip
        int dstWidth = _srcImage.Width / _frameCount;
        int dstHeight = _srcImage.Height;

        for (int frame = 0; frame < _frameCount; frame += 1)
        {
          byte[] dstPixels = new byte[dstWidth * dstHeight * 4];

          byte[] srcPixels = _srcImage.GetPixelsByte(0);

          int addr_off = 0;
          // Frame f starts f*dstWidth pixels into each source row, and each step moves on a full
          // source row; for example, width 64 split into 4 gives 16-pixel frames, and frame 2
          // copies 64 bytes from byte 128 of each 256-byte row.
          int addr_strip_off_line = frame * dstWidth * 4;

          for (int y = 0; y < dstHeight; y += 1)
          {
            Buffer.BlockCopy(srcPixels, addr_strip_off_line, dstPixels, addr_off, dstWidth * 4);

            addr_off += dstWidth * 4;
            addr_strip_off_line += _srcImage.Width * 4;
          }

          TelvoTia frameImage = new TelvoTia(dstWidth, dstHeight, dstPixels);
          result.Add(frameImage);
        }
      }

      return result;
    }

    //------------------------------------------
    public static TelvoTia MakeStripImage(TelvoTia _srcImage, AnimatedImageInfo _animInfo)
    {
      // Returns null for a single-frame image, and also when the grid would exceed the supported
      // texture size; _animInfo is filled only when a strip is returned.
      if (_srcImage.FrameCount <= 1) return null;

      int frameCount = _srcImage.FrameCount;
      int frameW = _srcImage.Width;
      int frameH = _srcImage.Height;

      // find right sqrt for this since we don't know what the original texture size was
      int imgPerRow = Math.Max(1, (int)Math.Round(Math.Sqrt(frameCount * frameH / frameW)));
      int imgPerCol = (int)Math.Ceiling((float)frameCount / imgPerRow);

      int strip_w = imgPerRow * frameW;
      int strip_h = imgPerCol * frameH;

      Console.WriteLine("src=({0}x{1}) frames={2} output=({3}x{4}), frames:{5}x{6}", _srcImage.Width, _srcImage.Height, frameCount, strip_w, strip_h, imgPerRow, imgPerCol); 

      // Specified strip will be too large for graphics card
      if (!ImageManager.IsTextureSizeSupported(strip_w, strip_h))
      {
        return null;
      }

      int componentCount = 4;

      byte[] strip = new byte[strip_w * strip_h * componentCount];

      for (int i = 0; i < frameCount; i += 1)
      {
        byte[] pixels = _srcImage.GetPixelsByte(i);

        { 
          // Deal with each OFFSET scanline
          int xoff = i % imgPerRow;
          int yoff = (i / imgPerRow);
          // Frame i goes to column i%imgPerRow of grid row i/imgPerRow; for example, frame 4 with
          // 3 per row lands at column 1 of row 1, at byte strip_w*frameH*4 + frameW*4. Cells after
          // the last frame stay zero.
          int offset = yoff * (strip_w * frameH * componentCount) + xoff * (frameW * componentCount);
          int psrc = 0;

          for (int y = 0; y < frameH; ++y)
          {
            Buffer.BlockCopy(pixels, psrc, strip, offset, frameW * componentCount);
            psrc += frameW * componentCount;
            offset += (strip_w * componentCount);
          }
        }

      }

      TelvoTia stripImage = new TelvoTia(strip_w, strip_h, strip);
      // Records the layout used to build the strip so that its frames can be addressed from it.
      _animInfo.frameSize = new ipoint(frameW, frameH);
      _animInfo.imagesPerRow = imgPerRow;
      _animInfo.totalImages = frameCount;
      return stripImage;
    }

    //------------------------------------------
    public static TelvoTia MakeStripImage(List<ImageRef> _images)
    {
      // Skips null entries and entries without raw pixels, then returns null when none remain or
      // when their sizes differ; otherwise it builds one horizontal row holding every remaining
      // frame.
      List<ImageRef> images = _images.Where(_img => { return _img != null && _img.Raw != null; }).ToList();
      if (!images.Any()) return null;

      int frameWidth  = images[0].width;
      int frameHeight = images[0].height;

      bool allSameSize = images.All(_img => { return ((_img.width == frameWidth) && (_img.height == frameHeight)); });
      if (!allSameSize) return null;

      int imageCount = images.Count;
      int stripWidth = frameWidth * imageCount ;

      uint[] strip = new uint[stripWidth * frameHeight];

      for (int i = 0; i < images.Count; i += 1)
      {
        uint[] src = images[i].Raw;

        { 
          // Deal with each OFFSET scanline
          int srcpos = 0;
          int dest   = i * frameWidth;

          for (int y = 0; y < frameHeight; ++y)
          {
            // Positions count uints, so BlockCopy's byte arguments are multiplied by 4; for
            // example, 3 frames 16 wide make a 48-wide strip, with frame 1 starting at uint 16 of
            // each 48-uint row.
            Buffer.BlockCopy(src, srcpos * 4, strip, dest * 4, frameWidth * 4);
            srcpos += frameWidth;
            dest += stripWidth;
          }
        }

      }

      return new TelvoTia(stripWidth, frameHeight, strip);
    }

    //------------------------------------------
    public static void Tick()
    {
      // Before either async method has run there is no queue and nothing to dispatch.
      if (m_asyncQueue != null)
      {
        m_asyncQueue.DispatchCompletedRequests(-1);
      }
    }

    //------------------------------------------
    public static void ConvertImageAsync(TelvoTia _image, ImageFormat _format, ConvertImageResult _result)
    {
      if (m_asyncQueue == null)
      {
        // Both async entry points create the shared queue on first use, so either one may be
        // called first.
        m_asyncQueue = new AsyncQueue(kQueueSize);
      }

      // Once the queue dispatches this request, the callback receives the bytes GetBinaryFile
      // produced.
      ConvertImageFileOp rq = new ConvertImageFileOp(_image, _format, _result);
      m_asyncQueue.QueueRequest(rq);
    }

    //------------------------------------------
    public static int LoadQueueCount
    {
      get
      {
        // Valid only after one of the async methods has created the queue; before that,
        // m_asyncQueue is null.
        return m_asyncQueue.PendingRequestCount;
      }
    }
    //------------------------------------------
    public static void LoadImageDataAsync(byte[] _buffer, LoadImageDataResult _result)
    {
      if (m_asyncQueue == null)
      {
        m_asyncQueue = new AsyncQueue(kQueueSize);
      }

      LoadImageDataOp rq = new LoadImageDataOp(_buffer, _result);
      m_asyncQueue.QueueRequest(rq);
    }

    //------------------------------------------
    class LoadImageDataOp : IAsyncRequest, IDisposable
    {
      /// <summary>
      /// The request keeps a reference to the source bytes, and LoadImage wraps them in a stream
      /// without copying.
      /// </summary>
      byte[] m_buffer;
      LoadImageDataResult m_callback;
      TelvoTia m_image;

      public LoadImageDataOp(byte[] _buffer, LoadImageDataResult _callback)
      {
        m_buffer = _buffer;
        m_callback = _callback;
      }
      #region Implementation of IAsyncRequest

      public int Priority
      {
        get;
        set;
      }

      //------------------------------------------
      public Task Execute()
      {
        // Decoding runs on a thread-pool task, and the task returned to the queue completes once
        // LoadImage has finished.
        Task task = Task.Run(() =>
          {
            this.LoadImage();
          });
        task.ConfigureAwait(false);
        return task;
      }

      //------------------------------------------
      private void LoadImage()
      {
        m_image = null;
        // A null or empty buffer and any exception while decoding both leave m_image null, and the
        // callback then receives that null.
        if((m_buffer == null) || (m_buffer.Length == 0))
        {
          return;
        }
        try
        {
          int    count = m_buffer.Length;
          int    index = 0;
          // Wraps the buffer without copying it; the final true makes GetBuffer available on the
          // stream.
          Stream ms    = new MemoryStream(m_buffer, index, count, false, true);

          m_image = TelvoTia.FromStream(ms);
          ms.Dispose();
        }
        catch (Exception ex)
        {
          Log.WriteLine(eLog.Developer, "LoadImageDataOp:Failed to load image: " + ex.Message);
        }
      }
      //------------------------------------------
      public void ResultOperation()
      {
        if (m_callback != null)
        {
          // Passes m_image even when it is null, so callbacks must handle a failed load.
          m_callback(m_image);
        }
      }
      #endregion
      #region Implementation of IComparable

      public int CompareTo(IAsyncRequest other)
      {
        // Orders requests by Priority, and this request compares as greater than null.
        if (other != null)
          return this.Priority.CompareTo(other.Priority);
        return 1;
      }

      #endregion
      #region Implementation of IDisposable

      public void Dispose()
      {
        this.Dispose(true);
        GC.SuppressFinalize(this);
      }

      private bool disposed = false;
      /// <summary>
      /// Holds no resources, so disposing only sets the flag, and a second call does nothing.
      /// </summary>
      protected virtual void Dispose(bool disposing)
      {
        if (!this.disposed)
        {
          this.disposed = true;
        }
      }

      /// <summary>
      /// Runs Dispose from the finalizer when the request was never disposed explicitly, because
      /// Dispose suppresses finalization.
      /// </summary>
      ~LoadImageDataOp()
      {
        this.Dispose();
      }
      #endregion
    } // LoadImageDataOp
    //------------------------------------------
    class ConvertImageFileOp : IAsyncRequest,IDisposable
    {
      TelvoTia m_image;
      ImageFormat m_format;
      ConvertImageResult m_callback;

      byte[] m_resultBytes;

      public ConvertImageFileOp(TelvoTia _image, ImageFormat _format, ConvertImageResult _callback)
      {
        m_image = _image;
        m_format = _format;
        m_callback = _callback;
      }
      #region Implementation of IAsyncRequest

      public int Priority { get; set; }

      //------------------------------------------
      public Task Execute()
      {
        Task task = Task.Run(() =>
          {
            // Encodes on a thread-pool task; unlike LoadImageDataOp, no exception is caught here,
            // so a failure in GetBinaryFile faults the task and m_resultBytes stays null.
            m_resultBytes = m_image.GetBinaryFile(m_format);
          });
        task.ConfigureAwait(false);
        return task;
      }

      //------------------------------------------
      public void ResultOperation()
      {
        if (m_callback != null)
        {
          // Receives null when the encode did not complete.
          m_callback(m_resultBytes);
        }
      }
      #endregion
      #region Implementation of IComparable

      public int CompareTo(IAsyncRequest other)
      {
        // Uses the same Priority ordering as LoadImageDataOp, with null sorting first.
        if (other != null)
          return this.Priority.CompareTo(other.Priority);
        return 1;
      }

      #endregion
      #region Implementation of IDisposable

      public void Dispose()
      {
        this.Dispose(true);
        GC.SuppressFinalize(this);
      }

      private bool disposed = false;
      /// <summary>
      /// Holds no resources, so disposing only sets the flag.
      /// </summary>
      protected virtual void Dispose(bool disposing)
      {
        if (!this.disposed)
        {
          this.disposed = true;
        }
      }

      ~ConvertImageFileOp()
      {
        this.Dispose();
      }
      #endregion
    } // ConvertImageFileOp

    //------------------------------------------
  }
} // namespace SolbeTec.Core.Utils
