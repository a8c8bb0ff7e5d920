/*
 * Pairs a failure with the progress stage that was active when it was thrown; Message returns the
 * stage, a newline, then the inner message.
 */
namespace SolbeTec.Resources.YYPSerialiser.LinkSwizzle
{
	public class LinkSwizzlerException : Exception
	{
		public readonly string ExceptionStageMessage;
		/// <summary>
		/// Kept here rather than passed to the base constructor, so the base InnerException stays
		/// null.
		/// </summary>
		public readonly Exception Exception;

		public LinkSwizzlerException(string exceptionStageMessage, Exception exception)
		{
			ExceptionStageMessage = exceptionStageMessage;
			Exception = exception;
		}

		public override string Message
		{
			get
			{
				return ExceptionStageMessage + Environment.NewLine + Exception.Message;
			}
		}
	}
}
