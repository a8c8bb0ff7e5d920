/*
 * A WindowsTarget variant that changes only its name, description and shader type, and inherits
 * every other setting.
 */
using GMAssetCompiler;
using Metadata;

namespace MemberDefinitions
{
    sealed class WindowsPhone8Target : WindowsTarget
    {
        #region WindowsTarget Implementation

        public override string Name { get { return "Windows Phone 8"; } }

        public override string Description { get { return "Windows OS platform, targeting Direct X"; } }

        public override eShaderType ShaderType { get { return eShaderType.DIRECT_X; } }

        #endregion
    }
}
