using System.Collections.Generic;
using MemberDefinitions;

namespace GMAssetCompiler
{
    /// <summary>
    /// The names the runner itself defines as variables: a local or static of the same name in
    /// a nested function clashes with them, and they take fixed ids in the data file.
    /// </summary>
    internal static class BuiltinNames
    {
        public static Dictionary<string, BuiltinVariable> GlobalNames => GMLCompile.BuiltinVariables;
    }
}
