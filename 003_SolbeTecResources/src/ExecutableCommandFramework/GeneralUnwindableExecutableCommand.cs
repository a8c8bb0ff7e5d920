using System;
using System.Diagnostics;

namespace SolbeTec.Resources.ExecutableCommandFramework;

/// <summary>A general model for an executable command, with customisable applier methods and undoers.</summary>
/// <remarks>The intention of this class is to separate construction validity from the application of
/// a command and apply an identity to run through the command queue.
/// 
/// The general unwindable executable command is constructable from a function in the system that chooses to
/// return actions that aren't just a single command, for example where actions should be bundled onto the
/// undo queue as a single operator for the user.</remarks>
[DebuggerDisplay("{DebugBrowserSummary,nq}")]
public class GeneralUnwindableExecutableCommand : IExecutableCommand
{
	/// <summary>
	/// Gets a human-readable description of the command that would be invoked by ApplyCommand()
	/// </summary>
	private readonly Func<string> m_getDescriptionFunc;

	/// <summary>
	/// Applies the change, no matter what, possibly throwing an exception that may need treatment
	/// by the caller, and returning a function to "unwrite" the command or do nothing explicitly if the function has already
	/// been done.
	///
	/// The second purpose is so it can chose not to return an unwinder when it either knows from its state that the
	/// command would leave the project in a condition different to when it was issued, or so it can notify progress,
	/// for example where it discovers it on closer analysis to be a bad command and to just need to stop without having
	/// changed anything.
	/// </summary>
	private readonly Func<(bool Applied, Action Undoer)> m_applyCommandAndGetUnwinderFunc;


	/// <summary>
	/// This constructor is internal, so GeneralUnwindableExecutableCommand objects are not mis-constructed
	/// by class users.  Instead, use static constructors in the companion UnwindableCommand type.
	/// </summary>
	/// <param name = "getDescription">Function that returns a human readable descriptio nof the
	/// change the command will make when invoked.</param>
	/// 
	/// <param name = "applyCommandAndGetUnwinderFunc"> Function that applies the change, possibly
	/// throwing an exception that may need catching and handling, and returning a closure to undo the
	/// command's effect, or to know from the inputted state that the function should not be undone
	/// because the command did nothing (already has been done or was invalid)</param>
	internal GeneralUnwindableExecutableCommand(Func<string> getDescription, Func<(bool, Action)> applyCommandAndGetUnwinderFunc)
	{
		// Neither delegate is checked for null; a null fails only when used.
		m_getDescriptionFunc = getDescription;
		m_applyCommandAndGetUnwinderFunc = applyCommandAndGetUnwinderFunc;
	}

	public string Description => m_getDescriptionFunc();
	/// <summary>
	/// Reported as true even when the applier may return a no-op unwinder for a command that
	/// changed nothing.
	/// </summary>
	public bool IsUnwindable => true; //This type is always unwindable
	public int ProgressWeight => 1; //This command has per-action weight of 1

	/// <summary>
	/// The applier runs on every call with no guard, so applying twice repeats the effect and
	/// yields a second unwinder.
	/// </summary>
	public (bool, Action) ApplyCommand() => m_applyCommandAndGetUnwinderFunc();
	
	[DebuggerBrowsable(DebuggerBrowsableState.RootHidden)]
	internal string DebugBrowserSummary => $"{Description} (unwindable)";
}
