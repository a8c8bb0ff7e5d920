using System.Collections;
using System.Collections.Generic;

using SolbeTec.Resources;


namespace SolbeTec.Inspector
{
    /// <summary>
    /// Receives the member list to add to. No value or index is passed.
    /// </summary>
    public delegate void ArrayAdd(List<object> _member);
    /// <summary>
    /// The list itself is passed in along with the position to remove. The bool result tells the
    /// caller how the removal went.
    /// </summary>
    public delegate bool ArrayRemove(List<object> _member, int index);

    // Your IInspectorProxy allows you to supply a context-dependent edit object
    // for whole-graph undo instead of doing the whole-graph undo in setters on the `Target` object
    // If your property setters modify sub-structures
    public interface IInspectorProxy
    {
        object Target { get; set; }
        IEnumerable<object> GetUndoObjects(object _target);
    }

    public delegate bool InspectableInputAcceptor(object _value);

    public enum eInspectorRangeType
    {
        Integer,
        Float
    }
}
