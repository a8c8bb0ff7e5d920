/*
 * Decodes an int array in which each header word is either negative, giving a repeat count
 * followed by one value word, or positive, giving how many literal value words follow, into flat
 * or 2D uint arrays. Each decode makes two passes through ParseEncodingAndDo. The first pass, in
 * GetDecodedLength, totals the output length and throws on malformed data. The second pass,
 * through ParseEncodingAndAppend, fills an array of exactly that size.
 */
using System;
using SolbeTec.Resources.Compression.RLE;

namespace SolbeTec.Resources.Compression.RLE
{
    // Decode using nested run-length technique.
    public static class UintArrayRunLengthDecoder
    {
        #region Decoding

        public static uint[] DecodeToUintArray(int[] source)
        {
            // This length pass also validates the data, so truncated input or a zero header throws
            // before any array is allocated.
            int outputLength = GetDecodedLength(source);
            var output = new uint[outputLength];
            int destIndex = 0;
            // The result is not checked because the length pass has already proven the same data
            // parses, so exactly outputLength values arrive.
            ParseEncodingAndAppend(source, (uint v) => output[destIndex++] = v);

            return output;
        }


        public static uint[,] DecodeToUintArray2D(string contextForErrorMessages, int[] source, int width, int height, int maxWidth, int maxHeight)
        {
            if (width < 0 || height < 0 || width > maxWidth || height > maxHeight)
            {
                throw new Exception($"Failed to parse run-length encoded data to 2D array because dimensions are out of range. See: {contextForErrorMessages}");
            }

            int decodedLength = GetDecodedLength(source);
            int TWLength2d = width * height;

            // For example, a 3 x 2 target needs exactly 6 decoded values; a mismatch throws here
            // instead of leaving cells unset or writing past the array.
            if (TWLength2d != decodedLength)
            {
                throw new Exception($"Failed to parse run-length encoded data to 2D array because dimensions ({width} x {height}) = {TWLength2d} mismatched the data length {decodedLength}. See: {contextForErrorMessages}");
            }

            uint[,] output = new uint[width, height];
            int y = 0;
            int x = 0;

            ParseEncodingAndAppend(source, (uint v) =>
            {
                // x varies fastest, so with width 3 the fourth value lands at [0,1].
                output[x++, y] = v;
                if (x == width)
                {
                    ++y;
                    x = 0;
                }
            });

            return output;
        }


        public static int GetDecodedLength(int[] source)
        {
            int count = 0;
            if (!ParseEncodingAndDo(source,
                (int repeatedValue, int repeatCount) => { count += repeatCount; },
                (ReadOnlySpan<int> span) => { count += span.Length; }))
            {
                throw new Exception($"Failed to parse run-length encoded data.");
            }

            return count;
        }

        #endregion


        #region Parsing

        public delegate void OnAppend(uint value);

        public static bool ParseEncodingAndAppend(int[] source, OnAppend append)
        {
            // Values are cast unchecked from int to uint and keep the same bits, so -1 decodes to
            // uint.MaxValue.
            return ParseEncodingAndDo(source,
                (int value, int count) =>
                {
                    // Repeated items
                    uint uvalue = (uint)value;
                    while (count > 0)
                    {
                        append(uvalue);
                        --count;
                    }
                },
                (ReadOnlySpan<int> span) =>
                {
                    // Jumble
                    for (int i = 0; i < span.Length; i++)
                    {
                        append((uint)span[i]);
                    }
                });
        }


        public delegate void OnRepeatsHandler(int repeatedValue, int repeatCount);
        public delegate void OnJumbleHandler(ReadOnlySpan<int> data);

        public static bool ParseEncodingAndDo(int[] source, OnRepeatsHandler onRepeats, OnJumbleHandler onJumbled)
        {
            int index = 0;

            bool canRead(int n)
            {
                // True when at least n words remain at the current read position.
                return index + n <= source.Length;
            }


            while (canRead(1))
            {
                // Example: {-3, 7, 2, 5, 9} gives onRepeats(7, 3) and then onJumbled([5, 9]),
                // which decodes to 7, 7, 7, 5, 9 with length 5.
                int p = source[index++];

                if (p < 0)
                {
                    // If we have repeats
                    int count = -p;
                    // A repeat header with no value word after it means the data was cut short.
                    if (!canRead(1))
                    {
                        return false;
                    }

                    int value = source[index++];

                    onRepeats(value, count);
                }
                else if (p > 0)
                {
                    // If it's a jumble, deliver the run of items
                    int jumbleLength = p;
                    if (!canRead(jumbleLength))
                    {
                        return false;
                    }

                    // The span is a view into source, not a copy, and it covers exactly the
                    // jumbleLength words after the header.
                    onJumbled(source.AsSpan(index, jumbleLength));
                    index += jumbleLength;
                }
                else if (p == 0)
                {
                    // invalid packed data.
                    return false;
                }
            }

            // Success requires the data to end exactly on a run boundary; an empty source returns
            // true with no callbacks and decodes to length 0.
            return true;
        }


        #endregion

    } // end of class UintArrayRunLengthDecoder
} // end of namespace SolbeTec.Resources.Compression.RLE
