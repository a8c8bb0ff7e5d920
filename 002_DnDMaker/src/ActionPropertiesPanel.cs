/*
 * Edits a selected DnD action and the section it belongs to through reflected property editors in
 * the action properties panel. The constructor wraps the found panel in its own stack panel and
 * keeps that as the host. SetSection and Select each replace one child stack panel, fill it with
 * rows from PropertyGadgetFactory and keep the returned input gadgets in fields. While an action
 * or section is shown, its PropertyChanged event stays subscribed, so model changes are copied
 * back into those inputs; Deselect removes both editors and both subscriptions.
 */
using System;
using System.Globalization;
using System.Reflection;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Input;
using SolbeTec.IDE;

namespace DnDMaker
{
    internal class ActionPropertiesPanel
    {

        /// <summary>
        /// Passed to PropertyGadgetFactory so the rows it builds can reach the module.
        /// </summary>
        private readonly DnDMakerModule m_module;
        /// <summary>
        /// Host for both editors; once the constructor finishes this is the inner stack panel, not
        /// the gadget found by name.
        /// </summary>
        private readonly GUIBase m_panel;
        /// <summary>
        /// Holds the action editor rows; replaced on each Select and destroyed by Deselect.
        /// </summary>
        private StackPanel m_currentStackPanel;
        /// <summary>
        /// Holds the section editor; it is inserted at index 0 so it sits above the action editor.
        /// </summary>
        private StackPanel m_sectionPanel;
        /// <summary>
        /// The action whose PropertyChanged is subscribed; Select compares it by reference to skip
        /// a redundant rebuild.
        /// </summary>
        private DnD.DnDAction m_action;
        /// <summary>
        /// The section whose PropertyChanged is subscribed; SetSection compares it by reference in
        /// the same way.
        /// </summary>
        private DnD.DnDSection m_section;

        /// <summary>
        /// Written by AddProperties for a section and read by SectionPropertyChanged.
        /// </summary>
        private IInputGadget m_sectionDisplayName;


        /// <summary>
        /// These inputs are filled as out arguments by AddProperties for an action and are what
        /// ActionPropertyChanged writes to, so they always refer to the rows of the latest action
        /// editor.
        /// </summary>
        private IInputGadget m_version;
        private IInputGadget m_displayName;
        private IInputGadget m_actionName;
        private IInputGadget m_inputItems;
        private IInputGadget m_icon;
        private IInputGadget m_description;
        private IInputGadget m_hasLayout;
        private IInputGadget m_actionType;
        private IInputGadget m_category;
        private IInputGadget m_story;
        private IInputGadget m_showStory;
        private IInputGadget m_tags;
        private IInputGadget m_actionProperties;

        public ActionPropertiesPanel(DnDMakerModule _module, Window _window)
        {
            m_module = _module;
            m_panel = _window.FindGadget("panel_action_properties");
            var sp = new StackPanel
                     {
                         StyleName = "dndmaker_stack_panel"
                     };
            m_panel.AddChildGadget(sp);
            // From here on the editors are added inside this styled stack panel rather than
            // directly into the found gadget.
            m_panel = sp;
        }

        public void SetSection(DnD.DnDSection _section)
        {
            // Reselecting the same section does nothing, which also keeps the handler from being
            // subscribed twice.
            if (m_section == _section || m_panel == null) {
                return;
            }
            if (m_section != null)
            {
                // Unsubscribe the old section first so its later changes cannot write into the
                // rebuilt gadgets.
                m_section.PropertyChanged -= SectionPropertyChanged;
            }

            if (m_sectionPanel != null)
            {
                // The old editor is removed and destroyed before a new one is made, so at most one
                // section editor exists at a time.
                m_sectionPanel.RemoveFromParent();
                m_sectionPanel.Destroy();
            }

            m_sectionPanel = new StackPanel()
                             {
                                 StyleName = "dndmaker_stack_panel"
                             };

            // Index 0 keeps the section editor first even when an action editor was added earlier.
            m_panel.AddChildGadget(m_sectionPanel, 0);

            AddProperties(_section);

            // Subscribed only after AddProperties has set m_sectionDisplayName, so the handler
            // finds the new input.
            _section.PropertyChanged += SectionPropertyChanged;
            m_section = _section;
        }

