/*
 * Builds a property editor for a selected argument gadget. Select clears the previous editor, then
 * adds one PropertyGadgetFactory row for each property that GetEditableProperties returns. While
 * adding rows it sums their fixed heights and margins into ActualHeight, which callers can read to
 * size the panel.
 */
using System;
using System.Reflection;
using SolbeTec.DnD;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Input;
using SolbeTec.GUI.Panels;
using SolbeTec.IDE;
using SolbeTec.Core.Utils;

namespace DnDMaker
{
	/// <summary>
	/// This control displays the editable properties of an arugment.
	/// </summary>
	internal class ArgumentPropertiesPanel
	{
		private readonly DnDMakerModule m_module;

		private readonly GUIBase m_panel;

		private StackPanel m_currentStackPanel;
		private int m_activeGadgetHash;
		/// <summary>
		/// Sums only fixed-size heights and top and bottom margins of the rows; values in other
		/// modes add nothing. Deselect resets it to 0.
		/// </summary>
		public float ActualHeight { get; private set; }

		public ArgumentPropertiesPanel(DnDMakerModule _module, Window _window)
		{
			m_module = _module;
			m_panel = _window.FindGadget("stack_properties");
		}

		/// <summary>
		/// Lets the editor live in any given panel instead of the named gadget of a window.
		/// </summary>
		public ArgumentPropertiesPanel(DnDMakerModule _module, [Annotations.NotNull] GUIBase _panel)
		{
			if (_panel == null)
			{
				throw new ArgumentNullException("_panel");
			}
			m_module = _module;
			m_panel = _panel;
		}

		public void Select(IDnDGadgetBase _gadgetInfo)
		{
			// Deselect also resets ActualHeight, so the sum covers only the new rows.
			Deselect();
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
			IterateProperties(_gadgetInfo);
			m_activeGadgetHash = _gadgetInfo.GetHashCode();
		}

		public void Deselect()
		{
			ActualHeight = 0;
			if (m_currentStackPanel == null)
			{
				return;
			}
			m_currentStackPanel.RemoveFromParent();
			m_currentStackPanel.Destroy();
			m_currentStackPanel = null;
			m_activeGadgetHash = -1;

		}

		private void IterateProperties(IDnDGadgetBase _gadget)
		{
			var propInfos = _gadget.GetEditableProperties();

			if (propInfos == null)
			{
				return;
			}
			// Rows follow the order in which the gadget returns its properties; a property the
			// factory cannot build adds no row and no height.
			foreach (PropertyInfo propInfo in propInfos)
			{
				IInputGadget inputGadget;

				var newGadget = PropertyGadgetFactory.GetPropertyGadget(m_module, propInfo, _gadget, out inputGadget);
				if (newGadget != null)
				{
					// Example: a row with Height 24 and MarginTop 4 in SIZE mode and MarginBottom
					// in another mode adds 28.
					if (newGadget.Height != null && newGadget.Height.mode == eGUIAlignmentMode.SIZE)
					{
						ActualHeight += newGadget.Height.value;
					}
					if (newGadget.MarginTop != null && newGadget.MarginTop.mode == eGUIAlignmentMode.SIZE)
					{
						ActualHeight += newGadget.MarginTop.value;
					}
					if (newGadget.MarginBottom != null && newGadget.MarginBottom.mode == eGUIAlignmentMode.SIZE)
					{
						ActualHeight += newGadget.MarginBottom.value;
					}
					m_currentStackPanel.AddChildGadget(newGadget);
				}
			}
		}
	}
}
