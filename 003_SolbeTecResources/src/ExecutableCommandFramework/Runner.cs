#define TRACE

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using SolbeTec.Resources;

namespace SolbeTec.Resources.ExecutableCommandFramework
{
    /// <summary>
    /// Runs trees of IExecutableCommand, where SequentialCommands and ParallelCommands nest other
    /// commands and every other command is a leaf that gets applied.
    /// </summary>
    public static class Runner
    {
        public class LegacyBoolReturningCommandException : Exception
        {
            public LegacyBoolReturningCommandException(string message) : base(message)
            {

            }
        }


        static int SequenceExecNumber = 0;

        public static Action<string>? StandardTraceAction 
        {
            get
            {
                // Each read of this property takes a new number, so a caller should read it once
                // per RunSequence call to keep all lines of one run under the same prefix.
                int battleId = Interlocked.Increment(ref SequenceExecNumber);
                string tracePrefix = $"RunSequence {battleId} | ";
                // The prefix is captured once, so every line traced through the returned action
                // carries the same sequence number.
                return (string s) =>
                {
                    Trace.WriteLine(tracePrefix + s);
                };
            }
        }


        // If 'traceAction' is null, then no tracing will be done.
        // If 'updateProgressBarAction' is null then no progress monitoring will be done.
        //
        // ApplyCommand is called consecutively across all the commands (and nested commands) in the
        // 'commandsSequence'.  Commands inside a ParallelCommands list are applied concurrently,
        // unless 'forceSerial' is true, in which case they are also applied one after another.
        //
        // If any command fails, the unwind actions of the unwindable commands applied so far are run
        // in reverse order and the exception is rethrown.
        //
        public static void RunSequence(IEnumerable<IExecutableCommand> commandsSequence, 
            Action<string>? traceAction = null, // If null, then no tracing is done
            Action<int, int>? updateProgressBarAction = null, // If null, then no progress monitoring is done
            bool forceSerial = false                          // If true, then also 'ParallelCommands' lists will be executed sequentially in one-thread.
            )
        {
            Stopwatch stopwatch = Stopwatch.StartNew();
            int executedCommandCount = 0;

            int progressBarTotal = 0;
            if (updateProgressBarAction != null)
            {
                // The total is summed with a serial walk because the lambda adds to a local
                // without locking; the order of leaves does not change the sum.
                VisitCommandsInTree(commandsSequence, /*forceSerial*/ true, (IExecutableCommand cmd) =>
                {
                    progressBarTotal += cmd.ProgressWeight;
                });
            }
            int progressBarValue = 0;

            // Each entry pairs a description getter with the unwind action, in the order commands
            // completed; in parallel runs that order is the order of completion, not the order in
            // the list.
            List<(Func<string>, Action)> lockableUnwindActions = new List<(Func<string>, Action)>();

            try
            {
                VisitCommandsInTree(commandsSequence, forceSerial, (IExecutableCommand cmd) =>
                {
                    try
                    {
                        traceAction?.Invoke(cmd.Description + UnwindableMessage(cmd));

                        // Every leaf is applied even when it fails by returning false, so a
                        // non-unwindable command that returns false has already done its work
                        // before the exception is thrown.
                        var (success, unwindAction) = cmd.ApplyCommand();
                 
                        if (!cmd.IsUnwindable)
                        {
                            // ExecutableCommands that don't return an unwind function (i.e. they are not reversible)
                            // should return a 'true' success status, and not give a return value for an 'unwind action'.
                            //
                            if (!success)
                            {
                                // Legacy support for false-return-value failure reporting.
                                throw new LegacyBoolReturningCommandException("Command returned false success status.");
                            }
                            else if (unwindAction != null)
                            {
                                // This exception is thrown in case an 'unwindable command' forgot to have its
                                // IsUnwindable property set to true.
                                throw new InvalidOperationException("Non-unwindable command returned an unexpected unwind function");
                            }
                        }

                        // Only unwindable commands are recorded, so only their effects are rolled
                        // back when a later command fails.
                        if (cmd.IsUnwindable)
                        {
                            // Parallel.ForEach can run this body on several threads, so the shared
                            // list is locked while adding.
                            lock (lockableUnwindActions)
                            {
                                lockableUnwindActions.Add((() => cmd.Description, unwindAction!));
                            }
                        }

                        if (updateProgressBarAction != null)
                        {
                            // Interlocked keeps the running total exact across threads, but the
                            // value passed on can be read after another thread has already added
                            // to it, so reported values may arrive out of order.
                            Interlocked.Add(ref progressBarValue, cmd.ProgressWeight);
                            updateProgressBarAction(progressBarValue, progressBarTotal);
                        }

                        Interlocked.Increment(ref executedCommandCount);
                    }
                    catch (Exception ex)
                    {
                        // Build up the failure string
                        string failure = "IExecutableCommand failed with unhandled exception:" + "\n    " + ex.Message +
                                                                                           "\n    IExecutableCommand: " + cmd.Description;

                        // With no trace action the failure text is built but never shown; the
                        // exception still propagates.
                        if (traceAction != null)
                        {
                            // Show the trace output here in the debugger (since the tracing will not catch it).
                            MessageIO.ShowDebugInfo(failure);

                            traceAction(failure);
                        }

                        // Rethrowing keeps the original stack trace; from inside Parallel.ForEach
                        // it reaches the outer catch wrapped in an AggregateException.
                        throw;
                    }
                });
            }
            catch (Exception)
            {
                stopwatch.Stop();
                // Unwinding happens after the whole tree walk has stopped, so every completed
                // unwindable command is in the list by then.
                ApplyUnwinding(lockableUnwindActions, traceAction);
                // When unwinding itself throws, RunSequenceUnwindException replaces this rethrow
                // and the original failure is not its inner exception.
                throw;
            }

            stopwatch.Stop();

            traceAction?.Invoke($"Sequence took {stopwatch.ElapsedMilliseconds}ms ({executedCommandCount} commands)");
        }


