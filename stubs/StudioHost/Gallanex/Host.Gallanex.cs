// Stand-in for the studio host's IDE services the Gallanex plug-in (001) calls (the host program is
// not in the tree): IDE events and saving, the undo manager, project layout registration, the
// current project, resource helpers, bookmarks and search results, the keyboard-shortcut state and
// the resource adapters the sequence editor reaches resources through. The undo manager does real
// work: it records the tracks and keyframes of the resources an action touches and puts them back
// on undo (and forward again on redo).
using System;
using System.Collections.Generic;
using System.IO;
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
        public static WeakEvent<ProjectSavedCallback> OnProjectSaved = new WeakEvent<ProjectSavedCallback>();
        /// <summary>Resources saved through SaveSelectedResources, in order.</summary>
        public static readonly List<ResourceBase> SavedResources = new List<ResourceBase>();

        /// <summary>Saves the resources (each through 003's ResourceBase.Save).</summary>
        public static void SaveSelectedResources(List<ResourceBase> _resources, Action _onComplete = null)
        {
            foreach (ResourceBase resource in _resources)
            {
                resource.Save();
                lock (SavedResources)
                    SavedResources.Add(resource);
            }
            OnProjectSaved?.Throw(true);
            _onComplete?.Invoke();
        }

        /// <summary>The host finished restoring a project layout.</summary>
        public static void CompleteLayoutRestore()
        {
            OnCompleteLayoutRestore?.Throw();
        }
    }
}

namespace SolbeTec.Plugins.Attributes
{
    /// <summary>A held key that names an action (context, action) while it is down, checked each frame.</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true)]
    public class FrameBasedInputDefaultAttribute : Attribute
    {
        public string Key { get; private set; }
        public string Action { get; private set; }
        public string Context { get; private set; }
        public string Name { get; private set; }

        public FrameBasedInputDefaultAttribute(string _key, string _action, string _context, string _name)
        {
            Key = _key;
            Action = _action;
            Context = _context;
            Name = _name;
        }
    }
}

namespace SolbeTec.GUI
{
    /// <summary>Which named actions (e.g. "Global"/"MultiSelect") are held down at the moment.</summary>
    public static class KeyboardShortcutManager
    {
        private static readonly HashSet<string> ms_down = new HashSet<string>();

        public static bool IsActionDown(string _context, string _action) { lock (ms_down) return ms_down.Contains(_context + "/" + _action); }

        /// <summary>The user holds (or lets go of) the keys of the action.</summary>
        public static void SetActionDown(string _context, string _action, bool _down)
        {
            lock (ms_down)
            {
                if (_down) ms_down.Add(_context + "/" + _action);
                else ms_down.Remove(_context + "/" + _action);
            }
        }
    }

    public delegate void SaveLayoutCallback(XmlDocument _document, XmlElement _layoutNode);

    /// <summary>
    /// The project layout: gadgets registered for saving write themselves (through their module's
    /// callback) into the layout document; restoring runs each saved node's open command again.
    /// </summary>
    public static class ProjectLayout
    {
        private class Entry
        {
            public GUIBase Gadget;
            public object Owner;
            public SaveLayoutCallback Save;
            public string Command;
        }

        private static readonly List<Entry> ms_entries = new List<Entry>();

        public static void RegisterForSave(GUIBase _gadget, object _owner, SaveLayoutCallback _save, string _command)
        {
            lock (ms_entries)
                ms_entries.Add(new Entry { Gadget = _gadget, Owner = _owner, Save = _save, Command = _command });
        }

        /// <summary>Writes the layout of every registered gadget that still exists.</summary>
        public static XmlDocument Save()
        {
            XmlDocument doc = new XmlDocument();
            XmlElement root = doc.CreateElement("ProjectLayout");
            doc.AppendChild(root);
            lock (ms_entries)
            {
                ms_entries.RemoveAll(e => e.Gadget.Destroyed);
                foreach (Entry entry in ms_entries)
                {
                    XmlElement node = doc.CreateElement("Module");
                    node.SetAttribute("command", entry.Command);
                    root.AppendChild(node);
                    entry.Save(doc, node);
                }
            }
            return doc;
        }

