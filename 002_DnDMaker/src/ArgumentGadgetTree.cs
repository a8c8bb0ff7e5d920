/*
 * Fills the argument tree with one labelled node per installed argument gadget. Each node's Tag
 * holds a factory delegate that makes a fresh instance of that gadget type on every call.
 */
using System;
using SolbeTec.DnD;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;

namespace DnDMaker
{
    internal class ArgumentGadgetTree
    {
        private readonly TreeView m_treeView;

        public ArgumentGadgetTree(Window _window)
        {
            m_treeView = _window.FindGadget<TreeView>("tree_arguments");
            PopulateTree();
        }

        public void PopulateTree()
        {
            if (m_treeView == null)
            {
                return;
            }

            var gadgets = DnDManager.GetInstalledArguments();
            foreach (var gadget in gadgets)
            {
                var node = m_treeView.AddNode(MakeItem(gadget));
            
                // Copied to a local so each lambda captures its own gadget; otherwise, under older
                // foreach semantics, every lambda would share the loop variable and build the last
                // type.
                var localGadget = gadget;
                node.Tag = new Func<IDnDArgumentGadget>(()=> (IDnDArgumentGadget)Activator.CreateInstance(localGadget.Type));
            }

        }

        private GUIBase MakeItem(DndGadgetInfo _info)
        {
            var label =  new Label()
                     {
                         LocalisationCaption = _info.LocalisedName,
                         StyleName = "library_tree_label"
                     };
            return label;

        }

    }
}
