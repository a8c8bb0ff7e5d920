/*
 * Builds the serialisation metadata registry at start-up by reflection. FindAllResources replaces
 * SerialiseInfo.Infos, asks every loaded assembly for a global type named ResourceProvider,
 * registers what that type provides, then sets up versioning. FindAllResourceAdapters, run
 * afterwards, attaches adapter types to metadata that is already registered.
 */
using System.Runtime.CompilerServices;
using SolbeTec.Resources.YYPSerialiser.Serialisers;
using SolbeTec.Resources.YYPSerialiser.Versioning;

namespace SolbeTec.Resources;

public class ResourceInfo : SerialiseInfo
{
    public static void FindAllResources()
    {
        Infos = new Dictionary<string, SerialiseMetaData>();

        // ReSharper disable once LoopCanBeConvertedToQuery
        foreach ( System.Reflection.Assembly assembly in AppDomain.CurrentDomain
                     .GetAssemblies() )     // scans through every assembly looking for resources
        {
            try
            {
                // CreateInstance yields null when an assembly has no such type, so that assembly
                // is skipped; an exception in one assembly is logged and the scan continues.
                if ( assembly.CreateInstance( "ResourceProvider" ) is IProvideResources provider )
                {
                    List<SerialiseMetaData> tmp = provider.ProvidedResources()?.ToList();

                    // AddMetaData keeps the first entry for each name, so a later assembly cannot
                    // replace an earlier one's metadata.
                    tmp?.ForEach( md => SerialiseInfo.AddMetaData( md ) );
                }
            }
            catch ( Exception ex )
            {
                if ( System.Diagnostics.Debugger.IsAttached )
                    System.Diagnostics.Debugger.Break();
                Console.WriteLine( "FindAllResources: {0}", ex );
            }
        }
        
        VersioningManager.RegisterAllVersionChangeFunctions();
        VersioningManager.RegisterAllResourceVersions();
    }

    public static void FindAllResourceAdapters()
    {
        // ReSharper disable once LoopCanBeConvertedToQuery
        foreach ( System.Reflection.Assembly assembly in AppDomain.CurrentDomain
                     .GetAssemblies() )     // scans through every assembly looking for resources
        {
            try
            {
                if ( assembly.CreateInstance( "ResourceAdapterProvider" ) is IProvideResourceAdapters provider )
                {
                    IEnumerable<Tuple<Type, Type>> tmp = provider.ProvidedResourceAdapters();

                    if ( tmp != null )
                    {
                        foreach ( Tuple<Type, Type> kvp in tmp )
                        {
                            ( SerialiseInfo.GetMetaData( kvp.Item1.Name ) as ResourceMetaData )?.SetAdapterType( kvp.Item2 );
                        }
                    }
                }
            }
            catch ( Exception ex )
            {
                if ( System.Diagnostics.Debugger.IsAttached )
                    System.Diagnostics.Debugger.Break();
                Console.WriteLine( "FindAllResourceAdapters: {0}", ex );
            }
        }
    }
}
