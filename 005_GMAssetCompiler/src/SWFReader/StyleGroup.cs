/*
 * Holds one group of shape styles: a list of fill styles, a list of line styles, and the
 * sub-shapes drawn with them. The copy constructor deep-copies a group, Matches compares two
 * groups element by element, and Write serializes one. Each of these hands every element to that
 * element's own copy constructor, Matches or Write method, so the group only fixes the list order
 * and the stream layout. Write emits the three counts first and then the items of each list, so a
 * reader must take the counts before any item.
 */
using System.Collections.Generic;
using System.IO;

namespace SWFReader
{
    /// <summary>
    /// The three lists are positional: both Matches and Write walk them by index, so the order of
    /// entries is part of a group's identity and of its stream form.
    /// </summary>
    public sealed class StyleGroup
    {
        private List<SubShape> subShapes;
        private List<FillStyleData> fillStyles;
        private List<LineStyleData> lineStyles;

        public List<SubShape> SubShapes
        {
            get
            {
                return subShapes;
            }
            set
            {
                subShapes = value;
                return;
            }
        }

        public List<FillStyleData> FillStyles
        {
            get
            {
                return fillStyles;
            }
            set
            {
                fillStyles = value;
                return;
            }
        }

        public List<LineStyleData> LineStyles
        {
            get
            {
                return lineStyles;
            }
            set
            {
                lineStyles = value;
                return;
            }
        }

        /// <summary>
        /// Starts with three empty, non-null lists, so Write and Matches can run on a fresh group
        /// without null checks.
        /// </summary>
        public StyleGroup()
        {
            SubShapes = new List<SubShape>();
            FillStyles = new List<FillStyleData>();
            LineStyles = new List<LineStyleData>();
            return;
        }

        /// <summary>
        /// Rebuilds each list from _src item by item through the item's own copy constructor, so
        /// the new group shares no list with _src. A list that is null in _src is skipped and stays
        /// null here, because the backing field starts as null.
        /// </summary>
        public StyleGroup(StyleGroup _src)
        {
            int a;
            if (_src.SubShapes != null)
            {
                SubShapes = new List<SubShape>();
                for (int i = 0; i < _src.SubShapes.Count; i++)
                {
                    SubShapes.Add(new SubShape(_src.SubShapes[i]));
                }
            }
            if (_src.FillStyles != null)
            {
                FillStyles = new List<FillStyleData>();
                for (a = 0; a < _src.FillStyles.Count; a++)
                {
                    // Fill styles are cloned by their type tag so each entry keeps its derived
                    // class; for example an eGradient entry is cast to GradientFillStyleData and
                    // copied through that class's constructor. A tag outside these three cases
                    // adds no entry.
                    switch (_src.FillStyles[a].type)
                    {
                        case eFillStyleType.eSolid:
                            {
                                FillStyles.Add(new SolidFillStyleData(_src.FillStyles[a] as SolidFillStyleData));
                                continue;
                            }
                        case eFillStyleType.eGradient:
                            {
                                FillStyles.Add(new GradientFillStyleData(_src.FillStyles[a] as GradientFillStyleData));
                                break;
                            }
                        case eFillStyleType.eBitmap:
                            {
                                FillStyles.Add(new BitmapFillStyleData(_src.FillStyles[a] as BitmapFillStyleData));
                                break;
                            }
                    }
                }
            }
            if (_src.LineStyles != null)
            {
                LineStyles = new List<LineStyleData>();
                for (int b = 0; b < _src.LineStyles.Count; b++)
                {
                    LineStyles.Add(new LineStyleData(_src.LineStyles[b]));
                }
            }
            return;
        }

        /// <summary>
        /// Two groups match only when each list is null in both or non-null in both, has the same
        /// count, and every pair at the same index matches by the item's own Matches. Order counts,
        /// so the same styles in a different order do not match. It returns false at the first
        /// difference and true when every check passes.
        /// </summary>
        public bool Matches(StyleGroup _src)
        {
            if (_src == null)
            {
                return false;
            }
            // The null-state checks come before any Count read, so the later comparisons never
            // read Count on a null list of _src.
            if (SubShapes != null != (_src.SubShapes != null) || FillStyles != null != (_src.FillStyles != null))
            {
                return false;
            }
            if (LineStyles == null != (_src.LineStyles == null))
            {
                return false;
            }
            if (SubShapes != null)
            {
                if (SubShapes.Count != _src.SubShapes.Count)
                {
                    return false;
                }
                int i = 0;
                while (i < SubShapes.Count)
                {
                    if (SubShapes[i].Matches(_src.SubShapes[i]))
                    {
                        i++;
                    }
                    else
                    {
                        return false;
                    }
                }
            }
            if (FillStyles != null)
            {
                if (FillStyles.Count != _src.FillStyles.Count)
                {
                    return false;
                }
                int j = 0;
                while (j < FillStyles.Count)
                {
                    if (FillStyles[j].Matches(_src.FillStyles[j]))
                    {
                        j++;
                    }
                    else
                    {
                        return false;
                    }
                }
            }
            if (LineStyles != null)
            {
                if (LineStyles.Count != _src.LineStyles.Count)
                {
                    return false;
                }
                int k = 0;
                while (k < LineStyles.Count)
                {
                    if (LineStyles[k].Matches(_src.LineStyles[k]))
                    {
                        k++;
                    }
                    else
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Layout is fill count, line count and sub-shape count, then every fill style, every line
        /// style and every sub-shape, each written by its own Write. Count is read on all three
        /// lists first, so none may be null.
        /// </summary>
        public void Write(Stream _s)
        {
            StreamHelper.WriteInteger(_s, FillStyles.Count);
            StreamHelper.WriteInteger(_s, LineStyles.Count);
            StreamHelper.WriteInteger(_s, SubShapes.Count);
            for (int i = 0; i < FillStyles.Count; i++)
            {
                FillStyles[i].Write(_s);
            }
            for (int j = 0; j < LineStyles.Count; j++)
            {
                LineStyles[j].Write(_s);
            }
            for (int k = 0; k < SubShapes.Count; k++)
            {
                SubShapes[k].Write(_s);
            }
            return;
        }
    }
}
