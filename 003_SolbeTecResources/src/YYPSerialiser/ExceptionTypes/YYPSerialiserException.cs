using System;
using GMSCLibrary;

namespace SolbeTec.Resources.YYPSerialiser.ExceptionTypes
{

    /// <summary>
    /// To be thrown or appended to a collection of exceptions produced when trying to load a prefab library.
    /// </summary>
    public class YYPSerialiserException : Exception, IExceptionHeading
    {
	    /// <summary>
	    /// Its heading groups JSON reader failures together in ordered reports.
	    /// </summary>
	    public YYPSerialiserException(string message): base(message)
	    {
	    }

	    public YYPSerialiserException(string message, Exception innerException): base(message, innerException)
	    {
	    }

	    public string GetHeading()
	    {
		    return "Resource files where the JSON file reader failed";
	    }
    }
}
