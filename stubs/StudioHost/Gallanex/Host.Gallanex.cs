// Stand-in for the studio host's IDE services the Gallanex plug-in (001) calls (the host program is
// not in the tree): IDE events and saving, the undo manager, the project layout (its editors saved
// and restored), the current project, resource helpers, bookmarks and search results, the
// keyboard-shortcut state and the resource adapters the sequence editor reaches resources
// through. The undo manager records the tracks and keyframes of the resources an action names and
// puts them back on undo.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.Plugins;
using SolbeTec.Resources;

namespace SolbeTec.Plugins
{
    public delegate void ProjectSavedCallback(bool _success);

    public static partial class IDE
    {
        /// <summary>Seconds since the last frame.</summary>
        public static float DeltaTime { get; set; } = 1f / 60f;
        public static WeakEvent<Action> OnCompleteLayoutRestore = new WeakEvent<Action>();
        /// <summary>Raised by the host when it has saved the project.</summary>
        public static WeakEvent<ProjectSavedCallback> OnProjectSaved = new WeakEvent<ProjectSavedCallback>();

        /// <summary>Saves the resources: 003 writes a project's changed resources together, these among them (a failure is thrown).</summary>
        public static void SaveSelectedResources(List<ResourceBase> _resources, Action _onComplete = null)
        {
            Exception failure = Studio.Write(ProjectInfo.Current);
            if (failure != null)
                throw failure;
            _onComplete?.Invoke();
        }
    }
}

namespace SolbeTec.Plugins.Attributes
{
    /// <summary>A held key that names an action (context, action) while it is down, checked each frame.</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true)]
    public class FrameBasedInputDefaultAttribute : Attribute
    {
        public FrameBasedInputDefaultAttribute(string _key, string _action, string _context, string _name)
        {
        }
    }
}

namespace SolbeTec.GUI
{
    /// <summary>Whether a named action (e.g. "Global"/"MultiSelect") is held down: the headless host holds no keys.</summary>
    public static class KeyboardShortcutManager
    {
        public static bool IsActionDown(string _context, string _action) { return false; }
    }

    public delegate void SaveLayoutCallback(XmlDocument _document, XmlElement _layoutNode);

    /// <summary>
    /// The project layout: the gadgets registered for saving, with their module, save callback and
    /// open command. A registration goes when its gadget is destroyed (its editor closed). An
    /// editor registered on a desktop tab (a workspace) gets its tab back when restored.
    /// </summary>
    public static class ProjectLayout
    {
        private static readonly List<Tuple<GUIBase, object, SaveLayoutCallback, string>> ms_registered = new List<Tuple<GUIBase, object, SaveLayoutCallback, string>>();

        public static void RegisterForSave(GUIBase _gadget, object _owner, SaveLayoutCallback _save, string _command)
        {
            var registration = Tuple.Create(_gadget, _owner, _save, _command);
            lock (ms_registered)
                ms_registered.Add(registration);
            _gadget.OnDestroyed += _ => { lock (ms_registered) ms_registered.Remove(registration); };
        }

        private static List<Tuple<GUIBase, object, SaveLayoutCallback, string>> Registered { get { lock (ms_registered) return ms_registered.ToList(); } }

        /// <summary>Writes each registered layout, a Layout element with its command around what the save callback adds, to the file.</summary>
        public static void Save(string _file)
        {
            XmlDocument document = new XmlDocument();
            XmlElement root = document.CreateElement("ProjectLayout");
            document.AppendChild(root);
            foreach (var registration in Registered)
            {
                XmlElement layout = document.CreateElement("Layout");
                layout.SetAttribute("command", registration.Item4);
                if (registration.Item1 is Gadgets.TabItem tab)
                    layout.SetAttribute("tab", tab.Name);
                registration.Item3(document, layout);
                if (layout.FirstChild is XmlElement)
                    root.AppendChild(layout);
            }
            document.Save(_file);
        }

        /// <summary>Runs each saved layout's command with its layout node as Params[0] (its tab the current workspace), then raises OnCompleteLayoutRestore.</summary>
        public static void Restore(string _file)
        {
            if (!System.IO.File.Exists(_file))
                return;
            XmlDocument document = new XmlDocument();
            document.Load(_file);
            foreach (XmlElement layout in document.DocumentElement.ChildNodes)
            {
                Gadgets.TabItem workspace = WindowManager.Main.CurrentWorkspace;
                if (layout.HasAttribute("tab"))
                    WindowManager.Main.CurrentWorkspace = WindowManager.Main.OpenDesktopTab(layout.GetAttribute("tab"));
                Command.execute(layout.GetAttribute("command"), layout.FirstChild);
                WindowManager.Main.CurrentWorkspace = workspace;
            }
            SolbeTec.Plugins.IDE.OnCompleteLayoutRestore.Throw();
        }

        /// <summary>Closes the registered windows (the project is closing).</summary>
        public static void Close()
        {
            foreach (var registration in Registered)
                (registration.Item1 as Window)?.Close(eWindowCloseReason.PROJECT_CLOSED);
        }
    }

    /// <summary>
    /// Undo of actions on resources. Before an action runs, the tracks and keyframes (of a sequence
    /// also its events and moments) of the resources it names and of their tracks are recorded;
    /// Undo puts that state back.
    /// </summary>
    public static class UndoManager
    {
        private class RecordedState
        {
            public ResourceBase Resource;
            public List<GMBaseTrack> Tracks;
            public object Keyframes;
            public IKeyframeStore Events;
            public IKeyframeStore Moments;
        }

        private static readonly List<List<RecordedState>> ms_undo = new List<List<RecordedState>>();
        private static int ms_depth;

        public static void DoUndoableAction(string _name, ResourceBase _resource, Action _action, object _owner = null)
        {
            DoUndoableAction(_name, new[] { _resource }, _action, _owner);
        }

