/*
 * Defines the Mac platform target and an LLVM variant of it. MacTarget supplies fixed settings for
 * the asset compiler: 1024x1024 texture pages with no borders, DXT5 textures, GLSL shaders, the
 * .ios extension, lower-cased file names with spaces removed, and every path accepted as
 * compatible. MacLlvmTarget changes only name, description and output kind, which becomes ASM.
 */
using App.Ini.Model;
using App.Json;
using Chunks;
using GMAssetCompiler;
using Lookup;

namespace App.Compiler.Options {
    internal sealed class MacLlvmTarget : MacTarget {
        public override string Name => "Mac LLVM";
        public override string Description => "Mac OSX - using LLVM";
        public override OutputKind OutputType => OutputKind.ASM;
    }
}

namespace Chunks {
    internal class MacTarget : IPlatformTarget {
        public virtual string Name => "Mac";

        public virtual string Description => "Mac OSX";

        public virtual OutputKind OutputType => OutputKind.Bytecode;

        public string Extension => ".ios";

        public int TPageWidth => 1024;

        public int TPageHeight => 1024;

        public int TPageBorderTop => 0;

        public int TPageBorderBottom => 0;

        public int TPageBorderLeft => 0;

        public int TPageBorderRight => 0;
        public TextureFormat OpaqueTextureType => TextureFormat.DXT5;
        public TextureFormat AlphaTextureType => TextureFormat.DXT5;
        public eShaderType ShaderType => eShaderType.GLSL;
        public bool LowerCaseFileNames => true;
        public bool RemoveSpacesExternalFilenames => true;

        public bool IsCompatible(string fullPath) {
            return true;
        }

        /// <summary>
        /// Keeps the high nibble of each channel and lays them out, from high to low, as B, G, R,
        /// A; A=0xFF, R=0x80, G=0x40, B=0x20 gives 0x248F.
        /// </summary>
        public ushort PackRgba4444(int A, int R, int G, int B) {
            return (ushort)(((A & 0xF0) >> 4) | ((R & 0xF0)) | ((G & 0xF0) << 4) | ((B & 0xF0) << 8));
        }

        public uint PackRgba8888(int A, int R, int G, int B) {
            return (uint)((A << 24) | (R << 16) | (G << 8) | B);
        }
    }
}
