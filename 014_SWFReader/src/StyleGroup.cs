/*
 * Bundles a list of sub-shapes with lists of fill and line styles, and deep-copies, compares and
 * serialises the whole set. The copy constructor rebuilds each element, and Matches compares the
 * three lists pairwise in order. Write emits the three counts and then each list through the
 * elements' own Write methods.
 */
using System.Collections.Generic;
using System.IO;

namespace SWFReader
{
    public class StyleGroup
    {
        public List<SubShape> SubShapes { get; set; }
        public List<FillStyleData> FillStyles { get; set; }
        public List<LineStyleData> LineStyles { get; set; }

        #region Constructor
        public StyleGroup()
        {
            SubShapes = new List<SubShape>();
            FillStyles = new List<FillStyleData>();
            LineStyles = new List<LineStyleData>();
        }

        /// <summary>
        /// Each list is rebuilt element by element, so the copy shares no element objects with the
        /// source. A null source list is left null in the copy, not made empty.
        /// </summary>
        public StyleGroup(StyleGroup _src)
        {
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
                for (int i = 0; i < _src.FillStyles.Count; i++)
                {
                    // Fill styles sit in a base-typed list, so the type tag chooses which subclass
                    // copy constructor rebuilds each entry; only the solid, gradient and bitmap
                    // tags are handled here.
                    switch (_src.FillStyles[i].type)
                    {
                        case eFillStyleType.eSolid:
                            {
                                FillStyles.Add(new SolidFillStyleData(_src.FillStyles[i] as SolidFillStyleData));
                                break;
                            }
                        case eFillStyleType.eGradient:
                            {
                                FillStyles.Add(new GradientFillStyleData(_src.FillStyles[i] as GradientFillStyleData));
                                break;
                            }
                        case eFillStyleType.eBitmap:
                            {
                                FillStyles.Add(new BitmapFillStyleData(_src.FillStyles[i] as BitmapFillStyleData));
                                break;
                            }
                    }
                }
            }
            if (_src.LineStyles != null)
            {
                LineStyles = new List<LineStyleData>();
                for (int i = 0; i < _src.LineStyles.Count; i++)
                {
                    LineStyles.Add(new LineStyleData(_src.LineStyles[i]));
                }
            }
        }
        #endregion Constructor

        #region Methods
        /// <summary>
        /// The null-ness of each list must agree first. Then counts and elements are compared in
        /// order, each element through its own Matches, so the same styles in a different order do
        /// not match.
        /// </summary>
        public bool Matches(StyleGroup _src)
        {
            if (_src == null)
            {
                return false;
            }
            if (SubShapes == null && _src.SubShapes != null || SubShapes != null && _src.SubShapes == null)
            {
                return false;
            }
            if (FillStyles == null && _src.FillStyles != null || FillStyles != null && _src.FillStyles == null)
            {
                return false;
            }
            if (LineStyles == null && _src.LineStyles != null || LineStyles != null && _src.LineStyles == null)
            {
                return false;
            }
            if (SubShapes != null)
            {
                if (SubShapes.Count != _src.SubShapes.Count)
                {
                    return false;
                }
                for (int idx = 0; idx < SubShapes.Count; idx++)
                {
                    if (!SubShapes[idx].Matches(_src.SubShapes[idx]))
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
                for (int i = 0; i < FillStyles.Count; i++)
                {
                    if (!FillStyles[i].Matches(_src.FillStyles[i]))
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
                for (int i = 0; i < LineStyles.Count; i++)
                {
                    if (!LineStyles[i].Matches(_src.LineStyles[i]))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Layout: fill-style count, line-style count and sub-shape count as integers, then every
        /// fill style, every line style and every sub-shape, in that order. All three lists must be
        /// non-null here, while the copy constructor can leave one null when the source's was.
        /// </summary>
        public void Write(Stream _s)
        {
            // The counts come first so a reader knows how many of each record follow, and their
            // order matches the section order below.
            StreamHelper.WriteInteger(_s, (int)FillStyles.Count);
            StreamHelper.WriteInteger(_s, (int)LineStyles.Count);
            StreamHelper.WriteInteger(_s, (int)SubShapes.Count);
            for (int i = 0; i < FillStyles.Count; i++)
            {
                FillStyles[i].Write(_s);
            }
            for (int i = 0; i < LineStyles.Count; i++)
            {
                // Each line style adds four colour bytes, because LineStyleData.Write writes only
                // the colour.
                LineStyles[i].Write(_s);
            }
            for (int i = 0; i < SubShapes.Count; i++)
            {
                SubShapes[i].Write(_s);
            }
        }
        #endregion Methods
    }
}
