/*
 * Plain data holders for extension option output: a named group holding a list of name and value
 * string entries.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using SolbeTec.Parser;

namespace SolbeTec.Resources
{
/// <summary>
///  GMExtensionOption
/// </summary>
public class GMExtensionOptionOutputEntry
{
	//  Resource properties
	public	    string		name		    		= "";
	public	    string		value		    		= "";
}
public class GMExtensionOptionOutput
{
    /// <summary>
    /// The list is created up front, so a new group starts with an empty list rather than null.
    /// </summary>
    public ResourceList<GMExtensionOptionOutputEntry> entries = new ResourceList<GMExtensionOptionOutputEntry>();
	public	    string		name               		= "";
}
}// end of namespace
