/*
 * A WindowsTarget variant that overrides just the name, description and shader type, and takes the
 * rest from its base class.
 */
using GMAssetCompiler;
using Metadata;

namespace Nintendo3DSAndUapTargets
{
    sealed class WindowsUapTarget : WindowsTarget
    {
        #region WindowsTarget Implementation

        public override string Name { get { return "Windows UAP"; } }

        public override string Description { get { return "Windows UAP platform"; } }

        public override eShaderType ShaderType { get { return eShaderType.DIRECT_X; } }

        #endregion
    }
}
