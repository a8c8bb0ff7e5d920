/*
 * Hosts an editing surface for the layout of a drag-and-drop action. A ScrollPanel (m_currentNode)
 * sits inside the window's "preview_panel", and the panel's mouse handlers let the user select,
 * move and resize the gadgets placed on it. After each panel render, RenderGizmos outlines the
 * current selection and stores eight hit rectangles in m_anchors, which the mouse handlers test on
 * later events to decide between moving and resizing. Layouts are written into an XmlDocument by
 * SaveLayoutToDocument and cached per action in m_actionNodeMap, so Set can rebuild an action's
 * layout from the cached element instead of loading it by name. PreviewLayout saves to a temporary
 * XML file, reloads it, and shows the result as a DnDNode in its own window. m_currentNode must
 * exist before SelectedGadget is assigned or Reset runs, because both dereference it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Core.CoreOS.FileAPI;
using SolbeTec;
using SolbeTec.Core.Utils;
using SolbeTec.DnD;
using SolbeTec.DnD.Definitions;
using SolbeTec.DnD.Gadgets;
using SolbeTec.FileAPI;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Documents;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;
using SolbeTec.Graphics;
using SolbeTec.Plugins;
using SolbeTec.TextEditor;
using Colour = SolbeTec.Core.Utils.Colour;

namespace DnDMaker
{
    /// <summary>
    /// Keeps one editing node at a time; each New, Set or ClearLayout destroys the previous node
    /// and builds a fresh one.
    /// </summary>
    internal class EditDisplayArea
    {
        /// <summary>
        /// Index order of m_anchors: corners first, then edges. CheckMouseOverResizeEdge maps these
        /// same indices to resize flags and returns the first match, so where a corner square
        /// overlaps an edge strip, the corner wins.
        /// </summary>
        private enum AnchorArray  : byte
        {
            TopLeft = 0,
            TopRight,
            BottomRight,
            BottomLeft,
            Left,
            Top,
            Right,
            Bottom
        }

        /// <summary>
        /// Set to true by moving, resizing, adding and removing gadgets. Cleared by Set, Reset and
        /// BuildToAction.
        /// </summary>
        public bool HasUnsavedChanges { get; set; }

        private readonly DnDMakerModule m_module;

        /// <summary>
        /// Each event is raised with Throw, and only when the property is non-null.
        /// </summary>
        public WeakEvent<ActionAdded> OnActionAdded { get; set; }
        public WeakEvent<GadgetSelected> OnGadgetSelected { get; set; }
        public WeakEvent<GadgetDeselected> OnGadgetDeselected { get; set; }
        public WeakEvent<GadgetChanged> OnGadgetUpdated { get; set; }
        public WeakEvent<GadgetAdded> OnGadgetAdded { get; set; }
        public WeakEvent<ActionChanged> OnLayoutCleared { get; set; }

        /// <summary>
        /// Macro path for the temporary XML files that PreviewLayout writes and then deletes.
        /// </summary>
        private const string EDITOR_CACHE_DIR = "${dndmaker_cache_directory}/temp";

        private DnD.DnDAction m_action;
        /// <summary>
        /// Holds the element last saved for each action. SaveLayoutToDocument uses it to find and
        /// remove the old element before adding the new one, and Set rebuilds from it.
        /// </summary>
        private readonly IDictionary<DnD.DnDAction, XmlElement> m_actionNodeMap = new Dictionary<DnD.DnDAction, XmlElement>();
        private readonly IEditDisplaySettings m_settings = new EditDisplaySettings();

        /// <summary>
        /// Hit rectangles in the order of AnchorArray. They are rebuilt only in RenderGizmos and
        /// RenderAnchorGizmo, so between renders they describe whatever gadget was selected at the
        /// last draw.
        /// </summary>
        private readonly rect[] m_anchors = new rect[8];

        /// <summary>
        /// Backing field for SelectedGadget. Read it through the property, whose setter substitutes
        /// the editing node for null.
        /// </summary>
        private GUIBase m_selectedGadget1;

        /// <summary>
        /// Edges currently grabbed. NONE means a drag moves the gadget instead of resizing it.
        /// </summary>
        private eResizeFlags m_resizeAnchors = eResizeFlags.NONE;
        /// <summary>
        /// True from MouseDown until MouseUp. MouseOver treats mouse movement as a drag only while
        /// this is set.
        /// </summary>
        private bool m_clicked;
        private readonly GUIBase m_panel;

        /// <summary>
        /// Last mouse position in panel coordinates. MouseOver updates it after every applied step,
        /// so each delta is relative to the previous event, not to the original press.
        /// </summary>
        private readonly point m_click = new point();

        /// <summary>
        /// The ScrollPanel that every placed gadget is a child of. It is also the selection
        /// fallback when nothing else is selected.
        /// </summary>
        private GUIBase m_currentNode;

        /// <summary>
        /// Name and id of the cursor added through the window manager. SetCursorByAnchor swaps them
        /// as the hovered anchor changes.
        /// </summary>
        private string m_currentCursor;
        private int m_cursorId;

        /// <summary>
        /// The open preview window. Its OnCloseBegin handler resets this to null.
        /// </summary>
        private Window m_currentPreview;

        /// <summary>
        /// The window must contain a gadget named "preview_panel". Rendering and all mouse input
        /// for the editor come through the handlers attached to it here.
        /// </summary>
        public EditDisplayArea(DnDMakerModule _module, Window _window)
        {
            m_module = _module;
            m_panel = _window.FindGadget("preview_panel");
            m_panel.OnPostRender += RenderGizmos;
            m_panel.OnMouseUp += MouseUp;
            m_panel.OnMouseDown += MouseDown;
            m_panel.OnMouseOver += MouseOver;
        }

        /// <summary>
        /// Starts a blank action with a localised default name. Any existing node is torn down
        /// first; the check is needed because Reset dereferences m_currentNode.
        /// </summary>
        public DnD.DnDAction New(int _width, int _height)
        {
            if (m_currentNode != null)
            {
                Reset();
            }

            m_action = new DnD.DnDAction(Language.GetString("DnDMaker_NewAction"));

            // NewLayout assigns m_currentNode before returning, so the SelectedGadget setter finds
            // a node to mark for rendering.
            SelectedGadget = NewLayout(_width, _height);

            AddNodeToDesigner();

            if (OnActionAdded != null) OnActionAdded.Throw(m_action);

            return m_action;
        }

        /// <summary>
        /// Rebuilds an empty node at the current node's pixel size and keeps the same action.
        /// Requires an existing node, because the width and height are read from it before Reset
        /// destroys it.
        /// </summary>
        public void ClearLayout()
        {
            int width = (int)m_currentNode.Width.value;
            int height = (int)m_currentNode.Height.value;

            Reset();

            m_currentNode = NewLayout(width, height);
            AddNodeToDesigner();

            SelectedGadget = m_currentNode;

            if (OnLayoutCleared != null) OnLayoutCleared.Throw(m_action);
        }

        /// <summary>
        /// Loads an action into the editor. Passing the action already shown does nothing, so edits
        /// on screen are not discarded.
        /// </summary>
        public void Set(DnD.DnDAction _action)
        {
            if (m_action == _action)
            {
                return;
            }

            if (m_currentNode != null)
            {
                Reset();
            }

            // Default 250x150 node used when the action has no layout, or as the container that
            // the loaded layout is placed into and resized around.
            m_currentNode = NewLayout(250, 150);
            SelectedGadget = m_currentNode;

            m_action = _action;
            if (!string.IsNullOrEmpty(_action.LayoutName))
            {
                try
                {
                    XmlElement layoutNode;
                    // A cached element exists if this action was saved earlier in this session.
                    // Its first child element is the saved gadget, and it is rebuilt directly from
                    // that element.
                    if (m_actionNodeMap.TryGetValue(_action, out layoutNode))
                    {
                        IGadget syncGadget = m_module.Ide.WindowManager.CreateGadget((layoutNode.FirstChild as XmlElement));
                        if (syncGadget == null)
                        {
                            m_module.ShowPopUp("DnDMaker_NoActionLayout");
                            return;
                        }
                            
                        GUIBase gadget = syncGadget as GUIBase;
                        if (gadget == null)
                        {
                            m_module.ShowPopUp("DnDMaker_NoActionLayout");
                            return;
                        }

                        ResizeNode(gadget.Width.value, gadget.Height.value);

                        m_currentNode.AddChildGadget(gadget);
                    }
                    else
                    {
                        // No cached element: the layout is created by name. Only the first gadget
                        // returned is used. BuildToAction then saves it into the module's layout
                        // document, which also puts an entry into m_actionNodeMap for next time.
                        IList<IGadget> gadgets = m_module.Ide.WindowManager.CreateLayout(_action.LayoutName);
                        if (gadgets != null && gadgets.Any())
                        {
                            GUIBase gadget = gadgets[0] as GUIBase;
                            if (gadget != null)
                            {
                                ResizeNode(gadget.Width.value, gadget.Height.value);
                                m_currentNode.AddChildGadget(gadget);
                                BuildToAction(m_module.LayoutDocument);
                            }
                        }
                    }

                    // Only direct children of the node are announced. Gadgets nested inside the
                    // loaded gadget raise no OnGadgetAdded here.
                    var dndGadgets = m_currentNode.ChildGadgets.OfType<IDnDGadgetBase>().ToList();
                    foreach (IDnDGadgetBase s in dndGadgets)
                    {
                        if (OnGadgetAdded != null) OnGadgetAdded.Throw(s);
                    }
                }
                catch (Exception e)
                {
                    // Any failure while loading is logged and shown to the user, and the editor
                    // falls back to a fresh 250x150 node with nothing on it.
                    Log.WriteLine(eLog.Error, "DnD Maker: edit action failed ->" + e.Message);

                    m_module.ShowPopUp("DnDMaker_NoActionLayout");

                    SelectedGadget = NewLayout(250, 150);
                }
            }

            // Turning off mouse handling on the whole tree lets clicks reach the panel handlers,
            // which do their own hit testing, instead of being consumed by the gadgets being
            // edited.
            DisableMouseEvents(m_currentNode);

            HasUnsavedChanges = false;

            AddNodeToDesigner();
        }

        /// <summary>
        /// Used when the selection comes from outside the editing surface. Anything that is not a
        /// GUIBase ends up selecting the editing node itself.
        /// </summary>
        public void Select(IDnDGadgetBase _gadget)
        {
            SelectedGadget = _gadget as GUIBase;
            m_panel.RequireRender = true;
        }

        /// <summary>
        /// Detaches and destroys the current node and clears all drag state. The selection falls
        /// back to the node being destroyed, which RenderGizmos skips because it is Destroyed.
        /// </summary>
        private void Reset()
        {
            m_currentNode.RemoveFromParent();
            m_currentNode.Destroy();

            SelectedGadget = null;
            m_clicked = false;

            m_click.x = 0;
            m_click.y = 0;

            // Replaces the stored hit rectangles so anchors from the old selection are not matched
            // against the next layout.
            for (int i = 0; i < m_anchors.Length; i++)
            {
                m_anchors[i] = new rect();
            }

            m_resizeAnchors = eResizeFlags.NONE;

            HasUnsavedChanges = false;
        }

        /// <summary>
        /// Setting null selects m_currentNode instead, so after any assignment the selection is
        /// null only if m_currentNode is null. Every assignment requests a redraw of the node so
        /// the gizmos follow the selection.
        /// </summary>
        private GUIBase SelectedGadget
        {
            get { return m_selectedGadget1; }
            set
            {
                m_selectedGadget1 = value ?? m_currentNode;
                m_currentNode.RequireRender = true;
            }
        }

        /// <summary>
        /// The node sits 50 pixels in from the panel's top-left corner. MouseDown and
        /// GetGadgetBounds add this Left/Top offset when converting between panel and node
        /// coordinates.
        /// </summary>
        private GUIBase NewLayout(int _width, int _height)
        {
            m_currentNode = new ScrollPanel
                            {
                                StyleName = "dndmaker_editarea",
                                HandleMouseEvents = false,
                                Width = new GUIAlignmentInput(_width, eGUIAlignmentMode.ALIGN_PIXEL, true),
                                Height = new GUIAlignmentInput(_height, eGUIAlignmentMode.ALIGN_PIXEL, true),
                                Left = new GUIAlignmentInput(50, eGUIAlignmentMode.ALIGN_PIXEL, false),
                                Top = new GUIAlignmentInput(50, eGUIAlignmentMode.ALIGN_PIXEL, false)
                            };
            return m_currentNode;
        }

        /// <summary>
        /// Sets the minimum size as well as the size, so the node does not shrink below the loaded
        /// gadget's dimensions.
        /// </summary>
        private void ResizeNode(float _width, float _height)
        {
            m_currentNode.Width = new GUIAlignmentInput(_width, eGUIAlignmentMode.ALIGN_PIXEL, true);
            m_currentNode.Height = new GUIAlignmentInput(_height, eGUIAlignmentMode.ALIGN_PIXEL, true);
            m_currentNode.MinWidth = new GUIAlignmentInput(_width, eGUIAlignmentMode.ALIGN_PIXEL, true);
            m_currentNode.MinHeight = new GUIAlignmentInput(_height, eGUIAlignmentMode.ALIGN_PIXEL, true);
        }

        /// <summary>
        /// Each new node needs these drag-and-drop handlers, because Reset destroys the previous
        /// node along with its subscriptions.
        /// </summary>
        private void AddNodeToDesigner()
        {
            m_currentNode.OnWillAcceptDragGadget += WillAcceptDrag;
            m_currentNode.OnGadgetDropped += GadgetDropped;
            m_currentNode.OnPreviewDropTarget += PreviewDropTarget;

            m_panel.AddChildGadget(m_currentNode);
        }

        /// <summary>
        /// Writes the current layout into the document and records its layout name on the action.
        /// Does nothing while m_action is null, which PreviewLayout relies on while it runs its
        /// save command.
        /// </summary>
        public void BuildToAction(XmlDocument _document)
        {
            if (m_action == null)
            {
                return;
            }

            // An action without a layout name gets a unique "dnd-action-" name followed by a new
            // GUID, and keeps it on later saves.
            string layoutName = string.IsNullOrEmpty(m_action.LayoutName) ?
                string.Format("{0}{1}", "dnd-action-", Guid.NewGuid()) :
                m_action.LayoutName;

            m_action.LayoutName = layoutName;

            SaveLayoutToDocument(layoutName, _document);

            HasUnsavedChanges = false;
        }

        /// <summary>
        /// With _preview set, the save goes only into the given document: no existing element is
        /// removed and the cache is not updated.
        /// </summary>
        private void SaveLayoutToDocument(string _layoutName, XmlDocument _document, bool _preview = false)
        {
            // Style, Left and Top are saved and put back afterwards. This makes the saved layout
            // use the default scroll panel style and sit at the origin, rather than at the
            // editor's 50-pixel offset.
            string previousStyle = m_currentNode.StyleName;
            GUIAlignmentInput prevLeft = m_currentNode.Left;
            GUIAlignmentInput prevTop = m_currentNode.Top;

            m_currentNode.StyleName = "default_scrollpanel";

            m_currentNode.ContentColour = (Colour)"#00000000";
            m_currentNode.Left = new GUIAlignmentInput(0, eGUIAlignmentMode.ALIGN_PIXEL, false);
            m_currentNode.Top = new GUIAlignmentInput(0, eGUIAlignmentMode.ALIGN_PIXEL, false);

            if (!_preview)
            {
                XmlElement layoutNode;
                // The old element is found through the cache first. Only if the cache has no entry
                // is the document root searched for a child whose layout_name attribute equals the
                // name being saved.
                if (m_actionNodeMap.TryGetValue(m_action, out layoutNode) ||
                    ((_document.DocumentElement != null) &&
                     ((layoutNode = _document.DocumentElement.ChildNodes.OfType<XmlElement>().FirstOrDefault(_e => _e.GetAttribute("layout_name") == _layoutName)) !=
                      null)))
                {
                    if (_document != null && layoutNode != null && layoutNode.ParentNode != null) layoutNode.ParentNode.RemoveChild(layoutNode);

                    m_actionNodeMap.Remove(m_action);
                }
            }
            try
            {
                // Layout is recalculated before saving so the sizes written out reflect the latest
                // moves and resizes.
                m_currentNode.DirtyLayout();
                m_currentNode.UpdateLayout(false, false, null, null, null);
                XmlElement node = LayoutManager.CreateLayoutNode(_document, new LayoutID(_layoutName));

                // With exactly one child, only that gadget is saved, without the editor's
                // ScrollPanel around it. With zero or several children, the panel itself is saved
                // as the root.
                if (m_currentNode.ChildGadgets.Count == 1)
                {
                    ((IGadget)m_currentNode.ChildGadgets[0]).Save(node, _document);
                }
                else
                {
                    ((IGadget)m_currentNode).Save(node, _document);
                }
                if (!_preview)
                {
                    m_actionNodeMap.Add(m_action, node);
                }
            }
            catch
            {
                // Any exception while creating or saving the node is reported as an invalid action
                // name. Execution still falls through to restore the style and position below.
                m_module.ShowPopUp("DnDMaker_InvalidActionName");
            }

            m_currentNode.StyleName = previousStyle;
            m_currentNode.Left = prevLeft;
            m_currentNode.Top = prevTop;
        }

        /// <summary>
        /// Shows the current layout as a live node in a separate window. _getNode receives the
        /// created DnDNode, and _previewEnd is called when that window closes or is destroyed.
        /// </summary>
        public void PreviewLayout(
                Action<DnDNode> _getNode = null, 
                Action _previewEnd = null)
        {
            if (m_currentPreview != null)
            {
                m_currentPreview.Close( eWindowCloseReason.PROGRAMMATIC );
            }

            // The preview window layout is only checked here: it must produce at least one gadget
            // and the first must be a Window, otherwise the preview is abandoned.
            IList<IGadget> gadgets = m_module.Ide.WindowManager.CreateLayout("DnDMakerPreviewWindow");
            if (gadgets == null || !gadgets.Any())
            {
                m_module.ShowPopUp("DnDMaker_CantShowPreview");
                return;
            }
            if (!(gadgets[0] is Window))
            {
                m_module.ShowPopUp("DnDMaker_CantShowPreview");
                return;
            }

            // Both file calls are waited on, so the cache directory exists before the temporary
            // file is written.
            FileSystem.DirectoryExists(EDITOR_CACHE_DIR, (_result, _data) =>
            {
                // the directory did not exist, so create it
                if ( (FileError) _result != FileError.NONE)
                {
                    FileSystem.CreateDirectory(EDITOR_CACHE_DIR).wait();
                }
            }).wait();

            // A GUID in the name gives each preview its own file and layout name, so an earlier
            // preview's layout is not reused.
            string layoutName = string.Format("{0}{1}", "dnd-preview-temp-", Guid.NewGuid());
            string filename = MacroPath.Combine(EDITOR_CACHE_DIR, layoutName + ".xml");
            XmlDocument doc = LayoutManager.CreateLayoutDocument();

            SaveLayoutToDocument(layoutName, doc, true);

            // Everything after the write happens in the completion callback. A failed write shows
            // a pop-up, and errors reported to the second callback are ignored.
            FileSystem.WriteXML( filename, doc, (_result, _data) =>
            {
                if ((FileError) _result != FileError.NONE)
                {
                    m_module.ShowPopUp("DnDMaker_CantShowPreview");
                    return;
                }

                // Load the layout again
                LayoutManager.LoadLayout(filename);

                // While m_action is null, BuildToAction returns at once, so nothing reached
                // through the "dndmaker_savenode" command can write this action's layout. The
                // action is restored straight after.
                DnD.DnDAction realAction = m_action;
                m_action = null;

                // Ask the node to take our new load data
                Command.execute_object("dndmaker_savenode" , m_module);

                m_action = realAction;

                // The definition is filled from the action, then pointed at the temporary layout,
                // so the preview node builds its interface from what was just saved.
                DnDActionDefinition definition = new DnDActionDefinition(m_action.ActionName,
                    "DnDMaker",
                     m_action.DisplayName);

                m_action.ToDefinition(definition);
                definition.LayoutName = layoutName;

                DnDNode dndNode = new DnDNode(new DnDAction(definition), null, false);

                m_currentPreview = CreateNode(dndNode);

                // Both close-begin and destroy call _previewEnd. If the window raises both, the
                // callback runs twice.
                m_currentPreview.OnCloseBegin += ()=>
                {
                    m_currentPreview = null;
                    if (_previewEnd != null)
                    {
                        _previewEnd();
                    }
                };

                m_currentPreview.OnDestroyed += _guibase =>
                {
                    if (_previewEnd != null)
                    {
                        _previewEnd();
                    }
                };

                if (_getNode != null)
                {
                    // Ask the AE to find the DnD GUI.  It's a pain because we may have
                    // made new nodes and have to get the DnD node to take our new layout
                    _getNode(dndNode);
                }

                // Destroy our temp file
                FileSystem.DeleteFile(filename);
            }, (_error, _message, _data) => { /* ignored */ });
        }

        /// <summary>
        /// The window is sized from the editing node: 20 pixels wider, and taller by the title bar
        /// height, so the content fits under the bar.
        /// </summary>
        private Window CreateNode(DnDNode _dndNode)
        {
            var window = new Window((	eWindowFlags.RESIZABLE |
                                        eWindowFlags.MINIMISE |
                                        eWindowFlags.BLOCK_INPUT                // keep it on top almost always
                                    )
                                   );

            m_module.Ide.WindowManager.SetOwner(window);
            window.LocaliseTitle = (_dndNode.Name);
            window.AddChildGadget(_dndNode, true);
            (window).Width = new GUIAlignmentInput(m_currentNode.Width.value + 20, eGUIAlignmentMode.ALIGN_PIXEL, false);
            (window).Height = new GUIAlignmentInput(m_currentNode.Height.value + window.WindowTitleBar.Height.value, eGUIAlignmentMode.ALIGN_PIXEL, false);

            m_module.Ide.WindowManager.AddWindow(window, false, false, -1);

            m_module.Ide.WindowManager.SetFocus(window, true);
            return window;
        }

        /// <summary>
        /// Starts a click, drag or resize. Hit testing uses node child-space coordinates built from
        /// the raw position, while anchor tests use the position minus the node's Left/Top.
        /// </summary>
        private void MouseDown(float _mx, float _my, eMouseButtons _buttons)
        {
            if (m_currentNode == null)
            {
                return;
            }

            // The raw panel position is kept for MouseOver's deltas. The local copies below are
            // converted for hit testing only.
            m_click.x = _mx;
            m_click.y = _my;

            float m_clickx = _mx;
            float m_clicky = _my;

            // add the editor area's position so when we convert position space to relative space it all works fine
            if (m_currentNode.Left != null)
            {
                m_clickx += m_currentNode.Left.value;
            }
            if (m_currentNode.Top != null)
            {
                m_clicky += m_currentNode.Top.value;
            }

            // this is in relative space, everything else in 'area' space so convert
            m_currentNode.Layout.ConvertRelativePositionToChildSpace(m_clickx, m_clicky, out m_clickx, out m_clicky);

            // If the press lands on an anchor of the current selection, that gadget stays selected
            // and the drag becomes a resize, skipping the search for another target.
            if (SelectedGadget != null)
            {
                m_clicked = true;

                m_resizeAnchors = CheckMouseOverResizeEdge(_mx - m_currentNode.Left.value, _my - m_currentNode.Top.value);
                if (m_resizeAnchors != eResizeFlags.NONE)
                {
                    return;
                }
            }

            GUIBase clickTarget = null;

            // There is no break, so when top-level children overlap, the last one hit in
            // ChildGadgets order is the one selected. Stack panels are searched further for the
            // innermost stacked gadget.
            foreach (var gadget in m_currentNode.ChildGadgets)
            {
                if (!gadget.RequestDisabled && CursorOverGadget(gadget, m_clickx, m_clicky))
                {
                    clickTarget = ClickTarget(m_clickx, m_clicky, gadget) ?? gadget;
                }
            }

            // no resize anchors selected? then we're moving!
            if (clickTarget != null)
            {
                SelectedGadget = clickTarget;

                m_clicked = true;
                // m_anchors have not been redrawn for the new selection at this point, so this
                // test still uses the rectangles from the previous render.
                m_resizeAnchors = CheckMouseOverResizeEdge(_mx - m_currentNode.Left.value, _my - m_currentNode.Top.value);

                if (OnGadgetSelected != null) OnGadgetSelected.Throw(clickTarget as IDnDGadgetBase);
            }
            else
            {
                // A click on empty space selects the editing node. The drag that follows can then
                // resize the node through its own anchors.
                m_resizeAnchors = CheckMouseOverResizeEdge(_mx - m_currentNode.Left.value, _my - m_currentNode.Top.value);
                m_clicked = true;

                // no mouse down / move detected, nothing to do
                SelectedGadget = m_currentNode;
                if (OnGadgetDeselected != null) OnGadgetDeselected.Throw();
            }
        }

        /// <summary>
        /// Returns the gadget under the point inside a DnDStackPanel, going down through nested
        /// stack panels. The first stacked gadget hit wins. Returns null when the gadget is not a
        /// stack panel or nothing inside is hit, and the caller then uses the panel itself.
        /// </summary>
        private GUIBase ClickTarget(
                            float _mx,
                            float _my,
                            GUIBase _gadget)
        {
            DnDStackPanel stackPanel = _gadget as DnDStackPanel;
            if (stackPanel == null)
            {
                return null;
            }

            GUIBase foundGadget = null;

            foreach (var gadget in stackPanel.StackedGadgets)
            {
                if (!gadget.RequestDisabled && CursorOverGadget(gadget, _mx, _my))
                {
                    if (gadget is DnDStackPanel)
                    {
                        foundGadget = ClickTarget(_mx, _my, gadget) ?? gadget;
                        break;
                    }

                    foundGadget = gadget;
                    break;
                }
            }

            return foundGadget;
        }

        /// <summary>
        /// Ends the drag. OnGadgetUpdated reports the edited gadget, but not when the selection is
        /// the editing node itself.
        /// </summary>
        private void MouseUp(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            if (m_currentNode == null)
            {
                return;
            }

            m_clicked = false;

            if (OnGadgetUpdated != null && SelectedGadget != m_currentNode) OnGadgetUpdated.Throw(SelectedGadget);
        }

        /// <summary>
        /// Without a held button, this only updates hover state and the cursor. With a held button,
        /// it applies the mouse delta as a move or resize of the selection.
        /// </summary>
        private void MouseOver(float _mx, float _my, eMouseButtons _buttons)
        {
            if (m_currentNode == null)
            {
                return;
            }

            if (!m_clicked)
            {
                // this is in relative space, everything else in 'area' space so convert
                m_currentNode.Layout.ConvertRelativePositionToChildSpace(_mx, _my, out _mx, out _my);

                // moved the mouse but not button got pressed
                m_resizeAnchors = CheckMouseOverResizeEdge(_mx, _my);
                SetCursorByAnchor();
                return;
            }

            // Deltas are incremental, measured from the last applied position. For example, moves
            // to x 105 and then 108 from a press at 100 apply dx 5 and then dx 3.
            float dx = _mx - m_click.x;
            float dy = _my - m_click.y;

            if (dx == 0 && dy == 0)
            {
                return;
            }

            // no anchors selected?  Then we're moving
            if (m_resizeAnchors == eResizeFlags.NONE)
            {
                // if we're doing a move operation we need to make sure we're using left/top for positioning, switch from
                // other forms where appropriate
                if (SelectedGadget.Right != null)
                {
                    SelectedGadget.Right = null;
                }

                if (SelectedGadget.Bottom != null)
                {
                    SelectedGadget.Bottom = null;
                }

                SelectedGadget.Left = SelectedGadget.Left != null ?
                    new GUIAlignmentInput(SelectedGadget.Left.value + dx, eGUIAlignmentMode.ALIGN_PIXEL, false) : 
                    new GUIAlignmentInput(dx, eGUIAlignmentMode.ALIGN_PIXEL, false);
                SelectedGadget.Top = SelectedGadget.Top != null ? 
                    new GUIAlignmentInput(SelectedGadget.Top.value + dy, eGUIAlignmentMode.ALIGN_PIXEL, false) : 
                    new GUIAlignmentInput(dy, eGUIAlignmentMode.ALIGN_PIXEL, false);
            }
            else
            {
                // Top and bottom are exclusive, and so are left and right, but one vertical and
                // one horizontal edge can act together, as at a corner.
                if (m_resizeAnchors.HasFlag(eResizeFlags.TOP))
                {
                    // A percent or missing height is first replaced by the measured pixel height,
                    // so the arithmetic below works in pixels.
                    if (SelectedGadget.Height == null || SelectedGadget.Height.mode == eGUIAlignmentMode.ALIGN_PERCENT)
                    {
                        rect area = GetGadgetBounds(SelectedGadget);

                        SelectedGadget.Height = new GUIAlignmentInput(area.h, eGUIAlignmentMode.ALIGN_PIXEL, false);
                    }

                    // Dragging the top edge moves the top and changes the height by the same
                    // amount, keeping the bottom edge still. For example, Top 40, Height 100 and
                    // dy 10 give Top 50, Height 90, provided 90 exceeds MinResizeY.
                    if ((SelectedGadget.Height.value - dy) > m_settings.MinResizeY)
                    {
                        SelectedGadget.Top = new GUIAlignmentInput((float) Math.Floor(SelectedGadget.Top.value + dy), eGUIAlignmentMode.ALIGN_PIXEL, false);
                        SelectedGadget.Height = new GUIAlignmentInput((float) Math.Floor(SelectedGadget.Height.value - dy), eGUIAlignmentMode.ALIGN_PIXEL, false);
                    }
                }
                else if (m_resizeAnchors.HasFlag(eResizeFlags.BOTTOM))
                {
                    if (SelectedGadget.Height == null || SelectedGadget.Height.mode == eGUIAlignmentMode.ALIGN_PERCENT)
                    {
                        rect area = GetGadgetBounds(SelectedGadget);

                        SelectedGadget.Height = new GUIAlignmentInput(area.h, eGUIAlignmentMode.ALIGN_PIXEL, false);
                    }

                    if ((SelectedGadget.Height.value + dy) > m_settings.MinResizeY)
                    {
                        // Only the height changes, because the top stays fixed. For example,
                        // Height 80 with dy 4.7 becomes Floor(84.7) = 84.
                        SelectedGadget.Height = new GUIAlignmentInput((float)Math.Floor(SelectedGadget.Height.value + dy), eGUIAlignmentMode.ALIGN_PIXEL, false);
                    }
                }

                if (m_resizeAnchors.HasFlag(eResizeFlags.LEFT))
                {
                    if (SelectedGadget.Width == null || SelectedGadget.Width.mode == eGUIAlignmentMode.ALIGN_PERCENT)
                    {
                        rect area = GetGadgetBounds(SelectedGadget);

                        SelectedGadget.Width = new GUIAlignmentInput(area.w, eGUIAlignmentMode.ALIGN_PIXEL, false);
                    }

                    // Mirrors the top edge: Left moves by dx and Width shrinks by dx. The step is
                    // skipped entirely if the new width would not exceed MinResizeX.
                    if ((SelectedGadget.Width.value - dx) > m_settings.MinResizeX)
                    {
                        SelectedGadget.Left = new GUIAlignmentInput((float)Math.Floor(SelectedGadget.Left.value + dx), eGUIAlignmentMode.ALIGN_PIXEL, false);
                        SelectedGadget.Width = new GUIAlignmentInput((float)Math.Floor(SelectedGadget.Width.value - dx), eGUIAlignmentMode.ALIGN_PIXEL, false);
                    }
                }
                else if (m_resizeAnchors.HasFlag(eResizeFlags.RIGHT))
                {
                    if (SelectedGadget.Width == null || SelectedGadget.Width.mode == eGUIAlignmentMode.ALIGN_PERCENT)
                    {
                        rect area = GetGadgetBounds(SelectedGadget);
                        
                        SelectedGadget.Width = new GUIAlignmentInput(area.w, eGUIAlignmentMode.ALIGN_PIXEL, false);
                    }

                    if ((SelectedGadget.Width.value + dx) > m_settings.MinResizeX)
                    {
                        // For example, Width 120 with dx -5.6 becomes Floor(114.4) = 114.
                        SelectedGadget.Width = new GUIAlignmentInput((float)Math.Floor(SelectedGadget.Width.value + dx), eGUIAlignmentMode.ALIGN_PIXEL, false);
                    }
                }
            }

            // update the click position and set us to render again
            m_click.x = _mx;
            // Storing the position only after applying the step keeps the next delta incremental.
            // The zero-delta early return above leaves it unchanged.
            m_click.y = _my;

            m_panel.RequireRender = true;
            m_panel.DirtyLayout();
            HasUnsavedChanges = true;
        }


        /// <summary>
        /// The editing node itself cannot be removed. The returned value is the removed gadget as
        /// IDnDGadgetBase, or null if it is not one or if removal threw.
        /// </summary>
        public IDnDGadgetBase RemoveSelectedGadget()
        {
            if (SelectedGadget == null || SelectedGadget == m_currentNode)
            {
                return null;
            }

            try
            {
                // Captured before Destroy so the caller still receives the removed gadget.
                IDnDGadgetBase gadget = SelectedGadget as IDnDGadgetBase;

                SelectedGadget.RemoveFromParent();
                SelectedGadget.Destroy();

                // The selection falls back to the editing node.
                SelectedGadget = null;

                HasUnsavedChanges = true;

                return gadget;
            }
            catch
            {
                // don't care
                return null;
            }
        }

        public GUIBase GetSelectedGadget()
        {
            return SelectedGadget;
        }

        /// <summary>
        /// Opposite corners share a diagonal cursor, and opposite edges share a vertical or
        /// horizontal one. NONE and any other combination leave the name empty, so no cursor is
        /// added.
        /// </summary>
        private void SetCursorByAnchor()
        {
            string cursorName = string.Empty;
            switch (m_resizeAnchors)
            {
                case (eResizeFlags.TOP | eResizeFlags.LEFT):
                case (eResizeFlags.RIGHT | eResizeFlags.BOTTOM):
                    cursorName = m_settings.DiagonalTopLeftCursor;
                    break;
                case (eResizeFlags.LEFT | eResizeFlags.BOTTOM):
                case (eResizeFlags.TOP | eResizeFlags.RIGHT):
                    cursorName = m_settings.DiagonalBottomLeftCursor;
                    break;
                case (eResizeFlags.TOP):
                case (eResizeFlags.BOTTOM):
                    cursorName = m_settings.VerticalCursor;
                    break;
                case (eResizeFlags.LEFT):
                case (eResizeFlags.RIGHT):
                    cursorName = m_settings.HorizontalCursor;
                    break;
            }

            // A different cursor name removes the cursor currently added and marks it with -1, so
            // the check below lets a new one be added.
            if (cursorName != m_currentCursor && m_cursorId != -1)
            {
                m_module.Ide.WindowManager.RemoveCursor(m_cursorId);
                m_cursorId = -1;
            }

            // Returns when the cursor already added is the one wanted, or when no special cursor
            // is needed.
            if (m_cursorId != -1 || string.IsNullOrEmpty(cursorName))
            {
                // already using this cursor
                return;
            }

            m_cursorId = m_module.Ide.WindowManager.AddCursor(cursorName);
             m_currentCursor = cursorName;
        }

        /// <summary>
        /// Runs after the panel renders. It draws a warning when the action cannot regenerate its
        /// layout, then draws the selection outline and rebuilds every hit rectangle in m_anchors
        /// from the same bounds.
        /// </summary>
        private void RenderGizmos(TimeSpan _deltatime, rect _contentarea)
        {
            if (m_action != null && !m_action.CanRegenerateLayout)
            {
                TextRenderer.DrawText(
                    Language.GetString("DnDMaker_CantRegenerateAction"), 
                    5,
                    5,
                    IDE.Font,
                    eFontAlign.LEFT,
                    eFontAlign.TOP,
                    Colour.Red
                    );
            }

            // A destroyed selection is skipped, for example the node just torn down by Reset.
            if (SelectedGadget == null || SelectedGadget.Destroyed)
            {
                return;
            }

            rect area = GetGadgetBounds(SelectedGadget);

            PrimitiveBuilder builder = new PrimitiveBuilder(ePrimType.LINELIST, null, VertexFormat.Standard2D_NoTexture, 8, "DnDMaker Gizmos");

            // The drawing uses area coordinates, while the hit rectangles are stored after
            // conversion to gadget-origin space, the space the mouse positions are tested in.
            float tlX, tlY;
            m_currentNode.Layout.ConvertRelativePositionToGadgetOrigin(area.left, area.top, out tlX, out tlY);

            float brX, brY;
            m_currentNode.Layout.ConvertRelativePositionToGadgetOrigin(area.right, area.bottom, out brX, out brY);

            // top
            builder.Position(area.left + m_settings.AnchorRadius, area.top);
            builder.Colour(m_settings.HighlightColor);
            builder.Position(area.right - m_settings.AnchorRadius, area.top);
            builder.Colour(m_settings.HighlightColor);
            m_anchors[(int) AnchorArray.Top] = new rect(tlX, tlY - m_settings.AnchorRadius, brX, tlY + m_settings.AnchorRadius);

            // right
            builder.Position(area.right, area.top + m_settings.AnchorRadius);
            builder.Colour(m_settings.HighlightColor);
            builder.Position(area.right, area.bottom - m_settings.AnchorRadius);
            builder.Colour(m_settings.HighlightColor);
            m_anchors[(int) AnchorArray.Right] = new rect(brX - m_settings.AnchorRadius, tlY, brX + m_settings.AnchorRadius, brY);

            // bottom
            builder.Position(area.right - m_settings.AnchorRadius, area.bottom);
            builder.Colour(m_settings.HighlightColor);
            builder.Position(area.left + m_settings.AnchorRadius, area.bottom);
            builder.Colour(m_settings.HighlightColor);
            m_anchors[(int) AnchorArray.Bottom] = new rect(tlX, brY - m_settings.AnchorRadius, brX, brY + m_settings.AnchorRadius);

            // left
            builder.Position(area.left, area.bottom - m_settings.AnchorRadius);
            builder.Colour(m_settings.HighlightColor);
            builder.Position(area.left, area.top + m_settings.AnchorRadius);
            builder.Colour(m_settings.HighlightColor);
            m_anchors[(int) AnchorArray.Left] = new rect(tlX - m_settings.AnchorRadius, tlY, tlX + m_settings.AnchorRadius, brY);

            // Corner squares are drawn into the same line list and store their own hit rectangles
            // at indices 0 to 3.
            RenderAnchorGizmo(area.left, area.top, builder, AnchorArray.TopLeft);
            RenderAnchorGizmo(area.right, area.top, builder, AnchorArray.TopRight);
            RenderAnchorGizmo(area.right, area.bottom, builder, AnchorArray.BottomRight);
            RenderAnchorGizmo(area.left, area.bottom, builder, AnchorArray.BottomLeft);

            builder.End();
        }

        /// <summary>
        /// Measures a gadget in editor coordinates. A gadget with no parent is first added to the
        /// editing node so the layout can measure it, which leaves it attached.
        /// </summary>
        private rect GetGadgetBounds(GUIBase _gadget)
        {
            if (_gadget.parent == null)
            {
                m_currentNode.AddChildGadget(_gadget);
            }

            // The seed values let CalculateBounds narrow the minimums and widen the maximums
            // across the gadgets in the list.
            float[] minMax = new[] { float.MaxValue, float.MaxValue, float.MinValue, float.MinValue };
            GUILayout.CalculateBounds(new List<GUIBase> { _gadget }, eGUIArea.Window, minMax);
            rect area = new rect(minMax[0], minMax[1], minMax[2], minMax[3]);

            // Gadgets other than the node are offset by the node's Left/Top, the same 50-pixel
            // offset set in NewLayout.
            if (_gadget != m_currentNode)
            {
                area.x += m_currentNode.Left.value;
                area.y += m_currentNode.Top.value;
            }

            // An explicit pixel width or height replaces the measured one.
            OverridePixelSize(area, _gadget);

            // Walks every ancestor. Only DnDStackPanel ancestors add their Left, Top and
            // MarginLeft, because the positions of stacked children are relative to them.
            while (_gadget != null && _gadget.parent != null)
            { 
                // heirarchal offsets
                _gadget = _gadget.parent;
                // UI Elements with stacked gadgets with fixed size, we don't know this information from GUIBase
                // So we're stooping to convention - need a cleverer way of doing this though
                if (_gadget is DnDStackPanel)
                {
                    if (_gadget.Left != null)
                    {
                        area.x += _gadget.Left.value;
                    }
                    if (_gadget.Top != null)
                    {
                        area.y += _gadget.Top.value;
                    }
                    if (_gadget.MarginLeft != null)
                    {
                        area.x += _gadget.MarginLeft.value;
                    }
                }
            }

            return area;
        }

        /// <summary>
        /// Stores a square hit area of side twice AnchorRadius centred on the corner, then draws
        /// the square's outline as four line segments.
        /// </summary>
        private void RenderAnchorGizmo(float _x, float _y, PrimitiveBuilder _builder, AnchorArray _anchorNumber)
        {
            float tlX, tlY;
            m_currentNode.Layout.ConvertRelativePositionToGadgetOrigin(_x - m_settings.AnchorRadius, _y - m_settings.AnchorRadius, out tlX, out tlY);

            float brX, brY;
            m_currentNode.Layout.ConvertRelativePositionToGadgetOrigin(_x + m_settings.AnchorRadius, _y + m_settings.AnchorRadius, out brX, out brY);

            m_anchors[(int)_anchorNumber] = new rect(tlX, tlY, brX, brY);

            // top
            _builder.Position(_x - m_settings.AnchorRadius, _y - m_settings.AnchorRadius);
            _builder.Colour(m_settings.AnchorColor);
            _builder.Position(_x + m_settings.AnchorRadius, _y - m_settings.AnchorRadius);
            _builder.Colour(m_settings.AnchorColor);

            // right
            _builder.Position(_x + m_settings.AnchorRadius, _y - m_settings.AnchorRadius);
            _builder.Colour(m_settings.AnchorColor);
            _builder.Position(_x + m_settings.AnchorRadius, _y + m_settings.AnchorRadius + 1);
            _builder.Colour(m_settings.AnchorColor);

            // bottom
            _builder.Position(_x + m_settings.AnchorRadius, _y + m_settings.AnchorRadius);
            _builder.Colour(m_settings.AnchorColor);
            _builder.Position(_x - m_settings.AnchorRadius, _y + m_settings.AnchorRadius);
            _builder.Colour(m_settings.AnchorColor);

            // left
            _builder.Position(_x - m_settings.AnchorRadius, _y + m_settings.AnchorRadius);
            _builder.Colour(m_settings.AnchorColor);
            _builder.Position(_x - m_settings.AnchorRadius, _y - m_settings.AnchorRadius);
            _builder.Colour(m_settings.AnchorColor);
        }

        /// <summary>
        /// Every drop in the editor targets the editing node.
        /// </summary>
        private GUIBase PreviewDropTarget(List<GUIBase> _draggadgets, float _mousex, float _mousey)
        {
            return m_currentNode;
        }

        /// <summary>
        /// Only tree-view items whose Tag is a factory for a DnD gadget produce anything. Each
        /// factory's gadget is placed with its top-left at the drop point in node child space, then
        /// added and selected.
        /// </summary>
        private void GadgetDropped(List<GUIBase> _draggadgets, float _mousex, float _mousey)
        {
            foreach (TreeViewNode node in _draggadgets.OfType<TreeViewNode>())
            {
                Func<IDnDGadgetBase> func = node.Tag as Func<IDnDGadgetBase>;
                if (func != null)
                {
                    IDnDGadgetBase gadget = func();
                    float x, y;
                    m_currentNode.Layout.ConvertRelativePositionToChildSpace(_mousex, _mousey, out x, out y);
                    ((GUIBase)gadget).Left = new GUIAlignmentInput(x, eGUIAlignmentMode.ALIGN_PIXEL, false);
                    ((GUIBase)gadget).Top = new GUIAlignmentInput(y, eGUIAlignmentMode.ALIGN_PIXEL, false);
                    AddGadget(gadget);
                }
            }
        }

        /// <summary>
        /// Accepts a non-empty drag made only of tree-view nodes. Their tags are not checked here,
        /// so an accepted drop may still add nothing.
        /// </summary>
        private bool WillAcceptDrag(List<GUIBase> _draggadgets, float _mousex, float _mousey)
        {
            if (_draggadgets.Any())
            {
                return _draggadgets.All(_g => _g is TreeViewNode);
            }

            return false;
        }

        /// <summary>
        /// With _clear set, the node is resized to the gadget's pixel size, which requires the
        /// gadget's Width and Height to be set. The gadget becomes the selection, and OnGadgetAdded
        /// is raised before OnGadgetSelected.
        /// </summary>
        public void AddGadget(IDnDGadgetBase _gadget, bool _clear = false)
        {
            GUIBase gadget = _gadget as GUIBase;
            if (gadget == null) return;

            // Disabled before adding so that clicks on the new gadget reach the panel's hit
            // testing.
            DisableMouseEvents(gadget);
            
            m_currentNode.AddChildGadget(gadget);

            if (_clear)
            {
                ResizeNode(gadget.Width.value, gadget.Height.value);
            }

            SelectedGadget = gadget;
            if (OnGadgetAdded != null) OnGadgetAdded.Throw(_gadget);
            if ( OnGadgetSelected != null ) OnGadgetSelected.Throw( _gadget );
            HasUnsavedChanges = true;
        }

        /// <summary>
        /// Recurses through both the ChildGadgets and Gadgets collections so no nested gadget keeps
        /// handling mouse input itself.
        /// </summary>
        private void DisableMouseEvents(GUIBase _guibase)
        {
            _guibase.HandleMouseEvents = false;

            if (_guibase.ChildGadgets != null)
            {
                foreach (GUIBase gadget in _guibase.ChildGadgets)
                {
                    DisableMouseEvents(gadget);
                }
            }

            if (_guibase.Gadgets != null)
            {
                foreach (GUIBase gadget in _guibase.Gadgets)
                {
                    DisableMouseEvents(gadget);
                }
            }
        }


        /// <summary>
        /// A point counts as over a gadget if it lies inside the gadget's bounds. For the selected
        /// gadget, it also counts when it lies on one of the stored anchors, so an anchor half
        /// outside the bounds still selects that gadget.
        /// </summary>
        private bool CursorOverGadget(GUIBase _gadget, float _mousex, float _mousey)
        {
            rect area = GetGadgetBounds(_gadget);
            OverridePixelSize(area, _gadget);

            if (area.Contains(new point(_mousex, _mousey)))
            {
                return true;
            }

            // is this gadget currently selected?
            if (SelectedGadget == _gadget)
            {
                return CheckMouseOverResizeEdge(_mousex, _mousey) != eResizeFlags.NONE;
            }

            return false;
        }

        /// <summary>
        /// Returns the flags for the first anchor, in AnchorArray order, whose rectangle contains
        /// the point. Empty entries are skipped.
        /// </summary>
        private eResizeFlags CheckMouseOverResizeEdge(float _mousex, float _mousey)
        {
            eResizeFlags flags = eResizeFlags.NONE;
            point mp = new point(_mousex, _mousey);

            for (int i = 0; i < m_anchors.Length; i++)
            {
                rect area = m_anchors[i];

                if (area != null && area.Contains(mp))
                {
                    switch (i)
                    {
                        case 0:
                            flags = (eResizeFlags.TOP | eResizeFlags.LEFT);
                            break;
                        case 1:
                            flags = (eResizeFlags.TOP | eResizeFlags.RIGHT);
                            break;
                        case 2:
                            flags = (eResizeFlags.RIGHT | eResizeFlags.BOTTOM);
                            break;
                        case 3:
                            flags = (eResizeFlags.LEFT | eResizeFlags.BOTTOM);
                            break;
                        case 4:
                            flags = eResizeFlags.LEFT;
                            break;
                        case 5:
                            flags = eResizeFlags.TOP;
                            break;
                        case 6:
                            flags = eResizeFlags.RIGHT;
                            break;
                        case 7:
                            flags = eResizeFlags.BOTTOM;
                            break;
                    }

                    return flags;
                }
            }

            return eResizeFlags.NONE;
        }

        /// <summary>
        /// Changes the passed rect in place, which is how GetGadgetBounds and CursorOverGadget
        /// receive the result. Percent-mode or missing sizes leave the measured values unchanged.
        /// </summary>
        private void OverridePixelSize(rect _area, GUIStyle _gadget)
        {
            if (_gadget.Width != null && _gadget.Width.mode == eGUIAlignmentMode.ALIGN_PIXEL)
            {
                _area.w = _gadget.Width.value;
            }
            if (_gadget.Height != null && _gadget.Height.mode == eGUIAlignmentMode.ALIGN_PIXEL)
            {
                _area.h = _gadget.Height.value;
            }
        }

    }
}
