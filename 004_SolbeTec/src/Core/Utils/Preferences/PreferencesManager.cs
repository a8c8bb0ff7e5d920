using System;
using System.Linq;
using System.IO;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Threading;
using SolbeTec.FileAPI;
using Newtonsoft.Json;

namespace SolbeTec.Core.Utils.Preferences
{
	public static class PreferencesManager
	{
		public delegate void PreferenceChangeEvent(List<string> _changed);
		public const string Wildcard = "*";
		
		// preference lookup pool
		private static Dictionary<string, prefs_node> PrefsLookup;
		
		internal class prefs_node
		{
			internal Dictionary<string, prefs_node>	nodes = new Dictionary<string, prefs_node>();
			internal Dictionary<string, Preference>	prefs = new Dictionary<string, Preference>();
		}
		
		// encryption salt
		private static string m_encryptionSalt;
		
		// list of changed settings for OnChange
		private static List<string> m_ChangedList;
		private static bool m_Updating;

		// events
		public static WeakEvent<PreferenceChangeEvent> OnChange;
		public delegate void PreferenceLoadedEvent();
		public static WeakEvent<PreferenceLoadedEvent> OnLoaded;

		private static Dictionary<string, string> Configs; 
		private static string CurrentConfig;	 
		private static string CurrentConfigNamespace;	
		private static List<string> CurrentConfig_Full;

		// File reading state flags
		private static long			LoadingCount = 0;
		private static long			SimpleSpinLock = 0;
		private static object		LockObject = null;

		/// <summary>
		/// Clears the lookup and load state. Afterwards Initialise must run again before any read,
		/// write or load.
		/// </summary>
		public static void Quit()
		{
			PrefsLookup = null;
			LoadingCount = 0;
			SimpleSpinLock = 0;
			LockObject = null;
			CurrentConfig = "";
			CurrentConfigNamespace = "";
			CurrentConfig_Full = new List<string>();
			CurrentConfig_Full.Add("");
		}
		
		// Get the preference manager set up.  This just sets up internal state, you may
		// want to call Load after this.
		public static void Initialise(string _base_dir = "")
		{
			OnChange = null;
			m_ChangedList = new List<string>();
			m_Updating = false;

			PrefsLookup = new Dictionary<string, prefs_node>();
			LockObject = 12;

			Configs = new Dictionary<string, string>();
			CurrentConfig = "";
			CurrentConfig_Full = new List<string>();
	
			// Just before startup we'll cache these.  The org prefs will be picked
			// up by all users, and the machine prefs will be picked up by all users
			// on the current machine (by default users have no knowledge of this 
			// file).
			Load(MacroPath.Combine(MacroPath.GetDirectoryName(Assembly.GetCallingAssembly().Location), "org_settings.json"), ePrefZone.eOrg, false);
			Load(MacroPath.Combine(_base_dir, "org_settings.json"), ePrefZone.eOrg, false);
			Load(MacroPath.Combine(_base_dir, "machine_settings.json"), ePrefZone.eMachine, false);
			Load(MacroPath.Combine(_base_dir, "language_settings.json"), ePrefZone.eMachine, false);
		}

		// _dir should be the 'data'/"user" directory of the current user

		public static void InitialiseUser(string _dir, string _encryptionSalt)
		{
			m_encryptionSalt = _encryptionSalt;
			// We'll load two files here, one is synced to the cloud for the current user,
			// the other stores settings local to the current machine, so they are not synced.

			Load(MacroPath.Combine(_dir, "cloud_settings.json"), ePrefZone.eCloud, false);
			Load(MacroPath.Combine(_dir, "local_settings.json"), ePrefZone.eLocal, false);

			// OnLoaded fires only after both user files have been requested. Listeners should not
			// expect org or machine data to be missing.
			if(OnLoaded != null)
			{
				OnLoaded.Throw();
			}
		}
		
		//manual config functions

		public static void AddConfig(string _config_name, string _basedon = "")
		{
			string temp_config;
			if( Configs.TryGetValue( _config_name, out temp_config ) ) 
			{
				return;
			}
			Configs.Add(_config_name, _basedon);
		}

		public static void SetConfig(string _config_name = "")
		{
			string temp_config;
			// A null or empty name is replaced by a fixed name. Unless that name was added, the
			// lookup below fails and the empty config is restored.
			if( _config_name == null || _config_name == "")
			{
				_config_name = "@@@@@@@@@@@@@@@";
			}
			if( !Configs.TryGetValue( _config_name, out temp_config ) ) 
			{
				//no config, so reset to the empty config
				CurrentConfig = "";
				CurrentConfigNamespace = "";
				CurrentConfig_Full.Clear();
				CurrentConfig_Full.Add("");

				return;
			}

			// Walks the based-on chain from the asked config up to its root and builds the lookup
			// suffixes. For example, with A based on "" and B based on A, SetConfig("B") gives
			// CurrentConfig_Full = ["", "@A", "@A@B"] and the namespace "@A@B".
			Stack<string> temp_stack = new Stack<string>();

			//add the last config name
			temp_config = "";
			string parseKey = _config_name;
			temp_stack.Push("@" + _config_name);

			//add the rest of the config names
			while(true)
			{
				string basedon="";
				if( !Configs.TryGetValue( parseKey, out basedon) )
				{
					// If the chain names a parent that is not in Configs, the method returns here
					// and the current config is left as it was.
					return;
				}

				if(basedon == "")
					break;

				temp_config = "@" + basedon;
				temp_stack.Push(temp_config);
				parseKey = basedon;
			}
				
			CurrentConfig_Full.Clear();
			temp_config = "";
			// The empty root suffix is pushed last so it pops first. Each pop then adds the next,
			// deeper config to the running suffix.
			temp_stack.Push("");
			while(temp_stack.Count > 0)
			{
				temp_config += temp_stack.Pop();
				CurrentConfig_Full.Add(temp_config);
			}


			CurrentConfig = _config_name;
			CurrentConfigNamespace = CurrentConfig_Full[CurrentConfig_Full.Count - 1];

		}

