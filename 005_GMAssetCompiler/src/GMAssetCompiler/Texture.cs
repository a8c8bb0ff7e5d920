using System.Collections.Generic;
using System.IO;

namespace GMAssetCompiler
{
    /// <summary>One texture page image of a texture group: the PNG, its scale and mip count.</summary>
    public sealed class Texture
    {
        public string Name { get; set; }
        public int Scale { get; private set; }
        public int MipsToGenerate { get; private set; }
        public TelvoTia Bitmap { get; private set; }

        public Texture(byte[] pngData, int scale, int mipsToGenerate)
        {
            Scale = scale;
            MipsToGenerate = mipsToGenerate;
            Bitmap = TelvoTia.FromStream(new MemoryStream(pngData));
        }
    }

    /// <summary>Where one image sits on a texture page.</summary>
    public sealed class TexturePageEntry
    {
        public Texture TP { get; set; }
        public int X { get; set; }
        public int Y { get; set; }
        public int Entry { get; set; }
        public string CacheFileName { get; set; }
    }

    /// <summary>
    /// A page being filled: its border and gap around each image and its size. Entries are the
    /// images placed on it so far.
    /// </summary>
    public sealed class TexturePage
    {
        public int BorderX { get; private set; }
        public int BorderY { get; private set; }
        public int GapX { get; private set; }
        public int GapY { get; private set; }
        public int Width { get; private set; }
        public int Height { get; private set; }
        public List<TexturePageEntry> Entries { get; private set; }

        public TexturePage(int borderX, int borderY, int gapX, int gapY, int width, int height)
        {
            BorderX = borderX;
            BorderY = borderY;
            GapX = gapX;
            GapY = gapY;
            Width = width;
            Height = height;
            Entries = new List<TexturePageEntry>();
        }
    }
}
