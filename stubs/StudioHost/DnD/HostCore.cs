// Stand-in for the studio host's plug-in core and layout manager, the parts the drag-and-drop maker
// (002) calls on top of what the source-control plug-ins use: default keys of [Function]s
// ([InputDefault]) and the keyboard that dispatches them, a command run on one module object, a
// module started directly, the signed-in user's account flags, and layout documents (created,
// written by the plug-in, loaded back so CreateLayout builds them).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.FileAPI;
using SolbeTec.GUI;
using SolbeTec.Plugins;
using SolbeTec.Plugins.Attributes;

namespace SolbeTec.Plugins.Attributes
{
    public enum eInputLevel
    {
        GLOBAL,
        WINDOW,
        Free,
    }

    /// <summary>The default key combination of a [Function] (e.g. "CTRL+SHIFT+N").</summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class InputDefaultAttribute : Attribute
    {
        public string Key { get; private set; }
        public eInputLevel Level { get; private set; }
        public string Context { get; private set; }
        public string Name { get; private set; }

        public InputDefaultAttribute(string _key, eInputLevel _level = eInputLevel.GLOBAL, string _context = "", string _name = "")
        {
            Key = _key;
            Level = _level;
            Context = _context;
            Name = _name;
        }
    }
}

namespace SolbeTec.Plugins
{
    public static partial class Command
    {
        /// <summary>Runs the command's [Function] on that object only.</summary>
        public static void execute_object(string _command, object _target, params object[] _args)
        {
            if (_target == null)
                return;
            foreach (MethodInfo method in _target.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                FunctionAttribute function = method.GetCustomAttribute<FunctionAttribute>();
                if (function != null && function.Name == _command)
                    method.Invoke(_target, method.GetParameters().Select((p, i) => i < _args.Length ? _args[i] : null).ToArray());
            }
        }
    }

    public static partial class IDE
    {
        /// <summary>The studio's interface font (headless: only its name).</summary>
        public static object Font { get; set; } = "studio_default_font";
    }

    public static partial class PluginManager
    {
        /// <summary>Creates a module directly (not through a command) and keeps it like one a command created.</summary>
        public static IModule StartModule(Type _module, params object[] _args)
        {
            IModule module = (IModule)Activator.CreateInstance(_module, true);
            lock (ms_modules)
                ms_modules.Add(module);
            module.Initialise(new ModulePackage { Params = _args ?? new object[0], WindowManager = WindowManager.Main });
            return module;
        }
    }
}

namespace SolbeTec.IDE
{
    /// <summary>
    /// The signed-in studio account. The stand-in's user is not an internal developer; the account
    /// gate stays in force (only a test sets the flag for itself).
    /// </summary>
    public static class CurrentUser
    {
        public static bool InternalDeveloper { get; set; }
    }
}

namespace SolbeTec.GUI.Input
{
    /// <summary>
    /// The studio's keyboard: a key combination pressed runs the commands whose trigger is
    /// key(COMBO) and every [Function] of a live module whose [InputDefault] is that combination.
    /// </summary>
    public static class Keyboard
    {
        /// <summary>"shift+ctrl+n" and "CTRL+SHIFT+N" are the same combination.</summary>
        public static string Normalise(string _combo)
        {
            string[] order = { "CTRL", "SHIFT", "ALT" };
            List<string> parts = _combo.Split('+').Select(p => p.Trim()).Where(p => p.Length > 0).ToList();
            List<string> modifiers = parts.Where(p => order.Contains(p.ToUpperInvariant())).Select(p => p.ToUpperInvariant()).OrderBy(p => Array.IndexOf(order, p)).ToList();
            List<string> keys = parts.Where(p => !order.Contains(p.ToUpperInvariant())).Select(p => p.ToUpperInvariant()).ToList();
            return string.Join("+", modifiers.Concat(keys));
        }

        /// <summary>The user presses the combination; returns the names of the commands it ran.</summary>
        public static List<string> Press(string _combo)
        {
            string combo = Normalise(_combo);
            var run = new List<string>();
            foreach (PluginConfig config in PluginManager.Plugins)
            {
                foreach (PluginConfig.CommandEntry cmd in config.Commands)
                {
                    string trigger = cmd.TriggerEvent ?? string.Empty;
                    if (trigger.StartsWith("key(") && trigger.EndsWith(")") && Normalise(trigger.Substring(4, trigger.Length - 5)) == combo && !run.Contains(cmd.Name))
                        run.Add(cmd.Name);
                }
            }
            foreach (IModule module in PluginManager.Modules)
            {
                foreach (MethodInfo method in module.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    FunctionAttribute function = method.GetCustomAttribute<FunctionAttribute>();
                    if (function != null && method.GetCustomAttributes<InputDefaultAttribute>().Any(a => Normalise(a.Key) == combo) && !run.Contains(function.Name))
                        run.Add(function.Name);
                }
            }
            foreach (string name in run)
                PluginManager.Execute(name);
            return run;
        }
    }
}

namespace SolbeTec.GUI.Layout
{
    public static partial class LayoutManager
    {
        /// <summary>An empty layout document (root element Layouts).</summary>
        public static XmlDocument CreateLayoutDocument()
        {
            XmlDocument document = new XmlDocument();
            document.AppendChild(document.CreateElement("Layouts"));
            return document;
        }

        /// <summary>Adds a Layout element for the id to the document's root and returns it.</summary>
        public static XmlElement CreateLayoutNode(XmlDocument _document, LayoutID _id)
        {
            XmlElement node = _document.CreateElement("Layout");
            node.SetAttribute("name", _id.Name);
            node.SetAttribute("layout_name", _id.Name);
            _document.DocumentElement.AppendChild(node);
            return node;
        }

        /// <summary>
        /// Reads a layout file: each layout is handed to _layouts (by id) and _onLayout, and when
        /// _register is set, replaces any layout of the same name that CreateLayout builds.
        /// </summary>
        public static void LoadLayout(string _file, ConcurrentDictionary<LayoutID, XmlElement> _layouts = null, Action<LayoutID, XmlElement> _onLayout = null, bool _register = true)
        {
            string path = FileSystem.PlatformSafePath(MacroExpansion.Expand(_file));
            XmlDocument document = new XmlDocument();
            document.Load(path);
            foreach (XmlElement layout in document.DocumentElement.ChildNodes.OfType<XmlElement>().Where(e => e.Name == "Layout"))
            {
                LayoutID id = new LayoutID(layout.GetAttribute("name"));
                if (_layouts != null)
                    _layouts[id] = layout;
                _onLayout?.Invoke(id, layout);
                if (_register)
                    Register(id.Name, XElement.Parse(layout.OuterXml));
            }
        }

        /// <summary>Loads every *.xml layout file of the folder.</summary>
        public static void LoadLayoutFolder(string _folder)
        {
            string path = FileSystem.PlatformSafePath(MacroExpansion.Expand(_folder));
            if (!Directory.Exists(path))
                return;
            foreach (string file in Directory.GetFiles(path, "*.xml").OrderBy(f => f, StringComparer.Ordinal))
                LoadLayout(file);
        }

        private static void Register(string _name, XElement _layout)
        {
            lock (Layouts)
            {
                Layouts.RemoveAll(l => l.Name == _name);
                Layouts.Add(new LayoutDefinition(_name, _layout));
            }
        }
    }
}