		/// <summary>
		/// Returns the config and every config based on it, at any depth, parent before children.
		/// Returns an empty list when the config is unknown.
		/// </summary>
		private static List<string> GetConfigChildren(string _config)
		{
			//list of the config name children
			List<string> ConfigList = new List<string>();
			string temp_value;
			
			//if there is no config we found with the name, return nothing
			if(!Configs.TryGetValue(_config, out temp_value))
			{
				return ConfigList;
			}
			
			ConfigList.Add(_config);

			//get the next generation of children
			foreach(KeyValuePair<string,string> entry in Configs)
			{
				if(entry.Value == _config)
				{
					ConfigList.AddRange(GetConfigChildren(entry.Key));
				}
			}
			
			//the list goes down to return
			return ConfigList;
		}

		private static void DeleteConfigLookups(string _config_name)
		{
			List<string> ConfigList = GetConfigChildren(_config_name);
			
			foreach(string child in ConfigList)
			{
				Configs.Remove(child);
			}
		}
		
		internal class config_change_packet
		{
			internal prefs_node node;
			internal string name;
			internal int index;
			internal Preference prefs;
		}

		private static List<config_change_packet> RecursiveSearch(prefs_node _node, string _config_name)
		{
			List<config_change_packet> ReturnList = new List<config_change_packet>();

			foreach(KeyValuePair<string, prefs_node> entry in _node.nodes)
			{
				ReturnList.AddRange(RecursiveSearch(entry.Value, _config_name));
			}

			int len = _config_name.Length;
			foreach( KeyValuePair<string, Preference> entry in _node.prefs )
			{
				string pref_name = entry.Key;
				bool boundaryPassed = false;

				int index = 0;

				// A match counts only when the config name is followed by the end of the key or by
				// another '@'. That way "@A" matches "x@A" and "x@A@B" but not "x@AB". index holds
				// the position of that match.
				do{
					index = pref_name.IndexOf(_config_name, index);

					//if the string section was not found, this pref is skipped
					if (index<0) break;
					
					//if theres room to check the next spot in the string, do it
					//it theres no room, the last char is the last char, thats a boundary pass
					if( index + len >= pref_name.Length )
					{
						boundaryPassed = true;
					}
					//if we know there is room to check the next byte, if its a
					//config search character its a boundary pass
					else if( pref_name[index+len] == '@' )
					{	
						boundaryPassed = true;
					}
					//if unassigned but no bounary yet, onward proceeds
					else
					{
						index++;
					}
				}while(!boundaryPassed);

				// A key that never matches leaves index at -1 and is skipped.
				if (index < 0)
					continue;

				config_change_packet change_packet = new config_change_packet();
				change_packet.name = pref_name;
				change_packet.node = _node;
				change_packet.prefs = entry.Value;
				change_packet.index = index;

				ReturnList.Add(change_packet);
			}

			return ReturnList;
		}

		private static List<config_change_packet> SearchForConfigs(string _config_name)
		{
			List<config_change_packet> ReturnList = new List<config_change_packet>();

			foreach( KeyValuePair<string, prefs_node> entry in PrefsLookup )
			{
				ReturnList.AddRange(RecursiveSearch(entry.Value, _config_name));	
			}

			return ReturnList;
		}

		public static void DeleteConfig(string _config_name)
		{
			DeleteConfigLookups(_config_name);
			
			// Lookups are removed first, then every stored value under "@name". The current config
			// is then re-resolved, in case it was the deleted one or depended on it.
			List< config_change_packet> configList = SearchForConfigs("@"+_config_name);

			foreach(config_change_packet config in configList)
			{
				config.node.prefs.Remove(config.name);
			}

			SetConfig(CurrentConfig);
		}
		
		/// <summary>
		/// Matches are collected first and changed afterwards, because a Dictionary cannot be
		/// changed while it is being enumerated.
		/// </summary>
		private static void RenameConfigLookups(string _old_config_name, string _new_config_name)
		{
			List<KeyValuePair<string,string> > ChangedKeys = new List<KeyValuePair<string, string> >();

			foreach(KeyValuePair<string,string> entry in Configs)
			{
				if(entry.Key == _old_config_name || entry.Value == _old_config_name)
				{
					ChangedKeys.Add(entry);
				}
			}

			foreach(KeyValuePair<string, string> val in ChangedKeys)
			{
				Configs.Remove(val.Key);

				if(val.Key == _old_config_name)
				{
					Configs.Add(_new_config_name, val.Value);
				}
				else
				{
					Configs.Add(val.Key, _new_config_name);
				}
			}
		}

		public static void RenameConfig(string _old_config_name, string _new_config_name)
		{
			RenameConfigLookups ( _old_config_name , _new_config_name );

			List< config_change_packet> configList = SearchForConfigs("@"+_old_config_name);
			// Each key is rewritten at the recorded match position. For example, renaming A to C
			// turns "x@A@B" into "x@C@B". The pref is removed and added again because dictionary
			// keys cannot be changed in place.
			int change_len = ("@"+_old_config_name).Length;

			foreach(config_change_packet config in configList)
			{
				config.node.prefs.Remove(config.name);
				
				string pref_name = config.name;
				pref_name = pref_name.Remove(config.index, change_len);
				pref_name = pref_name.Insert(config.index, "@"+_new_config_name);

				config.node.prefs.Add(pref_name, config.prefs);
			}

			SetConfig(CurrentConfig);
		}

