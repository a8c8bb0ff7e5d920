/*
 * Holds the process-wide ProjectTool used for downgrades; RunProjectTool stays null until Init
 * sets it.
 */
using System.Collections.Immutable;

namespace SolbeTec.Resources.YYPSerialiser.Versioning;

public static class ProjectToolAccessManager
{
    /// <summary>
    /// FileChangeVersion returns whether the process started, its exit code and its output lines.
    /// </summary>
    public interface IProjectTool
    {
        (bool, int, ImmutableArray<string>) FileChangeVersion(string source, string destination, bool attachDebug);
    }

    public static IProjectTool? RunProjectTool {get; private set;}

    public static void Init(IProjectTool runProjectTool)
    {
        RunProjectTool = runProjectTool;
    }
}
