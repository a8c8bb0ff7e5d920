/*
 * Resolves symbolic resource links, each made of a name, a path and an optional package link, to
 * loaded ResourceBase objects. LinkerBase.LookupResourceBase calls a subclass's
 * TryLookupResourceBase. On a miss it either throws YYPLinkerException or, when the delegate
 * chooses, records the referrer in FilesWithNulledLinks and returns null. LinkerToExistingObjects
 * searches an already-loaded user project and its prefab projects.
 * ResourceLinkerForNewAndExtending searches files parsed in the current load first, then an
 * optional linker for pre-existing files, so linkers can be chained.
 */
using System;
using SolbeTec.Resources.YYPSerialiser;
using System.Collections.Immutable;
using System.Linq;
using GMSCJsonLibrary;
using GMSCLibrary;
using SolbeTec.Resources.FastSerialisation;
using SolbeTec.Resources.YYPSerialiser.ExceptionTypes;
using SolbeTec.Resources.Serialisation;

namespace SolbeTec.Resources.YYPSerialiser.Linker
{
	public abstract class LinkerBase
	{
		/// <summary>
		/// May be null, in which case every miss in LookupResourceBase throws.
		/// </summary>
		private readonly ChooseExceptionOverNullDelegate m_chooseExceptionOverNull;
		protected readonly SerialiserFilePathProvider FilePathProvider;
		/// <summary>Referrer files in which a link that could not be resolved was set to null.</summary>
		public readonly System.Collections.Concurrent.ConcurrentBag<SerialiserFileId> FilesWithNulledLinks = new();

		protected LinkerBase(ChooseExceptionOverNullDelegate chooseExceptionOverNull, SerialiserFilePathProvider serialiserFilePathProvider)
		{
			m_chooseExceptionOverNull = chooseExceptionOverNull;
			FilePathProvider = serialiserFilePathProvider;
		}

		public ResourceBase LookupResourceBase(SerialiserFileId referrerFileId, ResourceSymbolicLink resourceSymbolicLink)
		{
			var result = TryLookupResourceBase(referrerFileId, resourceSymbolicLink);
			if (result == null)
			{
				if (m_chooseExceptionOverNull != null)
				{
					var referrerFsPath = FilePathProvider.GetFileSystemPathFor(referrerFileId);
					var decision = new LookupFailDecisionMessage(referrerFsPath, referrerFileId, resourceSymbolicLink);
					// Only an explicit false returns null; true falls through to the exception.
					// ConcurrentBag lets concurrent lookups record referrers, and the same file
					// may be added more than once.
					if (m_chooseExceptionOverNull(decision) == false)
					{
						FilesWithNulledLinks.Add(referrerFileId);
						return result;
					}
				}
				throw new YYPLinkerException($"Cannot resolve link '{resourceSymbolicLink.UIString}' in {referrerFileId.PackageIdAndVersionLinkMessage}.");
			}
			return result;
		}

		public abstract ResourceBase TryLookupResourceBase(SerialiserFileId referrerFileId, ResourceSymbolicLink resourceSymbolicLink);

		public abstract GMProject GetGMProjectByPackageIdAndVersionLink(string link);
		public abstract GMProject GetUserProject();
	}

	internal class LinkerToExistingObjects : LinkerBase
	{
		public LinkerToExistingObjects(GMProject existingUserProject, SerialiserFilePathProvider filePathProvider, ChooseExceptionOverNullDelegate chooseExceptionOverNull) : base(chooseExceptionOverNull, filePathProvider)
		{
			ExistingUserProject = existingUserProject;
			UserProjectYYPPath = existingUserProject.pathToYYP;
			// ToArray takes a snapshot at construction, so only the prefab projects present at
			// that point are searched.
			ExistingPrefabProjects = existingUserProject.PrefabProjects().ToArray();
		}

		private readonly String UserProjectYYPPath;
		private readonly GMProject[] ExistingPrefabProjects;
		private readonly GMProject ExistingUserProject;

		public override GMProject GetGMProjectByPackageIdAndVersionLink(string link)
		{
			// A null link selects the user project; otherwise the prefab whose serialised package
			// id and version equals the link is chosen, skipping prefabs that have none.
			if (link == null)
			{
				return ExistingUserProject;
			}
			foreach (var prefab in ExistingPrefabProjects)
			{
				if (prefab.PackageIdAndVersion != null && prefab.PackageIdAndVersion.Serialisation == link)
				{
					return prefab;
				}
			}
			// Returns null when the library is not among the prefabs.
			return null;
		}

		public override ResourceBase TryLookupResourceBase(SerialiserFileId referrerFileId, ResourceSymbolicLink resourceSymbolicLink)
		{
			// An empty link refers to the referrer's own package, e.g. a link without a package
			// inside a file of prefab P is looked up in P.
			string associative;
			if (string.IsNullOrEmpty(resourceSymbolicLink.link))
			{
				associative = referrerFileId.PackageIdAndVersionLink;
			}
			else
			{
				associative = resourceSymbolicLink.link;
			}

			var lookupPackage = GetGMProjectByPackageIdAndVersionLink(associative);

			if (lookupPackage != null)
			{
				var lookupResource = lookupPackage.FindResource(resourceSymbolicLink.name, resourceSymbolicLink.path);
				if (lookupResource != null)
				{
					return lookupResource;
				}
			}
			return null;
		}