		/// <summary>
		/// Starts a batch. Changes pile up in m_ChangedList and OnChange fires once in UpdateEnd.
		/// Nested calls are ignored, so the first UpdateEnd ends the batch.
		/// </summary>
		public static void UpdateBegin()
		{
			if(m_Updating)
				return;
			
			m_ChangedList.Clear();

			m_Updating = true;
		}
		
		public static void UpdateEnd()
		{
			if(!m_Updating)
				return;

			m_Updating = false;
			
			if(m_ChangedList.Count > 0)
			{
				if(OnChange != null)
				{
					OnChange.Throw(m_ChangedList);
				}
			}
		}

		/// <summary>
		/// Builds the Prefs list for one settings type by reading its properties' Prefs attributes.
		/// It returns null when the type has no Prefs properties, so the caller does not mark its
		/// own property as a container. The attribute objects are changed in place: full_name gets
		/// the namespace prefix and inherited_from is filled in.
		/// </summary>
		private static List< Prefs > RegisterDefaults(Type _t, string _prefix, string _inherited_prefix, object _default)
		{
			bool valid_prefs = false;
			var pref_list = new List< Prefs>();

			if(_default==null)
			{
				_default = Activator.CreateInstance( _t );
			}

			// cycle through all the class properties to find ones with Prefs attributes
			foreach (PropertyInfo p in _t.GetProperties())
			{
				Prefs xmp_prefs = p.GetCustomAttribute<Prefs>();
				
				if(xmp_prefs != null)
				{
					if(_prefix != "")
					{
						xmp_prefs.isChild = true;
					}
					
					xmp_prefs.ReturnType = p.PropertyType;

					object ret_value = p.GetMethod.Invoke( _default, null );
					
					// validate the inherited from, and set inheritance flag
					if(xmp_prefs.full_name.Contains(':'))
					{
						var val = xmp_prefs.full_name.Split(':');
						
						xmp_prefs.full_name = val[0];
						xmp_prefs.inherited_from = val[1];
					}
					// add namespace prefix
					else
					{
						string _lfn = xmp_prefs.full_name;

						xmp_prefs.full_name = _prefix + _lfn;
						
						// A nested setting inherits from the same-named member under the parent's
						// inherited prefix. Only settings with no inheritance keep the value the
						// default instance returns.
						if(_inherited_prefix != "")	xmp_prefs.inherited_from = _inherited_prefix + _lfn;
						else
						{
							xmp_prefs.inherited_from = "";
							xmp_prefs.value = ret_value;
						}
					}

					pref_list.Add(xmp_prefs);
				
					xmp_prefs.GetMethod = p.GetMethod;
					xmp_prefs.SetMethod = p.SetMethod;
					
					valid_prefs = true;
					
					// check this property, if this is a "container type", then recurse
					// calling RegisterDefaults with the push onto the list
					if(p.PropertyType.IsClass || p.PropertyType.IsInterface)
					{
						if(!p.PropertyType.IsSealed && p.PropertyType != typeof(Colour))
						{
							if(p.PropertyType.IsInterface)
							{
								// For an interface the concrete type of the default value is used,
								// because an interface cannot be created when the class is
								// rebuilt. This needs the default value to be non-null.
								xmp_prefs.ReturnType = ret_value.GetType();
							}

							string parent_name = xmp_prefs.inherited_from;

							if(parent_name != "") parent_name += ".";

							var otherlist = RegisterDefaults( xmp_prefs.ReturnType, xmp_prefs.full_name + ".", parent_name, ret_value );
							
							if(otherlist != null)
							{
								xmp_prefs.hasChild = true;

								foreach( var pref in otherlist)
								{
									pref_list.Add(pref);
								}
							}
						}
					}
				}
			}
			
			if(valid_prefs == true)
				return pref_list;

			return null;
		}

		// add a registered default to the lookup, or attach the attributes to an already loaded pref
		private static void FindPrefernce(string _name, ePrefZone _priority, object _value, Prefs _prefs)
		{
			prefs_node node = null;

			if(_name == null || _name == "") 
				return;

			Dictionary<string, prefs_node>	PrefsPool = PrefsLookup;

			var split_name = _name.Split('.');
			
			// Walks or creates one node for each dotted segment except the last. Prefs inside a
			// node are keyed by the full dotted name, not by the last segment.
			for (int i = 0; i < split_name.Length - 1; ++i)
			{
				if (!PrefsPool.TryGetValue(split_name[i], out node))
				{
					node = new prefs_node();
					PrefsPool.Add(split_name[i], node);
				}
				PrefsPool = node.nodes;
			}

			Preference new_pref = new Preference(_name, _prefs.inherited_from, _value, _priority);
			Preference prefValue = null;
			new_pref.Attributes = _prefs;

			// With a single-segment name no node is walked, so node is still null here.
			if(!node.prefs.TryGetValue(_name, out prefValue))
			{
				node.prefs.Add(_name, new_pref);
				return;
			}

			prefValue.Attributes = _prefs;
			prefValue.name = _prefs.full_name;

			if(!prefValue.isInherited)
			{
				prefValue.add(_priority, _value);
			}
		}

		public static void Register(Type _t)
		{
			List<Prefs> defaults = RegisterDefaults(_t, "", "", null);

			if(defaults == null)
				return;

			foreach(Prefs pref in defaults)
			{
				// Registered defaults go in at the eDefaults zone, so values loaded from files at
				// the org, machine or user zones are not replaced by them.
				FindPrefernce(pref.full_name, ePrefZone.eDefaults, pref.value, pref);
			}
		}

		public static T Get<T>()
		{
			return (T)RecreateClass("", typeof(T));
		}

