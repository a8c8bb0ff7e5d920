/*
 * Flags a preference attribute as deprecated, setting Deprecated once the base Prefs constructor
 * has finished.
 */
namespace SolbeTec.Core.Utils.Preferences
{
	public class DeprecatedPref : Prefs
	{
		public DeprecatedPref(string _name, string _description, string _localised, ePrefType _gadget_type, params object[] _parameters) : base(_name, _description, _localised, _gadget_type, _parameters)
		{
			this.Deprecated = true;
		}
	}
}
