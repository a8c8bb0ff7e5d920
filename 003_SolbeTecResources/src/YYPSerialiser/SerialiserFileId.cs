using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics;

// namespace must remain coherent with when it was first implemented, to preserve file magic
namespace SolbeTec.Resources.YYPSerialiser
{
    /// <summary>
    /// A file is identified by its package, plus the relative path to that package. The top-level project is also
    /// considered a package. This class represents ID of a serialiser file ID, the choice of "File" in this name is
    /// technical. Many resources reference each other by IDs in the resource. IDs are not directly JSON files by
    /// oneself.
    ///
    /// Package IDs have a readable browse name, such as <c>com.vendor_name.package_asset_name.package1.0.0.1</c>.
    /// That string forms the "Link" of resources. The top-level project has a Link set to <c>null</c>.
    /// </summary>
    [DebuggerDisplay("{DebugBrowserSummary,nq}")]
    public struct SerialiserFileId : IEquatable<SerialiserFileId>, IComparable<SerialiserFileId>
    {
        /// <summary>Ab URI consists of a package identifier, plus the exact version of that package. Can be null for
        /// the user's project.
        /// </summary>
        public readonly string? PackageIdAndVersionLink;

        /// <summary>
        /// Relative path to the resource, which is required to have a path shared across Windows and OSX, i.e. they
        /// are semantically equivalent paths. Not sure what to do about Linux. None of the IO routines
        /// verify that this is correct.
        ///
        /// Under no circumstance use the Windows "\\" in this path/URI, that will break on an OSX-bundled game runner,
        /// or any project that uses OSX as development environment. It is [loosely speaking, despite the word] a file
        /// URI.
        /// </summary>
        public readonly string ResourceRelPath;

        public const string AbsolutePathPackageAndVersionId = "absolute path";

        /// <summary>
        /// Asset references from the user's project are specified as just the relative location of the asset in the
        /// <c>PrefabAssets</c> folder. The assets themselves can live anywhere in the Windows/OSX containing directory.
        /// </summary>
        public static SerialiserFileId PackageAndRelPath(
            string packageId,
            string resourceRelPath) =>
            new(packageId, resourceRelPath);

        /// <summary>
        /// As above, but more detailed, to refer to smallest possible deterministic folder bundle possible, by the use
        /// of <c>libraryId</c> and <c>version</c>, which are both unique identifier together.
        /// </summary>
        public static SerialiserFileId PackageAndVersionAndRelPath(
            string libraryId,
            string version,
            string resourceRelPath) => new(libraryId + "-" + version, resourceRelPath);

        public static SerialiserFileId RelPathInUsersGame(string resourceRelPath) => new(null, resourceRelPath);

        /// <summary>
        /// The YYP of a prefab package is named after its link. For example, "pkg-1.0" gives the
        /// path "pkg-1.0.yyp".
        /// </summary>
        public static SerialiserFileId ForPrefabProjectYYP(string packageIdAndVersion) =>
            new(packageIdAndVersion, packageIdAndVersion + ".yyp");

        public static SerialiserFileId ForPrefabProjectPrefabJsonFile(string packageIdAndVersion) =>
            new(packageIdAndVersion, "prefab.json");

        /// <summary>
        /// The user's project is special, don't have a "version" so URI is technically no-Link.
        /// </summary>
        public static SerialiserFileId ForUserProjectYYP(string yypPath)
        {
            // Only the file name is kept, with a null link, so user project YYPs in different
            // folders but with the same name get equal ids.
            string projectFolderPath = FileIO.GetFileName(yypPath); // not owner OS agnostic, must already be '/'
            return new(null, projectFolderPath);
        }
        
        private SerialiserFileId(string? link, string resourceRelPath)
        {
            PackageIdAndVersionLink = link;
            ResourceRelPath = resourceRelPath;
        }

        /// <summary>A special file ID that causes the IO calls to construct a file path by treating the path
        /// as absolute</summary>
        public static SerialiserFileId OfAbsolutePath(string absolutePath) => new(absolutePath);

        /// <summary>
        /// Both fields are null, so properties that read ResourceRelPath, such as
        /// RefersToTheGMProject, throw on this value.
        /// </summary>
        public static SerialiserFileId Null => new(null, null);
        
