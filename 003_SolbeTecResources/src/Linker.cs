using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using GMSCLibrary;
using YYPSerialiser;
using SolbeTec.Resources.FastSerialisation;

namespace SolbeTec.Resources;

// So... okay, the actual real way that GameMaker deals with links between yyp files is that a 'master' index is built first,
// resolving all links after initial parsing / loading (but even before any usage), and which links pair the paths of the yyp
// file + particular yyp-(member)relative path combination with the runtime equivalent (a pointer to a particular runtime
// ResourceBase in this case) that the files are representing as data.  And then all nested inclusion that occurs for prefabs,
// returns an equivalent runtime pointer that doesn't need to resolve at each and every path in the normal way.
//
// This addresses a chunk of the structural problems with a generic directed graph systems of this nature, in a case by case basis.
// My approach is a generalisation that also requires preprocessing (because the original tool targets an interpreted runtime backend
// which doesn't lead to pointers, but rather plain data*, and I'm targeting a compiled backend - so this is more equivalent to the
// same functionality as the original, but implemented such that it works in either case).

public abstract class Linker
{
	protected Linker() { }
	public abstract GMProject GetGMProjectByPathToYYP(StringAndHash yypPath);
	public abstract ResourceBase LookupResourceBase(YYFilePathPair referrerPathPair, ResourceSymbolicLink resourceSymbolicLink);
}

/// <summary>
/// The hash is computed once on construction so dictionary lookups on yyp paths avoid rehashing the
/// string; string.GetHashCode is randomised per process, so Hash must never be persisted.
/// </summary>
public class StringAndHash : IEquatable<StringAndHash>
{
	public readonly string String;
	public readonly int Hash;
	public StringAndHash(string str)
	{
		String = str;
		Hash = str.GetHashCode();
	}
	public override bool Equals([NotNullWhen(true)] object? obj) => obj is StringAndHash key && Equals(key);
	/// <summary>
	/// Comparing the cached hash first rejects most unequal paths before the string compare; a null
	/// operand throws here rather than comparing false.
	/// </summary>
	public static bool operator ==(StringAndHash me, StringAndHash other) => me.Hash == other.Hash && me.String == other.String;
	public static bool operator !=(StringAndHash me, StringAndHash other) => me.Hash != other.Hash || me.String != other.String;
	/// <summary>
	/// Equality is ordinal and case sensitive, so paths differing only in case are distinct keys.
	/// </summary>
	public bool Equals(StringAndHash other) => Hash == other.Hash && String == other.String;
	public override int GetHashCode() => Hash;
	public override string ToString() => String;
}

/// <summary>
/// Identifies a resource file by its owning yyp plus the yyp-relative path; two projects may hold
/// the same relative path.
/// </summary>
public struct YYFilePathPair : IEquatable<YYFilePathPair>
{
	public readonly StringAndHash PathToYYP;
	public readonly string ResourceRelPath;

	public YYFilePathPair(StringAndHash yypPath, string resourceRelPath)
	{
		this.PathToYYP = yypPath;
		ResourceRelPath = resourceRelPath;
	}

	/// <summary>
	/// Both fields are null; PathToFile, GetHashCode and the operators throw on this value.
	/// </summary>
	public static YYFilePathPair Null => new YYFilePathPair(null!, null!);

	/// <summary>
	/// The relative path is resolved against the yyp's directory, e.g. "C:/p/a.yyp" with
	/// "objects/o.yy" gives "C:/p/objects/o.yy" with OS separators.
	/// </summary>
	public string PathToFile =>
		ToOsFilePath(Path.GetDirectoryName(PathToYYP.String), ResourceRelPath);

	private static string ToOsFilePath(string rootFilesystemPath, string relPathToResource)
	{
		string with_forward_slashes = relPathToResource.Replace('/', Path.DirectorySeparatorChar);

		return FileIO.PathCombine(rootFilesystemPath, with_forward_slashes);
	}

	public override bool Equals([NotNullWhen(true)] object? obj) =>
		obj is YYFilePathPair p ? Equals(p) : false;

	public static bool operator ==(YYFilePathPair me, YYFilePathPair other) =>
		me.PathToYYP == other.PathToYYP && me.ResourceRelPath == other.ResourceRelPath;

	public static bool operator !=(YYFilePathPair me, YYFilePathPair other) =>
		me.PathToYYP != other.PathToYYP || me.ResourceRelPath != other.ResourceRelPath;

	public bool Equals(YYFilePathPair other) =>
		PathToYYP == other.PathToYYP && ResourceRelPath == other.ResourceRelPath;

	/// <summary>
	/// XOR of the two hashes; a null ResourceRelPath throws here.
	/// </summary>
	public override int GetHashCode() => PathToYYP.Hash ^ ResourceRelPath.GetHashCode();
}
