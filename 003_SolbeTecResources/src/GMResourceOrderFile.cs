/*
 * Carries the explicit sort orders of resources and folders as two serialisable lists of name,
 * path and order entries. FromSortOrderFieldsOf builds one from live project data, and the
 * extension methods in IEnumerableResourceWeightExtensions apply one back by matching name and
 * path.
 */
using GMSCLibrary;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using SolbeTec.Inspector;
using SolbeTec.Json;
using SolbeTec.Resources.FastSerialisation;

namespace SolbeTec.Resources
{
	[DataContract]
	[GMSCFileRoot]
	public class GMResourceOrderFile
	{
		[DataMember]
		public List<NamePathAndOrder>? ResourceOrderSettings 
		{
			get; set;
		}

		[DataMember]
		public List<NamePathAndOrder>? FolderOrderSettings
		{
			get; set;
		}

		// ------------------------------------------------------------------------------------

		public static GMResourceOrderFile FromSortOrderFieldsOf(IEnumerable<GMProject.ResourceWeight> resourceWeights, IEnumerable<GMFolder> folders)
		{
			// Only weights with a non-zero order become entries, so order 0 acts as the unset
			// value and is not stored.
			var resourceOrderList = resourceWeights
				.Where((weight) => (weight.order != 0))
				.Select((weight) => new NamePathAndOrder() { name = weight.id.name, path = weight.id.path, order = weight.order }).ToList();

			// Folders with order zero are skipped, so only folders given an explicit order are
			// written to the file.
			var folderSortOrderList = folders
				.Where((folder) => (folder.order != 0))
				.Select((folder) => new NamePathAndOrder() { name = folder.name, path = folder.path, order = folder.order }).ToList();

			// Both lists are non-null here, though possibly empty, even though the properties
			// allow null.
			GMResourceOrderFile newOrderFile = new GMResourceOrderFile() 
			{
				ResourceOrderSettings = resourceOrderList,
				FolderOrderSettings = folderSortOrderList,
			};

			return newOrderFile;
		}

	}
}
