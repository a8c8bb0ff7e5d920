/*
 * Shows layout editors for position, margins and size of a selected argument gadget in the layout
 * stack. Select rebuilds one stack panel of rows; each row is made from a layout template holding
 * a name label and an input chosen through PropertyGadgetFactory's type map. Every input writes
 * its value back by reflection after parsing it as an alignment. The shown gadget is tracked by
 * hash code, and Update forces a rebuild of the last selected one.
 */
using System.Reflection;
using SolbeTec.DnD;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Input;
using SolbeTec.IDE;

namespace DnDMaker
{
	internal class ArgumentLayoutPanel
	{
		private readonly DnDMakerModule m_module;

		private readonly GUIBase m_panel;

		private StackPanel m_currentStackPanel;
		/// <summary>
		/// Hash of the shown gadget; -1 marks that the next Select must rebuild even for the same
		/// gadget.
		/// </summary>
		private int m_activeGadgetHash;
		private IDnDGadgetBase m_selectedGadget;

		public ArgumentLayoutPanel(DnDMakerModule _module, Window _window)
		{
			m_module = _module;
			m_panel = _window.FindGadget("stack_layout");
		}

		public void Select(IDnDGadgetBase _gadgetInfo)
		{
			// Because hash codes are compared, a different gadget with an equal hash counts as
			// already shown.
			if (_gadgetInfo == null || m_activeGadgetHash == _gadgetInfo.GetHashCode() || m_panel == null)
			{
				return;
			}
			if (m_currentStackPanel != null)
			{
				m_currentStackPanel.RemoveFromParent();
				m_currentStackPanel.Destroy();
			}
			m_currentStackPanel = new StackPanel
			                      {
				                      StyleName = "dndmaker_stack_panel"
			                      };
			m_panel.AddChildGadget(m_currentStackPanel);
			AddProperties(_gadgetInfo);
			m_activeGadgetHash = _gadgetInfo.GetHashCode();
			m_selectedGadget = _gadgetInfo;
		}
		/// <summary>
		/// Resetting the hash stops Select from skipping. Deselect leaves m_selectedGadget set, so
		/// Update after Deselect shows the previous gadget again.
		/// </summary>
		public void Update()
		{
			m_activeGadgetHash = -1;
			Select(m_selectedGadget);
		}
		public void Deselect()
		{
			if (m_currentStackPanel == null)
			{
				return;
			}
			m_currentStackPanel.RemoveFromParent();
			m_currentStackPanel.Destroy();
			m_currentStackPanel = null;
			m_activeGadgetHash = -1;
		}
		private void AddProperties(IDnDGadgetBase _gadget)
		{
			// A gadget with no editable-property list gets no rows; otherwise the rows come from
			// these fixed names, not from that list.
			if (_gadget.GetEditableProperties() == null)
			{
				return;
			}
			var type = _gadget.GetType();
			AddPropertyGadget(type.GetProperty("Left"), _gadget);
			AddPropertyGadget(type.GetProperty("Top"), _gadget);
			AddPropertyGadget(type.GetProperty("Right"), _gadget);
			AddPropertyGadget(type.GetProperty("Bottom"), _gadget);
			AddPropertyGadget(type.GetProperty("MarginLeft"), _gadget);
			AddPropertyGadget(type.GetProperty("MarginTop"), _gadget);
			AddPropertyGadget(type.GetProperty("MarginRight"), _gadget);
			AddPropertyGadget(type.GetProperty("MarginBottom"), _gadget);
			AddPropertyGadget(type.GetProperty("Width"), _gadget);
			AddPropertyGadget(type.GetProperty("Height"), _gadget);
		}
		private void AddPropertyGadget(PropertyInfo _propInfo, object _object)
		{
			// The template's first element is the row; its panel_name part receives the label and
			// its panel_property part the input.
			var newGadget = m_module.Ide.WindowManager.CreateLayout("DnDMaker_LayoutItem")[0] as GUIBase;
			PropertyGadgetFactory.TypeInputInfo typeInfo;
			// For a type with no entry, the error goes to both the log and the studio console, and
			// the unused row is destroyed.
			if (!PropertyGadgetFactory.PropertyTypeMap.TryGetValue(_propInfo.PropertyType, out typeInfo))
			{
				Log.WriteLine(eLog.ERROR, "We don't have a gadget to edit the type {0}.", _propInfo.PropertyType.FullName);
				StudioConsole.WriteLine("We don't have a gadget to edit the type {0}.", _propInfo.PropertyType.FullName);
				newGadget.Destroy();
				return;
			}
			PropertyGadgetFactory.InputGadgetInfo specificGadget;
			// A per-name entry overrides the type's default editor for that property only.
			if (!typeInfo.PropertyGadgets.TryGetValue(_propInfo.Name, out specificGadget))
			{
				specificGadget = typeInfo.DefaultGadget;
			}
			var inputGadget = specificGadget.GadgetConstructor();
			var gadget = inputGadget as GUIBase;
			if (gadget == null)
			{
				Log.WriteLine(eLog.ERROR, "We don't have a gadget to edit the type {0}.", _propInfo.PropertyType.FullName);
				StudioConsole.WriteLine("We don't have a gadget to edit the type {0}.", _propInfo.PropertyType.FullName);
				newGadget.Destroy();
				return;
			}

			var nameLabel = new Label(_propInfo.Name)
				{
					StyleName = "property_name"
				};
			newGadget.FindGadget("panel_name").AddChildGadget(nameLabel);
			newGadget.FindGadget("panel_property").AddChildGadget(gadget);
			m_currentStackPanel.AddChildGadget(newGadget);
			// Every entered string is parsed with GUIAlignmentInput.Parse before being set, so
			// this path suits alignment-typed properties.
			inputGadget.OnValueChanged += (_value) => _propInfo.SetValue(_object, GUIAlignmentInput.Parse(_value));
			// A null value is shown as an empty string; the handler above is already attached when
			// this seed value is written.
			inputGadget.ValueFromString((_propInfo.GetValue(_object)??string.Empty).ToString());
		}

	}
}
