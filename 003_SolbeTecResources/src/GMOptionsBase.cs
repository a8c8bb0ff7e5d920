/*
 * Shared path handling for per-target option resources. Each instance builds a path finder from
 * its runtime type name, and that finder supplies the options file path, its directory and the
 * lower-case options name. Path-valued options are stored relative and expanded on read into
 * "${options_dir}/<name>[/<config>]/<value>" references. GetConfigOptionPath walks the project's
 * configuration parent chain to find which configuration supplies a value. While the resource is
 * not Active, the path setters and getters skip this and store or return raw values. After the
 * base class handles a configuration rename or delete, the matching per-configuration folder is
 * moved or removed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using Newtonsoft.Json.Linq;
using SolbeTec.Resources.YYPSerialiser;

namespace SolbeTec.Resources
{
    //===============================================================================================
    //		GM Options Base
    //===============================================================================================
    [DataContract]
    public class GMOptionsBase : ResourceBase
    {
        /// <summary>
        /// Built once in the constructor from the subclass's type name, so each subclass gets its
        /// own options location without overriding GetPath or GetDirectory.
        /// </summary>
        private readonly OptionsPathFinder pathFinder;

        private string OptionsName => pathFinder.OptionsLowerCaseName;

        public GMOptionsBase()
        {
            // GetType() yields the runtime subclass, for example GMPS4Options, not GMOptionsBase.
            pathFinder = new OptionsPathFinder(this.GetType().Name);
        }

        /// <summary>
        /// The name argument is ignored, and the method is sealed, so every options path comes from
        /// the path finder.
        /// </summary>
        public sealed override string GetPath(string _name = null)
        {
            return pathFinder.GetPath();
        }

        public sealed override string GetDirectory(string _name = null)
        {
            return pathFinder.GetDirectory();
        }

        /// <summary>
        /// Resolves the real folder of a configuration, falling back to the project's current one.
        /// Null and "Default" map to the options directory itself; any other name maps to a
        /// subfolder, so "Debug" gives &lt;dir&gt;/Debug.
        /// </summary>
        private string GetConfigFolderPath(string _configName = null)
        {
            _configName = _configName ?? project?.config;
            string configPath = GetDirectory();
            if (_configName != null && _configName != "Default")
            {
                configPath = FileIO.PathCombine(configPath, _configName);
            }
            configPath = FileIO.ResourceReferencePath(configPath);
            return configPath;
        }

        public static GMOptionsBase CreateFromFile(string projectDir, string optionsRelPath)
        {
            string optionsPath = FileIO.PathCombine(projectDir, optionsRelPath);
            YYPSerialiser.SerialiserSettings sSettings = new YYPSerialiser.SerialiserSettings(true, true);
            // The project directory and relative path are joined here, so optionsRelPath must be
            // relative to projectDir.
            GMOptionsBase options = YYPSerialiser.Service.LoadOptionsFile(optionsPath, false, sSettings);

            return options;
        }

        /// <summary>
        /// The output of this function is a common format of [${options_dir}\<optionsName>\<config>\*]. The config defaults to <code>"Default"</code> if not set.
        /// </summary>
        public string GetConfigFilePath(string _path = null)
        {
            // Unlike GetConfigFolderPath, this builds a symbolic reference rooted at
            // ${options_dir} and always uses the project's current config. For example, config
            // "Debug" and _path "a.png" give ${options_dir}/<OptionsName>/Debug/a.png before
            // normalisation.
            string configPath = FileIO.PathCombine("${options_dir}", OptionsName);
            var curConfig = project?.config;
            if (curConfig != null && curConfig != "Default")
            {
                configPath = FileIO.PathCombine(configPath, curConfig);
            }
            if (_path != null)
            {
                configPath = FileIO.PathCombine(configPath, _path);
            }
            return FileIO.ResourceReferencePath(configPath);
        }

        internal override bool ConfigRenamed(string _oldName, string _newName)
        {
            // The base handling runs first, and the returned flag reflects only that; moving the
            // folder does not change it.
            bool changed = base.ConfigRenamed(_oldName, _newName);

            string projPath = project.pathToProjectFolder;
            string oldPath = FileIO.PathCombine(projPath, GetConfigFolderPath(_oldName));
            // If nothing was ever written under the old configuration's folder, there is nothing
            // to move.
            if (FileIO.CheckFolderExists(oldPath))
            {
                string newPath = FileIO.PathCombine(projPath, GetConfigFolderPath(_newName));
                FileIO.MoveFolder(oldPath, newPath);
            }

            return changed;
        }

        internal override bool ConfigDeleted(string _configName)
        {
            // Same order as the rename: the base result is kept, then the folder is removed if it
            // exists.
            bool changed = base.ConfigDeleted(_configName);

            string projPath = project.pathToProjectFolder;
            string oldPath = FileIO.PathCombine(projPath, GetConfigFolderPath(_configName));
            if (FileIO.CheckFolderExists(oldPath))
            {
                FileIO.DeleteFolder(oldPath);
            }

            return changed;
        }

        /// <summary>
        /// True only during the SetConfigValueAndThrowChange call in SetConfigOptionPath, so code
        /// reached through that change can tell a path option is being set.
        /// </summary>
        public bool SettingOption { get; private set; } = false;

        protected void SetConfigOptionPath(string _value, ref string _toSet, [CallerMemberName] string _property = null)
        {
            // While not Active, the value is stored exactly as given, with no normalisation,
            // prefix stripping or change notification.
            if (ResourceState.Active != State)
            {
                _toSet = _value;
                return;
            }

            _value = FileIO.ResourceReferencePath(_value);
            // A value inside the current configuration's folder is cut down to the part after that
            // folder and its separator. For example, "${options_dir}/<name>/Debug/a.png" under
            // config "Debug" becomes "a.png". References to other folders stay whole.
            if (_value.StartsWith("${options_dir}"))
            {
                string configFilePath = GetConfigFilePath();
                if (_value.StartsWith(configFilePath))
                {
                    _value = _value.Substring(configFilePath.Length + 1);
                }
            }
            SettingOption = true;
            this.SetConfigValueAndThrowChange(_value, ref _toSet, true, _property);
            SettingOption = false;
        }

        protected void SetOptionPath(string _value, ref string _toSet, [CallerMemberName] string _property = null)
        {
            if (ResourceState.Active != State)
            {
                _toSet = _value;
                return;
            }

            // Unlike SetConfigOptionPath, no folder prefix is stripped here.
            _value = FileIO.ResourceReferencePath(_value);
            this.SetValueAndThrowChange(_value, ref _toSet, _property);
        }

        protected string GetOptionPath(string _value, [CallerMemberName] string _property = null)
        {
            if (ResourceState.Active != State)
            {
                // Outside the Active state, null reads back as an empty string and nothing is
                // expanded.
                return _value == null ? string.Empty : FileIO.ResourceReferencePath(_value);
            }

            // Empty values and references already rooted at a directory macro pass through. Others
            // are placed under the options folder with no configuration subfolder.
            if (string.IsNullOrEmpty(_value) || _value.StartsWith("${base_options_dir}") || _value.StartsWith("${options_dir}"))
            {
                return FileIO.ResourceReferencePath(_value);
            }
            return FileIO.ResourceReferencePath("${options_dir}/" + OptionsName + "/" + _value);
        }

        protected string GetConfigOptionPath(string _value, [CallerMemberName] string _property = null)
        {
            if (ResourceState.Active != State)
            {
                return _value == null ? string.Empty : FileIO.ResourceReferencePath(_value);
            }

            // configuration records which configuration supplied the value, because that decides
            // the subfolder added to the final path.
            string configuration = null;
            string value = _value;
            if (ConfigValues != null)
            {
                string current = project?.config;
                // When the project's current configuration is this resource's own config, the
                // field value applies and that configuration's folder is used.
                if (current == config)
                {
                    value = _value;
                    configuration = config;
                }
                else
                {
                    // Finds the nearest configuration, from the current one up toward the root
                    // (project.configs.name), that has an override collection. If the root is
                    // reached, current ends as the root name and configCollection stays null.
                    if (!ConfigValues.TryGetValue(current, out var configCollection))
                    {
                        while (current != project.configs.name)
                        {
                            if (ConfigValues.TryGetValue(current, out configCollection))
                            {
                                break;
                            }
                            current = project.GetConfigParent(current);
                        }
                    }

                    if (configCollection != null && configCollection.TryGetValue(_property, out var val))
                    {
                        // The stored text is wrapped in a one-property JSON object and read back,
                        // so any JSON escape sequences in it are decoded into the returned string.
                        value = JToken.Parse("{\"" + _property + "\" : \"" + val + "\"}").Value<string>(_property);
                        configuration = current;
                    }
                    else
                    {
                        // If the found collection lacks this property, the walk continues upward
                        // from there. If no ancestor below the root has it, value stays the field
                        // value and configuration stays null, so no config subfolder is added.
                        while (current != project.configs.name)
                        {
                            if (ConfigValues.TryGetValue(current, out var configCollct) && configCollct.TryGetValue(_property, out var parentVal))
                            {
                                value = JToken.Parse("{\"" + _property + "\" : \"" + parentVal + "\"}").Value<string>(_property);
                                configuration = current;
                                break;
                            }
                            else
                            {
                                current = project.GetConfigParent(current);
                            }
                        }
                    }
                }
            }

            if (string.IsNullOrEmpty(value) || value.StartsWith("${base_options_dir}") || value.StartsWith("${options_dir}"))
            {
                return FileIO.ResourceReferencePath(value);
            }

            string optionsPath = "${options_dir}/" + OptionsName;
            // Example: configuration "Debug" with value "a.png" gives
            // ${options_dir}/<name>/Debug/a.png; a null or "Default" configuration gives
            // ${options_dir}/<name>/a.png.
            if (!string.IsNullOrEmpty(configuration) && configuration != "Default")
            {
                optionsPath += "/" + configuration;
            }

            optionsPath += "/" + value;
            optionsPath = FileIO.ResourceReferencePath(optionsPath);
            return optionsPath;
        }

        //===============================================================================================
        //		GetPropertyDict()
        //			- returns a dictionary of contained datamember properties
        //===============================================================================================
        public Dictionary<string, object> GetPropertyDict()
        {
            // Only public properties carrying [DataMember] on their own declaration are picked up,
            // including those declared by the subclass.
            IEnumerable<System.Reflection.PropertyInfo> infoList = GetType().GetProperties().Where(_prop => _prop.IsDefined(typeof(DataMemberAttribute), false));
            Dictionary<string, object> dataMembers = new Dictionary<string, object>();

            foreach (System.Reflection.PropertyInfo curInfo in infoList)
            {
                string name = curInfo.Name;
                // Each getter is invoked, so the dictionary holds values resolved for the current
                // configuration rather than the raw backing fields.
                object value = curInfo.GetMethod.Invoke(this, null);
                dataMembers[name] = value;
            }
            return dataMembers;
        }
        /// <summary>
        /// Several options resources may share one name.
        /// </summary>
        public override bool NameMustBeUnique()
        {
            return false;
        }
    } // end class GMOptionsBase 
}