        private SerialiserFileId(string absolutePath)
        {
            // Absolute paths are marked with a sentinel link, so they are never the same package
            // as the user's project, whose link is null.
            PackageIdAndVersionLink = AbsolutePathPackageAndVersionId;
            ResourceRelPath = absolutePath;
        }

        [DebuggerBrowsable(DebuggerBrowsableState.RootHidden)]
        internal string DebugBrowserSummary => PackageIdAndVersionLinkMessage + "   " + ResourceRelPath;
        
        /// <summary>
        /// Any id whose path ends in ".yyp" counts as a project, whatever package it belongs to.
        /// </summary>
        public bool RefersToTheGMProject => ResourceRelPath.EndsWith(".yyp");

        public bool IsUsersProject => PackageIdAndVersionLink is null;

        public bool IsAbsolutePath => PackageIdAndVersionLink == AbsolutePathPackageAndVersionId;

        public string AbsolutePath
        {
            get
            {
                if (!IsAbsolutePath)
                    throw new InvalidOperationException("SerialiserFileId is not an absolute path");
                return ResourceRelPath;
            }
        }

        /// <summary>
        /// A user's project is special, as above, and has no version. Users's project is also the only project that
        /// can link to '<c>prefab.json</c>' files in a prefab project.
        /// </summary>
        public bool IsInSameProjectAs(SerialiserFileId other) 
        {
            // This first check is redundant, because string equality already treats two nulls as
            // equal.
            if (PackageIdAndVersionLink is null && other.PackageIdAndVersionLink is null)
                return true;
            return PackageIdAndVersionLink == other.PackageIdAndVersionLink;
        }

        // Debug string expected in triple-a software, useful for English language readers
        public string PackageIdAndVersionLinkMessage => PackageIdAndVersionLink ?? "user's project";

        private static string ToOsFilePath(string rootFilesystemPath, string relPathToResource)
        {
            string cleanedRelPathToResource = relPathToResource.Replace('/', Path.DirectorySeparatorChar);
            return FileIO.PathCombine(rootFilesystemPath, cleanedRelPathToResource);
        }

        public int CompareTo(SerialiserFileId other)
        {
            // Ordinal comparison sorts a null link, meaning the user's project, before every
            // package.
            int cmp = string.Compare(PackageIdAndVersionLink, other.PackageIdAndVersionLink, StringComparison.Ordinal);
            if (cmp == 0)
                cmp = string.Compare(ResourceRelPath, other.ResourceRelPath, StringComparison.Ordinal);
            return cmp;
        }

        public override bool Equals([NotNullWhen(true)] object? obj)
        {
            if (obj is SerialiserFileId se)
                return Equals(se);
            return false;
        }

        /// <summary>
        /// The hash ignores the link, so the same relative path in different packages lands in the
        /// same bucket, while equality still tells them apart.
        /// </summary>
        public override int GetHashCode() => ResourceRelPath?.GetHashCode() ?? 0;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool Equals(SerialiserFileId other) =>
            PackageIdAndVersionLink == other.PackageIdAndVersionLink && ResourceRelPath == other.ResourceRelPath;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool operator ==(SerialiserFileId me, SerialiserFileId other)
        {
            return me.Equals(other);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool operator !=(SerialiserFileId me, SerialiserFileId other)
        {
            return !me.Equals(other);
        }
    }

    [DebuggerDisplay("{DebugBrowserSummary,nq}")]
    public struct SerialiserFileIdAndContent
    {
        public readonly SerialiserFileId SerialiserFileId;
        public readonly byte[] JsonFileContent;

        public SerialiserFileIdAndContent(SerialiserFileId serialiserFileId, byte[] jsonFileContent)
        {
            SerialiserFileId = serialiserFileId;
            JsonFileContent = jsonFileContent;
        }
        [DebuggerBrowsable(DebuggerBrowsableState.RootHidden)]
        internal string DebugBrowserSummary => SerialiserFileId.DebugBrowserSummary + "   (" + JsonFileContent.Length + " byte(s) json file)";
    }
}
