using System;
using System.Linq;
using SolbeTec.DnD;
using SolbeTec.GUI;

namespace DnDMaker.LayoutWizard
{
    internal partial class LayoutWizArgItem
    {
        /// <summary>
        /// Selects the argument type stored as "Organization.Name" (as Serialize writes it), which
        /// builds its gadget through the type box's selection change. An empty or unknown name
        /// leaves the row as it is.
        /// </summary>
        public void SetGadget(string _gadget)
        {
            if (string.IsNullOrEmpty(_gadget) || m_argType == null)
                return;

            for (int i = 0; i < m_argType.SelectionListBox.Items.Count; ++i)
            {
                DndGadgetInfo? info = m_argType.SelectionListBox.Items[i].Tag as DndGadgetInfo?;
                if (!info.HasValue)
                    continue;

                IDnDArgumentGadget gadget = (IDnDArgumentGadget)Activator.CreateInstance(info.Value.Type);
                if (string.Format("{0}.{1}", gadget.Organization, gadget.Name) == _gadget)
                {
                    m_argType.Select(i);
                    return;
                }
            }
        }

        /// <summary>The argument's tag in the action's code: the gadget's own tag, else one made from the caption.</summary>
        public string GetTagName(int _index)
        {
            if (m_gadget != null && !string.IsNullOrEmpty(m_gadget.TagName))
                return m_gadget.TagName;

            string tag = new string(GetCaption().Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
            return tag.Length == 0 || char.IsDigit(tag[0]) ? "arg" + _index : tag;
        }
    }
}
