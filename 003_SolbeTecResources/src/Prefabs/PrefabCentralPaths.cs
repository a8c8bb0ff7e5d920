using System;
using System.IO;

namespace SolbeTec.Resources.Prefabs;

/// <summary>
/// Prefab library search paths for prefab libraries accessible on a developer's or build
/// system's machine.
/// </summary>
public class PrefabCentralPaths
{
    /// <summary>Path to use for locating prefab library projects with a sorted version-by-ID tree</summary>
    /// <remarks>
    /// Every library used within a project will be:
    /// 1. In `UserProjectPrefabPath`, usually used very heavily in testing new libraries.
    /// 2. In `EnvironmentPackagesFolderPath`, the central library for all prefab libraries on a
    /// machine.
    /// 
    /// When a prefab library's project file is in place `EnvironmentPackagesFolderPath`, it will
    /// be placed underneath `{Package_ID}/{Version}/{Project_File}`.
    /// 
    /// The environment path therefore is a sorted by identifer/version tree, rather than being a
    /// sorted list of folders, or a structure without versions.
    /// </remarks>
    public readonly string EnvironmentPackagesFolderPath;

    /// <param name="environmentPackagesFolderPath">Path to use for locating prefab library projects
    /// with a sorted version-by-ID tree</param>
    public PrefabCentralPaths(string environmentPackagesFolderPath)
    {
        // Stored as given; null or whitespace is tolerated and reported as unavailable by
        // PrefabSearchPaths.LocationsReport.
        EnvironmentPackagesFolderPath = environmentPackagesFolderPath;
    }
}
