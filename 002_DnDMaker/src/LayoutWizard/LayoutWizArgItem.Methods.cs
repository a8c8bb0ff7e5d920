/*
 * Builds one argument row of the layout wizard from the "DnDMaker_ArgItem" layout and fills its
 * type list with the installed argument gadgets. Picking a type creates a new gadget instance,
 * enables or disables the caption, relative and temp controls to suit that type, and shows the
 * gadget's editable properties in a panel. Serialize copies the control state and the gadget's
 * property values into the DataMember properties, and AssignGadgetProperties writes saved values
 * back by property name through reflection. A gadget must have been created before Serialize is
 * called, because it reads m_gadget directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using SolbeTec.Core.Utils;
using SolbeTec.DnD;
using SolbeTec.DnD.Arguments;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;

namespace DnDMaker.LayoutWizard
{
    [DataContract]
    internal partial class LayoutWizArgItem
    {
        /// <summary>
        /// Direction carried by OnRequestMove when the row's up or down button is clicked.
        /// </summary>
        public enum MoveDir
        {
            Up,
            Down
        }

        public delegate void Remove();
        public delegate void RequestMove(MoveDir _dir);

        /// <summary>
        /// Root gadget of the created layout; when layout creation fails the constructor returns
        /// early, so this and every control field stay null.
        /// </summary>
        private readonly GUIBase m_gui;
        private readonly TextBox m_argCaption;
        private readonly ComboBox m_argType;
        private readonly CheckBox m_isRelative;
        private readonly CheckBox m_isTemp;
        /// <summary>
        /// Instance of the selected argument type, replaced on each selection change and null until
        /// a type is chosen.
        /// </summary>
        private IDnDArgumentGadget m_gadget;
        private readonly ArgumentPropertiesPanel m_propertiesPanel;

        /// <summary>
        /// Raised by the move and remove buttons that the constructor wires up.
        /// </summary>
        public WeakEvent<RequestMove> OnRequestMove;
        public WeakEvent<Remove> OnRemove;

        /// <summary>
        /// The Serialized_ properties hold the persisted state and are filled from the live
        /// controls by Serialize.
        /// </summary>
        [DataMember(Name = "relative")]
        public bool Serialized_CanBeRelative { get; set; }

        [DataMember(Name = "temp")]
        public bool Serialized_IsTemp { get; set; }

        [DataMember(Name = "caption")]
        public string Serialized_Caption { get; set; }

        [DataMember(Name = "gadget")]
        public string Serialized_Gadget { get; set; }

        /// <summary>
        /// Gadget property values keyed by property name, in the form AssignGadgetProperties reads
        /// back.
        /// </summary>
        [DataMember(Name = "gadget_properties")]
        public Dictionary<string, object> Serialized_Properties { get; set; }

        public LayoutWizArgItem(DnDMakerModule _module)
        {
            // Construction stops early if the layout is missing or empty, or if its first gadget
            // is not a GUIBase.
            IList<IGadget> layout = _module.Ide.WindowManager.CreateLayout("DnDMaker_ArgItem");
            if (layout == null || !layout.Any())
                return;

            m_gui = layout[0] as GUIBase;
            if (m_gui == null)
                return;

            m_propertiesPanel = new ArgumentPropertiesPanel(_module, m_gui.FindGadget("prop_panel", true));
            m_argCaption = m_gui.FindGadget<TextBox>("arg_caption", true);
            m_argType = m_gui.FindGadget<ComboBox>("arg_type", true);
            m_isRelative = m_gui.FindGadget<CheckBox>("arg_isrelative", true);
            m_isTemp = m_gui.FindGadget<CheckBox>("arg_istemp", true);

            // Each change of the selected type rebuilds the gadget and its property panel.
            m_argType.OnSelectionChange += OnGadgetChanged;

            // Each installed argument type becomes a Label whose Tag holds its DndGadgetInfo,
            // which CreateGadget reads back.
            foreach (DndGadgetInfo gadgetInfo in DnDManager.GetInstalledArguments())
            {
                var item = new Label { LocalisationCaption = gadgetInfo.LocalisedName };
                item.Tag = gadgetInfo;
                m_argType.AddItem(item);
            }

            // Copies the persisted caption, gadget name and relative flag into the controls.
            m_argCaption.Text = Serialized_Caption;
            SetGadget(Serialized_Gadget);
            m_isRelative.Checked = Serialized_CanBeRelative;

            Button moveUpButton = m_gui.FindGadget<Button>("btn_moveup", true);
            if (moveUpButton != null)
                moveUpButton.OnButtonClick += () => OnRequestMove.Throw(MoveDir.Up);

            Button moveDownButton = m_gui.FindGadget<Button>("btn_movedown", true);
            if (moveDownButton != null)
                moveDownButton.OnButtonClick += () => OnRequestMove.Throw(MoveDir.Down);

            Button removeButton = m_gui.FindGadget<Button>("btn_remove", true);
            if (removeButton != null)
            {
                // Detaches the row's root gadget from its parent through the implicit conversion,
                // then notifies listeners.
                removeButton.OnButtonClick += () =>
                {
                    ((GUIBase)this).RemoveFromParent();
                    if (OnRemove != null)
                        OnRemove.Throw();
                };
            }
        }

        /// <summary>
        /// All three controls are re-enabled first and then disabled by gadget type. A
        /// DnDIsRelative disables the caption and relative flag, and also temp, since it is not a
        /// DnDExpressionInput; only a DnDExpressionInput leaves temp enabled.
        /// </summary>
        private void OnGadgetChanged(GUIBase _selection)
        {
            m_gadget = CreateGadget();
            if (m_gadget == null)
                return;

            m_argCaption.RequestDisabled = false;
            m_isRelative.RequestDisabled = false;
            m_isTemp.RequestDisabled = false;

            if (m_gadget is DnDIsRelative)
                m_argCaption.RequestDisabled = true;

            if (m_gadget is DnDBooleanInput || m_gadget is DnDResourceSelection || m_gadget is DnDColorPicker || m_gadget is DnDDirectionalInput || m_gadget is DnDIsRelative)
                m_isRelative.RequestDisabled = true;

            if (!(m_gadget is DnDExpressionInput))
                m_isTemp.RequestDisabled = true;

            SetGadgetProperties(m_gadget);
        }

        public void AssignGadgetProperties(Dictionary<string, object> _serializedProperties)
        {
            if (m_gadget == null)
                return;

            List<PropertyInfo> gadgetProps = m_gadget.GetEditableProperties();
            if (gadgetProps == null)
                return;

            // Keys with no matching editable property are skipped, and values that fail to set are
            // ignored.
            foreach (KeyValuePair<string, object> pair in _serializedProperties)
            {
                PropertyInfo gadgetProp = gadgetProps.FirstOrDefault(_p => _p.Name == pair.Key);
                if (gadgetProp == null)
                    continue;
                
                try
                {
                    gadgetProp.SetValue(m_gadget, pair.Value);
                }
                catch
                {
                    //We don't actally care, this is probably an enum from a removed dnd action, so the property is now mismatched :(
                    continue;
                }
            }

            // Refreshes the panel so it shows the restored values.
            SetGadgetProperties(m_gadget);
        }

        private void SetGadgetProperties(IDnDArgumentGadget _gadget)
        {
            // After selecting the gadget, the panel gadget's height is set to the panel's actual
            // height so the row grows to fit the properties.
            m_propertiesPanel.Select(_gadget);
            m_gui.FindGadget("prop_panel", true).Height = new SolbeTec.GUI.GUIAlignmentInput(m_propertiesPanel.ActualHeight);
        }

        public bool GetCanBeRelative()
        {
            // A checked but disabled box counts as false. For example, with a DnDBooleanInput
            // selected this returns false even if the box is ticked.
            return m_isRelative.Checked && !m_isRelative.RequestDisabled;
        }

        public void SetCanBeRelative(bool _yes)
        {
            if (m_isRelative != null)
                m_isRelative.Checked = _yes;
        }

        public bool GetCanBeTemp()
        {
            // True only while the box is checked and a DnDExpressionInput keeps it enabled.
            return m_isTemp.Checked && !m_isTemp.RequestDisabled;
        }

        public void SetCanBeTemp(bool _yes)
        {
            if (m_isTemp != null)
                m_isTemp.Checked = _yes;
        }

        public string GetCaption()
        {
            // Empty when the caption box is missing or disabled, as it is for DnDIsRelative.
            return (m_argCaption != null && !m_argCaption.RequestDisabled) ? m_argCaption.Text : string.Empty;
        }

        public void SetCaption(string _caption)
        {
            if (m_argCaption != null)
                m_argCaption.Text = _caption;
        }

        public IDnDArgumentGadget GetGadget()
        {
            return m_gadget;
        }

        private IDnDArgumentGadget CreateGadget()
        {
            // Returns null when the type list is missing or disabled, or when the first
            // selection's Tag is not a DndGadgetInfo.
            if (m_argType == null || m_argType.RequestDisabled)
                return null;

            var gadgetInfo = m_argType.SelectionListBox.GadgetSelections[0].Tag as DndGadgetInfo?;
            if (!gadgetInfo.HasValue)
                return null;

            // Activator.CreateInstance(Type) needs a public parameterless constructor on the
            // gadget type.
            return (IDnDArgumentGadget)Activator.CreateInstance(gadgetInfo.Value.Type);
        }

        /// <summary>
        /// Stores the raw checkbox states, not the enabled-filtered getters, and reads m_gadget
        /// without a null check.
        /// </summary>
        public void Serialize()
        {
            Serialized_CanBeRelative = m_isRelative.Checked;
            Serialized_Caption = m_argCaption.Text;
            Serialized_IsTemp = m_isTemp.Checked;
            Serialized_Properties = new Dictionary<string, object>();

            List<PropertyInfo> gadgetProps = m_gadget.GetEditableProperties();
            if (gadgetProps != null)
            {
                foreach (PropertyInfo gadgetProp in gadgetProps)
                    Serialized_Properties[gadgetProp.Name] = gadgetProp.GetValue(m_gadget);
            }

            IDnDArgumentGadget gadget = GetGadget();
            // The gadget is identified as "Organization.Name"; for example, organization A and
            // name B give "A.B".
            Serialized_Gadget = string.Format("{0}.{1}", gadget.Organization, gadget.Name);
        }

        /// <summary>
        /// Lets the item be used wherever a GUIBase is expected by returning its root gadget, which
        /// is null if layout creation failed.
        /// </summary>
        public static implicit operator GUIBase(LayoutWizArgItem _argItem)
        {
            return _argItem.m_gui;
        }
    }
}
