/*
 * Defines a Bson target with the .3ds extension through constant members: 1024 by 1024 pages with
 * zero borders, ARGB_8888 textures and the PVR shader type. File names keep their case and spaces.
 */
using App.Ini.Model;
using App.Json;
using GMAssetCompiler;
using Lookup;

namespace Nintendo3DSAndUapTargets
{
    sealed class Nintendo3DSTarget : IPlatformTarget
    {
        #region IPlatformTarget Interface
        public string Name { get { return "3DS"; } }

        public string Description { get { return "3DS"; } }

        public OutputKind OutputType { get { return OutputKind.Bson; } }

        public string Extension { get { return ".3ds"; } }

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
        /// Any file name counts as available; tmpFilename is not read.
        /// </summary>
        public bool IsAvailable(string tmpFilename) { return true; }

        public bool LowerCaseFileNames { get { return false; } }

        public bool RemoveSpacesExternalFilenames { get { return false; } }

        /// <summary>
        /// Takes the high nibble of each channel, with r at the top and a at the bottom. For
        /// example, (0xFF, 0x80, 0x40, 0x20) gives 0xF000 | 0x800 | 0x40 | 0x2 = 0xF842.
        /// </summary>
        public ushort PackColor16(int r, int g, int b, int a)
        {
            return (ushort)(((r & 0xF0) << 8) | ((g & 0xF0) << 4) | (b & 0xF0) | ((a & 0xF0) >> 4));
        }

        /// <summary>
        /// One byte per channel, r highest: (0x11, 0x22, 0x33, 0x44) gives 0x11223344; out-of-range
        /// inputs are not masked and overlap neighbouring bytes.
        /// </summary>
        public uint PackColor32(int r, int g, int b, int a) { return (uint)(r << 24) | (uint)(g << 16) | (uint)(b << 8) | (uint)a; }

        #endregion
    }
}
