using System;
using System.Diagnostics;

namespace SolbeTec.Resources.Prefabs;

/// <summary>
/// Package ID and Version is a string identifier used across the prefab system to identify a unique
/// package within the environment and to distinguish one version of that package from another.
/// 
/// Both parts must satisfy the "dotted alphanumeric identifier" spec: A to Z, a to z, and 0 to 9
/// may appear in specific positions.
/// 
/// The most unambiguous way to describe the rules is with some regular expression standards.
/// Where B is a bracket: (), and \d is "any decimal digit", the two portions can be described:
/// 
/// A package ID is: B\w+B(\.B\w+B)*
/// 
/// A version number is: \d+(\.\d+)*
/// 
/// The overall `PackageIdAndVersion` representation kjoins these two parts with a dash, so the
/// whole representation could be expresed:
/// 
/// B\w+B(\.B\w+B)*-\d+(\.\d+)*
/// 
/// In valid description, the package ID part may be considered to be from the beginning of the
/// string to the last dash.  The package ID may contain a dash.
/// 
/// The final dash is the division, and the version number follow after it.  The version number
/// may not contain a dash.
/// 
/// A library a.b.c with version 1.0.0.0 has the serialisation `a.b.c-1.0.0.0`
/// </summary>
/// <remarks>
/// This type is a very simple basic type that divides the package identity part from the version part.
/// </remarks>
[DebuggerDisplay("{DebugBrowserSummary,nq}")]
public class PackageIdAndVersion {

    /// <summary>The identifier is everything to the left of the final dash</summary>
    public readonly string PackageID;

    /// <summary>The version is the right of the final dash</summary>
    public readonly string Version;

    /// <summary>Overall string of the form {PackageID}-{Version}</summary>
    public readonly string Serialisation;

    /// <summary>Reconstruct a `PackageIdAndVersion` matching inputted serialisation exactly.
    /// </summary>
    /// <exception cref="System.Exception">The inputted string is not a valid serialisation</exception>
    /// <remarks>
    /// The design of serialisation is lean into the divison between the last dash, which is the package
    /// name and version. 
    /// 
    /// Reconstructing the string form means finding the last dash and splitting there.  There might be many middle-dashes is the valid spec, and we
    /// do no special handling about the versioning scheme used by the package.
    /// </remarks>
    public PackageIdAndVersion(string combinedFormat) {
		// Serialisation is assigned before validation, so it always holds the exact input string,
		// even when the constructor then throws.
		Serialisation = combinedFormat;
		if (!IsValidPackageIdAndVersionString(combinedFormat)) {
			throw FormatException(combinedFormat);
		}

		// slice at the final dash, since the version does not contain a dash
		int lastDashIndex = combinedFormat.LastIndexOf('-');
		// Validation already demands a dash, so this branch only guards the split if the
		// validator's rules change.
		if (lastDashIndex < 0) {
			throw SplitsException(combinedFormat);
		}

		// Splits at the last dash, because dashes may occur inside the ID but never in the
		// version. For example "a-b.c-1.2" gives ID "a-b.c" and version "1.2".
		PackageID = combinedFormat.Substring(0, lastDashIndex);
		Version   = combinedFormat.Substring(lastDashIndex + 1);
	}

    private static Exception FormatException(string combinedFormat) =>
        new Exception(
            $"Invalid format package ID and version string \'{combinedFormat}\'.  Must be A-Z a-z 0-9 dot (.) or dash (-), " +
            "with a dot-separated numeric version after the final dash."
        );

    private static Exception SplitsException(string combinedFormat) =>
        new Exception(
            $"Cannot parse package ID and version pair from string \'{combinedFormat}\'.  A dash (-) separating the identifier from the version is expected."
        );

    /// <summary>Read a [PackageIdAndVersion] from a serialisation</summary>
    /// <param name="combinedFormat">Serialisaton</param>
    /// <exception cref="System.Exception">When the format is invalid (see `IsValidPackageIdAndVersionString`)</exception>
	public static PackageIdAndVersion Parse(string combinedFormat) =>
		new PackageIdAndVersion(combinedFormat);

	/// <summary>Make from notionally separate parts for the id and version number/</summary>
	/// <param name = "packageID">Portion before the final dash</param>
	/// <param name = "version">Protion after the final dash.</param>
	public PackageIdAndVersion(string packageID, string version)
	{
		// The parts are joined first and the whole string is validated, so an ID ending in a dash
		// or a version holding a dash fails here. Note that "a-b" with "1" is re-read as ID "a-b",
		// so the parts must round-trip through the last dash.
		Serialisation = packageID + "-" + version;
		if (!IsValidPackageIdAndVersionString(Serialisation)) {
			throw FormatException(Serialisation);
		}

		// The fields keep the arguments as given; they equal what Parse of Serialisation would
		// produce only when the version holds no dash.
		PackageID = packageID;
		Version   = version;
	}

    /// <summary>
    /// Decides whether a string could be understood as a serialisation from a [PackageIdAndVersion],
    /// without actually constructing one.
    /// </summary>
    /// <param name="combinedFormat">Serialisation</param>
	public static bool IsValidPackageIdAndVersionString(string combinedFormat) =>
		PackageIdentifierParser.CanParse(combinedFormat);

	/// <summary>
	/// Hidden from the debugger's member list because DebuggerDisplay already shows it.
	/// </summary>
	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	public string DebugBrowserSummary =>
		$"Package {PackageID} version {Version}";
}
