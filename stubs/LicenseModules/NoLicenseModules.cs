// Stand-in for the studio's licence-modules source (GMProject.LicenseModules): the licence check
// of the platform modules. It licenses nothing, so the loader's own rule applies: the options of
// the platform it runs on and the main options are loaded.
using System.Collections.Generic;
using SolbeTec.Resources;

namespace LicenseModules
{
	public sealed class NoLicenseModules : ILicenseModulesSource
	{
		/// <summary>No platform module is licensed.</summary>
		public IEnumerable<string> Modules => new string[0];

		/// <summary>With nothing licensed there are no module options to add.</summary>
		public void AddMissingOptions()
		{
		}
	}
}
