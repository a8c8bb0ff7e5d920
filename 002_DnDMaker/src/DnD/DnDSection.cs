/*
 * Builds a tree of named sections that each hold child sections and actions, either empty from a
 * name pair or recursively from a DnDActionSection definition. The constructor from a definition
 * wraps every nested section in a new DnDSection and every action definition in a DnDAction. Name
 * changes raise PropertyChanged, while additions to the child lists raise nothing.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using DnDMaker.Annotations;
using SolbeTec.DnD.Definitions;

namespace DnDMaker.DnD
{
    public class DnDSection : ISectionOwner, INotifyPropertyChanged
    {
        private string m_sectionName;
        private string m_displayName;

        public string SectionName
        {
            get { return m_sectionName; }
            set
            {
                m_sectionName = value; OnPropertyChanged();
            }
        }

        public string DisplayName
        {
            get { return m_displayName; }
            set { m_displayName = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Child lists are created once and never replaced; the getters hand out these same list
        /// objects.
        /// </summary>
        private readonly IList<DnDSection> m_sections = new List<DnDSection>();

        private readonly IList<DnDAction> m_actions = new List<DnDAction>();

        public DnDSection(string _name, string _displayName)
        {
            this.SectionName = _name;
            this.DisplayName = _displayName;
        }

        public DnDSection(DnDActionSection _def)
        {
            this.SectionName = _def.Name;
            this.DisplayName = _def.DisplayName;
            if (_def.Sections != null)
            {
                // Each nested definition is converted by recursion, so the whole subtree is built
                // before the next sibling is added, in the order the Sections collection
                // enumerates.
                foreach (KeyValuePair<string, DnDActionSection> _defSection in _def.Sections)
                {
                    DnDSection _thisSection = new DnDSection(_defSection.Value);
                    m_sections.Add(_thisSection);
                }
            }

            // Unlike Sections, Actions is not checked for null, so a definition must supply an
            // actions collection, even an empty one.
            foreach (var _defAct in _def.Actions)
            {
                DnDAction _thisAction = new DnDAction(_defAct.Value);
                m_actions.Add(_thisAction);
            }
        }

        public void AddSection(DnDSection _section)
        {
            m_sections.Add(_section);
        }

        public IList<DnDSection> GetSections()
        {
            // Callers get the live list, so adding or removing through it changes this section
            // directly.
            return m_sections;
        }

        public void AddAction(DnDAction _action)
        {
            m_actions.Add(_action);
        }

        public IList<DnDAction> GetActions()
        {
            return m_actions;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string _propertyName = null)
        {
            var _handler = PropertyChanged;
            if (_handler != null)
                _handler(this, new PropertyChangedEventArgs(_propertyName));
        }
    }
}
