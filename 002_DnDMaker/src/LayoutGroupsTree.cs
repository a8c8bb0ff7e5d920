/*
 * Mirrors the gadgets of the action being edited as a tree: AddArgumentGadget adds a node per
 * gadget, recursing into stack panel and grid children, and records node-to-gadget pairs in a map.
 * Tree selections are reported through OnGadgetSelected, while Select highlights a node without
 * echoing that event. Dragging a node moves its gadget between stack panels and undoes the move
 * when the target is not one. SetAction clears tree and map.
 */
#region

using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.DnD;
using SolbeTec.DnD.Gadgets;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;

#endregion

namespace DnDMaker
{
	internal class LayoutGroupsTree
	{
		private readonly DnDMakerModule m_module;
		public           WeakEvent<GadgetSelected> OnGadgetSelected { get; set; }

		public DnDMaker.DnD.DnDAction CurrentAction;

		private TreeViewNode m_defaultGroup;

		/// <summary>
		/// Node-to-gadget lookup; replaced with a new empty map whenever an action is applied, and
		/// searched by value for reverse lookups.
		/// </summary>
		private IDictionary<TreeViewNode, IDnDGadgetBase> m_gadgetNodeMap = new Dictionary<TreeViewNode, IDnDGadgetBase>();

		private readonly TreeView m_treeView;
		/// <summary>
		/// Set only while Select moves the highlight, so NodeSelected does not raise
		/// OnGadgetSelected for a change made from code.
		/// </summary>
		private          bool     m_ignoreSelectEvent;

		public LayoutGroupsTree ( DnDMakerModule _module, Window _window )
		{
			m_module = _module;
			m_treeView = _window.FindGadget<TreeView>( "tree_groups" );
			m_treeView.OnNodeSelected += NodeSelected;
			m_treeView.OnNodeDropped  += NodeDropped;
		}

		/// <summary>
		/// Node tags hold the gadgets, so the dragged node's tag is the gadget to move and each
		/// parent's tag tells whether it is a stack panel.
		/// </summary>
		private void NodeDropped ( TreeViewNode _gadgetdropped, TreeViewNode _oldParent, TreeViewNode _newParent, int _newIndex )
		{
			GUIBase fi= _gadgetdropped.Tag as GUIBase;
			if ( fi == null )
			{
				return;
			}
			var oldPanel = _oldParent.Tag as DnDStackPanel;
			var newPanel = _newParent.Tag as DnDStackPanel;

			if ( oldPanel != null )
			{
				if ( oldPanel != newPanel )
				{
					fi.RemoveFromParent();
				}
				else
				{
					// Reorder within the same panel: detach and reinsert at the dropped index.
					fi.RemoveFromParent();
					newPanel.AddChildGadget( fi, _newIndex );
					return;
				}
			}
			if ( newPanel != null )
			{
				fi.Left = new GUIAlignmentInput( 0, eGUIAlignmentMode.PIXEL );
				fi.Top = new GUIAlignmentInput( 0, eGUIAlignmentMode.PIXEL );
				newPanel.AddChildGadget( fi, _newIndex );
			}
			else
			{
				// Target is not a stack panel: warn, put the node back under its old parent and
				// append the already detached gadget to its old panel, without restoring its old
				// index.
				m_module.ShowPopUp( "DnDMaker_CantParentGadget" );
				_newParent.RemoveNode( _gadgetdropped );
				_oldParent.AddNode( _gadgetdropped );
				if ( oldPanel != null )
				{
					oldPanel.AddChildGadget( fi );
				}
			}
		}

		private void NodeSelected ( TreeViewNode _gadgetselected )
		{
			if ( m_ignoreSelectEvent )
				return;

			IDnDGadgetBase gadget;
			if ( OnGadgetSelected != null && m_treeView.SelectedNode != null &&
			     m_gadgetNodeMap.TryGetValue( m_treeView.SelectedNode, out gadget ) )
				OnGadgetSelected.Throw( gadget );
		}

		public void SetAction ( DnDMaker.DnD.DnDAction _action )
		{
			ApplyAction( _action );
		}

		public void RemoveGadget ( IDnDGadgetBase _gadget )
		{
			// Reverse lookup; when no entry matches, FirstOrDefault yields a default pair whose
			// key is null.
			KeyValuePair<TreeViewNode, IDnDGadgetBase> kvp = m_gadgetNodeMap.FirstOrDefault(
				_kvp => _kvp.Value == _gadget );
			TreeViewNode node = kvp.Key;
			if ( node == null )
				return;

			m_treeView.RemoveNode( node );
			m_gadgetNodeMap.Remove( node );
		}

		#region Private Methods

