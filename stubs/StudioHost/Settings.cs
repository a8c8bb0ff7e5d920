// Stand-in for the studio host's preference-editor gadgets (the host program is not in the tree):
// the interface a settings gadget implements, the attribute that binds it to a preference type,
// and the preferences window's part: showing a preference through its gadget and storing what the
// gadget hands back.
using System;
using System.Linq;
using System.Reflection;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI.Gadgets;

namespace SolbeTec.GUI.Gadgets.Settings
{
    public interface ISettingsGadget
    {
        WeakEvent<InputValueChanged> OnValueChanged { get; set; }
        WeakEvent<InputValueChanged> OnForceSave { get; set; }
        void Initialise(Preference _preference, SolbeTec.Resources.IdReference _optionsResourceId);
        object GetSettings();
        void UpdateValue(Preference _preference);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class SettingsGadgetAttribute : Attribute
    {
        public ePrefType PrefType { get; private set; }

        public SettingsGadgetAttribute(ePrefType _prefType, Type _settingType)
        {
            PrefType = _prefType;
        }
    }

    public static class PreferencesWindow
    {
        /// <summary>The page of the preference: the settings gadget registered for its type.</summary>
        public static ISettingsGadget Show(string _key)
        {
            Preference preference = PreferencesManager.Find(_key).FirstOrDefault().Value;
            if (preference == null)
                return null;
            Type type = AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic).SelectMany(Types)
                .FirstOrDefault(t => typeof(ISettingsGadget).IsAssignableFrom(t) && t.GetCustomAttribute<SettingsGadgetAttribute>()?.PrefType == preference.Attributes.GadgetType);
            if (type == null)
                return null;
            ISettingsGadget gadget = (ISettingsGadget)Activator.CreateInstance(type, true);
            gadget.Initialise(preference, null);
            return gadget;
        }

        private static Type[] Types(Assembly _assembly)
        {
            try
            {
                return _assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                return e.Types.Where(t => t != null).ToArray();
            }
        }

        /// <summary>OK on the page: the settings the gadget hands back are stored member by member.</summary>
        public static void Apply(string _key, ISettingsGadget _gadget)
        {
            object settings = _gadget.GetSettings();
            foreach (PropertyInfo property in settings.GetType().GetProperties())
            {
                Prefs prefs = property.GetCustomAttribute<Prefs>();
                if (prefs != null)
                    PreferencesManager.Set(_key + "." + prefs.full_name, property.GetValue(settings));
            }
        }
    }
}
