/*
 * Opens one curve editor window for each animation curve resource, and keeps a static map from
 * each curve's id reference to the module instance showing it, so that a repeated open request
 * only focuses the existing window. Initialise reads the package parameters in one of two ways. An
 * XmlNode means the editor is restored from a saved project layout once layout restore finishes.
 * Otherwise a list of references is opened, with optional floating, title, owner and workspace
 * settings. The AnimCurve setter moves the change/delete subscriptions and the window binding from
 * one resource to the next, and closing or disposing unwinds them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

using SolbeTec;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Plugins;
using SolbeTec.Resources;
using SolbeTec.User.UserPrefs;

namespace Gallanex.Modules.AnimCurve
{
    /// <summary> A plugin module that opens curve editors for animcurves. </summary>
    public class AnimationCurveModule : IModule, IDisposable
    {
        #region ---- Overrides ----
        /// <summary> We implement the IModule property. See <see cref="IModule"/>. </summary>
        public ModulePackage Package { get { return m_ide; } }
        #endregion ---- Overrides ----

        #region ---- Internals ----
        /// <summary>
        /// Package handed to Initialise; its Params array decides whether this instance restores a
        /// layout or opens resources.
        /// </summary>
        ModulePackage m_ide;
        /// <summary>
        /// Holds the resource's id reference rather than the resource; the curve is always reached
        /// through its resource field.
        /// </summary>
        IdReference m_animCurve;
        /// <summary>
        /// Getter yields null when no reference is held or the resource is not a GMAnimCurve.
        /// Setter detaches from the old curve, stores the new id, then attaches, so assigning null
        /// simply detaches everything.
        /// </summary>
        GMAnimCurve AnimCurve
        {
            get { return m_animCurve != null ? m_animCurve.resource as GMAnimCurve : null; }
            set
            {
                // Detach first so the old curve's change and delete events no longer reach this
                // module and the window stops showing it.
                if (m_animCurve != null)
                {
                    // Old resource no longer needed
                    m_animCurve.resource.StopWatchingForChange(AnimCurve_OnChange);
                    m_animCurve.resource.OnDeleted -= AnimCurve_OnDelete;
                    if (m_window != null)
                        m_window.UnbindModelObject();
                }

                m_animCurve = value != null ? value.id : null;

                if (m_animCurve != null)
                {
                    // window stuff
                    m_animCurve.resource.StartWatchingForChange(AnimCurve_OnChange);
                    m_animCurve.resource.OnDeleted += AnimCurve_OnDelete;
                    // Before CreateEditor runs m_window is still null, so binding is skipped here
                    // and CreateEditor binds at its end instead.
                    if (m_window != null)
                        m_window.BindModelObject(AnimCurve);
                }
            }
        }
        /// <summary>
        /// Null until CreateEditor succeeds, and cleared again when the window is destroyed.
        /// </summary>
        private Window m_window;
        /// <summary>
        /// Set only by the managed Dispose path; it stops CloseThisModule and Dispose from running
        /// twice.
        /// </summary>
        private bool m_disposed;
        #endregion ---- Internals ----


        #region ---- IModule API ----
        public void Initialise(ModulePackage _ide)
        {
            m_ide = _ide;

            // Without a package or parameters there is nothing to open, so the module removes
            // itself.
            if (m_ide == null || m_ide.Params == null)
            {
                PluginManager.DeactivatePlugin(typeof(AnimationCurveModule), this);
                return;
            }

            // Restore session state. We're only interested in the xml node.
            XmlNode xmlNode = m_ide.Params[0] as XmlNode;
            if (xmlNode != null)
            {
                LoadProjectLayout(xmlNode);
                return;
            }

            // get some of the parameters
            bool floating = m_ide.Params.Length >= 2 && m_ide.Params[1] is bool && (bool)m_ide.Params[1];
            string winName = m_ide.Params.Length >= 3 && m_ide.Params[2] is string ? (string)m_ide.Params[2] : null;
            IWindowInterface winContext = m_ide.Params.Length >= 4 ? m_ide.Params[3] as IWindowInterface : null;

            // A false result, for example when every requested curve is already open, deactivates
            // this otherwise unused instance.
            if (!OpenResources(m_ide.Params[0] as IReadOnlyList<IdReference>, floating, winName, winContext))
            {
                PluginManager.DeactivatePlugin(typeof(AnimationCurveModule), this);
            }
        }

        /// <summary> Try and open all of the given resources. </summary>
        bool OpenResources(IReadOnlyList<IdReference> _controllers, bool _floating, string _windowName,
                           IWindowInterface _contextOwner)
        {
            if (_controllers == null || _controllers.Count == 0)
            {
                return false;
            }

            // Find all the resources that need to be opened
            List<IdReference> toOpen = new List<IdReference>();
            foreach (IdReference res in _controllers)
            {
                AnimationCurveModule obj;
                // A curve that already has an editor is only focused and re-owned; it is not
                // opened a second time.
                if (m_openEditors.TryGetValue(res, out obj))
                {
                    // Bring that curve editor to the front
                    m_ide.WindowManager.SetFocus(obj.m_window);
                    m_ide.WindowManager.PanToGadget(obj.m_window);
                    if (_contextOwner != null)
                        _contextOwner.SetOwner(obj.m_window);
                }
                else if (typeof(GMAnimCurve) == res.type)
                {
                    toOpen.Add(res);
                }
            }

            if (toOpen.Count > 0)
            {
                // An optional fifth parameter picks the workspace; without it the current
                // workspace is used.
                TabItem workspace = m_ide.Params.Length > 4 ? m_ide.Params[4] as TabItem : null;
                if (workspace == null)
                    workspace = m_ide.WindowManager.CurrentWorkspace;

                // use the first item to do the window layout
                this.AnimCurve = toOpen[0].resource as GMAnimCurve;
                CreateEditor(workspace, _floating, _windowName);
                if (_contextOwner != null)
                    _contextOwner.SetOwner(m_window);

                // Open the rest of the resources in this new editor context
                foreach (IdReference res in toOpen.Skip(1))
                {
                    // Each extra curve goes back through the command as a one-item list together
                    // with the resolved workspace, so the next Initialise finds that workspace in
                    // Params[4].
                    Command.execute("open_curve_editor",
                                    new object[] { new List<IdReference>() { res }, _floating, _windowName,
                                                   _contextOwner, workspace });
                }


                return true;
            }

            return false;
        }

        void CreateEditor(TabItem _workspace, bool _floating, string _windowName, WorkspaceChainInfo _chainInfo = null)
        {
            var layout = m_ide.WindowManager.CreateLayout("AnimCurveEditor");
            // The layout must produce exactly one gadget and it must be a Window; otherwise the
            // problem is logged, the module deactivates, and m_window stays null.
            if (layout == null || layout.Count != 1)
            {
                YYDebug.MissingLayout("AnimCurveEditor", "CreateEditor");
                PluginManager.DeactivatePlugin(typeof(AnimationCurveModule), this);
                return;
            }
            Window winFake = layout[0] as Window;
            if (winFake == null)
            {
                YYDebug.MissingLayout("AnimCurveEditor", "CreateEditor");
                PluginManager.DeactivatePlugin(typeof(AnimationCurveModule), this);
                return;
            }

            // Auto localise if possible
            if (_windowName != null && Language.HasString(_windowName))
                _windowName = Language.GetString(_windowName);
            SetWindowTitleIfAny(winFake, _windowName);

            // Floating editors become standalone windows; docked ones start a new chain in the
            // workspace.
            if (_floating)
            {
                m_ide.WindowManager.AddWindow(winFake);
            }
            else
            {
                m_ide.WindowManager.AddChainRoot(winFake, _workspace);
            }

            m_ide.WindowManager.SetFocus(winFake);
            m_ide.WindowManager.PanToGadget(winFake);
            // Chain info is passed only by layout restore, to put back the saved chain
            // arrangement.
            if (_chainInfo != null)
                m_ide.WindowManager.FindParentChain(winFake).RestoreWorkspaceChainInfo(_chainInfo);

            // Clearing m_window before calling CloseThisModule sends it to the deactivate branch
            // instead of closing the window again, and any dirty curve is saved.
            winFake.OnDestroyed += delegate { m_window = null; CloseThisModule(true); };
            m_window = winFake;
            // Dictionary.Add throws on a duplicate key; OpenResources checks the map first so a
            // curve already open is not added again.
            m_openEditors.Add(AnimCurve.id, this);

            // Save window state
            ProjectLayout.RegisterForSave(m_window, this, SaveProjectLayout, "open_curve_editor");

            // Bind the model object
            m_window.BindModelObject(AnimCurve);
        }

        /// <summary>
        /// A Window takes the name through its LocaliseArgs and a TabItem through its Label; other
        /// gadget types are left unchanged. A null name falls back to the curve's own name.
        /// </summary>
        void SetWindowTitleIfAny(GUIBase _window, string _manualName)
        {
            var win = _window as Window;
            if (win != null)
            {
                win.LocaliseArgs = new string[] { _manualName ?? AnimCurve.name };
            }
            else
            {
                var winHdr = _window as TabItem;
                if (winHdr != null)
                {
                    winHdr.Label = _manualName ?? AnimCurve.name;
                }
            }
        }
        #endregion ---- IModule API ----


        #region ---- Event Handlers ----
        /// <summary>
        /// Shared by all instances; entries are added in CreateEditor and removed in Dispose.
        /// </summary>
        static IDictionary<IdReference, AnimationCurveModule> m_openEditors =
            new Dictionary<IdReference, AnimationCurveModule>();

        private void AnimCurve_OnChange(object _sender, string _propertyname)
        {
            // Only a rename affects the editor, because it changes the title.
            if (_propertyname == "name")
            {
                SetWindowTitleIfAny(m_window, null);
            }
        }

        private void AnimCurve_OnDelete(object _sender)
        {
            // The curve no longer exists, so the editor closes without saving.
            CloseThisModule(false);
        }

        void CloseThisModule(bool _save)
        {
            if (m_disposed)
            {
                return;
            }

            // Saving happens only when asked for and when the curve has unsaved changes.
            if (_save && AnimCurve.isDirty)
            {
                IDE.SaveSelectedResources(
                    new List<ResourceBase>() { AnimCurve }, null);
            }

            // While a window is open, closing it comes first; deactivation happens here only once
            // no window remains.
            if (m_window != null)
            {
                if (m_window != null)
                    m_window.Close(eWindowCloseReason.ModuleAction);
            }
            else
            {
                PluginManager.DeactivatePlugin(typeof(AnimationCurveModule), this);
            }
        }
        #endregion ---- Event Handlers ----


        #region ---- Disposable Pattern ----
        /// <summary> Frees memory. </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary> Called by GC. </summary>
        ~AnimationCurveModule() { Dispose(false); }

        /// <summary>
        /// The finalizer path does nothing and leaves m_disposed false.
        /// </summary>
        private void Dispose(bool _alsoManaged)
        {
            if (m_disposed)
                return;

            if (_alsoManaged)
            {
                // dispose managed resources
                if (AnimCurve != null)
                    m_openEditors.Remove(AnimCurve.id);
                // Assigning null runs the setter, which unsubscribes the events and unbinds the
                // window.
                AnimCurve = null;
                m_disposed = true;
            }
        }
        #endregion ---- Disposable Pattern ----


        #region ---- Project Layout ----
        /// <summary> The anim curve id. </summary>
        const string LAYOUT_CURVE_ID = "curveId";

        /// <summary> Save custom layout information for this module. I.e., anything that the module would want to
        /// restore when it was next opened. </summary>
        void SaveProjectLayout(XmlDocument _xmlDoc, XmlElement _layoutNode)
        {
            if (this.AnimCurve == null)
                return;

            // Writes one module element holding the curve id, and nests the parent chain state
            // under "WorkspaceChain" for LoadProjectLayout to read back.
            var xmlModule = _xmlDoc.CreateElement("AnimationCurveModule");
            _layoutNode.AppendChild(xmlModule);
            xmlModule.SetAttribute(LAYOUT_CURVE_ID, this.AnimCurve.id.ToString());
            var chain = m_ide.WindowManager.FindParentChain(m_window);
            if (chain != null)
                new WorkspaceChainInfo(chain, "WorkspaceChain").SaveLayout(_xmlDoc, xmlModule);
        }

        void LoadProjectLayout(XmlNode _xmlNode)
        {
            XmlNode xmlModule = _xmlNode;
            if (xmlModule.Attributes == null)
                return;

            XmlAttribute attr = xmlModule.Attributes[LAYOUT_CURVE_ID];
            Guid curveRef;
            if (attr != null)
                Guid.TryParse(attr.Value, out curveRef);
            else
                curveRef = Guid.Empty;

            // The workspace is captured at load time, not when the deferred restore later runs.
            var workspace = m_ide.WindowManager.CurrentWorkspace;

            // Find the saved state of a parent chain. There will be a window.
            XmlNode node = xmlModule.SelectSingleNode("WorkspaceChain");
            WorkspaceChainInfo chainInfo = null;
            if (node != null)
            {
                chainInfo = new WorkspaceChainInfo("WorkspaceChain");
                chainInfo.LoadLayout(node);
            }

            // Declared as null first so that the delegate body can refer to and clear its own
            // variable.
            Action onCompleteRestore = null;
            onCompleteRestore = delegate
            {
                IDE.OnCompleteLayoutRestore.RemoveThis();
                // The curve is looked up by the saved attribute text; a missing attribute passes
                // null to the lookup.
                this.AnimCurve = ProjectInfo.Current?.FindResourceByName(attr?.Value, typeof(GMAnimCurve)) as GMAnimCurve;

                if (this.AnimCurve != null)
                    CreateEditor(workspace, false, null, chainInfo);
                else
                {
                    // Can't restore
                    PluginManager.DeactivatePlugin(GetType(), this);
                    return;
                }

                // Clearing the variable tells the project-closed handler that no pending restore
                // is left to unsubscribe.
                onCompleteRestore = null;
            };
            IDE.OnCompleteLayoutRestore += onCompleteRestore;
            // If the project closes before layout restore completes, the pending restore handler
            // is removed so it never runs for a closed project.
            IDE.OnProjectClosed += delegate
            {
                // There are cases where the layout is never loaded (like when there are no open windows, or
                // when user cancels the layout restore message box).
                IDE.OnProjectClosed.RemoveThis();
                if (onCompleteRestore != null)
                {
                    IDE.OnCompleteLayoutRestore -= onCompleteRestore;
                    onCompleteRestore = null;
                }
            };
        }
        #endregion ---- Project Layout ----
    }
}
