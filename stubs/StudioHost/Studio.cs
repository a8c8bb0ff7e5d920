// Stand-in for the studio host program's start-up, frame loop and project handling (the host is
// not in the tree). Start brings up 004's services and 003's file, message and licence set-up as
// the studio does before loading plug-ins; a frame dispatches finished file and source-control
// requests, raises ide_tick and runs the window manager's layout and render passes; a project is
// loaded, saved and closed through 003 and announced to the plug-ins, and its layout (the editors
// open on it) is saved beside the .yyp and restored when it is opened.
using System;
using System.IO;
using System.Threading;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.Core.Utils.SourceControl;
using SolbeTec.FileAPI;
using SolbeTec.GUI;
using SolbeTec.Resources;
using SolbeTec.Resources.YYPSerialiser;

namespace SolbeTec.Plugins
{
    public static class Studio
    {
        private static bool ms_started;

        /// <summary>Starts the services; system and user settings (${system_directory}, ${user_directory}) live under the folder.</summary>
        public static void Start(string _folder)
        {
            if (ms_started)
                return;
            ms_started = true;
            string system = Path.Combine(_folder, "system");
            string user = Path.Combine(_folder, "user");
            Directory.CreateDirectory(system);
            Directory.CreateDirectory(user);

            MacroExpansion.Initialise();
            DefaultMacros.RegisterDefaultMacros();
            MacroExpansion.Add("system_directory", system);
            MacroExpansion.Add("user_directory", user);
            Language.Initialise();
            Log.Initialise();
            // The studio's language files (Languages next to this assembly); English is selected.
            Language.DiscoverLanguages(Path.Combine(Path.GetDirectoryName(typeof(Studio).Assembly.Location), "Languages"));
            Language.LoadAndSelectLanguage("en");
            FileSystem.Initialise(new FileSystem_Local(new AsyncQueue(FileSystem_Local.MAX_CONCURRENT_REQUESTS), new global::Core.CoreOS.FileAPI.NativeFileAPI_Linux()));
            SourceControl.Initialise();
            PreferencesManager.Initialise(system);
            PreferencesManager.InitialiseUser(user, "studio-host");

            FileIO.SetDefaultFileFunctions();
            MessageIO.SetDefaultMessageFunctions();
            GMProject.LicenseModules = new LicenseModules.NoLicenseModules();
            ResourceInfo.FindAllResources();
        }

        public static void Frame()
        {
            FileSystem.Tick(false);
            SourceControl.Tick();
            PluginManager.Execute("ide_tick");
            WindowManager.Main.Frame(TimeSpan.FromMilliseconds(16));
        }

        /// <summary>
        /// Loads the project (.yyp) through 003, makes it current, names its folder
        /// ${project_dir}, tells the plug-ins it is loaded and restores its saved layout; a failed
        /// load is thrown.
        /// </summary>
        public static GMProject OpenProject(string _yyp)
        {
            if (ProjectInfo.Current != null)
                CloseProject();
            GMProject project = null;
            Exception failure = null;
            Service.LoadNewProject(_yyp, null, new SerialiserSettings(true, false), false,
                _success => project = _success.LoadedObject,
                _failure => failure = _failure.Exception);
            if (failure != null)
                throw failure;
            ProjectInfo.SetProjectAsCurrent(project);

            if (MacroExpansion.IsDefined("project_dir"))
                MacroExpansion.Remove("project_dir");
            MacroExpansion.Add("project_dir", project.pathToProjectFolder);
            IDE.ProjectLoaded();
            ProjectLayout.Restore(LayoutFile(project));
            return project;
        }

        /// <summary>
        /// Saves the current project (the user's save) and its layout, tells the plug-ins (a failed
        /// save is then thrown) and runs the save command.
        /// </summary>
        public static void SaveProject()
        {
            GMProject project = ProjectInfo.Current;
            Exception failure = Write(project);
            if (failure == null)
                ProjectLayout.Save(LayoutFile(project));
            IDE.OnProjectSaved.Throw(failure == null);
            if (failure != null)
                throw failure;
            Command.execute("menu_save_project_incremental");
        }

        /// <summary>003 writes the project's changed resources and files; returns the failure (null: saved).</summary>
        internal static Exception Write(GMProject _project)
        {
            Exception failure = null;
            using (var done = new ManualResetEventSlim())
            {
                _project.SaveProject(new ResourceBase.SaveParameters(_ => done.Set(), null, (_, _error) => { failure = _error; done.Set(); }));
                done.Wait();
            }
            return failure;
        }

        /// <summary>Tells the plug-ins the project is closing, closes its layout's windows (a frame), then drops it.</summary>
        public static void CloseProject()
        {
            GMProject project = ProjectInfo.Current;
            IDE.ProjectClosed();
            ProjectLayout.Close();
            Frame();
            if (project != null)
                ProjectInfo.CloseProject(project);
            ProjectInfo.Current = null;
            if (MacroExpansion.IsDefined("project_dir"))
                MacroExpansion.Remove("project_dir");
        }

        /// <summary>The project's layout file, beside its .yyp.</summary>
        private static string LayoutFile(GMProject _project)
        {
            return Path.ChangeExtension(_project.pathToYYP, "layout");
        }
    }
}
