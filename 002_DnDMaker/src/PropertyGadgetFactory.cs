/*
 * Builds one labelled editor row for a reflected property, choosing the input gadget by property
 * type and name. Load reads property_to_gadget.xml into PropertyTypeMap, mapping a type to a
 * default gadget plus gadgets for specific property names. GetPropertyGadget consults that map and
 * otherwise falls back to list or combo boxes for enums and a TextBox for everything else. The row
 * is bound both ways: the current value is pushed in as a string, and later edits are parsed and
 * written back through reflection, with unparsable input ignored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;

namespace DnDMaker
{
	internal static class PropertyGadgetFactory
	{
		/// <summary>
		/// Row height used when the chosen gadget has no fixed height of its own.
		/// </summary>
		private const int FALLBACK_HEIGHT = 30;
		/// <summary>
		/// Set only by a successful read callback, so after a read error a later Load call tries
		/// again.
		/// </summary>
		private static bool m_hasLoaded;

		/// <summary>
		/// Static map shared by all callers, filled by Load and keyed by exact property type.
		/// </summary>
		public static readonly IDictionary<Type, TypeInputInfo> PropertyTypeMap = new Dictionary<Type, TypeInputInfo>();

		#region Loader

		internal class TypeInputInfo
		{
			/// The default gadget to use for this entity.
			public InputGadgetInfo DefaultGadget;

			/// The gadgets to use based on the property name.
			public readonly Dictionary<string, InputGadgetInfo> PropertyGadgets = new Dictionary<string, InputGadgetInfo>();
		}

		/// <summary>
		/// GadgetConstructor makes a new gadget instance each time it is called, so rows never
		/// share a gadget.
		/// </summary>
		internal class InputGadgetInfo
		{
			public Func<IInputGadget> GadgetConstructor;
			public string GadgetStyle;
		}

		/// <summary>
		///     Gets the gadget we have to use to edit this property type
		///     and set the value into the correct layout, with a label.
		/// </summary>
		public static GUIBase GetPropertyGadget(DnDMakerModule _module, PropertyInfo _propInfo, object _object, out IInputGadget _inputGadget)
		{
			GUIBase ret = _module.Ide.WindowManager.CreateLayout("DnDMaker_PropertyItem")[0] as GUIBase;

			string style;

			TypeInputInfo inputInfo;
			// Exact-type lookup. For example, a [Flags] enum that is not in the map gets a
			// multi-select ListBox, a plain enum gets a ComboBox, and an unmapped string gets a
			// TextBox.
			if (!PropertyTypeMap.TryGetValue(_propInfo.PropertyType, out inputInfo))
			{
				if (_propInfo.PropertyType.IsEnum)
				{
					if (_propInfo.PropertyType.GetCustomAttribute<FlagsAttribute>() != null)
					{
						var lb = new ListBox();
						lb.AddEnumList(_propInfo.PropertyType);
						_inputGadget = lb;
						style = "properties_multilistbox";
					}
					else
					{
						var cb = new ComboBox();
						cb.SelectionListBox.AddEnumList(_propInfo.PropertyType);
						_inputGadget = cb;
						style = "properties_listbox";
					}
				}
				else
				{
					_inputGadget = new TextBox();
					style = "properties_textbox";
				}
			}
			else
			{
				InputGadgetInfo gadgetInfo;
				// A name-specific entry wins over the type default; if neither exists the gadget
				// is null and the error path below runs.
				if (!inputInfo.PropertyGadgets.TryGetValue(_propInfo.Name, out gadgetInfo))
				{
					gadgetInfo = inputInfo.DefaultGadget;
				}

				_inputGadget = gadgetInfo != null ? gadgetInfo.GadgetConstructor() : null;
				style = gadgetInfo != null ? gadgetInfo.GadgetStyle : null;
			}

			// Also rejects constructed gadgets that do not derive from GUIBase.
			var gadget = _inputGadget as GUIBase;
			if (gadget == null)
			{
				Log.WriteLine(eLog.ERROR, "We don't have a gadget to edit the type {0}.", _propInfo.PropertyType.FullName);
				StudioConsole.WriteLine("We don't have a gadget to edit the type {0}.", _propInfo.PropertyType.FullName);
				// The row is destroyed and null is returned, but the out parameter may still hold
				// the unusable gadget.
				ret.Destroy();
				return null;
			}
			gadget.StyleName = style;

			var name = new Label(_propInfo.Name);
			name.StyleName = "property_name";

			ret.FindGadget("panel_name", true).AddChildGadget(name);
			ret.FindGadget("panel_property", true).AddChildGadget(gadget);

			if (gadget.Height != null && gadget.Height.mode == eGUIAlignmentMode.FIXED)
			{
				ret.Height = new GUIAlignmentInput(gadget.Height);
			}
			else
			{
				ret.Height = new GUIAlignmentInput(FALLBACK_HEIGHT, eGUIAlignmentMode.FIXED, false);
			}

			// Converts the text back: enums through Enum.Parse, Colour through its string
			// constructor, and anything else through Convert.ChangeType. For example, "abc" typed
			// into an int property raises FormatException, so the property keeps its value.
			_inputGadget.OnValueChanged += delegate(string _value)
							  {
								  object value;
								  try
								  {
								  if (_propInfo.PropertyType.IsEnum)
								  {
									  value = Enum.Parse(_propInfo.PropertyType, _value);
								  }
								  else if (_propInfo.PropertyType == typeof (SolbeTec.Core.Utils.Colour))
								  {
									  value = new SolbeTec.Core.Utils.Colour(_value);
								  }
								  else
								  {
									  value = Convert.ChangeType(_value, _propInfo.PropertyType);
								  }
								  }
								  catch (FormatException)
								  {
									  return;
								  }
								  catch (ArgumentException)
								  {
									  return;
								  }
								  catch (OverflowException)
								  {
									  return;
								  }
								  catch (InvalidCastException)
								  {
									  return;
								  }

								  _propInfo.SetValue(_object, value);
							  };

			// A null property value is shown as an empty string.
			_inputGadget.ValueFromString((_propInfo.GetValue(_object) ?? string.Empty).ToString());

			return ret;
		}

		public static void Load()
		{
			if (m_hasLoaded)
			{
				return;
			}

			// Waits on the asynchronous XML read; later calls return at once after a successful
			// load.
			SolbeTec.FileAPI.FileSystem.ReadXML("./property_to_gadget.xml", Properties_OnLoad, Properties_OnError).wait();
		}

		/// <summary>
		/// m_hasLoaded is set before the document is checked, so a malformed file is not read
		/// again.
		/// </summary>
		private static void Properties_OnLoad(object _result, object _userData)
		{
			m_hasLoaded = true;

			var result = _result as System.Xml.XmlDocument;
			var assemblies = AppDomain.CurrentDomain.GetAssemblies();

			if (result == null)
			{
				return;
			}

			if (result.DocumentElement == null)
			{
				return;
			}

			var properties = result.DocumentElement.SelectNodes("Property");
			if (properties == null)
			{
				return;
			}

			// Each Property element names property_class and input_class, and optionally stylename
			// and property_name. An empty property_name sets or replaces the default gadget; a
			// repeated non-empty name for the same type makes Dictionary.Add throw.
			foreach (System.Xml.XmlElement propNode in properties)
			{
				// Load the class for which this property applies.
				var type = Properties_GetType(propNode.GetAttribute("property_class"), assemblies);
				if (type == null)
					continue;

				// Load the input class info for this property.
				var info = Properties_LoadInfo(propNode, assemblies);
				if (info == null)
					continue;

				TypeInputInfo inputInfo;
				if (!PropertyTypeMap.TryGetValue(type, out inputInfo))
				{
					inputInfo = new TypeInputInfo();
					PropertyTypeMap.Add(type, inputInfo);
				}

				// Check if this is the default editor for this entity.
				var specialName = propNode.GetAttribute("property_name");
				if (specialName == "")
				{
					inputInfo.DefaultGadget = info;
				}
				else
				{
					// Add the property gadget info to our map.
					inputInfo.PropertyGadgets.Add(specialName, info);
				}
			}
		}

		/// <summary>
		/// Returns the type from the first loaded assembly that resolves the full name, or null if
		/// none does.
		/// </summary>
		private static Type Properties_GetType(string _typename, IEnumerable<Assembly> _assemblies)
		{
			return _assemblies
				.Select<Assembly, Type>(_a => _a.GetType(_typename))
				.FirstOrDefault(_gadgetType => _gadgetType != null);
		}

		private static InputGadgetInfo Properties_LoadInfo(System.Xml.XmlElement _node, Assembly[] _assemblies)
		{
			if (_node == null)
			{
				return null;
			}

			var style = _node.GetAttribute("stylename");
			var className = _node.GetAttribute("input_class");
			var type = Properties_GetType(className, _assemblies);
			if (type == null)
				return null;

			// The type is only resolved here; Activator.CreateInstance and the IInputGadget cast
			// run later, when a row is built.
			return new InputGadgetInfo { GadgetConstructor = () => (IInputGadget)Activator.CreateInstance(type), GadgetStyle = style };
		}

		/// <summary>
		/// Only logs the failure, so the map stays as it was and m_hasLoaded stays false.
		/// </summary>
		private static void Properties_OnError(Core.CoreOS.FileAPI.FileError _result, string _message, object _userdata)
		{
			Log.WriteLine(eLog.ERROR, "Cannot load property type map.");
			StudioConsole.WriteLine("Cannot load property type map.");
		}
		#endregion
	}
}
