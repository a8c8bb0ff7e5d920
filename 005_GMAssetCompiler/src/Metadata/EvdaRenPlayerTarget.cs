/*
 * Describes a Bson target with the .win extension as constants: 1024 by 1024 pages without
 * borders, ARGB_8888 textures and the HLSL shader type. File names are lowercased, and spaces are
 * removed from external file names.
 */
using App.Ini.Model;
using App.Json;
using GMAssetCompiler;
using Lookup;

namespace Metadata
{
    sealed class EvdaRenPlayerTarget : IPlatformTarget
    {
        #region IPlatformTarget Interface
        public string Name { get { return "EvdaRenPlayer"; } }

        public string Description { get { return "Targeting EvdaRenPlayer Application"; } }

        public OutputKind OutputType { get { return OutputKind.Bson; } }

        public string Extension { get { return ".win"; } }

        public int TPageWidth { get { return 1024; } }

        public int TPageHeight { get { return 1024; } }

        public int TPageBorderTop { get { return 0; } }

        public int TPageBorderBottom { get { return 0; } }

        public int TPageBorderLeft { get { return 0; } }

        public int TPageBorderRight { get { return 0; } }

        public TextureFormat OpaqueTextureType { get { return TextureFormat.ARGB_8888; } }

        public TextureFormat AlphaTextureType { get { return TextureFormat.ARGB_8888; } }

        public eShaderType ShaderType { get { return eShaderType.HLSL; } }

        /// <summary>
        /// Returns true whatever file name is passed; the argument is ignored.
        /// </summary>
        public bool IsAvailable(string tmpFilename) { return true; }

        public bool LowerCaseFileNames { get { return true; } }

        public bool RemoveSpacesExternalFilenames { get { return true; } }

        /// <summary>
        /// Keeps the top four bits of each channel, with r in the highest nibble and a in the
        /// lowest. For example, (0xFF, 0x80, 0x40, 0x20) gives 0xF000 | 0x800 | 0x40 | 0x2 =
        /// 0xF842.
        /// </summary>
        public ushort PackColor16(int r, int g, int b, int a) { return (ushort)(((r & 0xF0) << 8) | ((g & 0xF0) << 4) | (b & 0xF0) | ((a & 0xF0) >> 4)); }

        /// <summary>
        /// Packs r, g, b, a from the high byte down, so (0x11, 0x22, 0x33, 0x44) gives 0x11223344;
        /// the inputs are not masked and should lie in 0–255.
        /// </summary>
        public uint PackColor32(int r, int g, int b, int a) { return (uint)(r << 24) | (uint)(g << 16) | (uint)(b << 8) | (uint)a; }

        #endregion
    }
}