        public static void DoUndoableAction(string _name, IEnumerable<ResourceBase> _resources, Action _action, object _owner = null)
        {
            if (ms_depth > 0)
            {
                // Nested actions belong to the outer one.
                _action();
                return;
            }
            List<RecordedState> before = Record(_resources.Where(r => r != null).Distinct().ToList());
            ++ms_depth;
            try
            {
                _action();
            }
            finally
            {
                --ms_depth;
            }
            lock (ms_undo)
                ms_undo.Add(before);
        }

        public static bool Undo()
        {
            List<RecordedState> before;
            lock (ms_undo)
            {
                if (ms_undo.Count == 0)
                    return false;
                before = ms_undo[ms_undo.Count - 1];
                ms_undo.RemoveAt(ms_undo.Count - 1);
            }
            Apply(before);
            return true;
        }

        private static List<RecordedState> Record(List<ResourceBase> _resources)
        {
            var states = new List<RecordedState>();
            var seen = new HashSet<ResourceBase>();
            var pending = new Stack<ResourceBase>(_resources);
            while (pending.Count > 0)
            {
                ResourceBase resource = pending.Pop();
                if (resource == null || !seen.Add(resource))
                    continue;
                RecordedState state = new RecordedState { Resource = resource };
                IList<GMBaseTrack> tracks = (resource as GMSequence)?.tracks ?? (resource as GMBaseTrack)?.tracks;
                if (tracks != null)
                {
                    state.Tracks = tracks.ToList();
                    foreach (GMBaseTrack track in tracks)
                        pending.Push(track);
                }
                PropertyInfo keyframes = resource.GetType().GetProperty("keyframes");
                object store = keyframes?.GetValue(resource);
                if (store != null)
                    state.Keyframes = store.GetType().GetMethod("CloneForUndoable").Invoke(store, new object[] { resource as GMBaseTrack });
                if (resource is GMSequence sequence)
                {
                    state.Events = sequence.events?.CloneForUndoable(null);
                    state.Moments = sequence.moments?.CloneForUndoable(null);
                }
                states.Add(state);
            }
            return states;
        }

        private static void Apply(List<RecordedState> _states)
        {
            foreach (RecordedState state in _states)
            {
                if (state.Tracks != null)
                {
                    var list = new ResourceList<GMBaseTrack>();
                    foreach (GMBaseTrack track in state.Tracks)
                        list.Add(track);
                    if (state.Resource is GMSequence sequence)
                        sequence.tracks = list;
                    else
                        ((GMBaseTrack)state.Resource).tracks = list;
                }
                if (state.Keyframes != null)
                    state.Resource.GetType().GetProperty("keyframes").SetValue(state.Resource, state.Keyframes);
                if (state.Resource is GMSequence seq)
                {
                    seq.events = (KeyframeStore<MessageEventKeyframe>)state.Events;
                    seq.moments = (KeyframeStore<MomentsEventKeyframe>)state.Moments;
                }
            }
        }
    }

}

namespace SolbeTec.Resources
{
    public static class ProjectManager
    {
        public static GMProject Current => ProjectInfo.Current;
    }

    public static class ResourcesHelper
    {
        /// <summary>A new resource of the type with the name, added to the current project.</summary>
        public static ResourceBase CreateNewResource(Type _type, string _name)
        {
            ResourceBase resource = (ResourceBase)Activator.CreateInstance(_type);
            resource.name = _name;
            ProjectManager.Current?.AddResourceToProject(resource, ProjectManager.Current);
            return resource;
        }

        /// <summary>Opens the resource's editor (the host's open command for it).</summary>
        public static void OpenResourceEditor(IdReference _id)
        {
            Command.execute("open_resource_editor", new List<IdReference> { _id });
        }

        /// <summary>The name, or the name with the lowest number appended that no resource of the project uses.</summary>
        public static string MakeUniqueResourceName(GMProject _project, string _name, Type _type)
        {
            HashSet<string> used = new HashSet<string>(_project?.GetProjectResources(_r => _r, true).Select(r => r.name) ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            if (!used.Contains(_name))
                return _name;
            int i = 1;
            while (used.Contains(_name + i))
                ++i;
            return _name + i;
        }
    }
}

namespace SolbeTec.Utils
{
    /// <summary>A place in an editor the user marked, to come back to.</summary>
    public class ResourceBookmark
    {
        public GUIBase _gadget;
        public object _owner;
        public IdReference _resourceId;
    }
}

namespace SolbeTec.Utils.SearchReplace
{
    /// <summary>One search hit: the sequence moment keyframe or event it is in (-1: none).</summary>
    public class Result
    {
        public int m_seqMomentKeyframe = -1;
        public int m_seqEventId = -1;
    }
}

namespace SolbeTec.User.UserPrefs
{
    /// <summary>The user's preference pages (the plug-ins name the namespace).</summary>
    public static class UserPrefsPages
    {
    }
}

namespace SolbeTec.GUI
{
    public partial class ConfirmDialog
    {
        /// <summary>What the user chose to do with a question from now on.</summary>
        public enum eStandardAcceptancePreference
        {
            Ask,
            AlwaysAccept,
            AlwaysReject,
        }

        public enum eStandardConfirmPreference
        {
            Ask,
            AlwaysConfirm,
            AlwaysCancel,
        }

        public string ButtonTipMessage_Yes { get; set; }
        public string ButtonTipMessage_No { get; set; }

        public static ConfirmDialog ShowDialog(string _layout, Action<eResult> _callback, string _message, string _title, string _messageArgument)
        {
            return ShowDialog(_layout, _callback, _message, _title, _messageArgument == null ? null : new object[] { _messageArgument });
        }
    }
}