        public void Select(DnD.DnDAction _action)
        {
            // Same reference check as SetSection: reselecting the shown action neither rebuilds
            // nor resubscribes.
            if (m_action == _action || m_panel == null)
            {
                return;
            }

            if (m_action != null)
            {
                // Detach from the old action before its input fields are overwritten by the new
                // rows.
                m_action.PropertyChanged -= ActionPropertyChanged;
            }


            if (m_currentStackPanel != null)
            {
                m_currentStackPanel.RemoveFromParent();
                m_currentStackPanel.Destroy();

            }

            m_currentStackPanel = new StackPanel()
                                  {
                                      StyleName = "dndmaker_stack_panel"
                                  };
            // Appended without an index, so the action editor follows the section editor.
            m_panel.AddChildGadget(m_currentStackPanel);
            AddProperties(_action);

            // Subscribed after AddProperties, when the input fields already point at the new rows.
            _action.PropertyChanged += ActionPropertyChanged;
            m_action = _action;
        }

        /// <summary>
        /// Pushes a changed model value into the matching input as a string; property names not
        /// listed are ignored. Enum and bool values go through ToString, so a true HasLayout
        /// reaches its input as "True".
        /// </summary>
        private void ActionPropertyChanged(object _sender, System.ComponentModel.PropertyChangedEventArgs _e)
        {
            switch (_e.PropertyName)
            {
                case "ActionName":
                    m_actionName.ValueFromString(m_action.ActionName);
                    break;
                case "InputFields":
                    m_inputItems.ValueFromString(m_action.InputItems.ToString());
                    break;
                case "DisplayName":
                    m_displayName.ValueFromString(m_action.DisplayName);
                    break;
                case "icon":
                    m_icon.ValueFromString(m_action.Icon);
                    break;
                case "Description":
                    m_description.ValueFromString(m_action.Description);
                    break;
                case "ActionType":
                    m_actionType.ValueFromString(m_action.ActionType.ToString());
                    break;
                case "Category":
                    m_category.ValueFromString(m_action.Category.ToString());
                    break;
                case "HasLayout":
                    m_hasLayout.ValueFromString(m_action.HasLayout.ToString());
                    break;
                case "Story":
                    m_story.ValueFromString(m_action.Story);
                    break;
                case "ShowStory":
                    m_showStory.ValueFromString(m_action.ShowStory.ToString());
                    break;
                case "ActionProperties":
                    m_actionProperties.ValueFromString(m_action.ActionProperties.ToString());
                    break;
                case "Version":
                    // Formatted with the invariant culture so the text does not depend on the
                    // user's locale.
                    m_version.ValueFromString(m_action.Version.ToString(CultureInfo.InvariantCulture));
                    break;
                case "Tags":
                    m_tags.ValueFromString(m_action.Tags.ToString(CultureInfo.InvariantCulture));
                    break;
            }
        }

        /// <summary>
        /// Only DisplayName has an editor for a section, so only that name is handled.
        /// </summary>
        private void SectionPropertyChanged(object _sender, System.ComponentModel.PropertyChangedEventArgs _e)
        {
            switch (_e.PropertyName)
            {
                case "DisplayName":
                    m_sectionDisplayName.ValueFromString(m_section.DisplayName);
                    break;
            }

        }

        /// <summary>
        /// Tears down both editors and clears the action and section handlers and references.
        /// </summary>
        public void Deselect()
        {
            // Each reference is nulled after its teardown, so a later SetSection or Select with
            // the previously shown object is not skipped as a repeat.
            if (m_sectionPanel != null)
            {
                m_sectionPanel.RemoveFromParent();
                m_sectionPanel.Destroy();
                m_sectionPanel = null;
            }

            if (m_section != null)
            {
                m_section.PropertyChanged -= SectionPropertyChanged;
                m_section = null;
            }

            if (m_currentStackPanel != null)
            {
                m_currentStackPanel.RemoveFromParent();
                m_currentStackPanel.Destroy();
                m_currentStackPanel = null;
            }

            if (m_action != null)
            {
                m_action.PropertyChanged -= ActionPropertyChanged;
                m_action = null;
            }


        }

