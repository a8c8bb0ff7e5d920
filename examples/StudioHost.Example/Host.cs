using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;

using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Plugins;
using SolbeTec.Resources;

namespace StudioHost.Example
{
    /// <summary>
    /// What the studio does around its plug-ins, headless: start-up of the services, loading the
    /// plug-in assemblies, the frame loop (file and source-control completions, ide_tick, layout
    /// and render passes) and the user's actions as commands and gadget calls.
    /// </summary>
    public static partial class Host
    {
        public const string GitPathKey = "machine.Plugins.Source Control (Git).GitExecutablePath";
        public const string MergeToolKey = "machine.Plugins.Source Control (Git).Merge";

        /// <summary>Lines written to the studio's output window.</summary>
        public static readonly List<string> Output = new List<string>();
        public static bool Verbose = true;
        private static bool ms_started;

        public static void Start(string _root)
        {
            if (ms_started)
                return;
            ms_started = true;
            Studio.Start(_root);
            StudioConsole.OnWrite += OnConsole;
        }

        private static void OnConsole(eOutputType _type, eOutputStream _stream, Guid _key, object _text)
        {
            lock (Output)
                Output.Add(_text?.ToString());
            if (Verbose)
                Console.WriteLine("       console: " + _text);
        }

        /// <summary>Loads the plug-in assemblies and registers every IPlugin class they hold.</summary>
        public static List<PluginConfig> LoadPlugins(params string[] _assemblyFiles)
        {
            var configs = new List<PluginConfig>();
            foreach (string file in _assemblyFiles)
            {
                Assembly assembly = Assembly.LoadFrom(Path.GetFullPath(file));
                foreach (Type type in assembly.GetTypes().Where(t => typeof(IPlugin).IsAssignableFrom(t) && !t.IsAbstract))
                    configs.Add(PluginManager.Register((IPlugin)Activator.CreateInstance(type)));
            }
            return configs;
        }

        public static void SetGitPath(string _path)
        {
            PreferencesManager.Set(GitPathKey, _path);
        }

        /// <summary>One frame of the studio.</summary>
        public static void Frame()
        {
            Studio.Frame();
        }

        public static void Frames(int _count)
        {
            for (int i = 0; i < _count; ++i)
                Frame();
        }

        /// <summary>Runs frames until the condition holds (20 s at most).</summary>
        public static void FramesUntil(Func<bool> _done, string _what)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!_done())
            {
                if (watch.ElapsedMilliseconds > 20000)
                    throw new TimeoutException("timed out waiting for " + _what);
                Frame();
                System.Threading.Thread.Sleep(2);
            }
        }

        public static void Command(string _name, params object[] _args)
        {
            SolbeTec.Plugins.Command.execute(_name, _args);
        }

        /// <summary>The user opens the project (the .yyp) in this folder.</summary>
        public static GMProject OpenProject(string _folder)
        {
            if (ProjectInfo.Current != null)
                CloseProject();
            GMProject project = Studio.OpenProject(Directory.GetFiles(_folder, "*.yyp").Single());
            Frames(2);
            return project;
        }

        /// <summary>The user saves the project.</summary>
        public static void SaveProject()
        {
            Studio.SaveProject();
        }

        /// <summary>The user closes the project: its windows close.</summary>
        public static void CloseProject()
        {
            Studio.CloseProject();
            Frames(3);
            // Dialogs the user left open go with the project.
            foreach (Window window in WindowManager.Main.Windows)
                window.Close();
            Frames(2);
        }

        public static T Find<T>() where T : Window
        {
            return WindowManager.Main.Find<T>();
        }

        public static Window FindWindow(string _name)
        {
            return WindowManager.Main.Windows.LastOrDefault(w => w.Name == _name);
        }

        /// <summary>The text of each row of a list, as shown.</summary>
        public static List<string> Rows(TableListBox _list)
        {
            return _list.Rows.Select(r => string.Join(" ", r.Children.OfType<Label>().Select(l => l.Caption))).ToList();
        }

        /// <summary>Runs git as the user does in a shell; throws when it fails.</summary>
        public static string Git(string _folder, params string[] _args)
        {
            var info = new ProcessStartInfo(GitExecutable) { WorkingDirectory = _folder, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            foreach (string arg in _args)
                info.ArgumentList.Add(arg);
            info.Environment["GIT_OPTIONAL_LOCKS"] = "0";
            using (Process p = Process.Start(info))
            {
                string output = p.StandardOutput.ReadToEnd();
                string error = p.StandardError.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0 && _args[0] != "merge")
                    throw new Exception("git " + string.Join(" ", _args) + ": " + error);
                return output;
            }
        }

        /// <summary>The file's text, or null while it is missing (e.g. being rewritten).</summary>
        public static string ReadText(string _file)
        {
            try
            {
                return File.ReadAllText(_file);
            }
            catch (IOException)
            {
                return null;
            }
        }

        public static string GitExecutable
        {
            get
            {
                string env = Environment.GetEnvironmentVariable("GIT_PATH");
                return string.IsNullOrEmpty(env) ? "/usr/bin/git" : env;
            }
        }
    }
}
