/*
 * Writes sort orders from a GMResourceOrderFile back onto resource weights and folders. A shared
 * generic helper indexes the file's entries by name and path, looks each target up, and passes the
 * stored order, or -1 when absent, to a setter that skips -1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Inspector;
using SolbeTec.Json;
using SolbeTec.Resources.FastSerialisation;

namespace SolbeTec.Resources
{
	public static class IEnumerableResourceWeightExtensions
	{
		private static void SetOrdersFrom<T>(this IEnumerable<T> targetContainer, List<NamePathAndOrder> lookupTable, Func<T, (string, string)> getNameAndPath, Action<T, int> setOrderField)
		{
			// lookupTable must be non-null with each (name, path) pair at most once, as
			// ToDictionary throws on a null source or a duplicate key.
			var index = lookupTable.ToDictionary(x => (x.name, x.path));

			int sortOrderValueForResource(string name, string path)
			{
				if (index.TryGetValue((name, path), out var item))
					return item.order;
				return -1;
			}
			foreach (var item in targetContainer)
			{
				var (itemName, itemPath) = getNameAndPath(item);
				var fetchedOrderValue = sortOrderValueForResource(itemName, itemPath);
				setOrderField.Invoke(item, fetchedOrderValue);
			}
		}

		public static void SetResourceOrderFromConfig(this IEnumerable<GMProject.ResourceWeight> resourceWeights, GMResourceOrderFile configFile)
		{
			SetOrdersFrom(resourceWeights, configFile.ResourceOrderSettings, weight => (weight.id.name, weight.id.path), (weight, order) =>
			{
				// Since -1 marks a missing entry, a stored order of -1 is also ignored and the
				// existing order is kept.
				if (-1 != order)
				{
					weight.order = order;
					weight.id.sortOrder = order;
				}
			});
		}

		public static void SetFolderOrderFromConfig(this IEnumerable<GMFolder> folders, GMResourceOrderFile configFile)
		{
			SetOrdersFrom(folders, configFile.FolderOrderSettings, folder => (folder.name, folder.path), (folder, order) =>
			{
				if (-1 != order)
				{
					folder.order = order;
					folder.sortOrder = order;
				}
			});
		}
	}

}
