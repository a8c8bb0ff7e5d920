namespace SolbeTec.Resources.Prefabs;


/// <summary>
/// Functions for Ensuring a string is composed of identifiers and dots.  Valid characters
/// for the first character of an identifier are A-Z and a-z, while later
/// characters may also contain 0-9 and underscore (`_`).
/// Identifers will be seperated by full stops (`.`) or dashes (`-`).
///
/// Similar syntax to namespaced identifiers in most programming languages.
/// </summary>
public static class PackageIdentifierParser
{
	/// <summary>
	/// ParseNumber rejects a run once a digit arrives after this count is exceeded, so version
	/// components hold at most 8 digits. This keeps VersionLessThan's ulong accumulation far from
	/// overflow.
	/// </summary>
	const int MaxDigits = 7;

	/// <summary>
	/// Primary routine to decide whether a string can be interpreted as a package ID version.
	/// </summary>
	/// <remarks>
	/// Semantically, this parser checks that an inputted serialised string matches the (B\w+B(\.B\w+B)*)-(\d+(\.\d+)*),
	/// where bracket `B` means either open bracket `(` or close bracket `)`, `\w` means "any word
	/// character: A-Z and a-z are allowed in the first character; and 0-9 and _ are also allowed in
	/// later positions", and finally \d is "any digit".
	/// </remarks>
	public static bool CanParse(string s)
	{
		// A null or empty string is rejected rather than throwing.
		if (string.IsNullOrEmpty(s)) return false;

		// Package ID tag separator is the last `-' found.  It may also appear inside the package
		// ID, but never in the version number.
		int dash = s.LastIndexOf('-');
		if (dash < 0) return false;

		int i;

		// Determine the package ID by reading forwards from the start of the string,
		// which must hit precisely the position of the dash.
		i = 0;
		// The ID parse stops at the dash index passed as the limit, so dashes before it are read
		// as ID separators. The i check rejects input where the ID ends early, such as "a.-1".
		if (!ParseIdentifier(s, ref i, dash)) return false;
		if (i != dash) return false;

		// Parse the version number following
		i = dash+1;
		// The version runs from after the last dash to the end, so it can never contain a dash.
		if (!ParseVersion(s, ref i, s.Length)) return false;

		// Finally check that we tried to read through to hte entire string.
		return i == s.Length;
	}


	/// <summary>A Package ID without version numbers, just the identifier</summary>
	public static bool CanParseLibNameOnly(string s)
	{
		if (string.IsNullOrEmpty(s)) return false;

		// (yyp_name.folder.qualifier)

		int i = 0;
		// With no version part, the whole string must be an identifier, and dashes are allowed as
		// separators.
		int len = s.Length;

		// Parse name.qualifier
		if (!ParseIdentifier(s, ref i, len)) return false;

		// Make sure we didn't run out of chances to parse
		return (i == len);
	}

	/// <summary>Recognises purely the version number.</summary>
	/// <remarks>
	/// A little silly exposing this independently if we don't compare them, but it turns out that
	/// library property entries for the package name and version number appear seperately, so this isn't entirely pointless.
	/// </remarks>
	public static bool CanParseVersion(string s)
	{
		if (string.IsNullOrEmpty(s)) return false;

		// Parse the version number following
		int i = 0;
		// Both the parse and the end check are needed: ParseVersion succeeds on "1.2x" while
		// stopping at the "x".
		return ParseVersion(s, ref i, s.Length) && i == s.Length;
	}

