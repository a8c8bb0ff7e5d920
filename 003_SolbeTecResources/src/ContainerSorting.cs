/*
 * Static sort and filter functions that each take and return an IEnumerable<ResourceBase>, so any
 * of them can be passed where a function of that shape is expected, as CoreValidation does when it
 * passes FoldersOnly to GetResources. Every result is a lazy LINQ query that runs only when it is
 * enumerated.
 */
using System.Collections.Generic;
using System.Linq;

namespace SolbeTec.Resources
{
    public static class ContainerSorting
    {
        public static IEnumerable<ResourceBase> A_to_Z( IEnumerable<ResourceBase> _in )
        {
            return _in.OrderBy( c => c.name );
        }

        public static IEnumerable<ResourceBase> Z_to_A( IEnumerable<ResourceBase> _in )
        {
            return _in.OrderByDescending( c => c.name );
        }

        public static IEnumerable<ResourceBase> AtoZFoldersFirst( IEnumerable<ResourceBase> _in )
        {
            // The key is false for folders and true for everything else, and false sorts first, so
            // folders lead and ties are then broken by name; for example, a folder "b" and a
            // sprite "a" give "b", then "a".
            return _in.OrderBy( _res => !( _res is GMFolder ) ).ThenBy( _res => _res.name );
        }

        public static IEnumerable<ResourceBase> ZtoAFoldersFirst( IEnumerable<ResourceBase> _in )
        {
            return _in.OrderBy( _res => !( _res is GMFolder ) ).ThenByDescending( _res => _res.name );
        }

        public static IEnumerable<ResourceBase> None( IEnumerable<ResourceBase> _in )
        {
            // Returns the input unchanged, in its existing order and unfiltered.
            return _in;
        }

        public static IEnumerable<ResourceBase> ChildContainerFilter( IEnumerable<ResourceBase> _in )
        {
            return _in.Where( _res => ( _res is IResourceContainer ) && ( ( IResourceContainer )_res ).ContainsChildren() );
        }

        public static IEnumerable<ResourceBase> FoldersOnly( IEnumerable<ResourceBase> _in )
        {
            return _in.Where( _res => _res is GMFolder );
        }

        public static IEnumerable<ResourceBase> NonChildContainerFilter( IEnumerable<ResourceBase> _in )
        {
            // This is the exact complement of ChildContainerFilter: it keeps non-containers and
            // containers that report no children.
            return _in.Where( _res => !( _res is IResourceContainer ) || !( ( IResourceContainer )_res ).ContainsChildren() );
        }

        public static IEnumerable<ResourceBase> PrimaryResOrFolder( IEnumerable<ResourceBase> _in )
        {
            return _in.Where( _res => ( _res is GMFolder ) || _res.IsPrimary );
        }

        public static IEnumerable<ResourceBase> OfType<T>( IEnumerable<ResourceBase> _in )
        {
            // The type must match exactly, so subclasses of T are dropped, unlike
            // Enumerable.OfType.
            return _in.Where( _res => _res.GetType() == typeof( T ) );
        }
    };
}
