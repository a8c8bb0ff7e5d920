/*
 * Opens one editor window per sprite resource whose type is Shape, and keeps that window tied to
 * its sprite until the window or the sprite goes away. Initialise reads its first package
 * parameter in one of two ways: a saved layout XML node defers window creation until layout
 * restore completes, while a list of sprite references focuses already-open editors and opens the
 * rest. CreateEditor builds the window from a named layout, hooks background drawing onto the
 * "view" gadget, records the module in a static map keyed by sprite and registers layout saving.
 * Sprite change and delete events refresh the title or frame index, or close the window; a
 * destroyed window leads to plugin deactivation, and Dispose unhooks the sprite events and removes
 * the map entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.Plugins;
using SolbeTec.Resources;
using SolbeTec.User.UserPrefs;
using Command = SolbeTec.Plugins.Command;

namespace Gallanex.Modules.ShapeViewer
{
  
    public class ShapeViewerModule : IModule, IDisposable
    {
        /// <summary>
        /// Static map shared by every instance and keyed by sprite reference, so OpenResources can
        /// focus an existing editor instead of opening a second one. CreateEditor adds entries and
        /// Dispose removes them.
        /// </summary>
        private static IDictionary<IdReference, ShapeViewerModule> m_openEditors = new Dictionary<IdReference, ShapeViewerModule>();
        private ModulePackage m_ide;
        private IdReference m_sprite;
        private Window m_window;
        private GUIBase m_view;
        /// <summary>
        /// XML attribute name that SaveProjectLayout writes the sprite id under and
        /// LoadProjectLayout reads back.
        /// </summary>
        const string LAYOUT_SPRITE_ID = "spriteId";
        /// <summary>
        /// Current frame: 0 when the sprite has at least one frame, -1 when it has none; set in
        /// CreateEditor and again on "frames" changes.
        /// </summary>
        private int m_frameIndex = -1;
        private TextureRef m_background;
        private bool m_disposed;

        public ModulePackage Package { get { return m_ide; } }

        /// <summary>
        /// The getter yields null when no reference is held or its resource is not a GMSprite. The
        /// setter unhooks the change and delete handlers and the window binding from the old
        /// resource before hooking them onto the new one, so a swap leaves nothing attached to the
        /// old sprite.
        /// </summary>
        GMSprite Sprite
        {
            get { return m_sprite != null ? m_sprite.resource as GMSprite : null; }
            set
            {
                if (m_sprite != null)
                {
                    m_sprite.resource.StopWatchingForChange(Sprite_OnChange, null);
                    m_sprite.resource.OnDeleted -= Sprite_OnDelete;
                    if (m_window != null)
                        m_window.UnbindModelObject();
                }
                m_sprite = value.id;
                if (m_sprite != null)
                {
                    m_sprite.resource.StartWatchingForChange(Sprite_OnChange, null);
                    m_sprite.resource.OnDeleted += Sprite_OnDelete;
                    if (m_window != null)
                        m_window.BindModelObject(m_sprite.resource as IChangeable);
                }
            }
        }

        public void Initialise(ModulePackage _ide)
        {
            m_ide = _ide;
            // Without a package or its Params there is nothing to open, so the plugin deactivates
            // itself.
            if (m_ide == null || m_ide.Params == null)
            {
                PluginManager.DeactivatePlugin(typeof (ShapeViewerModule), this);
                return;
            }
            // An XML node in Params[0] means a restore from a saved project layout; anything else
            // is cast to a reference list, and a non-list becomes null, so OpenResources returns
            // false and the plugin deactivates.
            XmlNode xmlNode = m_ide.Params[0] as XmlNode;
            if (xmlNode != null)
            {
                LoadProjectLayout(xmlNode);
                return;
            }
            if (!OpenResources(m_ide.Params[0] as IReadOnlyList<IdReference>)) PluginManager.DeactivatePlugin(typeof (ShapeViewerModule), this);
        }

        /// <summary>
        /// Returns true only when at least one Shape sprite in the list had no open editor; entries
        /// that are not Shape sprites are skipped. Example: for [A (already open), B, C], all
        /// shapes, A's window is focused, this instance takes B, and C goes through the open
        /// command, which creates another module.
        /// </summary>
        private bool OpenResources(IReadOnlyList<IdReference> _controllers)
        {
            if (_controllers == null || _controllers.Count == 0) return false;
            List<IdReference> list = new List<IdReference>();
            foreach(IdReference reference in _controllers)
            {
                GMSprite shapeInstance = reference.resource as GMSprite;
                if (shapeInstance != null && shapeInstance.type == eGMSpriteType.Shape)
                {
                    ShapeViewerModule shapeViewerModule;
                    if (m_openEditors.TryGetValue(reference, out shapeViewerModule))
                    {
                        m_ide.WindowManager.SetFocus(shapeViewerModule.m_window, true, false, false);
                        m_ide.WindowManager.PanToGadget(shapeViewerModule.m_window);
                    }
                    else
                        list.Add(reference);
                }
            }
            if (list.Count > 0)
            {
                // Uses the third parameter when it is a TabItem, otherwise the current workspace;
                // the same tab is passed to the command so every sprite opens in one place.
                TabItem tabItem = (m_ide.Params.Length > 2 && m_ide.Params[2] is TabItem ? m_ide.Params[2] as TabItem : null) ?? m_ide.WindowManager.CurrentWorkspace;
                Sprite = list[0].resource as GMSprite;
                CreateEditor(tabItem);
                foreach(IdReference id in list.Skip(1))
                    Command.execute("yy_open_shape_viewer", new List<IdReference> { id }, null, tabItem);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Expects Sprite to be set. The layout must yield exactly one gadget and that gadget must
        /// be a Window; otherwise the plugin deactivates. _chainInfo is passed only when restoring
        /// a saved layout.
        /// </summary>
        private void CreateEditor(TabItem _workspace, WorkspaceChainInfo _chainInfo = null)
        {
            IList<IGadget> list = m_ide.WindowManager.CreateLayout("ShapeViewerEditor");
            if (list == null || list.Count != 1)
            {
                YYDebug.MissingLayout("ShapeViewerEditor", 144);
                PluginManager.DeactivatePlugin(typeof(ShapeViewerModule), this);
                return;
            }
            Window window;
            if ((window = list[0] as Window) == null)
            {
                YYDebug.MissingLayout("ShapeViewerEditor", 152);
                PluginManager.DeactivatePlugin(typeof(ShapeViewerModule), this);
                return;
            }
            SetWindowTitleIfAny(window);
            m_ide.WindowManager.AddChainRoot(window, _workspace);
            m_ide.WindowManager.SetFocus(window, true, false, false);
            m_ide.WindowManager.PanToGadget(window);
            if (_chainInfo != null)
                m_ide.WindowManager.FindParentChain(window).RestoreWorkspaceChainInfo(_chainInfo);
            // Clearing m_window before calling CloseThisModule sends it down its deactivation
            // branch rather than closing the already-destroyed window again.
            window.OnDestroyed += _ =>
            {
                m_window = null;
                CloseThisModule(true);
            };
            m_view = window.FindGadget("view", true);
            if (m_view != null)
            {
                if (Sprite.frames.Count > 0)
                    m_frameIndex = 0;
                else
                    m_frameIndex = -1;
                // Checkerboard texture drawn behind the view; if the returned reference is not
                // loaded, its underlying image is loaded directly from its file name.
                m_background = TextureManager.Load(GUIStyle.ResolveGUIPath("Gallanex/alpha_bg.png"));
                if (!m_background.IsLoaded)
                {
                    ImageRef actualTexture = m_background.GetActualTexture().ImageRef;
                    actualTexture.Load(actualTexture.filename);
                }
                m_view.OnRender += RenderBackground;
                // Only the background handler draws anything; the client-render handler is empty.
                m_view.OnClientRender += RenderViewPortal;
            }
            m_window = window;
            // Dictionary.Add throws on a duplicate key; through OpenResources this line is reached
            // only for sprites that have no entry yet.
            m_openEditors.Add(Sprite.id, this);
            ProjectLayout.RegisterForSave(m_window, this, SaveProjectLayout, "yy_open_shape_viewer");
            m_window.BindModelObject(Sprite);
        }

        /// <summary>
        /// The sampled texture region is offset by the view's clip offset and sized by the area
        /// divided by the clip scale, so the pattern pans and zooms with the view: a 400x300 area
        /// at scale 2 samples a 200x150 region.
        /// </summary>
        void RenderBackground(TimeSpan _deltatime, rect _contentarea)
        {
            Scene.DrawTexturedQuadRegion(m_background, _contentarea, new rect(m_view.Layout.ClipOffsetX, m_view.Layout.ClipOffsetY, _contentarea.w / m_view.Layout.ClipScale, _contentarea.h / m_view.Layout.ClipScale, true), null, null);
        }

        void RenderViewPortal(TimeSpan _deltatime, rect _contentarea)
        {
        }

        /// <summary>
        /// Null or non-Window input is ignored; otherwise the sprite name becomes the argument of
        /// the localised title.
        /// </summary>
        private void SetWindowTitleIfAny(GUIBase _window)
        {
            Window window = _window as Window;
            if (window != null)
                window.LocaliseArgs = new[] { Sprite.name };
        }

        /// <summary>
        /// "name" refreshes the title, "type" closes the window once the sprite is no longer a
        /// Shape, and "frames" resets the frame index to 0 or -1. Other property names are ignored.
        /// </summary>
        void Sprite_OnChange(object _sender, string _propertyname)
        {
            if (_propertyname == "name")
            {
                SetWindowTitleIfAny(m_window);
                return;
            }
            if (_propertyname == "type")
            {
                if (Sprite.type != eGMSpriteType.Shape)
                {
                    CloseThisModule(false);
                    return;
                }
            }
            else if (_propertyname == "frames")
            {
                if (Sprite.frames.Count > 0)
                {
                    m_frameIndex = 0;
                    return;
                }
                m_frameIndex = -1;
            }
        }

        void Sprite_OnDelete(object _sender)
        {
            CloseThisModule(false);
        }

        /// <summary>
        /// With a window open, a program-controlled close fires OnDestroyed, which clears m_window
        /// and re-enters here to deactivate; with no window, deactivation happens directly.
        /// </summary>
        private void CloseThisModule(bool _save)
        {
            if (m_window != null)
            {
                if (m_window != null)
                    m_window.Close(eWindowCloseReason.ProgramControlled);
            }
            else
                PluginManager.DeactivatePlugin(typeof(ShapeViewerModule), this);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~ShapeViewerModule()
        {
            Dispose(false);
        }

        /// <summary>
        /// The finalizer path passes false and does nothing, leaving m_disposed false. The managed
        /// path disposes the texture, removes the map entry and unhooks the sprite events, and
        /// m_disposed turns later calls into no-ops.
        /// </summary>
        private void Dispose(bool _alsoManaged)
        {
            if (m_disposed)
                return;
            if (_alsoManaged)
            {
                if (m_background != null)
                    m_background.Dispose();
                if (Sprite != null)
                {
                    m_openEditors.Remove(Sprite.id);
                    m_sprite.resource.StopWatchingForChange(Sprite_OnChange, null);
                    m_sprite.resource.OnDeleted -= Sprite_OnDelete;
                }
                m_disposed = true;
            }
        }

        /// <summary>
        /// Writes a ShapeViewerModule element carrying the sprite id and, when the window sits in a
        /// workspace chain, a WorkspaceChain child; LoadProjectLayout reads the same names. Nothing
        /// is written when there is no sprite.
        /// </summary>
        private void SaveProjectLayout(XmlDocument _xmlDoc, XmlElement _layoutNode)
        {
            if (Sprite == null)
                return;
            XmlElement child = _xmlDoc.CreateElement("ShapeViewerModule");
            _layoutNode.AppendChild(child);
            child.SetAttribute(LAYOUT_SPRITE_ID, Sprite.id.ToString());
            WorkspaceChain windowChain = m_ide.WindowManager.FindParentChain(m_window);
            if (windowChain != null)
                new WorkspaceChainInfo(windowChain, "WorkspaceChain").SaveLayout(_xmlDoc, child);
        }

        /// <summary>
        /// Reads the saved attributes and chain info now, but the sprite lookup and window creation
        /// wait for the callback that runs when the IDE finishes restoring the layout.
        /// </summary>
        private void LoadProjectLayout(XmlNode _xmlNode)
        {
            XmlNode xmlNode;
            if ((xmlNode = _xmlNode).Attributes == null)
                return;
            XmlAttribute attribute = xmlNode.Attributes[LAYOUT_SPRITE_ID];
            Guid guid;
            if (attribute != null)
                Guid.TryParse(attribute.Value, out guid);
            else
                guid = Guid.Empty;
            // Captured here, so the window goes to the workspace that was current when loading
            // began.
            TabItem workspace = m_ide.WindowManager.CurrentWorkspace;
            XmlNode node = xmlNode.SelectSingleNode("WorkspaceChain");
            WorkspaceChainInfo chainInfo = null;
            if (node != null)
            {
                chainInfo = new WorkspaceChainInfo("WorkspaceChain");
                chainInfo.LoadLayout(node);
            }
            System.Action onCompleteRestore = null;
            onCompleteRestore = () =>
            {
                // RemoveThis makes the handler run only once.
                IDE.OnCompleteLayoutRestore.RemoveThis();
                // Looks the sprite up using the attribute's text; if nothing matches, Sprite stays
                // null and the plugin deactivates.
                if (ProjectInfo.Current?.FindResourceByName(attribute?.Value, typeof(GMSprite)) is GMSprite sprite) Sprite = sprite;
                if (Sprite != null)
                    CreateEditor(workspace, chainInfo);
                else
                {
                    PluginManager.DeactivatePlugin(GetType(), this);
                    return;
                }
                // A null value tells the project-close handler that restore has already run, so
                // there is nothing to unsubscribe.
                onCompleteRestore = null;
            };
            IDE.OnCompleteLayoutRestore += onCompleteRestore;
            // If the project closes before restore completes, the pending restore handler is
            // removed so it never runs; this handler also removes itself after one call.
            IDE.OnProjectClosed += () =>
            {
                IDE.OnProjectClosed.RemoveThis();
                if (onCompleteRestore == null)
                    return;
                IDE.OnCompleteLayoutRestore -= onCompleteRestore;
                onCompleteRestore = null;
            };
        }
    }
}