    /// <summary>Parses two versions and decides whether the first is lower than the second.</summary>
    /// <remarks>
    /// Package ID versions are normally major.minor.patch.build, but this format in theory could
    /// also be used to describe the git hash as a version number.
    ///
    /// This function parses the "decimal digit" parts after dots.
    ///
    /// `1.0.0.1` is NOT lower than  `1.0.0.0001`, because the string parts after the last dot are
    /// just compared as a whole number.
    /// </remarks>
	public static bool VersionLessThan(string a, string b)
	{
		// Characters are not validated here; callers are expected to pass strings that
		// CanParseVersion accepts, because any non-digit other than a dot is folded into the
		// number arithmetically.
		int ia   = 0, ib   = 0;
		int lena = a.Length, lenb = b.Length;

		// Components are compared numerically, so leading zeros are ignored: "1.02" equals "1.2".
		// A shorter version that is a prefix counts as lower: "1.0" < "1.0.0".
		while (ia < lena || ib < lenb) {
			// Reached end of string a before end of b, so the versions are
			// the same until the point that they diverge...
			if (ia >= lena)
				return true;

			// but the sense of that comparison reverses if b is out of material before a.
			if (ib >= lenb)
				return false;

			// Components are read in full up to the next dot, not digit by digit, so "1.10" is
			// higher than "1.9".
			ulong cxa = 0, cxb = 0;

			// Compute the scalars that are after the dots.
			while (ia < lena && a[ia] != '.')
				cxa = cxa * 10 + (ulong)(a[ia++] - '0');

			while (ib < lenb && b[ib] != '.')
				cxb = cxb * 10 + (ulong)(b[ib++] - '0');

			// Make the comparison between the parsed numbers
			if (cxa < cxb)
				return true;

			if (cxa > cxb)
				return false;

			// If those components are equal, then look after the component separators `.`
			if (ia < lena && a[ia] == '.')
				ia++;

			if (ib < lenb && b[ib] == '.')
				ib++;
		}
		// Equal versions, including two empty strings, are not less than each other.
		return false;
	}



	/// <summary>
	/// Identifier parts must start with a letter; a digit or underscore is accepted only after the
	/// first character.
	/// </summary>
	static bool IsIdentifierStartChar(char ch) =>
		(ch >= 'a' && ch <= 'z') || (ch >= 'A' && ch <= 'Z');

	static bool IsIdentifierBodyChar(char ch) =>
		(ch >= 'a' && ch <= 'z') || (ch >= 'A' && ch <= 'Z') || (ch >= '0' && ch <= '9') || ch == '_';

    /// <summary>
    /// Rule: Notnumeric `.` {.}*
    /// </summary>
    static bool ParseIdentifier(string s, ref int i, int len)
	{
		if (!ParseIdentifierPart(s, ref i, len)) return false;

		// Dot and dash are interchangeable separators, and each must be followed by a new
		// identifier part, so a trailing or doubled separator fails.
		while (i < len && (s[i] == '.' || s[i] == '-')) {
			++i;
			if (!ParseIdentifierPart(s, ref i, len)) return false;
		}
		return true;
	}


	static bool ParseVersion(string s, ref int i, int len)
	{
		if (!ParseNumber(s, ref i, len)) return false;

		// Each dot must be followed by at least one digit, so "1." and "1..2" are rejected.
		while (i < len && s[i] == '.') {
			++i;
			if (!ParseNumber(s, ref i, len)) return false;
		}
		return true;
	}


	static bool ParseIdentifierPart(string s, ref int i, int len)
	{
		// An empty part or one starting with a non-letter fails, so "1abc" is not an ID.
		if (i>=len || !IsIdentifierStartChar(s[i])) return false;

		++i;

		while (i < len && IsIdentifierBodyChar(s[i]))
			++i;

		return true;
	}

	static bool ParseNumber(string s, ref int i, int len)
	{
		if (i >= len) return false;

		int begin = i;
		int count = 0;

		while (i < len && (s[i] >= '0' && s[i] <= '9')) {
			// The check runs before a digit is counted, so a ninth digit fails: 8 digits are
			// accepted, 9 are not.
			if (count > MaxDigits) return false;
			++count;
			++i;
		}

		// At least one digit is required. The check at the top catches the end of the string; this
		// one catches a non-digit at the start of a number.
		return i > begin;
	}
}
