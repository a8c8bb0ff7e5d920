/*
 * Supplies the link-time pieces used when a new set of project files is loaded alongside earlier
 * ones. ResourceLinkerForNewAndExtending resolves projects and resource links first among the
 * newly parsed files, then falls back to a linker for earlier files, and throws when neither
 * resolves. YYFile ties a deserialiser to its file set and path pair, while YYFileSet holds
 * deferred second-phase link actions. UpgraderModule gathers rewritten images for new files whose
 * parse results carry version-change points.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using GMSCJsonLibrary;
using GMSCLibrary;
using SolbeTec.Resources;
using SolbeTec.Resources.FastSerialisation;
using SolbeTec.Resources.Resources.Prefabs;

namespace YYPSerialiser;

/// <summary>
/// A linker that allows for defining linkages around a 'new' / radical structural changing set of project plugin files,
/// but which may point to preexisting files too.  The most obvious use case is in yyp file upgrading.
/// </summary>
public class ResourceLinkerForNewAndExtending : Linker
{
	/// <summary>
	/// Only the new files whose parsed tree is a GMProject, each paired with its yyp path.
	/// </summary>
	private ImmutableArray<(StringAndHash key, GMProject value)> m_newProjectsThisTime;
	private ImmutableDictionary<YYFilePathPair, GMSCFileParseResult<ResourceBase>> m_newResourcesThisTime;

	/// <summary>
	/// Optional; when null, anything missing from the new files fails with an exception.
	/// </summary>
	private Linker? m_linkerForPreExistingFiles;
	private PrefabLookup m_prefabLookup;

	public ResourceLinkerForNewAndExtending(ConcurrentFileSetLoader<GMSCFileParseResult<ResourceBase>, YYFilePathPair> fileSet, Linker? linkerForPreExistingFiles, PrefabLookup prefabLookup)
	{
		m_newProjectsThisTime = fileSet.ParseResultsOfAllLoadedFiles
		       .Where(x => x.Item2.Tree is GMProject)
		       .Select(x => (x.Item1.PathToYYP, x.Item2.Tree as GMProject)!).ToImmutableArray();

		m_newResourcesThisTime = fileSet.DictionaryOfParseResults;

		m_linkerForPreExistingFiles = linkerForPreExistingFiles;

		m_prefabLookup = prefabLookup;
	}

	public override GMProject GetGMProjectByPathToYYP(StringAndHash yypPath)
	{
		// Linear scan where the first match wins; equality checks the cached hash before the
		// string.
		foreach(var (existingYYPPath, existingGMProject) in m_newProjectsThisTime)
			if (existingYYPPath == yypPath)
				return existingGMProject;

		if(m_linkerForPreExistingFiles != null)
			if(m_linkerForPreExistingFiles.GetGMProjectByPathToYYP(yypPath) is GMProject project)
				return project;
		
		throw new YYPSerialiserException($"GMSC LINK:  Cannot resolve path '{yypPath}' to a GMProject instance.");
	}

	public override ResourceBase LookupResourceBase(YYFilePathPair referrerPathPair, ResourceSymbolicLink resourceSymbolicLink)
	{
		// An empty link means the target lives in the referrer's own project; otherwise the prefab
		// lookup maps the link to that prefab's yyp path.
		var yypPathOfTargetFile = string.IsNullOrEmpty(resourceSymbolicLink.link) ? referrerPathPair.PathToYYP : m_prefabLookup.GetYYPPathForPrefab(resourceSymbolicLink.link);

		var targetFileId = new YYFilePathPair(yypPathOfTargetFile, resourceSymbolicLink.path);
		
		// Succeeds only if the target file is among the new files and holds a resource with the
		// linked name; otherwise the search moves on.
		if (m_newResourcesThisTime.TryGetValue(targetFileId, out var parseResultOfTargetFile)
		    && ResourceFinder.FindByName(parseResultOfTargetFile, resourceSymbolicLink.name) is { } found)
			return found;

		// The fallback gets the original referrer and link, not the target pair built above, and
		// resolves them on its own.
		if(m_linkerForPreExistingFiles != null)
			if(m_linkerForPreExistingFiles.LookupResourceBase( referrerPathPair, resourceSymbolicLink) is { } found2 )
				return found2;
		

		throw new YYPSerialiserException($"GMSC LINK: Cannot resolve link '{resourceSymbolicLink.UIString}' in file '{referrerPathPair.PathToFile}'.");
	}
	
	/// <summary>
	/// For example, root "C:\proj" with "objects/o_a/o_a.yy" on Windows becomes the combination of
	/// the root with "objects\o_a\o_a.yy".
	/// </summary>
	public static string ToOsFilePath(string rootFilesystemPath, string relPathToResource)
	{
		var platform_rooted_side = relPathToResource.Replace('/', Path.DirectorySeparatorChar);
		return SolbeTec.Resources.FileIO.PathCombine(rootFilesystemPath, platform_rooted_side);
	}
}

public record OutwardFileLinkNote(ResourceSymbolicLink resourceSymbolicLink);

public record ResourceBaseItemCreatedNote(ResourceBase createdItem, bool setParent, ResourceBase valueForParent);

[DebuggerDisplay("{DebugBrowserSummary,nq}")]
public class YYFile : GMSCDeserialiserBase
{
	public readonly YYFileSet YYFileSet;
	public readonly YYFilePathPair YYFilePathPair;

	public YYFile(YYFileSet yyFileSet, YYFilePathPair pathPair)
	{
		YYFileSet = yyFileSet;
		YYFilePathPair = pathPair;
	}
	public YYFile()
	{
		YYFileSet = null!;
		YYFilePathPair = YYFilePathPair.Null;
	}

	[DebuggerBrowsable(DebuggerBrowsableState.RootHidden)]
	private string DebugBrowserSummary => "ResourceBase full file path = " + YYFilePathPair.PathToFile;
}

public class YYFileSet
{
	/// <summary>
	/// Deferred link actions that run only when ApplyInwardLinkActions is called.
	/// </summary>
	public List<Action> LinkPhaseIIActions = new List<Action>();
	
	///////////////////////////////////////////////////////////////////////////
	internal void ApplyInwardLinkActions()
	{
		try
		{
			// Actions run in list order; the first exception stops the rest, and changes made by
			// earlier actions stay in place.
			foreach (var linkAction in LinkPhaseIIActions)
				linkAction.Invoke();
		}
		catch (Exception e)
		{
			Trace.WriteLine("GMSC LINK PHASE II:  Exception occurred when applying PhaseII link actions.  (state-changes to any pre-existing objects).  The pre-existing in-memory data may now be in an inconsistent state.");
			Trace.WriteLine(e.ToString());
			// Rethrown after tracing, so the caller still sees the original failure.
			throw;
		}
	}
}

internal static class UpgraderModule
{
	/// <summary>
	/// Returns only the files that needed upgrading; files without version-change points are
	/// skipped, so the array is empty when none need it.
	/// </summary>
	public static FilePathAndImage[] GetFilePathAndImagesOfFilesWithUpgradingApplied(IEnumerable<(YYFilePathPair key, GMSCFileParseResult<ResourceBase> value)> parseResultsOfNewFiles, IVersionChangeFunctionLocator locator)
	{
		var images = new List<FilePathAndImage>();

		foreach (var(id, result) in parseResultsOfNewFiles)
		{
			var filepath = id.PathToFile;
			if(result.DynamicVersionChangePoints.Any())
			{	
				try
				{
					var fileImage = result
						.GetFileImageWithVersionChangesApplied(locator);
					
					images.Add(new (filepath, fileImage));
				}
				catch(Exception e) 
				{
					Trace.WriteLine(filepath + "(1): File upgrade failed: " + e.Message);
					// A single failed upgrade aborts the whole call, and images collected so far
					// are discarded.
					throw;
				}
			}
		}
		
		return images.ToArray();
	}
	
	public record FilePathAndImage(string filePath, byte[] updatedFileImage);
}
