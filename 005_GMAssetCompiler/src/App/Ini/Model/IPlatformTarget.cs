using GMAssetCompiler;

namespace App.Ini.Model
{
    /// <summary>What the compiler writes for a target.</summary>
    public enum OutputKind
    {
        Bytecode, GameMaker, Json, Bson, ASM,
    }

    /// <summary>Texture page pixel formats a target asks for.</summary>
    public enum TextureFormat
    {
        ARGB_8888, RGBA_4444, DXT1, DXT5, PVR,
    }

    /// <summary>
    /// A platform the compiler can build for. The targets come in two styles (IsCompatible and
    /// PackRgba* or IsAvailable and PackColor*); this holds what both share.
    /// </summary>
    public interface IPlatformTarget
    {
        string Name { get; }
        OutputKind OutputType { get; }
        string Extension { get; }
        eShaderType ShaderType { get; }
    }
}
