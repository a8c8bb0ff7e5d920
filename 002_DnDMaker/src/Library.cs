/*
 * Keeps a TreeView of one library, its sections and its actions in step with the DnD model
 * objects, each node's Tag holding the library, section or action it shows. SetLibrary rebuilds
 * the tree from a DnDLibrary; AddSection, AddAction, RenameSelectedNode, RemoveSectionOrAction and
 * drag-and-drop then change the tree and the tagged objects. Build walks the tree back into a new
 * DnDLibrary with fresh section objects but the same action instances. m_actionNodes maps actions
 * to their nodes for Select and GetAllActions. Most public methods return early until SetLibrary
 * has created the root node.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.ComponentModel;
using SolbeTec;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;
using DnDMaker.DnD;

namespace DnDMaker
{
	internal class Library
	{
		/// <summary>
		/// Raised by AddSection with the new DnDSection, after the rename edit has started but
		/// before it completes.
		/// </summary>
		public WeakEvent<SectionAdded> OnAddedSection { get; set; }
		/// <summary>
		/// Raised once for each action node removed, including actions nested anywhere under a
		/// removed section.
		/// </summary>
		public WeakEvent<ActionRemoved> OnRemoveAction { get; set; }

		/// <summary>
		/// Filled only by CreateActionNode and replaced wholesale by SetLibrary; removing nodes
		/// leaves entries behind, which Select drops lazily once their node is destroyed.
		/// </summary>
		private IDictionary<DnDAction, TreeViewNode> m_actionNodes = new Dictionary<DnDAction, TreeViewNode>();
		private readonly DnDMakerModule m_module;
		private readonly TreeView m_treeView;

		/// <summary>
		/// Reset by each Build so every built library gets at most one "Default" section for
		/// actions that sit directly under the root.
		/// </summary>
		private DnDSection m_fallbackSection;
		private TreeViewNode m_libraryNode;

		public Library(DnDMakerModule _module, Window _window)
		{
			m_module = _module;
			m_treeView = _window.FindGadget<TreeView>("tree_library", true);
			m_treeView.StartExpanded = true;
			m_treeView.AcceptDraggedNodes = true;
			m_treeView.OnNodeDropped += NodeDropped;
		}

		/// <summary>
		/// Undoes a drop onto an action node by moving the dragged node back under its old parent;
		/// drops onto sections or the root are kept as they are.
		/// </summary>
		private void NodeDropped(TreeViewNode _gadgetdropped, TreeViewNode _oldparent, TreeViewNode _newparent, int _newindex)
		{
			if (_newparent.Tag is DnDAction)
			{
				m_module.ShowPopUp("DnDMaker_CantParentAction");
				_newparent.RemoveNode(_gadgetdropped);
				_oldparent.AddNode(_gadgetdropped);
				m_module.EditSection();
			}
		}


		/// <summary>
		/// Position and buttons are ignored; any double-click on a node runs the edit command for
		/// the current selection.
		/// </summary>
		private void MouseDoubleClick(float _mousex, float _mousey, eMouseButtons _buttons)
		{
			if (m_treeView.SelectedNode != null)
				SolbeTec.Plugins.Command.execute("dndmaker_editnode");
		}

		/// <summary>
		/// Returns null if the root tag is not a DnDLibrary. Name and TranslationFiles are taken
		/// from the tagged library, and the structure comes from the current tree order, so drags
		/// and renames are reflected.
		/// </summary>
		public DnDLibrary Build()
		{
			var library = m_libraryNode.Tag as DnDLibrary;
			if (library == null)
			{
				return null;
			}

			var returnLibrary = new DnDLibrary(library.LibraryName);
			returnLibrary.TranslationFiles = library.TranslationFiles;

			m_fallbackSection = null;
			BuildStructureRecursively(returnLibrary, null, m_libraryNode);

			return returnLibrary;
		}

		/// <summary>
		/// _owner receives new sections and _section receives actions; _section is null only at the
		/// root level. Example: root holds action A and section S containing B, so A goes into a
		/// new "Default" section on the library and B into a fresh copy of S.
		/// </summary>
		private void BuildStructureRecursively(ISectionOwner _owner, DnDSection _section, TreeViewNode _parent)
		{
			foreach (var childNode in _parent.Nodes)
			{
				var sectionTag = childNode.Tag as DnDSection;
				if (sectionTag != null)
				{
					var newSection = new DnDSection(sectionTag.SectionName, sectionTag.DisplayName);
					_owner.AddSection(newSection);
					BuildStructureRecursively(newSection, newSection, childNode);
				}
				else
				{
					var actionTag = childNode.Tag as DnDAction;
					if (actionTag != null)
					{
						// Add a fallback section.
						if (_section == null)
						{
							// The first root-level action creates the fallback; later root-level
							// actions reuse it through _section or m_fallbackSection.
							if (m_fallbackSection == null)
							{
								m_fallbackSection = new DnDSection("Default", "GMStdCatDefault");
								_owner.AddSection(m_fallbackSection);
							}
							_section = m_fallbackSection;
						}

						_section.AddAction(actionTag);
					}
				}
			}
		}

		/// <summary>
		/// Clears the whole tree first, so any unsaved tree edits are discarded; sections are added
		/// depth-first with each section's actions before its subsections.
		/// </summary>
		public void SetLibrary(DnDLibrary _library)
		{
			m_treeView.RemoveAllNodes();
			m_libraryNode = m_treeView.AddNode(CreateTreeLabel(_library.LibraryName));

			m_libraryNode.Tag = _library;
			m_treeView.ContextMenu.AttachToGadget(m_libraryNode, true);

			// A new map, rather than keeping the old one, so that actions from the previous
			// library do not collide in Dictionary.Add.
			m_actionNodes = new Dictionary<DnDAction, TreeViewNode>();
			foreach (var section in _library.GetSections())
			{
					var sectionNode = CreateSectionNode(section, m_libraryNode);
					foreach (var action in section.GetActions())
					{
						CreateActionNode(action, sectionNode, false);
					}
					AddSubsections(section, sectionNode);
			}
		}

		/// <summary>
		/// Same order as SetLibrary's loop, recursing until a section has no subsections.
		/// </summary>
		private void AddSubsections(DnDSection _section, TreeViewNode _parent)
		{
			foreach (var section in _section.GetSections())
			{
				var sectionNode = CreateSectionNode(section, _parent);
				foreach (var action in section.GetActions())
				{
					CreateActionNode(action, sectionNode, false);
				}
				AddSubsections(section, sectionNode);
			}
		}

		/// <summary>
		/// The new DnDSection is linked to no parent model object; it exists only as the node's tag
		/// until Build reads the tree. It goes under the section nearest the selection, or under
		/// the root.
		/// </summary>
		public void AddSection(string _name = "")
		{
			if (m_libraryNode == null || m_treeView == null)
				return;

			var DnDSection = new DnDSection(
				string.IsNullOrEmpty(_name) ? Language.GetString("DnDMaker_NewSection") : _name,
				"GMStdCatDefault");

			var section = CreateSectionNode(DnDSection, GetClosestSection(m_treeView.SelectedNode));
			m_treeView.SelectNode(section, false, false);

			RenameSelectedNode();

			if (OnAddedSection != null)
			{
				OnAddedSection.Throw(DnDSection);
			}
		}

		/// <summary>
		/// Walks up through ParentNode and returns the root once the walk runs out of parents.
		/// </summary>
		private TreeViewNode GetClosestSection(TreeViewNode _current)
		{
			// If we're already at the root, return that.
			if (_current == null)
			{
				return m_libraryNode;
			}

			if (_current.Tag is DnDSection)
			{
				return _current;
			}

			// Go further down the tree.
			return GetClosestSection(_current.ParentNode);
		}

		/// <summary>
		/// SelectedNodes is copied with ToList because removing nodes changes the selection while
		/// looping. The root is refused with a popup and the loop continues with the other nodes.
		/// </summary>
		public void RemoveSectionOrAction()
		{
			if (m_libraryNode == null || m_treeView == null)
				return;

			// Iterate over all selected nodes.
			foreach (var node in m_treeView.SelectedNodes.ToList())
			{
				if (node == m_libraryNode)
				{
					m_module.ShowPopUp("DnDMaker_CannotDeleteLibrary");
					continue;
				}

				var action = node.Tag as DnDAction;
				if (action != null && OnRemoveAction != null)
				{
					// Tell the module to remove the action.
					OnRemoveAction.Throw(action);
				}
				
				// Children go first so OnRemoveAction fires for every nested action before the
				// subtree disappears.
				RemoveChildNodes(node);
				m_treeView.RemoveNode(node);
			}
		}

		private void RemoveChildNodes(TreeViewNode _parent)
		{
			// Iterate over all selected nodes' children.
			foreach (var childNode in _parent.Nodes.ToList())
			{
				if (childNode == m_libraryNode)
				{
					m_module.ShowPopUp("DnDMaker_CannotDeleteLibrary");
					continue;
				}

				var action = childNode.Tag as DnDAction;
				if (action != null && OnRemoveAction != null)
				{
					// Tell the module to remove the action.
					OnRemoveAction.Throw(action);
				}

				RemoveChildNodes(childNode);
				_parent.RemoveNode(childNode);
			}
		}

		/// <summary>
		/// Starts an in-place edit on each selected node's "name" label. The completion handler
		/// unsubscribes itself, so it runs once, and writes the new text to whichever model object
		/// the node is tagged with.
		/// </summary>
		public void RenameSelectedNode()
		{
			if (m_libraryNode == null || m_treeView == null)
				return;

			foreach (var node in m_treeView.SelectedNodes)
			{
				var label = node.FindGadget<Label>("name", true);

				if (label == null)
					continue;

				label.EditLabelInPlace(true);
				// Captured before editing so that finishing with unchanged text leaves the model
				// alone.
				var currentName = label.Caption;
				var currentNode = node;
				label.OnEditComplete += delegate(string _old, string _rename)
										{
											label.OnEditComplete.RemoveThis();

											if (_rename == currentName)
											{
												return;
											}

											var libraryTag = currentNode.Tag as DnDLibrary;
											if (libraryTag != null)
											{
												// Only the library name is cleaned; section and
												// action names are stored exactly as typed.
												libraryTag.LibraryName = GetSafeFileName(_rename);
												return;
											}

											var sectionTag = currentNode.Tag as DnDSection;
											if (sectionTag != null)
											{
												// Only SectionName changes; DisplayName keeps its
												// old value.
												sectionTag.SectionName = _rename;
												return;
											}

											var actionTag = currentNode.Tag as DnDAction;
											if (actionTag == null)
												return;

											actionTag.ActionName = _rename;
										};
			}
		}

		/// <summary>
		/// Folds over MacroPath's invalid characters, deleting every occurrence of each; for
		/// example, if '/' is among them, "a/b" becomes "ab".
		/// </summary>
		private string GetSafeFileName(string _path)
		{
			return MacroPath.GetInvalidFileNameChars().Aggregate(_path, (_current, _forbidden) => _current.Replace(_forbidden.ToString(), ""));
		}

		/// <summary>
		/// Places the action under the section that contains the first selected node, or under the
		/// root, then selects it and starts a rename.
		/// </summary>
		public void AddAction(DnDAction _action, bool _expand)
		{
			if (m_libraryNode == null || m_treeView == null)
				return;

			// Get the currently selected tree node.
			var node = m_treeView.SelectedNodes.FirstOrDefault();

			// Move down the tree until we reach a section, or the top.
			while (node != null)
			{
				if (node == m_libraryNode || node.Tag is DnDSection)
					break;

				node = node.ParentNode;
			}

			// Verify that we found a section or the top.
			if (node == null)
				node = m_libraryNode;

			// Create an action node under the section.
			var newNode = CreateActionNode(_action, node, _expand);
			m_treeView.SelectNode(newNode, false, false);

			RenameSelectedNode();
		}

		/// <summary>
		/// Sets the parent's Expanded state to _expand, so loading with false collapses sections.
		/// The PropertyChanged hook keeps the label caption in step when ActionName changes
		/// elsewhere, including through the rename handler.
		/// </summary>
		private TreeViewNode CreateActionNode(DnDAction _action, TreeViewNode _section, bool _expand)
		{
			var node = m_treeView.AddNode(CreateTreeLabel(_action.ActionName), _section);
			node.StyleName = "library_tree_node";
			node.Tag = _action;
			node.OnMouseLeftDoubleClick += MouseDoubleClick;
			_section.Expanded = _expand;
			// Dictionary.Add throws if this action already has a node in the map.
			m_actionNodes.Add(_action, node);

			m_treeView.ContextMenu.AttachToGadget(node, true);

			var label = node.FindGadget<Label>("name", true);
			_action.PropertyChanged += delegate(object _sender, PropertyChangedEventArgs _e)
									{
										if (_e.PropertyName == "ActionName")
										{
											label.Caption = _action.ActionName;
										}
									};

			return node;
		}

		/// <summary>
		/// Unlike action nodes, section nodes are not tracked in m_actionNodes, and their parent is
		/// always expanded.
		/// </summary>
		private TreeViewNode CreateSectionNode(DnDSection _section, TreeViewNode _parentSection)
		{
			var node = m_treeView.AddNode(CreateTreeLabel(_section.SectionName), _parentSection);
			node.StyleName = "library_tree_node";
			node.Tag = _section;
			node.OnMouseLeftDoubleClick += MouseDoubleClick;
			_parentSection.Expanded = true;
			m_treeView.ContextMenu.AttachToGadget(node, true);
			return node;
		}

		/// <summary>
		/// Actions without a node are ignored; an entry whose node was destroyed is dropped here.
		/// </summary>
		public void Select(DnDAction _action)
		{
			TreeViewNode treeNode;

			if (!m_actionNodes.TryGetValue(_action, out treeNode))
				return;

			if (treeNode == null || treeNode.Destroyed)
			{
				m_actionNodes.Remove(_action);
				return;
			}

			m_treeView.SelectNode(treeNode, false, false);
		}

		private Label CreateTreeLabel(string _name)
		{
			return new Label
				   {
					   LayoutID = new LayoutID("name"),
					   Caption = _name,
					   StyleName = "library_tree_label"
				   };
		}

		/// <summary>
		/// Looks only at the first selected node and returns null if it is a section or the
		/// library.
		/// </summary>
		public DnDAction GetSelectedAction()
		{
			var node = m_treeView.SelectedNodes.FirstOrDefault();
			return node == null ? null : node.Tag as DnDAction;
		}

		/// <summary>
		/// Uses the same upward walk as AddAction; when it ends at the root, the result is the root
		/// tag cast to DnDSection.
		/// </summary>
		public DnDSection GetSelectedSection()
		{
			var node = m_treeView.SelectedNodes.FirstOrDefault();

			while (node != null)
			{
				if (node == m_libraryNode || node.Tag is DnDSection)
				{
					break;
				}

				node = node.ParentNode;
			}

			if (node == null)
				node = m_libraryNode;

			return node.Tag as DnDSection;
		}

		/// <summary>
		/// Returns the live key view, which can still include actions whose nodes were removed.
		/// </summary>
		public ICollection<DnDAction> GetAllActions()
		{
			return m_actionNodes.Keys;
		}
	}
}
