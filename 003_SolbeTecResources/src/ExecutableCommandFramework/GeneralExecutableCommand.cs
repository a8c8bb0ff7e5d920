using System;
using System.Diagnostics;

namespace SolbeTec.Resources.ExecutableCommandFramework;

/// <summary>A general model for an executable command, with customisable applier methods.</summary>
/// <remarks>The intention of this class is to separate construction validity from the application of
/// a command and apply an identity to run through the command queue.
/// 
/// The general executable command is constructable from a function in the system that chooses to
/// return actions that aren't just a single command.</remarks>
[DebuggerDisplay("{DebugBrowserSummary,nq}")]
public class GeneralExecutableCommand : IExecutableCommand
{
	/// <summary>
	/// Gets a human-readable description of the command that would be invoked by ApplyCommand()
	/// </summary>
	private readonly Func<string> m_getDescriptionFunc;

	/// <summary>
	/// Applies the change, no matter what, possibly throwing an exception that may need treatment
	/// by the caller.
	/// 
	/// This method should handle its own exceptions before throwing them, if it knows what they
	/// mean.
	/// 
	/// See the remarks on the external Command interface for some recommendations on this update.
	/// </summary>
	private readonly Func<bool> m_applyCommandFunc;

	/// <summary>
	/// This constructor is internal, so GeneralExecutableCommand objects are not mis-constructed
	/// by class users.  Instead, use static constructors in the companion ExecutableCommand type.
	/// </summary>
	/// <param name = "getDescription">Function that returns a human readable descriptio nof the change the
	/// command will make when invoked.</param>
	/// <param name = "applyCommand"> Function that applies the change, possibly throwing an exception that
	/// may need catching and handling</param>
	internal GeneralExecutableCommand(Func<string> getDescription, Func<bool> applyCommand)
	{
		// Neither delegate is checked for null; a null fails only when Description or ApplyCommand
		// is used.
		m_getDescriptionFunc = getDescription;
		m_applyCommandFunc = applyCommand;
	}


	/// <summary>
	/// The description is computed on each read, so it can reflect state at the time of logging.
	/// </summary>
	public string Description => m_getDescriptionFunc();
	/// <summary>
	/// Always false, matching the null unwinder returned by ApplyCommand.
	/// </summary>
	public bool IsUnwindable => false; //Command has no custom unwind function
	public int ProgressWeight => 1; //This command has per-action weight of 1

	/// <summary>
	/// The unwinder is always null here. Callers must check IsUnwindable or test for null before
	/// invoking it.
	/// </summary>
	public (bool, Action?) ApplyCommand()
	{
        return (m_applyCommandFunc(), null);
	}
	
	/// <summary>
	/// RootHidden shows the summary's contents in place of the property node in the debugger.
	/// </summary>
	[DebuggerBrowsable(DebuggerBrowsableState.RootHidden)]
	internal string DebugBrowserSummary => $"{Description} (not unwindable)";
}
