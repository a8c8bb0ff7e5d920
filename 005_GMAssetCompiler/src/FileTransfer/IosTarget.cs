using App.Ini.Model;
using GMAssetCompiler;

namespace FileTransfer;

/// <summary>
/// iOS target, base of IosLlvmTarget: GLSL ES shaders.
/// </summary>
internal class IosTarget : IPlatformTarget {
    public virtual string Name => "iOS";
    public virtual string Description => "iOS platform";
    public virtual OutputKind OutputType => OutputKind.Bytecode;
    public string Extension => ".ios";
    public eShaderType ShaderType => eShaderType.GLSLES;
}