		// set a whole prefs class, property by property; only changed values get stored
		private static void Set(object _class, string _basename)
		{
			Type class_type = _class.GetType();

			foreach (PropertyInfo p in class_type.GetProperties())
			{
				bool set_value = true;
				Prefs prefs = p.GetCustomAttribute<Prefs>();

				if(prefs != null)
				{
					object prop_value = p.GetMethod.Invoke(_class, null);
					string name = prefs.full_name;

					if(name.Contains(':'))
					{
						name = name.Split(':')[0];
					}

					if(p.PropertyType.IsClass || p.PropertyType.IsInterface)
					{
						if(!p.PropertyType.IsSealed && p.PropertyType != typeof(Colour))
						{
							Set(prop_value, _basename + name + ".");
							set_value = false;
						}
					}

					if(set_value)
					{
						dynamic current_value = Get<object>(_basename + name);
						dynamic new_value = prop_value;

						// The type is checked first so that the dynamic == only compares values of
						// the same type, for example 1 (int) against 1.0 (double).
						if((object)current_value == null || (object)new_value == null
							? (object)current_value != (object)new_value
							: (current_value.GetType() != new_value.GetType() || current_value != new_value))
						{
							string setting = _basename + name;
							m_ChangedList.Add(setting);
							Add(setting + CurrentConfigNamespace, prop_value, ePrefZone.eLocal);
						}
					}
				}
			}
		}

		public static void Set<T>(T _class)
		{
			if(!m_Updating)
				m_ChangedList.Clear();

			Set((object)_class, "");

			if(!m_Updating && m_ChangedList.Count > 0)
			{
				if(OnChange != null)
				{
					OnChange.Throw(m_ChangedList);
				}
			}
		}

		/// <summary>
		/// Resolves one fully qualified key. A container pref is rebuilt as its class. A Colour
		/// kept as a string (as saved to JSON) is turned back into a Colour.
		/// </summary>
		internal static object GetCore( string _setting )
		{
			// here we go rummaging through our hierarchy from parent 
			// to child to look for our property in question. nothing fancy, just the way it is.

			Dictionary<string, prefs_node>	PrefsPool = PrefsLookup;

			var split_name = _setting.Split('.');
			prefs_node node = null;
			
			//find the node after the namespace example:
			// first look in top level lookups; for example "example"
			// then look in the next level lookups; for example "example.child"
			// last get the pref; for example "example.child.name" 
			for (int i = 0; i < split_name.Length - 1; ++i)
			{
				if (!PrefsPool.TryGetValue(split_name[i], out node))
				{
					//not found; so we jump out
					return null;
				}

				PrefsPool = node.nodes;
			}

			// A single-segment name has no node, so it always returns null here.
			if (node == null)
				return null;

			Preference pref = null;
			
			//look in the node list for the pref that matches the last string part
			//of the if no match is found; we jump out again		
			if(!node.prefs.TryGetValue(_setting, out pref))
				return null;

			// return a recreated object if the pref is a container		
			if (pref.Attributes != null && pref.Attributes.hasChild)
			{
				return RecreateClass(pref.Attributes.full_name + ".", pref.Attributes.ReturnType);
			}
			else if(pref.Attributes != null && pref.value != null && pref.Attributes.ReturnType == typeof(Colour) && pref.value.GetType() == typeof(string))
			{
				return new Colour((string)pref.value);
			}

			// return directly if the pref is a single setting
			return pref.value;
		}
		
		public static T Get<T>(string _setting)
		{
			object value = null;
			dynamic dynamic_value;
			// if we are not working on a config
			if(CurrentConfig_Full.Count == 0)
			{
				 value = GetCore(_setting);
			}
			else
			{
				// Tries the most specific config suffix first and falls back to its parents and
				// then to the plain name. With ["", "@A", "@A@B"], "x" is looked up as "x@A@B",
				// then "x@A", then "x".
				foreach( string config in CurrentConfig_Full.Reverse<string>())
				{
					value = GetCore(_setting+config);
					if(value != null)
					{
						break;
					}
				}
			}

			dynamic_value = value;

			// A cast that fails at runtime, including a missing (null) value cast to a value type,
			// is logged and gives default(T) instead of throwing.
			try
			{
				return (T)dynamic_value;
			}
			catch (Microsoft.CSharp.RuntimeBinder.RuntimeBinderException e)
			{
				Log.WriteLine(eLog.PluginDev, "Error: Preference '" + _setting + "'not pre-set, returning a default: {0}", e.Message);
				return default(T);
			}
		}
		
		public static T GetSetting<T>( string _setting )
		{
			return Get<T>(_setting);
		}
		
		public static void InitClass(object _inst, string _nsPath)
		{
			foreach( PropertyInfo m in _inst.GetType().GetProperties() )
			{
				Prefs p = m.GetCustomAttribute<Prefs>();
				
				if(p != null)
				{
					string name = p.full_name;
					Type type = m.PropertyType;
				
					// GetSetting<T> is called through reflection so that each property's own type
					// is used for the typed read and cast.
					object value = typeof(PreferencesManager).GetMethod("GetSetting").MakeGenericMethod(type).Invoke(null, new object[] { _nsPath + name });
				
					m.SetMethod.Invoke(_inst, new[] { value });
				}
			}
		}

		// Things should always start at parent level and cascade down to child level.
		
		// ok; here come the set methods. always good idea to simply use the Prefs class for that:

		private static void SetRecursive(string _name_space, object _object)
		{

			foreach( PropertyInfo m in _object.GetType().GetProperties() )
			{
				Prefs p = m.GetCustomAttribute<Prefs>();
				
				if(p != null)
				{
					MethodInfo get = m.GetMethod;
					string name = _name_space + p.full_name;
				
					object value = get.Invoke(_object, null);

					Set(name, value);
				}
			}
		}

