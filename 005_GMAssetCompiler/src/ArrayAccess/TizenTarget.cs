/*
 * Describes a Json output target with the .js extension as constants: 2048 by 2048 pages without
 * borders, ARGB_8888 textures and the PVR shader type. File names are lowercased, and spaces are
 * removed from external file names.
 */
using App.Ini.Model;
using App.Json;
using GMAssetCompiler;
using Lookup;

namespace ArrayAccess
{
    sealed class TizenTarget : IPlatformTarget
    {
        #region IPlatformTarget Interface
        public string Name { get { return "Tizen"; } }

        public string Description { get { return "Tizen - HTML5 target"; } }

        public OutputKind OutputType { get { return OutputKind.Json; } }

        public string Extension { get { return ".js"; } }

        public int TPageWidth { get { return 2048; } }

        public int TPageHeight { get { return 2048; } }

        public int TPageBorderTop { get { return 0; } }

        public int TPageBorderBottom { get { return 0; } }

        public int TPageBorderLeft { get { return 0; } }

        public int TPageBorderRight { get { return 0; } }

        public TextureFormat OpaqueTextureType { get { return TextureFormat.ARGB_8888; } }

        public TextureFormat AlphaTextureType { get { return TextureFormat.ARGB_8888; } }

        public eShaderType ShaderType { get { return eShaderType.PVR; } }

        /// <summary>
        /// Every file name is accepted; tmpFilename is not read.
        /// </summary>
        public bool IsAvailable(string tmpFilename) { return true; }

        public bool LowerCaseFileNames { get { return true; } }

        public bool RemoveSpacesExternalFilenames { get { return true; } }

        /// <summary>
        /// Keeps each channel's top four bits, with r in the highest nibble and a in the lowest.
        /// For example, (0xFF, 0x80, 0x40, 0x20) gives 0xF000 | 0x800 | 0x40 | 0x2 = 0xF842.
        /// </summary>
        public ushort PackColor16(int r, int g, int b, int a) { return (ushort)(((r & 0xF0) << 8) | ((g & 0xF0) << 4) | (b & 0xF0) | ((a & 0xF0) >> 4)); }

        /// <summary>
        /// Packs r, g, b, a from the high byte down, so (0x11, 0x22, 0x33, 0x44) yields 0x11223344;
        /// channels outside 0–255 are not masked and spill into their neighbours.
        /// </summary>
        public uint PackColor32(int r, int g, int b, int a) { return (uint)(r << 24) | (uint)(g << 16) | (uint)(b << 8) | (uint)a; }

        #endregion
    }
}