		private void ApplyAction ( DnDMaker.DnD.DnDAction _action )
		{
			CurrentAction = _action;
			m_treeView.RemoveAllNodes();
			m_gadgetNodeMap = new Dictionary<TreeViewNode, IDnDGadgetBase>();
			m_treeView.SelectedNodes.Clear();
		}

		public void Select ( IDnDGadgetBase _gadget )
		{
			if ( m_treeView == null )
				return;


			KeyValuePair<TreeViewNode, IDnDGadgetBase> kvp = m_gadgetNodeMap.FirstOrDefault(
				_kvp => _kvp.Value == _gadget );
			TreeViewNode node = kvp.Key;
			if ( node == null )
				return;

			m_ignoreSelectEvent = true;
			m_treeView.SelectNode( node, true, true, false );
			m_ignoreSelectEvent = false;
		}

		public void Deselect()
		{
			m_treeView.SelectedNodes.Clear();
		}

		/// <summary>
		/// Builds the label, then places the node under _parent, or else under the nearest stack
		/// panel above the current selection, where the gadget is also moved into that panel.
		/// </summary>
		public void AddArgumentGadget ( IDnDGadgetBase _gadget, TreeViewNode _parent = null )
		{
			if ( m_treeView == null )
				return;

			IDnDArgumentGadget argumentGadget = _gadget as IDnDArgumentGadget;
			string            name;
			Label             nameLabel;

			if ( argumentGadget != null )
			{
				name = string.Format( "{0}: {1}", Language.GetString( argumentGadget.LocalisedGadgetName ),
				                      argumentGadget.TagName );
				nameLabel = MakeItem( name );

				// Keeps the label caption in step with TagName; once the label is gone, the
				// handler unsubscribes itself on its next call.
				argumentGadget.OnPropertyChanged += delegate ( IDnDArgumentGadget _sender, string _property, object _value )
				{
					if ( _property != "TagName" )
					{
						return;
					}
					if ( nameLabel == null || nameLabel.Destroyed )
					{
						argumentGadget.OnPropertyChanged.RemoveThis();
						return;
					}
					nameLabel.Caption = string.Format( "{0}: {1}", Language.GetString( argumentGadget.LocalisedGadgetName ),
					                                   argumentGadget.TagName );
				};
			}
			else
			{
				name = Language.GetString( _gadget.LocalisedGadgetName );
				nameLabel = MakeItem( name );
			}

			TreeViewNode parent = _parent;


			// Walk up from the selected node to the first ancestor whose tag is a stack panel;
			// none found leaves parent null.
			if ( parent == null && m_treeView.SelectedNode != null && !m_treeView.SelectedNode.Destroyed )
			{
				
				parent = m_treeView.SelectedNode;
				while ( parent != null && !(parent.Tag is DnDStackPanel) )
				{
					parent = parent.ParentNode;
				}
				
				if ( parent != null )
				{
					var panel = parent.Tag as DnDStackPanel;
					GUIBase fi = _gadget as GUIBase;
					if ( fi.parent != null )
					{
						fi.RemoveFromParent();
					}
					panel.AddChildGadget( fi );
				}
			}

			TreeViewNode node = m_treeView.AddNode( nameLabel, parent ?? m_defaultGroup );
			node.StyleName = "library_tree_node";
			node.Tag = _gadget;

			m_gadgetNodeMap.Add( node, _gadget );


			// Containers recurse with this node as explicit parent, so children skip the selection
			// search and nest under it; nodes are expanded to show them.
			DnDStackPanel stackPanel = _gadget as DnDStackPanel;
			if ( stackPanel != null )
			{
				foreach ( IDnDGadgetBase subGadget in stackPanel.StackedGadgets.OfType<IDnDGadgetBase>() )
				{
					AddArgumentGadget( subGadget, node );
				}

				node.Expanded = true;
			}
			else
			{
				DnDGrid gridPanel = _gadget as DnDGrid;
				if ( gridPanel != null )
				{
					// Grid children sit one level down, inside each of the grid's own gadgets.
					foreach ( GUIBase gum in gridPanel.Gadgets )
					{
						foreach ( IDnDGadgetBase item in gum.ChildGadgets.OfType<IDnDGadgetBase>() )
						{
							AddArgumentGadget( item, node );
						}
					}
					node.Expanded = true;
				}
			}
			m_treeView.ContextMenu.AttachToGadget( node, true );
			m_treeView.RequireRender = true;
		}

		private Label MakeItem ( string _name )
		{
			return new Label
			{
				LayoutID  = new LayoutID( "name" ),
				Caption   = _name,
				StyleName = "library_tree_label"
			};
		}

		#endregion
	}
}
