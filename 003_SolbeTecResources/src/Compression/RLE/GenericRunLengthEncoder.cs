using System;

namespace SolbeTec.Resources.Compression.RLE
{
    // Simple run-length encoder for generic data.  Does not have any opinions about the structure of the output.
    // Intended to be called internally by more specific encoders.
    public static class GenericRunLengthEncoder
    {
        // The caller is responsible for getting the lengths of the arrays right!
        //
        public delegate bool ItemComparer(int index1, int index2);    // Two independent conceptual arrays, lookup item's value by index.

        // NOTE: caller decides what meaning the integers parameters have e.g. items or bytes.
        public delegate void OnRunFoundHandler(int startIndex, int count);


        // OnRepeats and OnJumbled are called once for every repetition-run or jumbled-run.
        // So the total number of calls made will be equal to the count returned from CountRunLengthParts().
        public static void ForEachRunLengthPart(int length, ItemComparer itemsAreSame, OnRunFoundHandler onRepeats, OnRunFoundHandler onJumbled)
        {
            // Splits 0..length-1 into consecutive runs that cover every index exactly once.
            int index = 0;

            while (index < length)
            {
                var run = ParseNextRunItem(index, length, itemsAreSame);
                if (run.Type == RunItemType.JumbleOfItems)
                {
                    onJumbled(index, run.RunLength);
                }
                else if (run.Type == RunItemType.RepeatedItems)
                {
                    onRepeats(index, run.RunLength);
                }
                else
                {
                    // Reached only when no progress is possible, which keeps the loop from
                    // spinning on a zero-length run.
                    break;
                }
                index += run.RunLength;
            }
        }


        public static int CountRunLengthParts(int length, ItemComparer itemsAreSame)
        {
            int partCount = 0;
            ForEachRunLengthPart(length, itemsAreSame, 
                (_, _) => partCount++,
                (_, _) => partCount++);
            return partCount;
        }


        #region Internal - Details of RLE implementation

        // Return value is source index of the first item not equal to the start item, or startIndex if startIndex is past the end.
        private static int ParseRun(int startIndex, int length, ItemComparer itemsAreSame)
        {
            // Returns startIndex + 1 for a single item, so a run of length one comes back as index
            // == startIndex + 1.
            if (startIndex < length)
            {
                int index = startIndex + 1;

                while (index < length && itemsAreSame(startIndex, index))
                {
                    index++;
                }

                return index;
            }

            return startIndex;
        }


        private enum RunItemType
        {
            RepeatedItems,
            JumbleOfItems,
            AllDone
        }

        private struct RunItem
        {
            public RunItemType Type;
            public int RunLength;
        }

        private static RunItem Repeats(int runLength) { return new RunItem() { Type = RunItemType.RepeatedItems, RunLength = runLength }; }
        private static RunItem Jumble(int runLength) { return new RunItem() { Type = RunItemType.JumbleOfItems, RunLength = runLength }; }
        private static RunItem Finished() { return new RunItem() { Type = RunItemType.AllDone, RunLength = 0 }; }


        private static RunItem ParseNextRunItem(int startIndex, int length, ItemComparer itemsAreSame)
        {
            // Start by checking at least once
            int index = ParseRun(startIndex, length, itemsAreSame);

            if (index == startIndex)
            {
                // No run existed, or the range checks failed.
                return Finished();
            }

            // A single item starts a jumble; it grows while the next run is one or two items long,
            // so a pair of equal items stays inside it. For example [1,2,2,3,4,4,4] gives a jumble
            // of 4, then repeats of 3.
            if (index == startIndex + 1)
            {
                while (true)
                {
                    int i = ParseRun(index, length, itemsAreSame);

                    // beware of a (modest) risk of Int32.MaxValue overflow.
                    if (i > index && i <= index + 2)
                    {
                        index = i;
                    }
                    else
                    {
                        break;
                    }
                }

                return Jumble(index - startIndex);
            }
            else
            {
                return Repeats(index - startIndex);
            }
        }

        #endregion

    } // end of class GenericRunLengthEncoder
}
