/*
 * Groups several undo commands so they act as a single undo step. Undo runs the commands last to
 * first and Redo runs them first to last. Both return null rather than any object from the inner
 * commands. The group takes its resource context from its first command.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace SolbeTec.Resources
{
    [DataContract]
    public class MultiUndoRedoCommand : IUndoRedoCommand
    {
        [DataMember]
    public IList<IUndoRedoCommand> Commands;
        [DataMember]
    public string Desc;
    
        /// <summary>
        /// An empty Commands list gives a null context, and UndoStack.StoreUndoCommand drops any
        /// command whose context is null.
        /// </summary>
        public ResourceBase Context => Commands.FirstOrDefault()?.Context;
    
        public MultiUndoRedoCommand()
        { }
    
        public MultiUndoRedoCommand(IList<IUndoRedoCommand> _commands, string _undoDescription)
        {
            Commands = _commands;
            Desc = _undoDescription;
        }
    
        /// <summary>
        /// Commands are undone in reverse order, so later commands that depend on earlier ones are
        /// reverted first.
        /// </summary>
        public object Undo()
        {
            foreach (var command in Commands.Reverse())
            {
                command.Undo();
            }
            return null;
        }
        /// <summary>
        /// Redo replays the commands in their stored order, which is the reverse of Undo.
        /// </summary>
        public object Redo()
        {
            foreach (var command in Commands)
            {
                command.Redo();
            }
            return null;
        }
        public string Description => Desc;
        public ResourceLocator PropertyLocator => null;

        /// <summary>
        /// Always reports the runtime class name; the setter throws away whatever value it is
        /// given, so deserialising cannot change it.
        /// </summary>
        [DataMember]
        public string resourceType { get => GetType().Name; set { } }
    }
}