        /// <summary>Runs each saved module's command with its node, then completes the restore.</summary>
        public static void Restore(XmlDocument _layout)
        {
            foreach (XmlElement node in _layout.DocumentElement.ChildNodes.OfType<XmlElement>())
            {
                if (node.FirstChild != null)
                    Command.execute(node.GetAttribute("command"), node.FirstChild);
            }
            Plugins.IDE.CompleteLayoutRestore();
        }
    }

    public delegate void UndoableAction();

    /// <summary>
    /// Undo and redo of actions on resources. Before an action runs, the tracks and keyframes of the
    /// resources it names (and of their tracks) are recorded; Undo puts that state back, Redo the
    /// state the action left.
    /// </summary>
    public static class UndoManager
    {
        private class Step
        {
            public string Name;
            public List<RecordedState> Before;
            public List<RecordedState> After;
        }

        private class RecordedState
        {
            public ResourceBase Resource;
            public List<GMBaseTrack> Tracks;
            public object Keyframes;
            public Dictionary<string, object> Values = new Dictionary<string, object>();
        }

        private static readonly List<Step> ms_undo = new List<Step>();
        private static readonly List<Step> ms_redo = new List<Step>();
        private static int ms_depth;

        public static IReadOnlyList<string> UndoNames { get { lock (ms_undo) return ms_undo.Select(s => s.Name).ToList(); } }
        public static bool CanUndo { get { lock (ms_undo) return ms_undo.Count > 0; } }
        public static bool CanRedo { get { lock (ms_undo) return ms_redo.Count > 0; } }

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
            List<ResourceBase> resources = _resources.Where(r => r != null).Distinct().ToList();
            Step step = new Step { Name = _name, Before = Record(resources) };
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
            {
                ms_undo.Add(step);
                ms_redo.Clear();
            }
        }

        public static bool Undo()
        {
            Step step;
            lock (ms_undo)
            {
                if (ms_undo.Count == 0)
                    return false;
                step = ms_undo[ms_undo.Count - 1];
                ms_undo.RemoveAt(ms_undo.Count - 1);
                ms_redo.Add(step);
            }
            step.After = Record(step.Before.Select(s => s.Resource).ToList());
            Apply(step.Before);
            return true;
        }

        public static bool Redo()
        {
            Step step;
            lock (ms_undo)
            {
                if (ms_redo.Count == 0)
                    return false;
                step = ms_redo[ms_redo.Count - 1];
                ms_redo.RemoveAt(ms_redo.Count - 1);
                ms_undo.Add(step);
            }
            Apply(step.After);
            return true;
        }

        public static void Clear()
        {
            lock (ms_undo)
            {
                ms_undo.Clear();
                ms_redo.Clear();
            }
        }

        private static readonly string[] ms_sequenceValues = { "length", "headPosition", "playback", "xorigin", "yorigin" };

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
                    foreach (string name in ms_sequenceValues)
                        state.Values[name] = typeof(GMSequence).GetProperty(name).GetValue(sequence);
                    state.Values["events"] = sequence.events?.CloneForUndoable(null);
                    state.Values["moments"] = sequence.moments?.CloneForUndoable(null);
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
                {
                    // A fresh copy goes in, so the recorded state stays as it was for a later undo.
                    object copy = state.Keyframes.GetType().GetMethod("CloneForUndoable").Invoke(state.Keyframes, new object[] { state.Resource as GMBaseTrack });
                    state.Resource.GetType().GetProperty("keyframes").SetValue(state.Resource, copy);
                }
                foreach (KeyValuePair<string, object> value in state.Values)
                    typeof(GMSequence).GetProperty(value.Key).SetValue(state.Resource, value.Value);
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
