using Newtonsoft.Json;

namespace SolbeTec.Resources
{
	public abstract partial class ResourceBase
	{
		/// <summary>
		/// The text a per-config value is kept as in ConfigValues, the form GetConfigValue reads
		/// back: a resource as JSON {"name", "path"} (empty object for none), any other value as
		/// its invariant text.
		/// </summary>
		static string ConvertToJsonValue(GMProject _project, object _value)
		{
			if (_value is ResourceBase res)
				return JsonConvert.SerializeObject(new { name = res.name, path = res.GetPath() });
			if (_value == null)
				return typeof(ResourceBase).IsInstanceOfType(_value) ? "{}" : string.Empty;
			return Convert.ToString(_value, System.Globalization.CultureInfo.InvariantCulture);
		}
	}
}
