/*
 * Describes one output target entirely through constants: Bson output with the .symbian extension,
 * 1024 by 1024 pages with zero borders, ARGB_8888 for opaque and alpha textures, the PVR shader
 * type, and file names left as given. No member keeps state, so callers may read them in any
 * order.
 */
using App.Ini.Model;
using App.Json;
using GMAssetCompiler;
using Lookup;

namespace ArrayAccess
{
    sealed class SymbianTarget : IPlatformTarget
    {
        #region IPlatformTarget Interface
        public string Name { get { return "Symbian"; } }

        public string Description { get { return "Symbian"; } }

        public OutputKind OutputType { get { return OutputKind.Bson; } }

        public string Extension { get { return ".symbian"; } }

        public int TPageWidth { get { return 1024; } }

        public int TPageHeight { get { return 1024; } }

        public int TPageBorderTop { get { return 0; } }

        public int TPageBorderBottom { get { return 0; } }

        public int TPageBorderLeft { get { return 0; } }

        public int TPageBorderRight { get { return 0; } }

        public TextureFormat OpaqueTextureType { get { return TextureFormat.ARGB_8888; } }

        public TextureFormat AlphaTextureType { get { return TextureFormat.ARGB_8888; } }

        public eShaderType ShaderType { get { return eShaderType.PVR; } }

        /// <summary>
        /// Accepts every file name; the argument is never read.
        /// </summary>
        public bool IsAvailable(string tmpFilename) { return true; }

        public bool LowerCaseFileNames { get { return false; } }

        public bool RemoveSpacesExternalFilenames { get { return false; } }

        /// <summary>
        /// Keeps the top four bits of each channel, with r in the lowest nibble and a in the
        /// highest. For example, (0xFF, 0x80, 0x40, 0x20) gives 0x0F | 0x80 | 0x400 | 0x2000 =
        /// 0x248F.
        /// </summary>
        public ushort PackColor16(int r, int g, int b, int a) { return (ushort)(((r & 0xF0) >> 4) | (g & 0xF0) | ((b & 0xF0) << 4) | ((a & 0xF0) << 8)); }

        /// <summary>
        /// Places r, g, b, a in bytes from highest to lowest, so (0x11, 0x22, 0x33, 0x44) gives
        /// 0x11223344; the inputs are not masked, so each is expected to lie in 0–255.
        /// </summary>
        public uint PackColor32(int r, int g, int b, int a) { return (uint)(r << 24) | (uint)(g << 16) | (uint)(b << 8) | (uint)a; }

        #endregion
    }
}
