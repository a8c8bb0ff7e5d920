namespace SolbeTec.Resources.Prefabs;

/// <summary>
/// LoadedPrefab object are created by the graph visitor but not passed back in the
/// saved YYP file because __they're not actually found in the YYP file__.  They're
/// created on-demand.
/// </summary>
public class LoadedPrefab
{
    public readonly PackageIdAndVersion PackageIdAndVersion;
    public readonly GMProject Project;

    public LoadedPrefab(PackageIdAndVersion packageIdAndVersion, GMProject project)
    {
        this.PackageIdAndVersion = packageIdAndVersion;
        this.Project = project;
    }
}
