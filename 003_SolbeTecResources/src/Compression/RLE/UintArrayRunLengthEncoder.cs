using SolbeTec.Resources.Compression.RLE;

namespace SolbeTec.Resources.Compression.RLE
{
    // Encode using simple nested run-length technique.
    public static class UintArrayRunLengthEncoder
    {
        public static int[] Encode(uint[] source)
        {
            // Wraps the array as a function of index, so 1D and 2D sources share one encoding
            // path.
            var indexer = new Indexer((int sourceIndex) => source[sourceIndex]);
            return EncodeAbstractSource(indexer, source.Length);
        }


        public static int GetEncodedLength(uint[] source)
        {
            var indexer = new Indexer((int sourceIndex) => source[sourceIndex]);
            return GetEncodedLengthOfAbstractSource(indexer, source.Length);
        }


        public static int[] Encode(uint[,] source2d)
        {
            var indexer = OneDimensionalViewOf(source2d);
            return EncodeAbstractSource(indexer, source2d.Length);
        }


        public static int GetEncodedLength(uint[,] source2d)
        {
            var indexer = OneDimensionalViewOf(source2d);
            return GetEncodedLengthOfAbstractSource(indexer, source2d.Length);
        }

        #region Internal - Details

        private delegate uint Indexer(int index);

        // Work from a 1d view of the data independent of the data structure/backing storage data structure.
        private static int[] EncodeAbstractSource(Indexer getAt, int sourceLength)
        {
            // Sizing with a first pass lets the second pass fill a fixed array with no resizing;
            // both passes have to split the data into the same runs.
            int requiredSize = GetEncodedLengthOfAbstractSource(getAt, sourceLength);
            int[] resultArray = new int[requiredSize];
            int destIndex = 0;

            GenericRunLengthEncoder.ForEachRunLengthPart(sourceLength,
                (index1, index2) => getAt(index1) == getAt(index2),      // index-comparer for abstract sources (getter takes a 1d index)
                (sourceIndex, count) =>                                  // OnRunFound for repeated items
                {
                    // Repeats take two slots, a negative count and then the value; a single item
                    // never ends up here because it always falls into a jumble.
                    resultArray[destIndex++] = -count;
                    // uint values above int.MaxValue are stored as negative ints and restored by
                    // the decoder's cast.
                    resultArray[destIndex++] = (int)getAt(sourceIndex);
                },
                (sourceIndex, count) =>                                  // OnRunFound for jumbles
                {
                    // A jumble takes 1 + count slots: a positive count followed by the items as
                    // they are.
                    resultArray[destIndex++] = count;
                    while (count > 0)
                    {
                        resultArray[destIndex++] = (int)getAt(sourceIndex++);
                        --count;
                    }
                });

            return resultArray;
        }


        private static int GetEncodedLengthOfAbstractSource(Indexer getAt, int sourceLength)
        {
            int slotsNeeded = 0;
            GenericRunLengthEncoder.ForEachRunLengthPart(sourceLength,
                (index1, index2) => getAt(index1) == getAt(index2),      // index-comparer for abstract sources (getter takes a 1d index)
                (index, count) => slotsNeeded += 2,                      // OnRunFound for repeated items
                (index, count) => slotsNeeded += 1 + count);             // OnRunFound for jumbles
            return slotsNeeded;
        }


        private static Indexer OneDimensionalViewOf(uint[,] source2d)
        {
            int sourceWidth = source2d.GetLength(0);
            int sourceHeight = source2d.GetLength(1); // Items are iterated in this order: [0,0] [1,0] [2,0] [3,0] .. [w-1,h-1]

            // Index i maps to [i % width, i / width]; for width 4, index 5 is [1, 1]. A width of 0
            // gives a zero-length array, so the lambda is never called.
            return (int logicalIndex) =>             // first index varies fastest; ends at [w-1,h-1]
            {
                int sourceX = logicalIndex % sourceWidth;
                int sourceY = logicalIndex / sourceWidth;
                return source2d[sourceX, sourceY];
            };
        }

        #endregion

    } // end of class UintArrayRunLengthEncoder
}
