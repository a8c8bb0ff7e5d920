/*
 * A WindowsTarget variant that overrides only its name, description and shader type, and inherits
 * everything else unchanged.
 */
using GMAssetCompiler;
using Metadata;

namespace CurveHandles
{
    sealed class Windows8NativeTarget : WindowsTarget
    {
        #region WindowsTarget Implementation

        public override string Name { get { return "Windows 8 Native"; } }

        public override string Description { get { return "Windows OS platform, targeting Direct X"; } }

        public override eShaderType ShaderType { get { return eShaderType.DIRECT_X; } }

        #endregion
    }
}
