/*
 * Fills the window's gadget library tree with one labelled node per installed gadget type; each
 * node's tag is a factory that makes a new instance on every call.
 */
using System;
using SolbeTec.DnD;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;

#region


#endregion

namespace DnDMaker
{
	internal class GuiGadgetTree
	{
		private readonly TreeView m_treeView;

		public GuiGadgetTree ( Window _window )
		{
			m_treeView = _window.FindGadget<TreeView>( "tree_gadgets" );
			PopulateTree();
		}

		public void PopulateTree ()
		{
			if ( m_treeView == null )
				return;

			foreach ( DndGadgetInfo info in SolbeTec.DnD.DnDManager.GetInstalledGadgets() )
			{
				TreeViewNode node = m_treeView.AddNode( MakeItem( info ) );
				// Per-iteration copy so each factory captures its own gadget info.
				DndGadgetInfo _info = info;
				node.Tag = new Func<IDnDGadget>( () => (IDnDGadget)Activator.CreateInstance( _info.Type ) );
			}
		}

		private GUIBase MakeItem ( DndGadgetInfo _info )
		{
			return new Label
			{
				LocalisationCaption = _info.LocalisedName,
				StyleName           = "library_tree_label",
			};
		}
	}
}