		// this is the set used when setting the pref class, so it recursively hits the subsequing classed config. 
		private static void SetCore(Dictionary<string, prefs_node> _pool, string _setting, object _object, ePrefZone _priority)
		{
			// here we go rummaging through our hierarchy from parent 
			// to child to look for our property in question. nothing fancy, just the way it is.

			var split_name = _setting.Split('.');
			prefs_node node = null;
			
			for (int i = 0; i < split_name.Length - 1; ++i)
			{
				if (!_pool.TryGetValue(split_name[i], out node))
				{
					// add the missing namespace node
					node = new prefs_node();
					_pool.Add(split_name[i], node);
				}

				_pool = node.nodes;
			}

			// ok; we made sure we know where to look now before we set anything, we look in the sub node list (2 namespaces so to speak)
			Preference pref;

			if(node.prefs.TryGetValue(_setting, out pref))
			{
				// we compare the requested setting priority with the one in our list. you cant just overwrite 
				// this is done to assure the prefs config prio hierarchy. 
				if (pref.priority <= _priority)
				{ 
					// recursive, good for subsequently picking up the right classes configs down the namespace hierarchy. 

					if (pref.Attributes != null && pref.Attributes.hasChild)
					{
						SetRecursive(pref.Attributes.full_name + ".", _object); 
						return;
					}
					// return if value is already set
					else
					{
						// The type is compared first so that the dynamic == is only run between
						// values of the same type. An equal value ends the call without adding a
						// change.
						bool same_type = 
						(pref.value != null 
						&& pref.value.GetType() == _object.GetType());
						
						if(same_type && (dynamic)pref.value == (dynamic)_object)
							return;
					}

					// if its not a recursion. add value to the "change list"(collection of changed prefs name so we can apply events to them) 
					m_ChangedList.Add(pref.name);
					
					//then do the set core function on the pre-existing pref. 
					pref.set(_priority, _object);
				}
			}
			else
			{
				var p = new Preference(_setting, "", _object, _priority);
				
				node.prefs.Add(_setting, p);

				m_ChangedList.Add(_setting);
			}
		}

		/// <summary>
		/// Writes at the eLocal zone under the current config namespace. OnChange fires at once
		/// unless a batch from UpdateBegin is open.
		/// </summary>
		public static void Set<T>(string _setting, T _value)
		{
			if(!m_Updating)
				m_ChangedList.Clear();

			// set high default (as a user);
			object val = _value;
			SetCore(PrefsLookup, _setting + CurrentConfigNamespace, val, ePrefZone.eLocal);

			if(!m_Updating)
			{
				if (m_ChangedList.Count > 0)
				{
					if(OnChange != null)
					{
						OnChange.Throw(m_ChangedList);
					}
				}	
			}
		}

		private static void ResetRecursive(string _name_space, object _object)
		{
			foreach( PropertyInfo m in _object.GetType().GetProperties() )
			{
				Prefs p = m.GetCustomAttribute<Prefs>();
				
				if(p != null)
				{
					MethodInfo get = m.GetMethod;
				
					string name = _name_space + p.full_name;
				
					object value = get.Invoke(_object, null);
				
					Reset(name, value);
				}
			}
		}
		
		private static void ResetCore(Dictionary<string, prefs_node> _pool, string _setting, object _object = null)
		{
			// here we go rummaging through our hierarchy from parent 
			// to child to look for our property in question. nothing fancy, just the way it is.

			var split_name = _setting.Split('.');
			prefs_node node = null;
			
			for (int i = 0; i < split_name.Length - 1; ++i)
			{
				if (!_pool.TryGetValue(split_name[i], out node))
				{
					node = new prefs_node();
					_pool.Add(split_name[i], node);
				}

				_pool = node.nodes;
			}

			// ok; we made sure we know where to look now before we set anything, we look in the sub node list (2 namespaces so to speak)
			Preference pref;

			if(node.prefs.TryGetValue(_setting, out pref))
			{
				// recursive, good for subsequently picking up the right classes configs down the namespace hierarchy. 

				if (pref.Attributes != null && pref.Attributes.hasChild && (_object != null))
				{
					ResetRecursive(pref.Attributes.full_name + ".", _object);
					return;
				}
				// reset object to default value
				
				pref.RestoreSetting();
				
				// if its not a recursion. add value to the "change list"(collection of changed prefs name so we can apply events to them) 
				m_ChangedList.Add(pref.name);
			}
		}

		public static void Reset(string _setting, object _object = null)
		{
			if(!m_Updating)
				m_ChangedList.Clear();

			ResetCore(PrefsLookup, _setting + CurrentConfigNamespace, _object);

			if (!m_Updating && m_ChangedList.Count > 0 )
			{
				if(OnChange != null)
				{
					OnChange.Throw(m_ChangedList);
				}
			}
		}

		private static prefs_node FindPreference(string _name, ePrefZone _priority, bool _add = true)
		{
			if(_name == null || _name == "") 
				return null;

			Dictionary<string, prefs_node>	PrefsPool = PrefsLookup;

			var split_name = _name.Split('.');
			prefs_node node = null;
			
			for (int i = 0; i < split_name.Length - 1; ++i)
			{
				if (!PrefsPool.TryGetValue(split_name[i], out node))
				{
					if(!_add)
						return null;

					node = new prefs_node();
					PrefsPool.Add(split_name[i], node);
				}
				PrefsPool = node.nodes;
			}

			return node;
		}

