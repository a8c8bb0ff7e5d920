/*
 * Values an editor view reads when drawing and resizing a selection: anchor size and colour,
 * highlight colour, minimum resize extents, and a cursor name for each resize direction.
 */
using SolbeTec.Core.Utils;

namespace DnDMaker
{
    internal interface IEditDisplaySettings
    {
        int AnchorRadius { get; set; }
        Colour HighlightColor { get; set; }
        Colour AnchorColor { get; set; }
        int MinResizeX { get; set; }
        int MinResizeY { get; set; }
        string DiagonalTopLeftCursor { get; set; }
        string DiagonalBottomLeftCursor { get; set; }
        string VerticalCursor { get; set; }
        string HorizontalCursor { get; set; }
    }
}
