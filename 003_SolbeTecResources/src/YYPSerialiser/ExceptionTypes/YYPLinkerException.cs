using System;
using GMSCLibrary;

namespace SolbeTec.Resources.YYPSerialiser.ExceptionTypes
{
	/// <summary>
	/// Thrown when there was an issue linking the target gm projects.
	/// </summary>
	public class YYPLinkerException : Exception, IExceptionHeading
	{
		/// <summary>
		/// Its heading groups linker failures together in ordered reports.
		/// </summary>
		public YYPLinkerException(string message): base(message)
		{
		}

		public string GetHeading()
		{
			return "Failures when linking resource files";
		}
	}
}
