using System;
using System.Collections.Generic;

namespace SolbeTec.Resources.Prefabs;

/// <summary>
/// Implementation of `IComparer` that compares versions by interpreting them through `PackageIdentifierParser is version parser.
/// </summary>
public sealed class VersionComparer : IComparer<string>
{
	/// <summary>
	/// Decide whether version y is newer than version x, or vice versa, or whether they are
	/// the same version.
	/// </summary>
	/// <returns>Negative value if `x` is older, 0 if neither, or a positive number if
	/// `x` is newer.</returns>
	public int Compare(string? x, string? y)
	{
		// Identical references, including both null, compare equal without parsing.
		if (ReferenceEquals(x, y)) return 0;

		// Null sorts before any non-null version.
		if (x == null) return -1;
		if (y == null) return 1;

		// Two LessThan calls give a consistent three-way result. Versions equal numerically but
		// not textually, such as "1.0" and "1.00", return 0.
		if (PackageIdentifierParser.VersionLessThan(x, y))
			return -1;

		if (PackageIdentifierParser.VersionLessThan(y, x))
			return 1;

		return 0;
	}

	/// <summary>
	/// Single instance of this comparer.  It is stateless and can be shared.
	/// </summary>
	public static readonly VersionComparer Instance = new VersionComparer();
}
