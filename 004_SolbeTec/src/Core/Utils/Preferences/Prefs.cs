/*
 * Describes preferences through the Prefs attribute, which holds a dotted full name split into
 * name_space and name, display text, a gadget type, extra parameters, a weighting and slots for
 * accessor methods. The full constructors strip a leading "exclusion:" parameter into an
 * ExclusionInfo and give text_password gadgets password encryption. HiddenPref sets Hidden after
 * the base constructor runs. The string-typed constructor resolves its gadget name through
 * WidgetTypes.NameToPrefType.
 */
using System;
using System.Linq;
using System.Reflection;

namespace SolbeTec.Core.Utils.Preferences
{
    public class HiddenPref : Prefs
    {
        public HiddenPref(string _name, string _description, string _localised, ePrefType _gadget_type) : base(_name, _description, _localised, _gadget_type)
        {
            this.Hidden = true;
        }
    }

    /// <summary>
    /// Holds the parts parsed from an "exclusion:" parameter; a field stays null when its part is
    /// absent.
    /// </summary>
    public class ExclusionInfo
    {
        public string Feature;
        public string Platform;
        public string OverrideValue;
    }

    public class Prefs : System.Attribute
    {
        // Attributes
        private string m_fullname;

        public string full_name
        {
            get { return m_fullname; }
            // Setting the full name also rewrites name and name_space through SetName.
            internal set { SetName(value); }
        }
        public bool Deprecated { get; protected set; }
        public bool Hidden { get; protected set; }


        public string description { get; private set; }
        public string localised_description { get; private set; }
        public string inherited_from { get; internal set; } // if != "" then this is a system pref and not overriden into local
        public bool isInherited { get { return inherited_from != ""; } }
        public string name_space { get; internal set; }
        public string name { get; private set; }
        public ePrefType GadgetType { get; private set; }
        public object[] parameters { get; private set; }
        public object value { get; internal set; }
        public bool hasChild { get; internal set; }
        public bool isChild { get; internal set; }
        public int weighting { get; private set; }
        public eEncryptionApproach Encryption { get; private set; }
        public ExclusionInfo Exclusion { get; private set; }

        /// <summary>
        /// Left null by each shown constructor; the internal setters let accessor methods be
        /// attached later.
        /// </summary>
        public MethodInfo GetMethod { get; internal set; }
        public MethodInfo SetMethod { get; internal set; }

        public Type ReturnType { get; internal set; }

        public string FeatureFlag { get; internal set; }

        // Methods
        public Prefs(string _name, string _description, string _localised, string _featureFlag, ePrefType _gadget_type, params object[] _parameters)
        {
			// Sets full_name first so name and name_space are split out; weighting starts at
			// int.MaxValue unless the weighting overload replaces it.
			this.full_name = _name;
			this.description = _description;
			this.localised_description = _localised;
			this.GadgetType = _gadget_type;
			this.weighting = int.MaxValue;
			this.hasChild = false;
			this.value = null;
			this.GetMethod = null;
			this.SetMethod = null;
			this.parameters = _parameters;
            this.FeatureFlag = _featureFlag;

            if (this.parameters.Length > 0)
            {
                string firstParam = this.parameters[0] as string;
                // Only a first parameter that is a non-empty string starting with the prefix is
                // parsed; anything else stays a plain parameter.
                if (!string.IsNullOrEmpty(firstParam) && firstParam.StartsWith("exclusion:"))
                {
                    Exclusion = new ExclusionInfo();
                    // Example: "exclusion:P.F:V" gives Substring(10) "P.F:V", OverrideValue "V",
                    // Platform "P" and Feature "F"; "exclusion:F" sets only Feature "F". Parts
                    // after a further colon or dot are dropped.
                    var splitBits = firstParam.Substring(10).Split(':');
                    if (splitBits.Length > 1)
                        Exclusion.OverrideValue = splitBits[1];
                    splitBits = splitBits[0].Split('.');
                    if (splitBits.Length > 1)
                    {
                        Exclusion.Platform = splitBits[0];
                        Exclusion.Feature = splitBits[1];
                    }
                    else
                    {
                        Exclusion.Feature = splitBits[0];
                    }

                    //Remove exclusion string from parameters list
                    int size = parameters.Length - 1;
                    // Copies every parameter after the first into a shorter array, so a lone
                    // exclusion string leaves an empty parameter list.
                    var newParameters = new object[size];
                    Array.Copy(parameters, 1, newParameters, 0, size);
                    parameters = newParameters;
                }
            }

			// Password gadgets get eEncryptionApproach.Password; every other gadget type keeps the
			// enum's default value.
			if (_gadget_type == ePrefType.text_password)
            {
                this.Encryption = eEncryptionApproach.Password;
            }
        }

