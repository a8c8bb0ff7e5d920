/*
 * Derives the file path and directory of an options resource from its type name, and maps a list
 * of type names to paths through ResourceBase.FindPathFor.
 */
using System.Collections.Generic;
using System.Linq;

namespace SolbeTec.Resources
{
    public sealed class OptionsPathFinder : IResourcePathSource
    {
        private readonly string optionsTypeName;

        internal OptionsPathFinder( string optionsTypeName )
        {
            this.optionsTypeName = optionsTypeName;
        }

        public string GetPath()
        {
            string lowerCaseType = OptionsLowerCaseName;
            return "options_" + lowerCaseType + ".yy";
        }

        public string GetDirectory()
        {
            string lowerCaseType = OptionsLowerCaseName;
            return FileIO.PathCombine( "options", lowerCaseType );
        }

        internal string OptionsLowerCaseName
        {
            // Every "GM" and every "Options" is removed case-sensitively before lowercasing, so
            // "GMWindowsOptions" becomes "windows", which gives the path "options_windows.yy" and
            // the directory "options" combined with "windows".
            get { return optionsTypeName.Replace( "GM", "" ).Replace( "Options", "" ).ToLower(); }
        }
    }

    public static class OptionsListPathFinder
    {
        public static IList<string> FindOptionsPathsFor( IEnumerable<string> optionsTypeNames )
        {
            return optionsTypeNames.Select( optionsTypeName => new OptionsPathFinder( optionsTypeName ) )
                .Select( ResourceBase.FindPathFor )
                .ToList();
        }
    }
};
