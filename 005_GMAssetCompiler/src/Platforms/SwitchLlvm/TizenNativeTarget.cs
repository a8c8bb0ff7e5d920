/*
 * A WindowsTarget variant that changes its name, description and shader type and turns on
 * lowercasing and space removal for file names; all other settings are inherited.
 */
using GMAssetCompiler;
using Metadata;

namespace Platforms.SwitchLlvm
{
    sealed class TizenNativeTarget : WindowsTarget
    {
        #region WindowsTarget Implementation
        public override string Name { get { return "Tizen Native"; } }

        public override string Description { get { return "Tizen - Native"; } }

        public override eShaderType ShaderType { get { return eShaderType.PVR; } }

        public override bool LowerCaseFileNames { get { return true; } }

        public override bool RemoveSpacesExternalFilenames { get { return true; } }

        #endregion
    }
}
