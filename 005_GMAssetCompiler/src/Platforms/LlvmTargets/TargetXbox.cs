/*
 * Defines XboxOneTarget on top of WindowsTarget, fixing HLSL11 shaders and skipping the PE bitness
 * check, plus a sealed LLVM variant with ASM output.
 */
using App.GmlRewriting;
using App.Ini.Model;
using GMAssetCompiler;
using Metadata;

namespace Platforms.LlvmTargets {
    internal sealed class WadMachineType : XboxOneTarget {
        public override string Name => "XBox One LLVM";
        public override string Description => "XBox One - using LLVM";
        public override OutputKind OutputType => OutputKind.ASM;
    }
}

namespace App.GmlRewriting {
    internal class XboxOneTarget : WindowsTarget {
        public override string Name => "XBox One";
        public override string Description => "XBone One platform, targeting Direct X";
        public override eShaderType ShaderType => eShaderType.HLSL11;
        /// <summary>
        /// Overrides the WindowsTarget check, so no executable file is opened.
        /// </summary>
        public override bool IsCompatible(string fullPath) {
            return true; // 64 bit is only option for XBone
        }
    }
}
