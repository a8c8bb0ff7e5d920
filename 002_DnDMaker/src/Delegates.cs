/*
 * Declares the callback signatures used to signal that actions, gadgets or sections were added,
 * changed, removed, selected or deselected; each passes the affected item except deselection.
 */
using DnDMaker.DnD;
using SolbeTec.DnD;

namespace DnDMaker
{
    public delegate void ActionAdded(DnDAction _action);
    public delegate void ActionChanged(DnDAction _action);
    public delegate void ActionRemoved(DnDAction _action);
    public delegate void GadgetAdded(IDnDGadgetBase _gadget);
    public delegate void GadgetChanged(IDnDGadgetBase _gadget);
    public delegate void GadgetDeselected();
    public delegate void GadgetSelected(IDnDGadgetBase _gadget);
    public delegate void SectionAdded(DnDSection _section);
}
