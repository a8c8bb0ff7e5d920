/*
 * Attribute carrying a configuration item's name, description, category, default value and
 * disabled flag.
 */
namespace Metadata
{
	using System;

	internal sealed class ConfigItemAttribute : Attribute
	{
		public string Name { get; set; }

		public string Description { get; set; }

		public string Category { get; set; }

		public object Default { get; set; }

		public bool Disabled { get; set; }

		/// <summary>
		/// Only the description is required; the other properties are set by name.
		/// </summary>
		public ConfigItemAttribute(string description)
		{
			this.Description = description;
		}
	}
}
