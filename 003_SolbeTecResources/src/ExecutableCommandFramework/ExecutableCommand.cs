using System;
using System.Collections.Generic;
using System.Linq;

namespace SolbeTec.Resources.ExecutableCommandFramework;

/// <summary>
/// Factory methods for non-unwindable commands. Every overload produces a GeneralExecutableCommand
/// whose ApplyCommand returns a null unwinder.
/// </summary>
public static class ExecutableCommand {
    /// <summary>Short-hand method to construct a `GeneralExecutableCommand` that wrraps an existing
    /// method that makes real changes.</summary>
    /// <param name = "description">A human-readable string that will appear in logs</param>
    /// <param name = "applyCommand">A function that, when invoked, will apply the change and return
	/// true, if it succeeds, or otherwise should throw instead.
    /// </param>
	public static GeneralExecutableCommand Of(string description, Func<bool> applyCommand)
	{
		// The description is captured once, while the getter overloads evaluate their description
		// on each read.
		return new GeneralExecutableCommand(() => description, applyCommand);
	}

	/// <summary>Short-hand method to construct a `GeneralExecutableCommand` that wrraps an existing
	/// method that makes real changes.</summary>
	/// <param name = "description">A human-readable string that will appear in logs</param>
	/// <param name = "applyCommand">A function that, when invoked, will apply the change, or
	/// otherwise should throw instead.  The command reports true once it returns.
	/// </param>
	public static GeneralExecutableCommand Of(string description, Action applyCommand)
	{
        // An Action can only report success by returning, so failure must be signalled by
        // throwing.
        return new GeneralExecutableCommand(() => description, () => {
            applyCommand.Invoke();
            return true;
            });
	}

	/// <summary>Short-hand construcctor of a command with a getter and applier added in lambda functions.
	/// 
	/// In most cases, the function should raise an exception if it can't fulfil the command.
	/// Note that thrown exceptions may be accompanied with the full stack trace from where they throw,
	/// without necessarily delimiting the existance of a command.
	/// </summary>
	/// <param name = "getDescription">Function that returns a string summary for the command</param>
	/// <param name = "applyCommand">Function that when invoked, makes the change or raises an exception.  The return value is reported as whether the command was applied.</param>
	public static GeneralExecutableCommand Of(Func<string> getDescription, Func<bool> applyCommand) {
		return new GeneralExecutableCommand(getDescription: getDescription, applyCommand: applyCommand);
	}


	/// <summary>Short-hand construcctor of a command with a getter and applier added in lambda functions.
	/// 
	/// In most cases, the function should raise an exception if it can't fulfil the command.
	/// Note that thrown exceptions may be accompanied with the full stack trace from where they throw,
	/// without necessarily delimiting the existance of a command.
	/// </summary>
	/// <param name = "getDescription">Function that returns a string summary for the command</param>
	/// <param name = "applyCommand">Function that when invoked, makes the change or raises an exception.  The command reports true once it returns.</param>
	public static GeneralExecutableCommand Of(Func<string> getDescription, Action applyCommand) {
		return new GeneralExecutableCommand(getDescription: getDescription, applyCommand: () => {
            applyCommand.Invoke();
            return true;
            });
	}

    /// <summary>Construct a command that merely serves as a text entry in a log of applied commands
    /// during development or debugging or publishing activity.
    /// </summary>
    /// <param name = "description">Description of the comment</param>
	public static GeneralExecutableCommand Comment(string description)
	{
		// Comment commands never change anything and always report that they were applied.
		return new GeneralExecutableCommand(getDescription: () => description, applyCommand: () => true);
	}	

	public static GeneralExecutableCommand Comment(Func<string> getDescription)
	{
		return new GeneralExecutableCommand(getDescription: getDescription, applyCommand: () => true);
	}

	/// <summary>Construct a command that throws the inputted message when invoked.</summary>
	public static GeneralExecutableCommand Throw(string message)
	{
		// The Func<bool> cast selects the Func overload; a lambda that only throws could otherwise
		// bind to either. The throw happens only on apply, not when the command is built.
		return ExecutableCommand.Of(() => $"EXCEPTION: {message}", new Func<bool>(() => {
                throw new Exception(message);
            }));
	}

	/// <summary>
	/// Assemble the inputted list of commands into a list to be invoked in sequence, one after
	/// the other.
	/// </summary>
    /// <remarks>
    /// This is just a wrapper around the "private" constructor in `SequentialCommands`.  It merely
    /// allows the interface type to be mentioned.
    /// </remarks>
	public static IExecutableCommand InSequence(IEnumerable<IExecutableCommand> commands) =>
		new SequentialCommands(commands);

	/// <summary>
	/// Normalise a list-of-lists to produce a single `IExecutableCommand` that is a sequence
	/// of all of these inputted commands.
	/// </summary>
	public static IExecutableCommand InSequence(IEnumerable<IEnumerable<IExecutableCommand>> listOfLists) =>
		new SequentialCommands(listOfLists.Select(InSequence));


	/// <summary>
	/// Normalise a list-of-lists to produce a single `IExecutableCommand` that is a parallel
	/// collection of all of these inputted command lists.
	/// </summary>
	public static IExecutableCommand InParallel(IEnumerable<IEnumerable<IExecutableCommand>> listOfLists) =>
		new ParallelCommands(listOfLists.Select(InSequence));
}
