using App.Ini.Model;
using GMAssetCompiler;

namespace FileTransfer;

/// <summary>
/// iOS target, base of IosLlvmTarget: GLSL ES shaders, 2048 pages, names kept as given.
/// </summary>
internal class IosTarget : IPlatformTarget {
    public virtual string Name => "iOS";
    public virtual string Description => "iOS platform";
    public virtual OutputKind OutputType => OutputKind.Bytecode;
    public string Extension => ".ios";
    public int TPageWidth => 2048;
    public int TPageHeight => 2048;
    public int TPageBorderTop => 0;
    public int TPageBorderBottom => 0;
    public int TPageBorderLeft => 0;
    public int TPageBorderRight => 0;
    public TextureFormat OpaqueTextureType => TextureFormat.ARGB_8888;
    public TextureFormat AlphaTextureType => TextureFormat.ARGB_8888;
    public eShaderType ShaderType => eShaderType.GLSLES;
    public bool LowerCaseFileNames => false;
    public bool RemoveSpacesExternalFilenames => false;

    public bool IsCompatible(string FULLPATH) {
        return true;
    }

    public ushort PackRgba4444(int A, int R, int G, int B) {
        return (ushort)(((A & 0xF0) << 8) | ((R & 0xF0) << 4) | (G & 0xF0) | ((B & 0xF0) >> 4));
    }

    public uint PackRgba8888(int A, int R, int G, int B) {
        return (uint)((A << 24) | (R << 16) | (G << 8) | B);
    }
}
