/*
 * Pairs a caught exception with the stage message that was active when it was thrown.
 */
namespace SolbeTec.Resources.YYPSerialiser.LinkSwizzle;

public class LinkSwizzlerException : Exception
{
	public readonly string ExceptionStageMessage;
	public readonly System.Exception Exception;

	public LinkSwizzlerException(string exceptionStageMessage, Exception exception)
	{
		ExceptionStageMessage = exceptionStageMessage;
		Exception = exception;
	}

	/// <summary>
	/// Stage text comes first, then the inner message on the next line.
	/// </summary>
	public override string Message => $"{ExceptionStageMessage}{Environment.NewLine}{Exception.Message}";
}
