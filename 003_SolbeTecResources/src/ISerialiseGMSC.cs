/*
 * Contract for reading and writing project data. It loads whole projects and prefab projects from
 * paths, and loads single resources and auxiliary files from in-memory byte images. It also turns
 * resources, resource order files and prefab metadata back into UTF-8 JSON images.
 */
namespace SolbeTec.Resources;
using System;
using SolbeTec.Resources.Prefabs;

public interface ISerialiseGMSC
{
	public GMProject LoadNewProject(string path, Action<object> betweenLoadAndLink, PrefabCentralPaths prefabCentralPaths);
	/// <summary>
	/// Prefab and additional-resource loading take a callback that supplies a Linker after loading
	/// completes, plus the central prefab paths.
	/// </summary>
	public GMProject AddPrefabProject(GMProject hostProject, string prefabYYPPath, Func<object, Linker> getLinkerAfterLoadCompleted, PrefabCentralPaths prefabCentralPaths);
	public ResourceBase LoadAdditionalResource(GMProject hostProject, string resourceRelPath, byte[] resourceJsonFileImage, Func<object, Linker> getLinkerAfterLoadCompleted, PrefabCentralPaths prefabCentralPaths);
	/// <summary>
	/// These loaders receive the file's bytes, not a path; the path argument is there only for
	/// error reports.
	/// </summary>
	public GMResourceOrderFile LoadResourceOrderFile(byte[] fileImage, string pathToReportIfError);
	public GMAIChatContent LoadAIChatContentFile(byte[] fileImage, string pathToReportIfError);
	public GMOptionsBase LoadOptionsFile(byte[] fileImage, string pathToReportIfError);
	public PrefabMetadata LoadPrefabMetadataFile(byte[] fileImage, string pathToReportIfError);
    public byte[] GetUtf8JsonFileImageForResourceBase(ResourceBase resource);
	public byte[] GetUtf8JsonFileImageForResourceOrderFile(GMResourceOrderFile gMResourceOrderFile);
	public byte[] GetUtf8JsonFileImageForPrefabMetadata(PrefabMetadata prefabMetadata);
	public PackageIdAndVersion LoadPackageIdAndVersionFrom(string pathToYYP);
}