        /// <summary>
        /// Visits every leaf command in enumeration order, descending into nested lists.
        /// </summary>
        static void VisitCommandsInTree(IEnumerable<IExecutableCommand> commands, bool forceSerial, Action<IExecutableCommand> visitAction)
        {
            foreach (var cmd in commands)
            {
                VisitCommandsInTree(cmd, forceSerial, visitAction);
            }
        }


        static void VisitCommandsInTree(IExecutableCommand cmd, bool forceSerial, Action<IExecutableCommand> visitAction)
        {
            if (cmd is SequentialCommands seqCmds)
            {
                VisitCommandsInTree(seqCmds.m_commands, forceSerial, visitAction);
            }
            else if (cmd is ParallelCommands parallelCmds)
            {
                if (forceSerial)
                {
                    VisitCommandsInTree(parallelCmds.m_commands, forceSerial, visitAction);
                }
                else
                {
                    // With forceSerial false, the children of a ParallelCommands list are visited
                    // concurrently, so visitAction must be safe to call from several threads.
                    Parallel.ForEach(parallelCmds.m_commands, (cmd2) => VisitCommandsInTree(cmd2, forceSerial, visitAction));
                }
            }
            else
            {
                visitAction(cmd);
            }
        }


        static string UnwindableMessage(IExecutableCommand cmd)
        {
            if (cmd.IsUnwindable)
                return " (unwindable)";
            else
                return "";
        }


        /// <summary>
        /// Runs unwind actions from the last recorded to the first, so later changes are undone
        /// before the ones they depend on.
        /// </summary>
        static void ApplyUnwinding(List<(Func<string>, Action)> unwindingActions, Action<string>? traceAction)
        {
            int unwoundCount = unwindingActions.Count;

            if (unwoundCount > 0)
            {
                if (traceAction != null)
                {
                    traceAction($"Unwinding commands.  {unwoundCount} x unwind commands to be unwound:");
                }
                Exception? lastEx = null;
                try
                {
                    // An empty list gives no trace output and nothing is thrown.
                    while (unwoundCount > 0)
                    {
                        unwoundCount--;
                        var (descriptionGetter, unwindAction) = unwindingActions[unwoundCount];

                        // Trace out the unwind message
                        if (traceAction != null)
                            traceAction(descriptionGetter());

                        unwindAction();
                    }
                }
                catch (Exception ex)
                {
                    // Once this is set, the remaining earlier entries are never unwound.
                    lastEx = ex;
                }
                
                // The first unwind action that throws stops the unwinding.
                if (lastEx != null)
                {
                    // Throw a RunSequenceUnwindException carrying the exception thrown during unwind
                    throw new RunSequenceUnwindException("Failed during unwinding", lastEx);
                }
            }
        }

    } // end of (static) Runner



    // This is an exception type that is thrown from the RunSequence method when an unwind action
    // throws while unwinding the commands applied so far.
    internal class RunSequenceUnwindException : Exception
    {
        public RunSequenceUnwindException()
            : base()
        {
        }


        public RunSequenceUnwindException(string message)
            : base(message)
        {
        }


        public RunSequenceUnwindException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

} // end of SolbeTec.Resources.ExecutableCommandFramework namespace
