using System;

namespace SolbeTec.Resources.ExecutableCommandFramework;

/// <summary>
/// Interface into a command where the instance invokes a program intention when the apply method is invoked.
///
/// This is used in the design as a means to decouple intentions into commands that may be viewed or
/// interrupted or added to or unwound independently from the methods that really invoke the action.
/// </summary>
/// <remarks>
/// In this frame work a command in two time frames:
/// 1. A time frame when the command is constructed.
/// Other data may be read from the system while a command is constructed, but typically the method should not change
/// data except either on the construction thread or in the ApplyCommand() method.
/// 
/// 2. A time frame during application of the command's ApplyCommand() method
/// 
/// The ApplyCommand() method should compute the final state effect.
/// A function may raise commands without knowing what they are, and the caller may add a wrapper to
/// counfigure exception handler behaviour.
/// 
/// Command return state:
/// 
/// In some cases, the commmand is able to determine it needs to do nothing because the change ha already
/// been made earlier, or it determines the conditions were incompatible; or it determines that it
/// definitively can't do what it was asked.
/// 
/// The known-in-advance cases it should return an effective empty Action as its unwinder; in the last case
/// it should throw.
/// </remarks>
public interface IExecutableCommand
{
    /// <summary>
    /// Human readable summary of the command that is to be invoked.
    ///
    /// This allows a record or log of applied commands for debugging or transparency.
    /// </summary>
	public string Description { get; }

    /// <summary>
    /// Whether the command can be safely unwound and reveresed, leaving the project in a precisely identical state.
    /// </summary>
    /// <remarks>
    /// There are plenty of commands where this is impossible.  Many require large file transfers or extensive resource
    /// or API inspection to work out viable, safe or unambiguous unwinders.
    /// 
    /// Having a system that allows unwinding where possible has advantages though, because the worker managing the
    /// command pipeline could implement transactions that rollback on fatal exceptions.
    /// </remarks>
    public bool IsUnwindable { get; }

    /// <summary>An estimation about the amount of time to assume that this command would take relative to others.
    /// This is completely abstract but in a system where most commands need about the same time, it is okay
    /// to just leave it always at 1. Progress tracking can display what fraction of (an estimate of) the
    /// overall operational time has completed from this basis.
    ///	</summary>
	public int ProgressWeight { get; }

    /// <summary>
    /// Apply the command.
    ///
    /// Returns whether the command was applied, and an unwinder that reverses its effect, or null
    /// where the command cannot be unwound.  Throws when the command cannot be applied.
    /// </summary>
    public (bool, Action) ApplyCommand();
}
