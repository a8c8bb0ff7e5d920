/*
 * Holds link errors tied to a file position and gathers them into one exception. Each error
 * formats as "file(line,column): message". The aggregate keeps the errors sorted by file and
 * summarises their messages, sorted and with duplicates removed.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Text;

namespace SolbeTec.Resources.YYPSerialiser.ExceptionTypes
{
	public class YYPSerialiserPositionedError
	{
		/// <summary>
		/// The column is passed before the line, the reverse of the order in which Message prints
		/// them.
		/// </summary>
		public YYPSerialiserPositionedError(string file, uint columnNumber, uint lineNumber, Exception linkException)
		{
			File = file;
			ColumnNumber = columnNumber;
			LineNumber = lineNumber;
			ExceptionObject = linkException;
		}

		public string Message => $"{File}({LineNumber},{ColumnNumber}): {ExceptionObject.Message}";

		public readonly string File;
		public readonly uint ColumnNumber;
		public readonly uint LineNumber;
		public readonly Exception ExceptionObject;
	}
	public class YYPSerialiserLinkingAggregateException : Exception
	{
		public readonly ImmutableList<YYPSerialiserPositionedError> LinkErrors;

		/// <summary>
		/// OrderBy is stable, so errors in the same file keep their input order in LinkErrors; the
		/// sequence is enumerated once for the message and again for the list.
		/// </summary>
		public YYPSerialiserLinkingAggregateException(System.Collections.Generic.IEnumerable<YYPSerialiserPositionedError> errors): base(ErrorSummaryFor(errors.OrderBy((x) => x.File)))
		{
			LinkErrors = errors.OrderBy((x) => x.File).ToImmutableList();
		}

		static string ErrorSummaryFor(System.Collections.Generic.IEnumerable<YYPSerialiserPositionedError> errors)
		{
			var builder = new StringBuilder();
			builder.AppendLine("Cannot load project because linking failed with the following errors:");
			var messages = errors.Select(x => x.Message).OrderBy(x => x).Distinct();
			foreach (var message in messages)
			{
				builder.AppendLine(message);
			}
			return builder.ToString();
		}
	}
}
