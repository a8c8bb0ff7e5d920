using System;
using GMSCLibrary;
using SolbeTec.Resources.YYPSerialiser;

namespace SolbeTec.Resources.Prefabs;
/// <summary>
/// Exception raised when a reference from a prefab library to a resource is targetting
/// a resource that is not exported by that prefab library.
/// </summary>
public class PrefabExportViolationException : Exception, IExceptionHeading
{
	/// <summary>Package ID and version of the resource that the exception is targetting</summary>
	public readonly string TargettedPrefabId;

	/// <summary>Relative path to the resource being targetted.</summary>
	public readonly string TargettedPath;

	/// <summary>
	/// Construct an exception for a resource reading attempt on a prefab referee resource
	/// that is not exported by its library.
	/// </summary>
	/// <param name="referrer">Source of the reference to another prefab resource</param>
	/// <param name="referee">Destination of the reference to another prefab resource</param>
	public PrefabExportViolationException(
            SerialiserFileId referrer,
            SerialiserFileId referee)
        : base($"Resource \'{referee.ResourceRelPath}\' is not exported by library " +
               $"\'{referee.PackageIdAndVersionLinkMessage}\' in reference from " +
               $"\'{referrer.PackageIdAndVersionLinkMessage}\' resource \'{referrer.ResourceRelPath}\'.")
	{
		// The field keeps the raw link, while the message uses the separate link-message form.
		TargettedPrefabId = referee.PackageIdAndVersionLink;
		TargettedPath = referee.ResourceRelPath;
	}

	/// <summary>
	/// The heading is fixed and not formatted, so errors of this type can be grouped under one
	/// heading.
	/// </summary>
	public string GetHeading() => "Links that try to access Prefab library private resources";
}
