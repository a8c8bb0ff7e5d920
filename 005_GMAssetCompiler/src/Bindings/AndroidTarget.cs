using App.Ini.Model;
using GMAssetCompiler;

namespace Bindings;

/// <summary>
/// Android target, base of AndroidLlvmTarget: GLSL ES shaders.
/// </summary>
internal class AndroidTarget : IPlatformTarget {
    public virtual string Name => "Android";
    public virtual string Description => "Android platform";
    public virtual OutputKind OutputType => OutputKind.Bytecode;
    public string Extension => ".droid";
    public eShaderType ShaderType => eShaderType.GLSLES;
}
