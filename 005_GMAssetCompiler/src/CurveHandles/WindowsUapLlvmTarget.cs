/*
 * WindowsTarget subclass that pins the shader type to HLSL11 whatever Program.ZeusProject says and
 * sets ASM output; the executable bitness check is inherited.
 */
using App.Ini.Model;
using GMAssetCompiler;
using Metadata;

namespace CurveHandles;

internal sealed class WindowsUapLlvmTarget : WindowsTarget {
    public override string Name => "Windows UAP LLVM";
    public override string Description => "Universal Windows Platform, targeting Direct X 11 - using LLVM";
    public override eShaderType ShaderType => eShaderType.HLSL11;
    public override OutputKind OutputType => OutputKind.ASM;
}
