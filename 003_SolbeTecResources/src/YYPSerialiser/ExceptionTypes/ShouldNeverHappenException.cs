/*
 * Exception for states the code treats as impossible; in ordered reports its heading groups these
 * messages under a request to contact GameMaker Technical Support.
 */
using System;
using GMSCLibrary;

namespace SolbeTec.Resources.YYPSerialiser.ExceptionTypes{
    /// <summary>
    /// Should Never Happen Exception
    /// </summary>
    public class ShouldNeverHappenException : Exception, IExceptionHeading
    {
	    public ShouldNeverHappenException(string message): base(message)
	    {}

	    public const string HeadingText = "Please report to GameMaker Technical Support";

	    public string GetHeading()
	    {
		    return HeadingText;
	    }
    }
}