		/// <summary>
		/// Adds or updates one pref. A name of the form "name:source" marks inheritance. An
		/// existing pref takes the value only if its zone is not above the new one and the value is
		/// non-null and differs. Because equal zones replace each other, a later file at the same
		/// zone wins. The returned Preference is always the new object, even when an existing one
		/// was updated.
		/// </summary>
		public static Preference Add(string _name, object _value = null, ePrefZone _priority = ePrefZone.eLocal)
		{
			string inherit = "";

			if (_name.Contains(':'))
			{
				var val = _name.Split(':');
				
				_name = val[0];
				inherit = val[1];
			}

			var node = FindPreference(_name, _priority);
			Preference new_pref = new Preference(_name, inherit, _value, _priority);

			// A single-segment name gives a null node, so the pref is returned without being
			// stored.
			if(node == null)
				return new_pref;
			// if not exist, add to list;
			Preference prefValue = null;

			if(!node.prefs.TryGetValue(_name, out prefValue))
			{
				node.prefs.Add(_name, new_pref);
				return new_pref;
			}

			// if we exist already we need to compare the prios 
			// per priority newly added setting will weigh in more
			// higher priorities will be weighed in first, lower levels will only have effect on provisional preferences.
			
			if(prefValue.priority <= _priority && _value != null)
			{
				bool not_same_value_type = (prefValue.value == null || prefValue.value.GetType() != _value.GetType());
				
				if(not_same_value_type || (dynamic)prefValue.value != (dynamic)_value)
				{
					prefValue.set(_priority, _value);
				}
			}

			return new_pref;
		}
		
		public static IFileRequest Load(string _path_filename, ePrefZone _priority, bool _wait = true)
		{
			// The spin flag is cleared and the loading count is raised before the read starts. The
			// completion or error callback lowers the count again.
			Interlocked.Exchange(ref SimpleSpinLock, 0);
			Interlocked.Increment(ref LoadingCount);

			IFileRequest request = FileSystem.ReadJSON(
			                                           _path_filename, // filename + path
				ProcessLoadedPrefs,							// On complete...
				delegate(global::Core.CoreOS.FileAPI.FileError _result, string _message, object _userData)
			    {
				    Interlocked.Decrement(ref LoadingCount);
				    Interlocked.Exchange(ref SimpleSpinLock, 1);
				    Console.WriteLine("Prefs: Error loading " + _path_filename);
				    Console.WriteLine("Prefs: " + _message);
				
			    }, // On error...
			                                           0,						// virtual
			                                           null,					// On update...
			                                           (int)_priority);						// userdata

		    request.wait();
			
			return request;
		}
		
		private static void ProcessLoadedPrefs(object _result, object _userData)
		{
			// Callbacks may run on file threads, so adding to the lookup is serialised on
			// LockObject. Initialise must have set LockObject before any load.
			lock (LockObject)
			{
				ePrefZone pz = (ePrefZone)_userData;
				
				// Only a top-level JSON object is used. Each key becomes a pref at the file's
				// zone, and any other result is ignored.
				if(_result is Dictionary<string, object> loaded_data)
				{
					foreach(KeyValuePair<string, object> entry in loaded_data)
					{
						Add(entry.Key, entry.Value, pz); //pass priority here
					}
				}

				Interlocked.Increment(ref SimpleSpinLock);					// region unlocked
				Interlocked.Decrement(ref LoadingCount);	// this is done last
			}
		}

		//function to dig through all the prefs recursively
		private static List<KeyValuePair<string, Preference>> GetAll(prefs_node _prefs_node, PrefSearchOptions _return_types)
		{
			List<KeyValuePair<string, Preference>> Return = new List<KeyValuePair<string, Preference>>();

			foreach(KeyValuePair<string, prefs_node> entry in _prefs_node.nodes)
			{
				//recursive call for each search that comes back
				foreach(var search_result in GetAll(entry.Value, _return_types))
				{
					// Child results are filtered the same way as the node's own prefs below. Prefs
					// with no attributes and plain top-level settings are always kept.
					if(	search_result.Value.Attributes != null
						 && search_result.Value.Attributes.isChild 
						 && (_return_types & PrefSearchOptions.individual) != 0 )
					{
						Return.Add(search_result);
					}
					else if ( search_result.Value.Attributes != null
						 && search_result.Value.Attributes.hasChild 
						 && (_return_types & PrefSearchOptions.classes) != 0 )
					{
						Return.Add(search_result);
					}
					else if ( search_result.Value.Attributes != null 
						 && !search_result.Value.Attributes.hasChild 
						 && !search_result.Value.Attributes.isChild )
						{
						Return.Add(search_result);
					}
					else if (search_result.Value.Attributes == null)
					{
					Return.Add(search_result);
					}
				}
			}


			// the logic here.
			// The Attributes return false if its the base value of a prefs class
			// if _return_types has individual in it, 
			// only add the the attributes if its the base of a prefs class, dont add it otherwise.

			foreach(KeyValuePair<string, Preference> entry in _prefs_node.prefs)
			{
				// Clones are returned so that callers cannot change the stored prefs. For
				// container entries with the classes option, the clone gets a freshly rebuilt
				// class.
				KeyValuePair<string, Preference> return_pair = new KeyValuePair<string, Preference>(entry.Key, entry.Value.clone());

				if(	return_pair.Value.Attributes != null
					 && return_pair.Value.Attributes.isChild 
					 && (_return_types & PrefSearchOptions.individual) != 0 )
				{
					Return.Add(return_pair);
				}
				else if ( return_pair.Value.Attributes != null
					 && return_pair.Value.Attributes.hasChild 
					 && (_return_types & PrefSearchOptions.classes) != 0 )
				{
					object recreated_object = RecreateClass(entry.Key + ".", entry.Value.Attributes.ReturnType);
					
					Preference pref = return_pair.Value;
					pref.update(recreated_object);
					return_pair = new KeyValuePair<string, Preference>(entry.Key, pref);
					
					Return.Add(return_pair);
				}
				else if ( return_pair.Value.Attributes != null 
					 && !return_pair.Value.Attributes.hasChild 
					 && !return_pair.Value.Attributes.isChild )
				{
					Return.Add(return_pair);
				}
				else if (entry.Value.Attributes == null)
				{
					Return.Add(return_pair);
				}
				
			}
			
			return Return;
		}

