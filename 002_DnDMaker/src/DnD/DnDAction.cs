/*
 * Wraps a drag-and-drop action definition in an editable object that announces changes to its text
 * properties through PropertyChanged. One constructor builds a blank action from a name and the
 * other copies a loaded DnDActionDefinition, keeping only its "gml" code entry. ToDefinition
 * writes the edited values back into a definition object. HasLayout both follows from and controls
 * the layout fields, so a definition without a layout name comes back out with null LayoutName and
 * InputItems.
 */
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;
using DnDMaker.Annotations;
using SolbeTec.DnD.Definitions;

namespace DnDMaker.DnD
{
    public class DnDAction : INotifyPropertyChanged
    {
        /// <summary>
        /// Action names whose layout must not be regenerated; CanRegenerateLayout checks ActionName
        /// against this list with an exact, case-sensitive string match.
        /// </summary>
        private static readonly string[] regenerateBlacklist = {
            "Execute_Code"
        };

        private string m_actionName;
        private string m_icon;
        private string m_description;
        private string m_layoutName;
        private string m_inputItems;
        private string m_displayName;
        private string m_code;
        private string m_tags;

        #region Properties

        public bool CanRegenerateLayout
        {
            // A null ActionName matches no entry, so it yields true.
            get { return !regenerateBlacklist.Contains(m_actionName); }
        }

        public string ActionName
        {
            get { return m_actionName; }
            set
            {
                m_actionName = value;
                OnPropertyChanged();
            }
        }

        public string Code
        {
            get { return m_code; }
            set
            {
                m_code = value;
                OnPropertyChanged();
            }
        }

        public string Icon
        {
            get { return m_icon; }
            set
            {
                m_icon = value;
                OnPropertyChanged();
            }
        }

        public string DisplayName
        {
            get { return m_displayName; }
            set
            {
                m_displayName = value;
                OnPropertyChanged();
            }
        }

        public string Tags
        {
            get { return m_tags; }
            set
            {
                m_tags = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// This and the other auto-properties below raise no PropertyChanged event when set, unlike
        /// the properties that use backing fields.
        /// </summary>
        public eActionType ActionType { get; set; }

        public string Description
        {
            get { return m_description; }
            set
            {
                m_description = value;
                OnPropertyChanged();
            }
        }

        public string LayoutName
        {
            get { return m_layoutName; }
            set
            {
                m_layoutName = value;
                OnPropertyChanged();
            }
        }

        public string InputItems
        {
            get { return m_inputItems; }
            set
            {
                m_inputItems = value;
                OnPropertyChanged();
            }
        }

        public bool HasLayout { get; set; }

        public eActionProperties ActionProperties { get; set; }

        public CodeLang CodeLanguage { get; set; }

        public string Story { get; set; }

        public bool ShowStory { get; set; }

        public double Version { get; set; }

        public eActionCategory Category { get; set; }

        #endregion

        #region Constructors

        public DnDAction(string _name)
        {
            this.HasLayout = true;
            this.ActionProperties = eActionProperties.IsApplicable;
            // The chained assignment gives both names the same value, so a new action named "Foo"
            // shows "Foo" until DisplayName is edited; Code, Icon, LayoutName, InputItems and
            // Description stay null.
            this.ActionName = this.DisplayName = _name;
            this.Category = eActionCategory.Other;
            this.ActionType = eActionType.SingleBlock;
            this.Story = string.Empty;
            this.Version = 1;
            this.Tags = "";
            this.ShowStory = true;
            this.CodeLanguage = CodeLang.GML;
        }

        public DnDAction(DnDActionDefinition _def)
        {
            this.ActionName = _def.Name;
            this.LayoutName = _def.LayoutName;
            this.InputItems = _def.InputItems;
            this.Icon = _def.ImageFileName;
            this.Description = _def.Description;
            // Always GML here, whatever languages the definition holds, because only the "gml"
            // entry is read below.
            this.CodeLanguage = CodeLang.GML;
            this.ActionType = _def.ActionType;
            this.Category = _def.Category;
            this.DisplayName = _def.DisplayName;
            this.Story = _def.Story;
            this.Version = _def.Version;
            this.ActionProperties = _def.ActionProperties;
            this.ShowStory = _def.ShowStory;
            this.Tags = _def.Tags;
            // A null or empty LayoutName means no layout, e.g. LayoutName "" gives HasLayout
            // false.
            this.HasLayout = !string.IsNullOrEmpty(_def.LayoutName);

            // If Codes is null or has no "gml" key, Code keeps its default of null.
            DnDActionDefinitionCode gml;
            if (_def.Codes != null && _def.Codes.TryGetValue("gml", out gml))
            {
                Code = gml.Entry;
            }
        }
        #endregion

        public event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string _propertyName = null)
        {
            // The handler is copied to a local first so a subscriber removed between the null
            // check and the call cannot turn the call into a null dereference.
            var _handler = PropertyChanged;
            if (_handler != null)
                _handler(this, new PropertyChangedEventArgs(_propertyName));
        }

        public void ToDefinition(DnDActionDefinition _actDef)
        {
            // With HasLayout false the layout fields are written as null even if values are still
            // held, so reloading gives HasLayout false again.
            _actDef.LayoutName = HasLayout ? LayoutName : null;
            _actDef.InputItems = HasLayout ? InputItems : null;
            _actDef.ImageFileName = Icon;
            _actDef.Description = Description;
            _actDef.ActionType = ActionType;
            _actDef.Category = Category;
            _actDef.Story = Story;
            _actDef.ShowStory = ShowStory;
            _actDef.ActionProperties = ActionProperties;
            _actDef.Version = Version;
            _actDef.Tags = Tags;

            DnDActionDefinitionCode _defCode = new DnDActionDefinitionCode(Code);

            // Requires _actDef.Codes to be non-null; the code is stored under the key produced for
            // CodeLanguage from the current Code text.
            _actDef.Codes.Add(DnDMakerModule.CodeLanguageToDefinitionName(CodeLanguage), _defCode);
        }
    }
}
