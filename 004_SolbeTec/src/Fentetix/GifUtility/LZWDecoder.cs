/*
 * Decodes GIF-style LZW compressed image data from a stream into one byte per pixel. The stream
 * holds sub-blocks, each a length byte followed by that many bytes. DecodeImageData reads them
 * through ReadData and buffers their bits least-significant-first, then pulls out codes whose
 * width grows as the table fills. Each code is expanded through the prefix/suffix tables onto a
 * stack, which is popped one pixel at a time. The stream must already be positioned at the first
 * sub-block, and decoding moves it past every block it consumes.
 */
using System;
using System.IO;

namespace Fentetix.GifUtility
{
    internal class LZWDecoder
    {
        /// <summary>
        /// 4096 is 2^12, the number of distinct 12-bit codes, so the prefix and suffix tables hold
        /// one entry for every possible code.
        /// </summary>
        protected static readonly int MaxStackSize = 4096;

        protected Stream stream;

        internal LZWDecoder(Stream stream)
        {
            this.stream = stream;
        }

        /// <summary>
        /// Returns exactly width*height bytes. If the data ends early, or an end code arrives, the
        /// remaining pixels stay 0. dataSize is the minimum code size, for example 8 for a
        /// 256-colour image.
        /// </summary>
        internal byte[] DecodeImageData(int width, int height, int dataSize)
        {
            // The product is computed in long so that oversized dimensions are rejected before the
            // int multiplication below can overflow.
            if (width < 0 || height < 0 || (long)width * height > int.MaxValue)
            {
                throw new ArgumentOutOfRangeException("width", "Image dimensions are out of range.");
            }
            // LZW codes in a GIF are at most 12 bits wide, so the initial code size must fit the code tables.
            if (dataSize < 0 || dataSize >= 12)
            {
                throw new ArgumentOutOfRangeException("dataSize", "LZW minimum code size is out of range.");
            }
            // -1 marks that no previous code exists, which is the case at the start and after each
            // clear code.
            int nullCode = -1;
            int pixelCount = width * height;
            byte[] pixels = new byte[pixelCount];
            int codeSize = dataSize + 1;
            // Worked example with dataSize 8: clearFlag is 256, endFlag is 257, the first free
            // table slot is 258, and codes start 9 bits wide with mask 511.
            int clearFlag = 1 << dataSize;
            int endFlag = clearFlag + 1;
            int available = endFlag + 1;
            int code;
            int oldCode = nullCode;
            int codeMask = (1 << codeSize) - 1;
            int bits = 0;
            int[] prefix = new int[MaxStackSize];
            int[] suffix = new int[MaxStackSize];
            int[] pixelStack = new int[MaxStackSize + 1];
            int top = 0;
            int count = 0;
            int blockIndex = 0;
            int pixelIndex = 0;
            int data = 0;
            int first = 0;
            int inCode;

            // Root codes map to themselves as one-pixel strings; an entry is a root when its code
            // is at most clearFlag.
            for (code = 0; code < clearFlag; code++)
            {
                prefix[code] = 0;
                suffix[code] = (byte)code;
            }

            byte[] block = null;
            while (pixelIndex < pixelCount)
            {
                // A new code is decoded only once the stack is empty; otherwise the loop just pops
                // the next pending pixel.
                if (top == 0)
                {
                    if (bits < codeSize)
                    {
                        if (count == 0)
                        {
                            block = ReadData();
                            count = block.Length;
                            if (count == 0)
                            {
                                break;
                            }
                            blockIndex = 0;
                        }
                        // Each new byte is placed above the bits already held, because codes are
                        // packed least-significant-bit first.
                        data += block[blockIndex] << bits;
                        bits += 8;
                        blockIndex++;
                        count--;
                        continue;
                    }

                    code = data & codeMask;
                    data >>= codeSize;
                    bits -= codeSize;

                    // A code beyond the next free slot cannot be expanded, so decoding stops, the
                    // same as on the end code.
                    if (code > available || code == endFlag)
                    {
                        break;
                    }
                    if (code == clearFlag)
                    {
                        codeSize = dataSize + 1;
                        codeMask = (1 << codeSize) - 1;
                        available = clearFlag + 2;
                        oldCode = nullCode;
                        continue;
                    }
                    if (oldCode == nullCode)
                    {
                        pixelStack[top++] = suffix[code];
                        oldCode = code;
                        first = code;
                        continue;
                    }

                    inCode = code;
                    // The code is the slot about to be filled. Its string is the previous string
                    // plus that string's own first pixel, so first is pushed and oldCode is
                    // expanded instead.
                    if (code == available)
                    {
                        pixelStack[top++] = (byte)first;
                        code = oldCode;
                    }
                    // Walks the prefix chain down to a root, pushing suffixes so that the string
                    // pops out in forward order.
                    while (code > clearFlag)
                    {
                        pixelStack[top++] = suffix[code];
                        code = prefix[code];
                    }
                    first = suffix[code];

                    if (available >= MaxStackSize)
                    {
                        break;
                    }
                    pixelStack[top++] = suffix[code];
                    prefix[available] = oldCode;
                    suffix[available] = first;
                    available++;
                    // When the next free slot passes the current width, for example 512 with 9-bit
                    // codes, codes widen to 10 bits; width is capped at 12.
                    if (available == codeMask + 1 && available < MaxStackSize)
                    {
                        codeSize++;
                        codeMask = (1 << codeSize) - 1;
                    }
                    // The received code is stored, not the substituted oldCode, because it is the
                    // next entry's prefix.
                    oldCode = inCode;
                }

                top--;
                pixels[pixelIndex++] = (byte)pixelStack[top];
            }
            return pixels;
        }

        private byte[] ReadData()
        {
            int blockSize = Read();
            return ReadByte(blockSize);
        }

        private byte[] ReadByte(int len)
        {
            byte[] buffer = new byte[len];
            stream.Read(buffer, 0, len);
            return buffer;
        }

        private int Read()
        {
            return stream.ReadByte();
        }
    }
}
