using System;

namespace SolbeTec.Resources.ExecutableCommandFramework
{
    /// <summary>
    /// A command in an undoable step pipeline. ApplyCommand returns a pair: success flag, and
    /// either an undo action or a failure diagnostic action, so callers must read the flag before
    /// running the action.
    /// </summary>
    public interface IExecutableCommand
    {
        // A description of the command.
        string Description { get; }

        // The amount the progress should advance once this command is processed.
        int ProgressWeight { get; }

        // Returns true if the result of this command is unwindable. False if this command marks a point of no return.
        // A command should be about as unwindable as the next one in the command pipeline.
        // Not unwindable is really only meaningful if this is part of a pipeline with transactional commands, otherwise
        // all commands that exist of datafiles should just be unwindable.
        bool IsUnwindable { get; }

        // Applies the command to the attached DataContext.
        // If we succeeded we return true and an action that can be used to undo the command.
        // If we failed we return false and an action that can dump the log or any other neccesary debug info on the fail.
        // For a command that can fail if we undo the command it should recheck the status of the operation
        // that can fail and relog what is needed before deciding if it needs to re-attempt the operation.
        (bool, Action) ApplyCommand();
    }
}
