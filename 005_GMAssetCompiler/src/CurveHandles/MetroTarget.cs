/*
 * Describes a Json target with the .js extension as constants: 2048 by 2048 pages with zero
 * borders, ARGB_8888 textures and the DIRECT_X shader type. File names are kept as given, with no
 * lowercasing and no space removal.
 */
using App.Ini.Model;
using App.Json;
using GMAssetCompiler;
using Lookup;

namespace CurveHandles
{
    sealed class MetroTarget : IPlatformTarget
    {
        #region IPlatformTarget Interface
        public string Name { get { return "Metro"; } }

        public string Description { get { return "Windows 8 target"; } }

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

        public eShaderType ShaderType { get { return eShaderType.DIRECT_X; } }

        /// <summary>
        /// Any file name is accepted; the argument is not consulted.
        /// </summary>
        public bool IsAvailable(string tmpFilename) { return true; }

        public bool LowerCaseFileNames { get { return false; } }

        public bool RemoveSpacesExternalFilenames { get { return false; } }

        /// <summary>
        /// Keeps the high four bits of each channel, with r in the top nibble and a in the bottom.
        /// For example, (0xFF, 0x80, 0x40, 0x20) produces 0xF000 | 0x800 | 0x40 | 0x2 = 0xF842.
        /// </summary>
        public ushort PackColor16(int r, int g, int b, int a) { 
            return (ushort)(((r & 0xF0) << 8) | ((g & 0xF0) << 4) | (b & 0xF0) | ((a & 0xF0) >> 4)); 
        }

        /// <summary>
        /// One byte per channel, r highest: (0x11, 0x22, 0x33, 0x44) gives 0x11223344; inputs are
        /// not masked, so they should stay within 0–255.
        /// </summary>
        public uint PackColor32(int r, int g, int b, int a) { return (uint)(r << 24) | (uint)(g << 16) | (uint)(b << 8) | (uint)a; }

        #endregion
    }
}
