/*
 * Defines the WebAssembly target and its LLVM variant. WebAssemblyTarget sets 1024x1024 unbordered
 * texture pages, DXT5 textures, GLSL ES shaders, the .unx extension and lower-cased, space-free
 * file names, and accepts every path; WebAssemblyLlvmTarget overrides only name, description and
 * output kind, which becomes ASM.
 */
using App.Ini;
using App.Ini.Model;
using App.Json;
using GMAssetCompiler;
using Lookup;

namespace Nintendo3DSAndUapTargets {
    internal sealed class WebAssemblyLlvmTarget : WebAssemblyTarget {
        public override string Name => "WebAssembly LLVM";
        public override string Description => "WebAssembly - using LLVM";
        public override OutputKind OutputType => OutputKind.ASM;
    }
}

namespace App.Ini {
    internal class WebAssemblyTarget : IPlatformTarget {
        public virtual string Name => "WebAssembly";

        public virtual string Description => "WebAssembly platform";

        public virtual OutputKind OutputType => OutputKind.Bytecode;

        public string Extension => ".unx";

        public int TPageWidth => 1024;

        public int TPageHeight => 1024;

        public int TPageBorderTop => 0;

        public int TPageBorderBottom => 0;

        public int TPageBorderLeft => 0;

        public int TPageBorderRight => 0;
        public TextureFormat OpaqueTextureType => TextureFormat.DXT5;
        public TextureFormat AlphaTextureType => TextureFormat.DXT5;
        public eShaderType ShaderType => eShaderType.GLSL_ES;
        public bool LowerCaseFileNames => true;
        public bool RemoveSpacesExternalFilenames => true;

        public bool IsCompatible(string fullPath)
        {
            return true;
        }

        public ushort PackRgba4444(int A, int R, int G, int B)
        {
            // Keeps the high nibble of each channel with A on top: A=0xFF, R=0x80, G=0x40, B=0x20
            // gives 0xF842.
            return (ushort)(((A & 0xF0) << 8) | ((R & 0xF0) << 4) | (G & 0xF0) | ((B & 0xF0) >> 4));
        }

        public uint PackRgba8888(int A, int R, int G, int B)
        {
            // Inputs are not masked, so any channel above 255 overlaps the next byte up.
            return (uint)((A << 24) | (R << 16) | (G << 8) | B);
        }
    }
}