		// purpose: recreate a class when you give it its type
		internal static object RecreateClass( string _prefix, Type _type)
		{
			// recreating classes from prefs works like this. 
			// the problem is we can only insert a original class, and we dont know what the type is.
			// first: inserting a currently set class. 
			// we can only insert one level at a time. otherwise it wont work at all.
			// in order to solve this, we recursively run through all class details, gather all the info we need and set them.
			// then we loop through it from the ground level back up. 

			//setting up a flag value to see if we have actually changed something
			bool classValueChanged = false;

			//this is the array we call the setfunction with, its empty so we can fill it later
			object[] RecreateClassArgs = new object[1];
			
			//here we create a new instance of the type
			object RecreatedClass = Activator.CreateInstance(_type);

			//we go at it per property
			foreach(PropertyInfo p in _type.GetProperties())
			{
				//first we check if we have defined a prefs attribute for the property
				Prefs prefs = p.GetCustomAttribute<Prefs>();

				//if we do
				if(prefs != null)
				{
					//weve yet to set the value flag of the property to to a new value... 
					//if not changed... well it wont work itself then. 
					bool set_value = true;


					//if the property is another class or an interface
					if (p.PropertyType.IsClass || p.PropertyType.IsInterface)
					{
						//and its not a sealed type or a colour;
						if(!p.PropertyType.IsSealed && p.PropertyType != typeof(Colour))
						{
							//we set up our cut off name var
							string name = prefs.full_name;
							
							//and cut it off						
							if (name.Contains(':'))
							{
								var val = name.Split(':');
								
								name = val[0];
							}
							
							//we get our current set value. recursively.
							//so this call gets us the already existing class
							object ret_value = p.GetMethod.Invoke( RecreatedClass, null );

							//and get its recreated class and return it to its raw level
							if (null != ret_value)
							{
								// The runtime type of the default member is preferred, so an
								// interface property is rebuilt as its concrete class.
								ret_value = RecreateClass(_prefix + name + ".", ret_value.GetType());
							}
							else
							{
								ret_value = RecreateClass(_prefix + name + ".", p.PropertyType);
							}
							
							//then we set our flag so its no longer looped
							if (null != ret_value)
							{
								set_value = false;
								
								RecreateClassArgs[0] = ret_value;
								
								//and just send it along
								p.SetMethod.Invoke( RecreatedClass, RecreateClassArgs);

								classValueChanged = true;
							}
						}
					}// end into embedded class setting handling

					// clear for another level up
					object pref_value = null;
		
					//if the value is a basic type or something
					if (set_value)
					{
						//take its raw value and get the objects pref path
						pref_value = Get<object>(_prefix + prefs.full_name);
					}
					
					//and set the active property using the raw value
					if (null != pref_value)
					{
						// Values marked for encryption are stored as strings and decrypted with
						// the salt given to InitialiseUser. That means InitialiseUser must run
						// before such classes are read.
						if (prefs.Encryption != eEncryptionApproach.None)
						{
							pref_value = EncryptionUtil.Decrypt((string)pref_value, prefs.Encryption, m_encryptionSalt);
						}
						
						pref_value = SetValue(pref_value, RecreatedClass, p);
						classValueChanged = true; //this is fine, since at least one value was set.
					}
				}
			}

			// Return null if we didn't set any values in the entire class.
			if (classValueChanged)
			{
				return RecreatedClass;
			}
			
			return null;
		}

		/// <summary>
		/// Adapts JSON-loaded values to the property type: strings become Colour, decimal or double
		/// become float, and long becomes int for any non-long property, so 5L is stored as 5. Set
		/// failures are logged, not thrown.
		/// </summary>
		public static object SetValue(object new_value, object o, PropertyInfo p)
		{
			if( p.PropertyType == typeof(Colour) && new_value is string )
			{
				new_value=new Colour((string)new_value);
			}
			else if (p.PropertyType == typeof(float) && ((new_value is decimal) || (new_value is double)))
			{
				new_value = (float)(dynamic)new_value;
			}
			else if (p.PropertyType != typeof(long) && (new_value is long))
			{
				new_value = (int)(long)new_value;
			}
			
			object[] param = new object[1];
			param[0] = new_value;
			
			try
			{
				p.SetMethod.Invoke(o, param);
			}
			catch(Exception e )
			{
				Log.WriteLine( eLog.Developer, "Preferences Failed: " + e.Message );
			}
			
			return new_value;
		}

		// Here is where we delete/remove settings from the preferences list you know
		// when you dont need those anymore.

		public static bool Delete( string _namespace_name )
		{
			
			// The current config suffix is added first, so only the entry for the active config is
			// deleted.
			_namespace_name += CurrentConfigNamespace;
			
			Dictionary<string, prefs_node>	PrefsPool = PrefsLookup;
			
			var split_name = _namespace_name.Split('.');
			prefs_node node = null;
			
			if(_namespace_name == null || _namespace_name == "") 
				return false;
			
			for (int i = 0; i < split_name.Length - 1; ++i)
			{
				if (!PrefsPool.TryGetValue(split_name[i], out node))
				{
					//not found so jump out
					return false;
				}
				
				PrefsPool = node.nodes;
			}

			// we have not returned now, so we know we are in an end node
			
			if (node == null)
				return false;

			//we look for the specified preference in the node you know. if we dont find it.
			//we jump out - simples
			Preference prefValue = null;
			if(!node.prefs.TryGetValue(_namespace_name, out prefValue))
				return false;
			
			node.prefs.Remove(_namespace_name);

			// When the node's last pref is gone, a child node named after the last segment is
			// removed too. A false result here still means the pref itself was removed.
			if (node.prefs.Count == 0)
			{
				prefs_node childNode;
				if (!node.nodes.TryGetValue(split_name.Last(), out childNode))
				{
					//not found so jump out
					return false;
				}

				node.nodes.Remove(split_name.Last());
			}

			return true;
		}