        /// <summary>
        /// Same as the full constructor with FeatureFlag set to string.Empty.
        /// </summary>
        public Prefs(string _name, string _description, string _localised, ePrefType _gadget_type, params object[] _parameters) : this(_name, _description, _localised, string.Empty, _gadget_type, _parameters)
	    {
	    }

        /// <summary>
        /// Resolves the gadget name through WidgetTypes.NameToPrefType, which matches
        /// case-sensitively; an unknown name skips the whole body, leaving full_name, parameters
        /// and every other property at its default.
        /// </summary>
        public Prefs(string _name, string _description, string _localised, string _gadget_type, params object[] _parameters)
        {
            ePrefType pref_type = ePrefType.boolean;
            if (WidgetTypes.NameToPrefType.TryGetValue(_gadget_type, out pref_type))
            {
                this.full_name = _name;
                this.description = _description;
                this.localised_description = _localised;
                this.GadgetType = pref_type;
                this.weighting = int.MaxValue;
                this.hasChild = false;
                this.value = null;
                this.GetMethod = null;
                this.SetMethod = null;
                this.parameters = _parameters;
                this.FeatureFlag = string.Empty;

                if (this.parameters.Length > 0)
                {
                    string firstParam = this.parameters[0] as string;
                    if (!string.IsNullOrEmpty(firstParam) && firstParam.StartsWith("exclusion:"))
                    {
                        Exclusion = new ExclusionInfo();
                        var splitBits = firstParam.Substring(10).Split(':');
                        if (splitBits.Length > 1)
                            Exclusion.OverrideValue = splitBits[1];
                        splitBits = splitBits[0].Split('.');
                        if (splitBits.Length > 1)
                        {
                            Exclusion.Platform = splitBits[0];
                            Exclusion.Feature = splitBits[1];
                        }
                        else
                        {
                            Exclusion.Feature = splitBits[0];
                        }

                        //Remove exclusion string from parameters list
                        int size = parameters.Length - 1;
                        var newParameters = new object[size];
                        Array.Copy(parameters, 1, newParameters, 0, size);
                        parameters = newParameters;
                    }
                }

                if (pref_type == ePrefType.text_password)
                {
                    this.Encryption = eEncryptionApproach.Password;
                }
            }
        }

        /// <summary>
        /// Runs the full constructor first, then replaces its int.MaxValue weighting.
        /// </summary>
        public Prefs(string _name, int _weighting, string _description, string _localised, ePrefType _gadget_type, params object[] _parameters) : this(_name, _description, _localised, string.Empty, _gadget_type, _parameters)
        {
            this.weighting = _weighting;
        }

        internal void SetName(string _full_name)
        {
            m_fullname = _full_name;

            int position = _full_name.LastIndexOf( "." );
            // Position 0 means a leading dot and -1 means no dot; both keep the whole string as
            // name with an empty name_space, so ".x" stays ".x".
            if( position <= 0 )
            {
                this.name = _full_name;
                this.name_space = "";
            }
            else
            {
                // Splits at the last dot: "a.b.c" gives name "c" and name_space "a.b".
                this.name = _full_name.Substring( position + 1 );
                this.name_space = _full_name.Substring( 0, position );
            }
        }
    }
}
