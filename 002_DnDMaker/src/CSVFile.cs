/*
 * Reads a CSV file into CSVEntry rows, can reorder them to follow a library's actions, and writes
 * them back one per line. Load appends to Entries, so loading twice keeps the rows of both files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using SolbeTec.Core.Utils;


namespace DnDMaker
{
    class CSVFile
    {
        /// <summary>
        /// In file order after Load; SortLikeLibrary reorders this list in place.
        /// </summary>
        public List<CSVEntry> Entries = new List<CSVEntry>();

        public string Filename;

        public void Load(string filename)
        {
            Filename = filename;
            using (var streamReader = new StreamReader(filename))
            {
                while (true)
                {
                    string line = streamReader.ReadLine();
                    if (line != null)
                    {
                        var entry = new CSVEntry();
                        // Blank lines are skipped, and lines that fail to parse are dropped
                        // without notice.
                        if (string.IsNullOrEmpty(line))
                        {
                            continue;
                        }
                        try
                        {
                            if (entry.ParseFromString(line))
                            {
                                Entries.Add(entry);
                            }
                        }
                        catch
                        {
							// A parse that throws breaks into the debugger, the line is dropped,
							// and loading continues.
							YYDebug.BreakDebugger();
                        }
                        continue;
                    }
                    break;
                }
            }
        }

        public void SortLikeLibrary(DnD.DnDLibrary _lib)
        {
            // Each action's Story, taken section by section and then action by action, gives the
            // target position of the entry whose Name matches it.
            IList<string> order = new List<string>(256);
            foreach (var section in _lib.GetSections())
            {
                foreach (var action in section.GetActions())
                {
                    order.Add(action.Story);
                }
            }
            Entries.Sort((x, y) => Compare(x, y, order));
        }

        private int Compare(CSVEntry _x, CSVEntry _y, IList<string> order)
        {
            // A name that is not found gets -1 and sorts before every listed one; for a repeated
            // story the first position counts. List.Sort is not stable, so entries with equal
            // indices may swap.
            var xIndex = order.IndexOf(_x.Name);
            var yIndex = order.IndexOf(_y.Name);
            if (xIndex < yIndex)
            {
                return -1;
            }
            if (xIndex > yIndex)
            {
                return 1;
            }
            return 0;
        }

        public override string ToString()
        {
            // The capacity assumes about 256 characters per row; AppendLine ends every row, the
            // last included, with a newline.
            StringBuilder builder = new StringBuilder(Entries.Count * 256);
            foreach (var csvEntry in Entries)
            {
                builder.AppendLine(csvEntry.ToString());
            }
            return builder.ToString();
        }

    }
}