		// find all prefs matching the namespace; a trailing wildcard returns
		// everything below that namespace node
		internal static List<KeyValuePair<string, Preference>> FindCore(string _search_namespace, PrefSearchOptions _return_types)
		{
			Dictionary<string, prefs_node>	PrefsPool = PrefsLookup;
			
			// the return type of the find
			List<KeyValuePair<string, Preference>> ReturnFinds = new List<KeyValuePair<string, Preference>>();

			prefs_node node = null;

			if (String.IsNullOrEmpty(_search_namespace))
				return null;

			var split_name = _search_namespace.Split('.');

			//by fetching all the prefs from the given namespace and all its subsequent children
			if(split_name.Length == 1 && split_name[0] == Wildcard)
			{
				foreach(KeyValuePair<string, prefs_node> entry in PrefsLookup)
				{
					//recursive call for each search that comes back
					ReturnFinds.AddRange(GetAll(entry.Value, _return_types));
				}

				//query all namespaces and return the collection of finds
				return ReturnFinds;
			}
			//find first namespace node and the prefs pool list connected to the namespace
			for (int i = 0; i < split_name.Length - 1; ++i)
			{
				if (!PrefsPool.TryGetValue(split_name[i], out node))
				{
					//not found so jump out
					return ReturnFinds;
				}

				PrefsPool = node.nodes;
			}
			
			// we have not returned now, so we know we are in an end node
			//"find all of the rest of the children from the point of the namespace node"
			if(split_name[split_name.Length-1] == Wildcard)
			{
				
				// go through all the child nodes for prefs and return them by the given option
				ReturnFinds.AddRange(GetAll(node, _return_types));
			}
			//or get the specific pref inside
			else
			{
				if (node == null)
					return ReturnFinds;
				//else, we look for the specified preference in the node. if we dont find it.
				//we jump out - simples
				Preference prefValue = null;
				
				if(!node.prefs.TryGetValue(_search_namespace, out prefValue))
					return ReturnFinds;
				
				// Deprecated settings are hidden from exact lookups. They are not hidden from
				// wildcard results.
				if(prefValue.Attributes != null && prefValue.Attributes.Deprecated)
				{
					return ReturnFinds;
				}
				
				// if our value got found, we need to check what we found
				// if its a class, make a new copy of the class

				Preference pref = prefValue.clone();
				
				KeyValuePair<string, Preference> kv_rv = new KeyValuePair<string, Preference>(prefValue.name, pref);
				
				if(pref.Attributes != null && pref.Attributes.hasChild)
				{
					pref.update(RecreateClass(pref.Attributes.full_name + ".", pref.ReturnType));
				}
				//transfer enums
				else if(kv_rv.Value.Attributes != null)
				{
					// A value loaded from JSON may be text or a number for an enum setting. Its
					// string form is parsed into the registered enum type.
					Type pref_type = kv_rv.Value.Attributes.ReturnType;
					
					if(pref_type != kv_rv.Value.GetType() 
					   && null != pref_type 
					   && pref_type.IsEnum)
					{
						pref.update(Enum.Parse(pref_type, kv_rv.Value.value.ToString()));
					}
				}
				ReturnFinds.Add(kv_rv);
			}
			
			return ReturnFinds;
		}

		public static List<KeyValuePair<string, Preference>> Find(string _search_namespace, PrefSearchOptions _return_types = PrefSearchOptions.classes)
		{
			//pass the search param through to the internal find proceedure
			return FindCore(_search_namespace, _return_types);
		}
		
		//all we do in here is gather a list of our prefs that belong to the save group and write it to the appropriate file on command.
		public static void Save(string _baseDir)
		{
			Dictionary<string, object> LocalUserSettingsJsonOut = new Dictionary<string, object>();
			Dictionary<string, object> CloudUserSettingsJsonOut = new Dictionary<string, object>();
			//*.individual returns the right kinda prefs component

			foreach (KeyValuePair<string, Preference> pair in PreferencesManager.Find("*", PrefSearchOptions.individual))
			{
				object pref_value = pair.Value.value;
				
				if(pref_value is Colour)
				{
					pref_value = pref_value.ToString();
				}
				
				//add the value to the out dictionary for writing to the respective files.
				switch(pair.Value.priority)
				{
				case ePrefZone.eCloud:
					CloudUserSettingsJsonOut.Add( pair.Key, pref_value);
					break;
				case ePrefZone.eLocal:
					LocalUserSettingsJsonOut.Add( pair.Key, pref_value);
					break;
				}
		    }

			// eFileMode.Create replaces each file with only the current values of its zone.
			FileSystem.WriteJSON(MacroPath.Combine(_baseDir, "local_settings.json"), LocalUserSettingsJsonOut, OnComplete, null, eFileMode.Create);
			
			FileSystem.WriteJSON(MacroPath.Combine(_baseDir, "cloud_settings.json"), CloudUserSettingsJsonOut, OnComplete, null, eFileMode.Create);		
		}
		
		private static void OnComplete(object _result, object _userData)
		{
		}
	}

}
