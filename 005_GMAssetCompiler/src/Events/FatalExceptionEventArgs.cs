/*
 * Event data holding one exception, which an internal constructor sets and FatalException exposes
 * read-only.
 */
using System;

namespace Events
{
	public sealed class FatalExceptionEventArgs : EventArgs
	{
		private Exception fatalException;
		public Exception FatalException
		{
			get
			{
				return this.fatalException;
			}
		}
		internal FatalExceptionEventArgs(Exception exception)
		{
			this.fatalException = exception;
		}
	}
}
