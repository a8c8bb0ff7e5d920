/*
 * Runs an editor window for a single audio emitter resource. Initialise takes either a saved
 * layout node, which defers creating the editor until the IDE finishes restoring the layout, or a
 * list of resource ids to open. A static map from emitter id to module lets later open requests
 * focus the existing window instead of creating another one. The AudioEmitter setter moves change
 * and delete listeners and the window binding to the new resource. Closing the window or deleting
 * the resource ends the module, and Dispose removes its entry from the map.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using SolbeTec;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Plugins;
using SolbeTec.Resources;
using SolbeTec.Core.Utils;
using SolbeTec.User.UserPrefs;

namespace Gallanex.Modules.AudioEmitter
{
    public class AudioEmitterModule : IModule, IDisposable
    {
        private ModulePackage m_ide;

        /// <summary>
        /// Shared by every instance. Entries are added in CreateEditor and removed in Dispose.
        /// </summary>
        private static IDictionary<IdReference, AudioEmitterModule> m_openEditors = new Dictionary<IdReference, AudioEmitterModule>();

        private IdReference m_audioEmitter;

        private Window m_window;

        private bool m_disposed;

        private const string LAYOUT_EMITTER_ID = "emitterId";

        public ModulePackage Package => m_ide;

        private GMAudioEmitter AudioEmitter
        {
            get
            {
                // Yields null when no id is held or the id's resource is not a GMAudioEmitter.
                return m_audioEmitter?.resource as GMAudioEmitter;
            }
            set
            {
                // Detaches from the previous resource first, so its change and delete events no
                // longer reach this module after the switch.
                if (m_audioEmitter != null)
                {
                    m_audioEmitter.resource.StopWatchingForChange(AudioEmitter_OnChange);
                    m_audioEmitter.resource.OnDeleted -= AudioEmitter_OnDelete;
                    if (m_window != null)
                    {
                        m_window.UnbindModelObject();
                    }
                }
                // A null value clears the id, leaving the module attached to nothing.
                m_audioEmitter = value?.id;
                if (m_audioEmitter != null)
                {
                    m_audioEmitter.resource.StartWatchingForChange(AudioEmitter_OnChange);
                    m_audioEmitter.resource.OnDeleted += AudioEmitter_OnDelete;
                    // While the editor is still being built m_window is null, so CreateEditor
                    // binds the window itself once it exists.
                    if (m_window != null)
                    {
                        m_window.BindModelObject(AudioEmitter);
                    }
                }
            }
        }

        public void Initialise(ModulePackage _ide)
        {
            m_ide = _ide;
            // With no package or no params there is nothing to open, so the module deactivates
            // itself.
            if (m_ide == null || m_ide.Params == null)
            {
                PluginManager.DeactivatePlugin(typeof(AudioEmitterModule), this);
                return;
            }
            // Params[0] is either an XmlNode when restoring a saved layout or a list of id
            // references for an explicit open.
            XmlNode xmlNode = m_ide.Params[0] as XmlNode;
            if (xmlNode != null)
            {
                LoadProjectLayout(xmlNode);
            }
            else if (!OpenResources(m_ide.Params[0] as IReadOnlyList<IdReference>))
            {
                PluginManager.DeactivatePlugin(typeof(AudioEmitterModule), this);
            }
        }

        private bool OpenResources(IReadOnlyList<IdReference> _controllers)
        {
            if (_controllers == null || _controllers.Count == 0)
            {
                return false;
            }
            List<IdReference> list = new List<IdReference>();
            // Ids that already have an editor are only focused and panned to. Ids of any type
            // other than GMAudioEmitter are skipped.
            foreach (IdReference key in _controllers)
            {
                AudioEmitterModule value;
                if (m_openEditors.TryGetValue(key, out value))
                {
                    m_ide.WindowManager.SetFocus(value.m_window);
                    m_ide.WindowManager.PanToGadget(value.m_window);
                }
                else if (typeof(GMAudioEmitter) == key.type)
                {
                    list.Add(key);
                }
            }
            if (list.Count > 0)
            {
                // An optional third parameter chooses the target workspace tab. Without it, the
                // current workspace is used.
                TabItem tabItem = (m_ide.Params.Length > 2) ? (m_ide.Params[2] as TabItem) : null;
                if (tabItem == null)
                {
                    tabItem = m_ide.WindowManager.CurrentWorkspace;
                }
                TabItem tabItem2 = tabItem;
                // This instance edits only the first new emitter. Each remaining id goes through
                // the open command one at a time. For example, with [A, B, C] and B already open,
                // B is focused, this module edits A, and C is sent to the command.
                AudioEmitter = (list[0].resource as GMAudioEmitter);
                CreateEditor(tabItem2);
                foreach (IdReference item in list.Skip(1))
                {
                    Command.execute("open_audio_emitter_editor", new List<IdReference>
                    {
                        item
                    }, null, tabItem2);
                }
                return true;
            }
            return false;
        }

        private void CreateEditor(TabItem _workspace, WorkspaceChainInfo _chainInfo = null)
        {
            IList<IGadget> list = m_ide.WindowManager.CreateLayout("AudioEmitterEditor");
            // The layout must yield exactly one gadget, and that gadget must be a Window.
            // Otherwise the module deactivates.
            if (list == null || list.Count != 1)
            {
                YYDebug.MissingLayout("AudioEmitterEditor", "CreateEditor");
                PluginManager.DeactivatePlugin(typeof(AudioEmitterModule), this);
                return;
            }
            Window window = list[0] as Window;
            if (window == null)
            {
                YYDebug.MissingLayout("AudioEmitterEditor", "CreateEditor");
                PluginManager.DeactivatePlugin(typeof(AudioEmitterModule), this);
                return;
            }
            SetWindowTitleIfAny(window);
            m_ide.WindowManager.AddChainRoot(window, _workspace);
            m_ide.WindowManager.SetFocus(window);
            m_ide.WindowManager.PanToGadget(window);
            // Chain info is only supplied on layout restore, and it puts the window back into its
            // saved chain state.
            if (_chainInfo != null)
            {
                m_ide.WindowManager.FindParentChain(window).RestoreWorkspaceChainInfo(_chainInfo);
            }
            // m_window is cleared before closing, so CloseThisModule takes its deactivate branch
            // rather than trying to close this window again. Unsaved changes are saved.
            window.OnDestroyed += delegate
            {
                m_window = null;
                CloseThisModule(_save: true);
            };
            m_window = window;
            // From here on, requests to open this id focus this window instead.
            m_openEditors.Add(AudioEmitter.id, this);
            // Registers SaveProjectLayout so the open editor is written into the saved project
            // layout under the open command's name.
            ProjectLayout.RegisterForSave(m_window, this, SaveProjectLayout, "open_audio_emitter_editor");
            m_window.BindModelObject(AudioEmitter);
        }

        private void SetWindowTitleIfAny(GUIBase _window)
        {
            Window window = _window as Window;
            if (window != null)
            {
                // Supplies the emitter's name as the single argument for the window's localised
                // title.
                window.LocaliseArgs = new string[1]
                {
                    AudioEmitter.name
                };
            }
        }

        private void AudioEmitter_OnChange(object _sender, string _propertyname)
        {
            // Only a rename affects the title. Other property changes are ignored here.
            if (_propertyname == "name")
            {
                SetWindowTitleIfAny(m_window);
            }
        }

        private void AudioEmitter_OnDelete(object _sender)
        {
            // A deleted resource is closed without saving.
            CloseThisModule(_save: false);
        }

        private void CloseThisModule(bool _save)
        {
            if (!m_disposed)
            {
                // Saving happens only when it was requested and the emitter has unsaved changes.
                if (_save && AudioEmitter.isDirty)
                {
                    IDE.SaveSelectedResources(new List<ResourceBase>
                    {
                        AudioEmitter
                    });
                }
                // If the window is already gone, as after OnDestroyed, the module deactivates
                // directly.
                if (m_window != null)
                {
                    m_window?.Close(eWindowCloseReason.Module);
                }
                else
                {
                    PluginManager.DeactivatePlugin(typeof(AudioEmitterModule), this);
                }
            }
        }

        public void Dispose()
        {
            Dispose(_alsoManaged: true);
            GC.SuppressFinalize(this);
        }

        ~AudioEmitterModule()
        {
            // Passes false, so this call does nothing, because Dispose(bool) only acts on the
            // managed path.
            Dispose(_alsoManaged: false);
        }

        private void Dispose(bool _alsoManaged)
        {
            if (!m_disposed && _alsoManaged)
            {
                if (AudioEmitter != null)
                {
                    // The map entry is removed while the id is still known, before the setter
                    // below clears it.
                    m_openEditors.Remove(AudioEmitter.id);
                }
                // Going through the setter unsubscribes the resource events and unbinds the
                // window.
                AudioEmitter = null;
                m_disposed = true;
            }
        }

        private void SaveProjectLayout(XmlDocument _xmlDoc, XmlElement _layoutNode)
        {
            if (AudioEmitter != null)
            {
                // The element holds the emitterId attribute and an optional WorkspaceChain child,
                // which are the attribute and child that LoadProjectLayout reads back.
                XmlElement xmlElement = _xmlDoc.CreateElement("AudioEmitterModule");
                _layoutNode.AppendChild(xmlElement);
                xmlElement.SetAttribute("emitterId", AudioEmitter.id.ToString());
                WorkspaceChain workspaceChain = m_ide.WindowManager.FindParentChain(m_window);
                if (workspaceChain != null)
                {
                    new WorkspaceChainInfo(workspaceChain, "WorkspaceChain").SaveLayout(_xmlDoc, xmlElement);
                }
            }
        }

        private void LoadProjectLayout(XmlNode _xmlNode)
        {
            XmlNode xmlNode = _xmlNode;
            if (xmlNode.Attributes == null)
            {
                return;
            }
            XmlAttribute xmlAttribute = xmlNode.Attributes["emitterId"];
            Guid guid;
            if (xmlAttribute != null)
            {
                Guid.TryParse(xmlAttribute.Value, out guid);
            }
            else
            {
                guid = Guid.Empty;
            }
            // The workspace is captured now, at load time, and used later when the deferred editor
            // is created.
            TabItem workspace = m_ide.WindowManager.CurrentWorkspace;
            XmlNode xmlNode2 = xmlNode.SelectSingleNode("WorkspaceChain");
            WorkspaceChainInfo chainInfo = null;
            if (xmlNode2 != null)
            {
                chainInfo = new WorkspaceChainInfo("WorkspaceChain");
                chainInfo.LoadLayout(xmlNode2);
            }
            Action onCompleteRestore = null;
            // Looking up the emitter waits until the IDE reports that the layout restore is
            // complete. The handler then unsubscribes itself.
            onCompleteRestore = delegate
            {
                IDE.OnCompleteLayoutRestore.RemoveThis();
                AudioEmitter = ProjectInfo.Current?.FindResourceByName(xmlAttribute?.Value, typeof(GMAudioEmitter)) as GMAudioEmitter;
                if (AudioEmitter != null)
                {
                    CreateEditor(workspace, chainInfo);
                }
                else
                {
                    PluginManager.DeactivatePlugin(GetType(), this);
                    return;
                }
                // Clearing the reference after success tells the project-close handler that
                // nothing is still pending.
                onCompleteRestore = null;
            };
            IDE.OnCompleteLayoutRestore += onCompleteRestore;
            // If the project closes before the restore completes, the pending restore handler is
            // detached so it never runs.
            IDE.OnProjectClosed += delegate
            {
                IDE.OnProjectClosed.RemoveThis();
                if (onCompleteRestore != null)
                {
                    IDE.OnCompleteLayoutRestore -= onCompleteRestore;
                    onCompleteRestore = null;
                }
            };
        }
    }
}
