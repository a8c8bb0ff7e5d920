/*
 * Pairs a description with a bool-returning action and runs such actions in order, tracing each
 * description and stopping at the first that returns false or throws.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;

namespace SolbeTec.Resources
{
	public struct ExecutableCommand
	{
		public readonly string Description;
		public readonly Func<bool> Command;

		public ExecutableCommand(string description, Func<bool> command)
		{
			Description = description;
			Command = command;
		}
		public static ExecutableCommand Comment(string description)
		{
			// Always succeeds, so the step only traces its description.
			return new ExecutableCommand(description, () => true);
		}
		public static ExecutableCommand Throw(string message)
		{
			// RunSequence catches this exception, reports its message and returns false.
			return new ExecutableCommand("EXCEPTION: " + message, () => throw new Exception(message));
		}

		public static bool RunSequence(IEnumerable<ExecutableCommand> commandsSequence)
		{
			foreach (ExecutableCommand command in commandsSequence)
			{
				try
				{
					Trace.WriteLine("==> " + command.Description);
					if (!command.Command())
					{
						string msg = "ExecuteCommands(): Command failed: " + command.Description;
						MessageIO.ShowDebugInfo(msg);
						Trace.WriteLine(msg);
						return false;
					}
				}
				catch (Exception e)
				{
					// Unlike a false result, an exception is shown but not traced.
					MessageIO.ShowDebugInfo("ExecuteCommands(): Exception:" + e.Message);
					return false;
				}
			}
			// Also reached for an empty sequence.
			return true;
		}
	}
}
