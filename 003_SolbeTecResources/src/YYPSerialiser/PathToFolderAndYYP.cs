using System;
using System.Runtime.CompilerServices;

namespace SolbeTec.Resources.YYPSerialiser;

/// <summary>Results from dissecting a project YYP file path, to extract the project folder from it</summary>
public class PathToFolderAndYYP : IEquatable<PathToFolderAndYYP>
{
    public readonly string ProjectFolderPath;
    public readonly string YYPPath;
    public readonly string YYPFileName;
    
    /// <summary>
    /// The three parts are stored as given; nothing is checked to make them consistent with each
    /// other.
    /// </summary>
    public PathToFolderAndYYP(string projectFolderPath, string yYPPath, string yYPFileName)
    {
        ProjectFolderPath = projectFolderPath;
        YYPPath = yYPPath;
        YYPFileName = yYPFileName;
    }

    /// <summary>
    /// Create a <see cref="PathToFolderAndYYP"/> from a path to a YYP file. It doesn't matter if this YYP file
    /// exists or not, only the path string content is important.
    /// DIFFERENT OS NOTE: the slashes in yypPath must respect the convention of Owner OS, don't feed
    /// a Windows-style path on an OSX runtime
    /// </summary>
    public static PathToFolderAndYYP From(string yypPath)
    {
        string projectFolderPath = FileIO.FolderName(yypPath);// not owner OS agnostic, must already contain "\" or "/" as the case may be
        string yypFileName = FileIO.GetFileName(yypPath);
        return new PathToFolderAndYYP(projectFolderPath, yypPath, yypFileName);
    }
    
    public override bool Equals(object obj)
    {
        if (obj is not PathToFolderAndYYP other)
            return false;
        return Equals(other);
    }

    /// <summary>
    /// The hash uses only YYPPath, which fits Equals because equal objects always share YYPPath.
    /// </summary>
    public override int GetHashCode() => YYPPath.GetHashCode();

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool Equals(PathToFolderAndYYP other) =>
        other is not null && YYPPath == other.YYPPath && ProjectFolderPath == other.ProjectFolderPath && YYPFileName == other.YYPFileName;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool operator ==(PathToFolderAndYYP me, PathToFolderAndYYP other)
    {
        // A null on the left compares equal only to another null, so this never dereferences null.
        return me is null ? other is null : me.Equals(other);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool operator !=(PathToFolderAndYYP me, PathToFolderAndYYP other)
    {
        return !(me == other);
    }
}
