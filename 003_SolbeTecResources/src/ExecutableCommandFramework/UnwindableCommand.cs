using System;
using System.Linq;

namespace SolbeTec.Resources.ExecutableCommandFramework;

/// <summary>
/// Factory methods for unwindable commands; ApplyCommand returns the unwinder together with the
/// applied flag.
/// </summary>
public static class UnwindableCommand {

	/// <summary>
	/// Constructor for an undoable command.
	/// 
	/// For undoable commands, we want to make
	///  1. A closure that encapsulates the command, including its
	///  dependent variables - the inputs to the command.
    ///  
	/// 2. A closure that flips the bits as they were before the inputted command,
	///  and defines an undoable closure in effect without clearing its own
    ///  contents on an undo.
	/// </summary>
	/// <param name = "getDescription">Summary function for the command that raises this</param>
	/// <param name = "apply">Closure that invokes the command to alter something</param>
	/// <param name = "unwind">Closure that reverses the change made by `apply`.</param>
	/// <remarks>
	/// Note - this is an easier interface to call as a client of the caller, because C# recognises the
	/// interface overload, and infers convertion of the two input methods into function type.
	/// 
	/// The other overload, accepting lambdas, might be needed if the caller wants to be wrapper the command
	/// being constructed with an error handler
	/// </remarks>
	public static GeneralUnwindableExecutableCommand Of(
        Func<string> getDescription,
        Action apply,
        Action unwind)
	{
		// The unwind Action is returned only after apply completes. If apply throws, no unwinder
		// is handed out, so a partly applied change is not reversed by this path.
		return new GeneralUnwindableExecutableCommand(getDescription, applyCommandAndGetUnwinderFunc: () => {
            apply.Invoke();
			// The same unwind delegate is returned on every apply; it is not rebuilt per
			// invocation.
			return (true, unwind);
            });
	}
	

	/// <summary>This method makes an unwindable command.</summary>
	/// <param name = "getDescription">Method that returns a printable description of the command</param>
	/// <param name = "applyWithReturnedUnwinder">A function that when invoked comuputes the effect, applying
	/// a change on behalf of the command and returns whether it succeeded.
	/// 
	/// However, there are three situations where an unwound method cannot be safely invoked, or is unnecessary
	/// because nothing was done.  The command can return an alternative, Action that performs no action when
	/// these return conditions are met:
	/// * Nothing was done, for example because a command applies to a resource that does not exist (1)
	/// * The command was already effective when invoked, due to a previous marker or command (2)
	/// * The command detected that it could not succeed, and stopped short, doing nothing (3)
	/// 
	/// However, if none of these are relevant and the command doesn't know whether it would have worked
	/// rather than because of some error, it should throw an exception rather than trying to generate the
	/// unwound reverse function.
	/// </param>
	///	<exception cref = "Exception">Throws an exception if the command cannot be applied.  This may be an other condition, or
	/// may result from the command forgetting to handle a nonthrowing error raised by the definitions of the
	/// lambda function parameters.</exception>
	///		
	public static GeneralUnwindableExecutableCommand Of(
		Func<string> getDescription,
		Func<(bool, Action)> applyWithReturnedUnwinder)
	{
		// The supplied function decides the applied flag and the unwinder itself, and can return a
		// no-op Action when nothing changed.
		return new GeneralUnwindableExecutableCommand(getDescription, applyWithReturnedUnwinder);
	}
}
