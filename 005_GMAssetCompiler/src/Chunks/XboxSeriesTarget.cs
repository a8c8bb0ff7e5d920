/*
 * Builds on WindowsTarget and replaces only the name, description, shader type and IsCompatible;
 * every other setting is inherited.
 */
using GMAssetCompiler;
using Metadata;

namespace Chunks
{
    class XboxSeriesTarget : WindowsTarget
    {
        #region WindowsTarget Implementation

        public override string Name { get { return "Xbox Series XS"; } }

        public override string Description { get { return "Xbox Series XS platform, targeting Direct X"; } }

        public override eShaderType ShaderType { get { return eShaderType.DIRECT_X; } }

        /// <summary>
        /// Reports every file as compatible; the argument is unused.
        /// </summary>
        public override bool IsCompatible(string tmpFilename) { return true; }

        #endregion
    }
}
