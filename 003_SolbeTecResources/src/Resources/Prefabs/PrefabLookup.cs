namespace SolbeTec.Resources.Resources.Prefabs;

using System;
using System.Collections.Immutable;
using System.IO;
using SolbeTec.Resources.Prefabs;

public class PrefabLookup
{
    public readonly string PathToUserProjectPrefabFolder;
    public readonly PrefabCentralPaths PrefabCentralPaths;

    private ImmutableDictionary<string, StringAndHash> QuickLookup = ImmutableDictionary<string, StringAndHash>.Empty;

    public PrefabLookup(string pathToUserProjectPrefabFolder, PrefabCentralPaths prefabCentralPaths)
    {
        this.PathToUserProjectPrefabFolder = pathToUserProjectPrefabFolder;
        this.PrefabCentralPaths = prefabCentralPaths;
    }


    /// <summary>
    /// Finds the project file for a prefab package by its folder name, trying the user project
    /// folder, then the environment packages folder, then the package manager folder; results are
    /// cached per link.
    /// </summary>
    public StringAndHash GetYYPPathForPrefab(string link)
    {
        // the linking process may be called multiple times for multiple rooms
        if (this.QuickLookup.TryGetValue(link, out StringAndHash sh))
            return sh;

        // Case 1: Prefab referred to as a folder in YYP
        if (TryFolder(this.PathToUserProjectPrefabFolder, link, out StringAndHash yypPath))
        {
            return yypPath;
        }

        // Case 2: No folder found - look at Central
        if (this.PrefabCentralPaths != null)
        {
            if (TryFolder(this.PrefabCentralPaths.EnvironmentPackagesFolderPath, link, out yypPath))
            {
                return yypPath;
            }
            else if (TryFolder(this.PrefabCentralPaths.GMPMPackagesFolderPath, link, out yypPath))
            {
                return yypPath;
            }
        }

        // Failed to find matching prefab
        var nl = Environment.NewLine;
        var p0 = this.PathToUserProjectPrefabFolder;
        var p1 = this.PrefabCentralPaths != null ? this.PrefabCentralPaths.EnvironmentPackagesFolderPath : "<No environment path available>";
        var p2 = this.PrefabCentralPaths != null ? this.PrefabCentralPaths.GMPMPackagesFolderPath : "<No GMPM path available>";
        // Lists every searched location so the user can see where the package was expected.
        throw new PrefabException(
            $"PREFAB LOCATOR: Cannot find the project folder for prefab package '{link}'.{nl}" +
            $"Search locations:{nl}- USER: {p0}{nl}- ENV:  {p1}{nl}- GMPM: {p2}"
        );
    }

    /// <summary>
    /// Returns true when a folder named after link under packagesFolderPath holds a project file;
    /// throws if that folder holds more than one.
    /// </summary>
    bool TryFolder(string packagesFolderPath, string link, out StringAndHash yypPath)
    {
        if (string.IsNullOrEmpty(packagesFolderPath))
        {
            yypPath = null;
            return false;
        }

        string possiblePath = FileIO.PathCombine(packagesFolderPath,  link);

        // Does a folder matching the link exist at this path?
        if (!FileIO.CheckFolderExists(possiblePath))
        {
            yypPath = null;
            return false;
        }

        // Find the YYP
        var foundPrefab = false;
        string foundPrefabPath = null;
        foreach (var file in Directory.EnumerateFiles(possiblePath, "*.yyp"))
        {
            // Self-checking
            if (foundPrefab)
            {
                throw new PrefabException("PREFAB LOCATOR: Too many YYP files found in package folder '" + possiblePath + "'.  Cannot determine prefab project.");
            }

            foundPrefab = true;
            foundPrefabPath = file;
        }

        // A folder without any project file does not count as found.
        if (!foundPrefab)
        {
            yypPath = null;
            return false;
        }

        // The found project file is cached.
        var result = new StringAndHash(foundPrefabPath);
        QuickLookup = QuickLookup.Add(link, result);

        yypPath = result;
        return true;
    }
}
