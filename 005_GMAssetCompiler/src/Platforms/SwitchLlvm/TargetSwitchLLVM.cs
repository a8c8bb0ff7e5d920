/*
 * Defines the Switch target and its LLVM variant. SwitchTarget fixes 2048x2048 unbordered texture
 * pages, DXT5 textures, GLSL ES shaders and the .win extension, keeps file names' case and spaces,
 * and accepts every path as compatible; SwitchLlvmTarget overrides only name, description and
 * output kind, which becomes ASM.
 */
using App.Ini.Model;
using App.Json;
using GMAssetCompiler;
using GMArrayOwnership;
using Lookup;

namespace Platforms.SwitchLlvm {
    internal sealed class SwitchLlvmTarget : SwitchTarget {
        public override string Name => "Switch LLVM";
        public override string Description => "Switch - using LLVM";
        public override OutputKind OutputType => OutputKind.ASM;
    }
}

namespace GMArrayOwnership {
    internal class SwitchTarget : IPlatformTarget {
        public virtual string Name => "Switch";

        public virtual string Description => "Switch, targeting NintendoSDK custom";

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
        public eShaderType ShaderType => eShaderType.GLSL_ES;
        public bool LowerCaseFileNames => false;
        public bool RemoveSpacesExternalFilenames => false;

        public bool IsCompatible(string fullPath)
        {
            return true;
        }

        public ushort PackRgba4444(int A, int R, int G, int B)
        {
            // Takes the high nibble of each channel, A in bits 12 to 15 down to B in bits 0 to 3:
            // A=0xFF, R=0x80, G=0x40, B=0x20 gives 0xF842.
            return (ushort)(((A & 0xF0) << 8) | ((R & 0xF0) << 4) | (G & 0xF0) | ((B & 0xF0) >> 4));
        }

        public uint PackRgba8888(int A, int R, int G, int B)
        {
            // Bytes run A, R, G, B from high to low, unmasked, so each channel must stay within 0
            // to 255.
            return (uint)((A << 24) | (R << 16) | (G << 8) | B);
        }
    }
}
