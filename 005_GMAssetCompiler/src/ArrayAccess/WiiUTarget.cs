/*
 * Fixes a Bson output target with the .wiiu extension through constant members: 1024 by 1024 pages
 * with no borders, ARGB_8888 textures and the PVR shader type. File names keep their case and
 * spaces.
 */
using App.Ini.Model;
using App.Json;
using GMAssetCompiler;
using Lookup;

namespace ArrayAccess
{
    sealed class WiiUTarget : IPlatformTarget
    {
        #region IPlatformTarget Interface
        public string Name { get { return "WiiU"; } }

        public string Description { get { return "WiiU"; } }

        public OutputKind OutputType { get { return OutputKind.Bson; } }

        public string Extension { get { return ".wiiu"; } }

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
        /// Returns true for any file name without reading it.
        /// </summary>
        public bool IsAvailable(string tmpFilename) { return true; }

        public bool LowerCaseFileNames { get { return false; } }

        public bool RemoveSpacesExternalFilenames { get { return false; } }


        /// <summary>
        /// Takes the top nibble of each channel, with r lowest and a highest. For example, (0xFF,
        /// 0x80, 0x40, 0x20) becomes 0x0F | 0x80 | 0x400 | 0x2000 = 0x248F.
        /// </summary>
        public ushort PackColor16(int r, int g, int b, int a) { return (ushort)(((r & 0xF0) >> 4) | (g & 0xF0) | ((b & 0xF0) << 4) | ((a & 0xF0) << 8)); }

        /// <summary>
        /// r goes to the top byte and a to the bottom, so (0x11, 0x22, 0x33, 0x44) gives
        /// 0x11223344; inputs are expected to be 0–255, since nothing masks them.
        /// </summary>
        public uint PackColor32(int r, int g, int b, int a) { return (uint)(r << 24) | (uint)(g << 16) | (uint)(b << 8) | (uint)a; }

        #endregion
    }
}
