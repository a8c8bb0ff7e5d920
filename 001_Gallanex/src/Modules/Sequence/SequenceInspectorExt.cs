/*
 * Extends the resource inspector for GMSequence items by declaring that they have a preview, and
 * hands back a new preview gadget bound to each inspected item.
 */
using System;
using SolbeTec.GUI.Gadgets.Sequences;
using SolbeTec.GUI.Gadgets.Sequences.Canvas;
using SolbeTec.Inspector;
using SolbeTec.Resources;

namespace Gallanex.Modules.Sequence
{
    class SequenceInspectorExt : InspectorResourceExt
    {
        public override Type SupportedType => typeof(GMSequence);
        public override Boolean HasPreviewGadget => true;

        public override IInspectorPreviewGadget GetPreviewGadget(Object _item, IInspectorModule _module)
        {
            SequencePreviewGadget gadget = new SequencePreviewGadget();
            // The module argument goes unused; only the item reaches the gadget.
            gadget.SetSource(_item);
            return gadget;
        }
    }
}
