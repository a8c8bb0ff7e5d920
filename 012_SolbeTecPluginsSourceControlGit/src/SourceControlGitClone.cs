/*
 * A clone window is opened by Initialise, which builds the layout, keeps the URL and folder
 * gadgets and hooks the buttons. The static m_window is shared by every instance, so only one
 * window exists at a time. OnCloneClick checks both inputs, disables Clone and starts a
 * SourceControlAction: completion closes the window, and an error turns Clone back on. However the
 * window closes, m_window is cleared and the plug-in instance is deactivated.
 */
using System;

using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.FileAPI;
using SolbeTec.Core.Utils;
using SolbeTec.Plugins.Attributes;

namespace SolbeTec.Plugins.SourceControlGit
{
    /// <summary>
    /// Window that clones a repository into a folder: the URL and the folder are typed in, Clone
    /// runs the clone through the source control layer and closes the window once it is done. A
    /// failed clone leaves the window open and shows a warning.
    /// </summary>
    [ModuleName("GIT Clone", "Clone a GIT repository into a folder")]
    public class SourceControlGitClone : IModule, IDisposable
    {
        /// <summary>
        /// Static, so all instances see it: it is non-null while a clone window is open and is set
        /// back to null in OnCloseComplete.
        /// </summary>
        private static Window m_window = null;
        private ModulePackage m_ide = null;
        private TextBox m_url = null;
        private FileInputGadget m_folder = null;

        public ModulePackage Package { get { return m_ide; } }

        public void Dispose()
        {
        }

        public void Initialise(ModulePackage _ide)
        {
            // Only one clone window at a time.
            if (null != m_window)
            {
                // A second instance deactivates itself before m_ide is set, so its Package stays
                // null.
                PluginManager.DeactivatePlugin(typeof(SourceControlGitClone), this);
                return;
            }

            m_ide = _ide;
            m_window = m_ide.WindowManager.CreateLayout("SourceControlGitClone")[0] as Window;
            m_url = m_window.FindGadget<TextBox>("clone_url", true);
            m_folder = m_window.FindGadget<FileInputGadget>("clone_folder", true);
            m_window.FindGadget<Button>("clone_ok", true).OnButtonClick += OnCloneClick;
            m_window.FindGadget<Button>("clone_cancel", true).OnButtonClick += () => { m_window.Close(); };

            // Clearing the static field lets a later Initialise open a new window, whether this
            // one closed through Cancel, a finished clone or any other way.
            m_window.OnCloseComplete += () =>
            {
                m_window = null;
                PluginManager.DeactivatePlugin(typeof(SourceControlGitClone), this);
            };

            m_ide.WindowManager.AddWindow(m_window);
            m_ide.WindowManager.SetFocus(m_window);
        }

        private void OnCloneClick()
        {
            string url = m_url.Text.Trim();
            // Both inputs are trimmed, and the folder's macros are expanded before the empty
            // check, so a folder that expands to an empty string is also rejected.
            string folder = MacroExpansion.Expand(m_folder.Text.Trim());
            if (string.IsNullOrEmpty(url) || string.IsNullOrEmpty(folder))
            {
                MessageDialog.ShowWarning("sourcecontrolgit_clone", "sourcecontrolgit_clone_missing");
                return;
            }

            // Clone stays disabled while the clone runs so that a second click cannot start
            // another one; the error handler turns it back on.
            m_window.FindGadget<Button>("clone_ok", true).Deactivated = true;
            SourceControlAction clone = new SourceControlAction("SourceControlAction:Clone", null);
            clone.CloneRepository(url, folder);
            clone.OnCompleted += (string _res, object _uD) =>
            {
                // m_window may already be null here if the user cancelled while the clone was
                // running.
                m_window?.Close();
            };
            clone.OnError += (string _res, object _uD) =>
            {
                if (null != m_window)
                    m_window.FindGadget<Button>("clone_ok", true).Deactivated = false;
                MessageDialog.ShowWarning("sourcecontrolgit_clone", "sourcecontrolgit_clone_failed");
            };
            clone.End(false);
        }
    }
}