        /// <summary>
        /// Builds one row per action property in this fixed order, which is the order shown. Each
        /// out argument receives the row's input gadget, and only rows the factory returns as
        /// non-null are added.
        /// </summary>
        private void AddProperties(DnD.DnDAction _action)
        {
            if (_action == null)
            {
                return;
            }

            var type = _action.GetType();
            var propertyGadget = PropertyGadgetFactory.GetPropertyGadget(m_module, type.GetProperty("ActionName"), _action, out m_actionName);
            if (propertyGadget != null)
            {
                m_currentStackPanel.AddChildGadget(propertyGadget);
            }

            propertyGadget = PropertyGadgetFactory.GetPropertyGadget(m_module, type.GetProperty("DisplayName"), _action, out m_displayName);
            if (propertyGadget != null)
            {
                m_currentStackPanel.AddChildGadget(propertyGadget);
            }

            propertyGadget = PropertyGadgetFactory.GetPropertyGadget(m_module, type.GetProperty("Description"), _action, out m_description);
            if (propertyGadget != null)
            {
                m_currentStackPanel.AddChildGadget(propertyGadget);
            }

            propertyGadget = PropertyGadgetFactory.GetPropertyGadget(m_module, type.GetProperty("Story"), _action, out m_story);
            if (propertyGadget != null)
            {
                m_currentStackPanel.AddChildGadget(propertyGadget);
            }

            propertyGadget = PropertyGadgetFactory.GetPropertyGadget(m_module, type.GetProperty("Icon"), _action, out m_icon);
            if (propertyGadget != null)
            {
                m_currentStackPanel.AddChildGadget(propertyGadget);
            }

            propertyGadget = PropertyGadgetFactory.GetPropertyGadget(m_module, type.GetProperty("Tags"), _action, out m_tags);
            if (propertyGadget != null)
            {
                m_currentStackPanel.AddChildGadget(propertyGadget);
            }

            propertyGadget = PropertyGadgetFactory.GetPropertyGadget(m_module, type.GetProperty("ActionProperties"), _action, out m_actionProperties);
            if (propertyGadget != null)
            {
                m_currentStackPanel.AddChildGadget(propertyGadget);
            }

            propertyGadget = PropertyGadgetFactory.GetPropertyGadget(m_module, type.GetProperty("InputItems"), _action, out m_inputItems);
            if (propertyGadget != null)
            {
                m_currentStackPanel.AddChildGadget(propertyGadget);
            }

            propertyGadget = PropertyGadgetFactory.GetPropertyGadget(m_module, type.GetProperty("HasLayout"), _action, out m_hasLayout);
            if (propertyGadget != null)
            {
                m_currentStackPanel.AddChildGadget(propertyGadget);
            }

            propertyGadget = PropertyGadgetFactory.GetPropertyGadget(m_module, type.GetProperty("ActionType"), _action, out m_actionType);
            if (propertyGadget != null)
            {
                m_currentStackPanel.AddChildGadget(propertyGadget);
            }

            propertyGadget = PropertyGadgetFactory.GetPropertyGadget(m_module, type.GetProperty("Category"), _action, out m_category);
            if (propertyGadget != null)
            {
                m_currentStackPanel.AddChildGadget(propertyGadget);
            }

            propertyGadget = PropertyGadgetFactory.GetPropertyGadget(m_module, type.GetProperty("ShowStory"), _action, out m_showStory);
            if (propertyGadget != null)
            {
                m_currentStackPanel.AddChildGadget(propertyGadget);
            }

            propertyGadget = PropertyGadgetFactory.GetPropertyGadget(m_module, type.GetProperty("Version"), _action, out m_version);
            if (propertyGadget != null)
            {
                m_currentStackPanel.AddChildGadget(propertyGadget);
            }

        }

        /// <summary>
        /// A section shows only its DisplayName.
        /// </summary>
        private void AddProperties(DnD.DnDSection _section)
        {
            if (_section == null)
            {
                return;
            }

            var type = _section.GetType();
            IInputGadget gadget;
            var propertyGadget = PropertyGadgetFactory.GetPropertyGadget(m_module, type.GetProperty("DisplayName"), _section, out gadget);
            if (propertyGadget != null)
            {
                m_sectionPanel.AddChildGadget(propertyGadget);
            }

            // Copied from the local after the call; SectionPropertyChanged reads this field.
            m_sectionDisplayName = gadget;
        }
    }
}
