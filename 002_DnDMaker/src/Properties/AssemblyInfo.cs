using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("DnDMaker.Tests")]
