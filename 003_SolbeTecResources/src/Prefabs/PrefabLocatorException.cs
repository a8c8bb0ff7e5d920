using System;
using System.Collections.Immutable;
using System.Linq;
using GMSCLibrary;
using SolbeTec.Resources.YYPSerialiser;

namespace SolbeTec.Resources.Prefabs;

/// <summary>
/// Exception treated referring to the location of a project file when there
/// is no such project file available on this machine.
/// </summary>
/// <remarks>
/// It might seem a superfluous error type; since the developer commonly already has
/// an error about whether the package is found somewhere.
///
/// However, the locator is in charge of being able to recognise folders with the right name and YY
/// folder contents.
///
/// The caller may be able to make recommendations about how to fix the missing package or overall
/// path setup in the event of this error.
/// </remarks>
public class PrefabLocatorException : Exception, IExceptionHeading
{
    /// <summary>Location that the error is complaining is not valid.</summary>
    public readonly string PrefabId;

    /// <summary>Is the problem that the folder could not be found at all, or that the
    /// folder with matching attributes doesn't have a valid project file.</summary>
    public readonly FailureReason Reason;

    /// <summary>List of all search locations tried by the search that caused the exception</summary>
    /// <remarks>
    /// This list is dumped into the error message.
    /// </remarks>
    public readonly ImmutableArray<string> SearchedLocations;

    /// <summary>
    /// The message is built from the unfiltered array, and null entries are dropped there too.
    /// </summary>
    public PrefabLocatorException(FailureReason reason, string prefabId, params string[] searchedLocations)
        : base(MessageFor(reason, prefabId, searchedLocations))
    {
        PrefabId = prefabId;
        Reason   = reason;

        // Null entries are removed, so SearchedLocations never contains null; a null array itself
        // would throw.
        SearchedLocations = searchedLocations.Where(x => x != null).ToImmutableArray();
    }

    // Non-templated heading for blocking error
    public string GetHeading() => $"Prefab libraries that cannot be located on your system";

    /// <summary>Errors thrown by PrefabLocatorException</summary>
    public enum FailureReason
    {
        /// <summary>No such folder exists where the locator expected to find a prefab library.</summary>
        FolderNotFound,

        /// <summary>The locator satisfied itself that there is no valid project file in a folder.</summary>
        ProjectFileNotFound,
    }


    /// <summary>Construct a message string from a failure reason, the failing path, and the list of
    /// places that were searched because the path couldn't be resolved directly.
    /// </summary>
    private static string MessageFor(FailureReason reason, string prefabId, string[] searchedLocations)
    {
        // An undefined enum value gives an empty message rather than throwing.
        return reason switch {
            FailureReason.FolderNotFound => 
                $"Cannot find the project folder for prefab package \'{prefabId}\'." +
                $"{Environment.NewLine}{SearchLocationsReport(searchedLocations)}",

            FailureReason.ProjectFileNotFound =>
                $"Cannot find the YYP file for prefab package \'{prefabId}\'." +
                $"{Environment.NewLine}{SearchLocationsReport(searchedLocations)}",

            _ => ""
        };
    }


	/// <summary>Dumps locations except where they are specified as null.
	/// 
	/// Note: Consumers do not care to know which of the methods were invoked first
	/// </summary>
	private static string SearchLocationsReport(string[]? searchedLocations) {
		// Null entries are skipped so the report gets no blank "Tried:" lines. Locations are
		// listed in the order given.
		return searchedLocations
			.Where(x => x != null)
			.Select(location => $"- Tried: {location}")
			.StringJoin(Environment.NewLine);
	}

}
