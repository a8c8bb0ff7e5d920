using SolbeTec.Core.Utils;

namespace DnDMaker
{
    /// <summary>
    /// The edit area's default gizmo sizes, colours and resize cursors: anchors 4 pixels from the
    /// corner, gadgets never resized below 8 by 8 pixels.
    /// </summary>
    internal class EditDisplaySettings : IEditDisplaySettings
    {
        public int AnchorRadius { get; set; } = 4;
        public Colour HighlightColor { get; set; } = Colour.Yellow;
        public Colour AnchorColor { get; set; } = Colour.Red;
        public int MinResizeX { get; set; } = 8;
        public int MinResizeY { get; set; } = 8;
        public string DiagonalTopLeftCursor { get; set; } = "cursor_size_nwse";
        public string DiagonalBottomLeftCursor { get; set; } = "cursor_size_nesw";
        public string VerticalCursor { get; set; } = "cursor_size_ns";
        public string HorizontalCursor { get; set; } = "cursor_size_we";
    }
}
