/*
 * Defines the PS4 target and its LLVM variant. Ps4Target fixes 2048x2048 unbordered texture pages,
 * DXT5 textures, PSSL shaders and the .win extension, and treats every path as compatible;
 * Ps4LlvmTarget overrides only name, description and output kind, switching to ASM.
 */
using App.Ini.Model;
using App.Json;
using GMAssetCompiler;
using Lookup;
using Platforms.Consoles;

namespace MemberDefinitions
{
    internal sealed class Ps4LlvmTarget : Ps4Target
    {
        public override string Name => "PS4 LLVM";
        public override string Description => "PS4 - using LLVM";
        public override OutputKind OutputType => OutputKind.ASM;
    }
}

namespace Platforms.Consoles
{
    internal class Ps4Target : IPlatformTarget
    {
        public virtual string Name => "PS4";

        public virtual string Description => "Playstation 4, targeting SCE custom";

        public virtual OutputKind OutputType => OutputKind.Bytecode;
        public string Extension => ".win";

        public int TPageWidth => 2048;

        public int TPageHeight => 2048;

        public int TPageBorderTop => 0;

        public int TPageBorderBottom => 0;

        public int TPageBorderLeft => 0;

        public int TPageBorderRight => 0;
        public TextureFormat OpaqueTextureType => TextureFormat.DXT5;
        public TextureFormat AlphaTextureType => TextureFormat.DXT5;
        public eShaderType ShaderType => eShaderType.PSSL;
        /// <summary>
        /// File names keep their case, but the next property still has spaces removed from external
        /// file names.
        /// </summary>
        public bool LowerCaseFileNames => false;
        public bool RemoveSpacesExternalFilenames => true;

        public bool IsCompatible(string fullPath)
        {
            return true;
        }

        public ushort PackRgba4444(int A, int R, int G, int B)
        {
            return (ushort)(((A & 0xF0) << 8) | ((R & 0xF0) << 4) | (G & 0xF0) | ((B & 0xF0) >> 4));
        }

        public uint PackRgba8888(int A, int R, int G, int B)
        {
            // Each channel takes one byte, A highest: A=0x10, R=0x20, G=0x30, B=0x40 gives
            // 0x10203040.
            return (uint)((A << 24) | (R << 16) | (G << 8) | B);
        }
    }
}
