using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("GMAssetCompiler.Tests")]
