using App.Compiler.Rewriting;

namespace GMAssetCompiler
{
    /// <summary>An extension function the code calls, with the extension and include it is in.</summary>
    internal sealed class ExtensionFunctionRef
    {
        public GMExtension Extension { get; private set; }
        public GMExtensionInclude Include { get; private set; }
        public ExtensionFunction Function { get; private set; }

        public ExtensionFunctionRef(GMExtension extension, GMExtensionInclude include, ExtensionFunction function)
        {
            Extension = extension;
            Include = include;
            Function = function;
        }
    }
}
