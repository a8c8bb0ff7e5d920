// Stand-in for the studio host's plug-in core (the host program is not in the tree). It keeps the
// commands each plug-in's PluginConfig adds, creates a module when its command or trigger event is
// executed, runs the modules' [Function] methods on their events and drops (disposes) deactivated modules.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.Plugins.Attributes;

namespace SolbeTec.Plugins
{
    public interface IPlugin
    {
        PluginConfig Initialise();
    }

    public interface IModule
    {
        void Initialise(ModulePackage _ide);
    }

    /// <summary>
    /// What the host hands a module it creates: the arguments of the command that created it and
    /// the window manager.
    /// </summary>
    public class ModulePackage
    {
        public object[] Params { get; set; }
        public WindowManager WindowManager { get; set; }
    }

    public class PluginConfig
    {
        public class CommandEntry
        {
            public string Name;
            public string TriggerEvent;
            public string Action;
            public Type Module;
        }

        public string Name { get; private set; }
        public List<CommandEntry> Commands { get; } = new List<CommandEntry>();

        public PluginConfig(string _name, string _description, bool _userSelectable = true)
        {
            Name = _name;
        }

        public void AddCommand(string _command, string _triggerEvent, string _description, string _action, Type _module)
        {
            Commands.Add(new CommandEntry { Name = _command, TriggerEvent = _triggerEvent, Action = _action, Module = _module });
        }
    }

    public static partial class PluginManager
    {
        private static readonly List<PluginConfig> ms_plugins = new List<PluginConfig>();
        private static readonly List<IModule> ms_modules = new List<IModule>();

        /// <summary>Commands and events executed, in order (name and arguments).</summary>
        public static readonly List<KeyValuePair<string, object[]>> Executed = new List<KeyValuePair<string, object[]>>();

        public static IReadOnlyList<PluginConfig> Plugins { get { return ms_plugins; } }
        public static IReadOnlyList<IModule> Modules { get { lock (ms_modules) return ms_modules.ToList(); } }

        /// <summary>Calls the plug-in's Initialise and keeps its commands.</summary>
        public static PluginConfig Register(IPlugin _plugin)
        {
            PluginConfig config = _plugin.Initialise();
            ms_plugins.Add(config);
            return config;
        }

        /// <summary>Drops the module and disposes it.</summary>
        public static void DeactivatePlugin(Type _type, IModule _module)
        {
            lock (ms_modules)
                ms_modules.Remove(_module);
            (_module as IDisposable)?.Dispose();
        }

        public static T FindModule<T>() where T : class
        {
            return Modules.OfType<T>().FirstOrDefault();
        }

        /// <summary>
        /// Runs a command or event: creates the modules of every "create" command named so or
        /// triggered by it, then calls every [Function] of the modules alive before, named so or
        /// bound to it, with the arguments fitted to its parameters.
        /// </summary>
        public static void Execute(string _name, params object[] _args)
        {
            _args = _args ?? new object[0];
            if (_name != "ide_tick")
                lock (Executed)
                    Executed.Add(new KeyValuePair<string, object[]>(_name, _args));

            IReadOnlyList<IModule> alive = Modules;

            foreach (PluginConfig config in ms_plugins.ToList())
            {
                foreach (PluginConfig.CommandEntry cmd in config.Commands)
                {
                    if ((cmd.Name == _name || cmd.TriggerEvent == _name) && cmd.Action == "create")
                    {
                        IModule module = (IModule)Activator.CreateInstance(cmd.Module, true);
                        lock (ms_modules)
                            ms_modules.Add(module);
                        module.Initialise(new ModulePackage { Params = _args, WindowManager = WindowManager.Main });
                    }
                }
            }

            foreach (IModule module in alive)
            {
                if (!ms_modules.Contains(module))
                    continue;
                foreach (MethodInfo method in module.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    FunctionAttribute function = method.GetCustomAttribute<FunctionAttribute>();
                    if (function == null || (function.Name != _name && function.Event != _name))
                        continue;
                    ParameterInfo[] parameters = method.GetParameters();
                    object[] callArgs = new object[parameters.Length];
                    for (int i = 0; i < parameters.Length; ++i)
                        callArgs[i] = i < _args.Length ? _args[i] : (parameters[i].ParameterType.IsValueType ? Activator.CreateInstance(parameters[i].ParameterType) : null);
                    method.Invoke(module, callArgs);
                }
            }
        }
    }

    public static partial class Command
    {
        public static void execute(string _command, params object[] _args)
        {
            PluginManager.Execute(_command, _args);
        }
    }

    public delegate void IDEEvent();

    /// <summary>IDE-wide events the host raises.</summary>
    public static partial class IDE
    {
        public static bool IsProjectLoadingComplete { get; set; }
        public static WeakEvent<IDEEvent> OnProjectLoaded = new WeakEvent<IDEEvent>();
        public static WeakEvent<IDEEvent> OnProjectClosed = new WeakEvent<IDEEvent>();

        /// <summary>The host finished loading a project.</summary>
        public static void ProjectLoaded()
        {
            IsProjectLoadingComplete = true;
            (OnProjectLoaded ?? (OnProjectLoaded = new WeakEvent<IDEEvent>())).Throw();
        }

        /// <summary>The host closed the project.</summary>
        public static void ProjectClosed()
        {
            IsProjectLoadingComplete = false;
            (OnProjectClosed ?? (OnProjectClosed = new WeakEvent<IDEEvent>())).Throw();
            Command.execute("close_project_layout");
        }
    }
}

namespace SolbeTec.Plugins.Attributes
{
    [AttributeUsage(AttributeTargets.Method)]
    public class FunctionAttribute : Attribute
    {
        public string Name { get; private set; }
        public string Event { get; private set; }
        public string Type { get; private set; }

        public FunctionAttribute(string _name, string _event, string _description, string _type = "command")
        {
            Name = _name;
            Event = _event;
            Type = _type;
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class ModuleNameAttribute : Attribute
    {
        public string Name { get; private set; }

        public ModuleNameAttribute(string _name, string _description)
        {
            Name = _name;
        }
    }
}
