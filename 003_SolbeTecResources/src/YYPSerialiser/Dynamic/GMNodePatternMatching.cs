/*
 * Recognises link-shaped records in a parsed JSON node tree and reads resource names. A project
 * link is a record of exactly two fields, "name" then "path". A prefab link has three fields,
 * "link" followed by that same pair. Both defer to LooksLikeLinkJson, whose path test depends on
 * the constructor flag.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.IO.Compression;
using System.Linq;
using GMSCJsonLibrary;
using GMSCJsonTree;
using GMSCLibrary;
using Newtonsoft.Json;
using SolbeTec.Resources.YYPSerialiser;
using SolbeTec.Resources.YYPSerialiser.ExceptionTypes;
using SolbeTec.Resources.YYPSerialiser.Linker;
using SolbeTec.Resources.FastSerialisation;

#nullable enable

#pragma warning disable 0168

namespace SolbeTec.Resources.YYPSerialiser.Dynamic
{
	internal class GMNodePatternMatching
	{
		private readonly bool IncludeYYPLinks;

		public GMNodePatternMatching(bool includeYYPLinks)
		{
			IncludeYYPLinks = includeYYPLinks;
		}

		public static bool GetName(GMRecord record, out string name)
		{
			if (record.TryFindValueOf("%Name", out var nameNode))
			{
				if (nameNode is GMString gmString)
				{
					name = gmString;
					return true;
				}
			}

			name = null;
			return false;
		}

		public bool IsProjectLink(GMRecord record)
		{
			// Field order matters: {"name":…,"path":"sprites/s/s.yy"} matches, but the same fields
			// with "path" first do not.
			if (record.Count == 2)
			{
				var values = record.ToArray();
				return LooksLikeLinkJson(values[0], values[1]);
			}

			return false;
		}

		public bool IsPrefabLink(GMRecord record)
		{
			if (record.Count == 3)
			{
				var values = record.ToArray();
				if (values[0].Name == "link" && LooksLikeLinkJson(values[1], values[2]))
				{
					return true;
				}
			}

			return false;
		}

		public bool LooksLikeLinkJson(GMRecord.Field first, GMRecord.Field second)
		{
			if (first.Name == "name" && second.Name == "path")
			{
				if (second.Node is GMString gmString)
				{
					// Example: "objects/o/o.yy" passes, "folders/f.yy" is rejected despite its
					// ".yy" ending, and "p.yyp" passes only when IncludeYYPLinks is true.
					if ((gmString.Value.EndsWith(".yy") || (IncludeYYPLinks && gmString.Value.EndsWith(".yyp"))) &&
						!gmString.Value.StartsWith("texturegroups/") &&
						!gmString.Value.StartsWith("audiogroups/") &&
						!gmString.Value.StartsWith("folders/"))
					{
						return true;
					}
				}
			}

			return false;
		}
	}
}