		public override GMProject GetUserProject()
		{
			return ExistingUserProject;
		}
	}

	public static class ResourceFinder
	{
		public static ResourceBase FindByName(this GMSCFileParseResult<ResourceBase> fileParseResult, string resourceName)
		{
			// Scans notes from last to first, so the most recently created item with that name
			// wins; notes of other kinds are skipped, and no match gives null.
			for (var i = fileParseResult.UserNotes.Count - 1; i >= 0; --i)
			{
				var resourceCreatedNote = fileParseResult.UserNotes[i] as NoteTaking.ResourceBaseItemCreatedNote;
				if (resourceCreatedNote != null && resourceCreatedNote.createdItem.name == resourceName)
				{
					return resourceCreatedNote.createdItem;
				}
			}
			return null;
		}
	}

	public class ResourceLinkerForNewAndExtending : LinkerBase
	{
		private ImmutableArray<(string, GMProject)> m_newProjectsThisTime;
		private ImmutableDictionary<SerialiserFileId, GMSCFileParseResult<ResourceBase>> m_newResourcesThisTime;
		private readonly LinkerBase m_linkerForPreExistingFiles;

		public ResourceLinkerForNewAndExtending(LoadedFileSet<GMSCFileParseResult<ResourceBase>, SerialiserFileId> loadedFileSet, LinkerBase linkerForPreExistingFiles, SerialiserFilePathProvider serialiserFilePathProvider, ChooseExceptionOverNullDelegate chooseExceptionOverNull)
			: base(chooseExceptionOverNull, serialiserFilePathProvider)
		{
			// Pairs each successfully parsed file whose tree is a GMProject with its package link
			// key.
			m_newProjectsThisTime = loadedFileSet.Successes
								   .Where(kv => kv.Value.Tree as GMProject != null)
								   .Select(kv => (kv.Key.PackageIdAndVersionLink, kv.Value.Tree as GMProject))
								   .ToImmutableArray();

			m_newResourcesThisTime = loadedFileSet.Successes;
			m_linkerForPreExistingFiles = linkerForPreExistingFiles;
		}

		/// <summary>
		/// New projects are searched before pre-existing ones; unlike LinkerToExistingObjects, an
		/// unknown link throws instead of returning null.
		/// </summary>
		public override GMProject GetGMProjectByPackageIdAndVersionLink(string link)
		{
			foreach (var newProject in m_newProjectsThisTime)
			{
				var packageIdAndVersionLink = newProject.Item1;
				var project = newProject.Item2;
				if (link == packageIdAndVersionLink)
					return project;
			}

			if (m_linkerForPreExistingFiles != null)
			{
				var existingProject = m_linkerForPreExistingFiles.GetGMProjectByPackageIdAndVersionLink(link);
				if (existingProject != null)
				{
					return existingProject;
				}
			}

			throw new YYPLinkerException("Cannot resolve link '" + link + "' to a project instance in memory.");
		}

		public override ResourceBase TryLookupResourceBase(SerialiserFileId referrerFileId, ResourceSymbolicLink resourceSymbolicLink)
		{
			string associative;
			if (string.IsNullOrEmpty(resourceSymbolicLink.link))
			{
				associative = referrerFileId.PackageIdAndVersionLink;
			}
			else
			{
				associative = resourceSymbolicLink.link;
			}

			// The key joins package and relative path. For example, an empty link from a file in
			// package P with path "sprites/s/s.yy" looks in the file (P, "sprites/s/s.yy"), then
			// finds the named item within it.
			var key = SerialiserFileId.PackageAndRelPath(associative, resourceSymbolicLink.path);
			if ( m_newResourcesThisTime.TryGetValue(key, out var fileParseResult))
			{
				var result = fileParseResult.FindByName(resourceSymbolicLink.name);
				if (result != null)
				{
					return result;
				}
			}
			if (m_linkerForPreExistingFiles != null)
			{
				// The original link is passed on, so the fallback linker applies its own
				// empty-link handling.
				var result = m_linkerForPreExistingFiles.TryLookupResourceBase(referrerFileId, resourceSymbolicLink);
				if (result != null)
					return result;
			}
			return null;
		}

		public static string ToOsFilePath(string rootFilesystemPath, string relPathToResource)
		{
			// Converts the forward-slash relative path to the platform separator before combining,
			// e.g. "sprites/s/s.yy" becomes "sprites\s\s.yy" on Windows.
			var localDSPath = relPathToResource.Replace('/', System.IO.Path.DirectorySeparatorChar);
			var result = FileIO.PathCombine(rootFilesystemPath, localDSPath);
			return result;
		}

		public override GMProject GetUserProject()
		{
			// Prefers the chained linker's user project. If there is no chained linker or it
			// returns null, uses the new project whose link key is null.
			return m_linkerForPreExistingFiles?.GetUserProject() ?? m_newProjectsThisTime.Where(x => x.Item1 == null).Select(x => x.Item2).FirstOrDefault();
		}
	}
}
