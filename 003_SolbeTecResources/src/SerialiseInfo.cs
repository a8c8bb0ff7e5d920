/*
 * Static registry of serialisation metadata keyed by type name; lookups return null for blank or
 * unknown names, and the first registration for a name wins.
 */
namespace SolbeTec.Resources;

public class SerialiseInfo
{
    internal static Dictionary<string, SerialiseMetaData> Infos = new();

    public static IEnumerator<string> Types()
    {
        return Infos.Keys.GetEnumerator();
    }

    public static IEnumerable<SerialiseMetaData> MetaData()
    {
        return Infos.Values;
    }

    public static SerialiseMetaData GetMetaData( string _type )
    {
        SerialiseMetaData md = null;
        if ( !string.IsNullOrWhiteSpace( _type ) )
        {
            Infos.TryGetValue( _type, out md );
        }

        return md;
    }

    public static SerialiseMetaData GetMetaData<T>()
    {
        // Uses the short type name, so types with the same name in different namespaces share one
        // entry.
        return SerialiseInfo.GetMetaData( typeof(T).Name );
    }
    
    public static bool AddMetaData( SerialiseMetaData _md )
    {
        if ( Infos.ContainsKey( _md.name ) )
        {
            return false;
        }

        Infos.Add( _md.name, _md );
        return true;
    }
}
