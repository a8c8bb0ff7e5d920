using System.Globalization;
using System.Text;

namespace GMSCJsonTree;

/// <summary>
/// A node of a dynamic JSON tree, as read by GMSCJsonReader.ParseToDynamicTree and written by
/// ToUtf8JsonFileImage. Records keep their fields in file order.
/// </summary>
public abstract class GMNode
{
	public GMRecord Record => this as GMRecord ?? throw new InvalidCastException($"JSON node is {GetType().Name}, not a record.");
	public GMArray Array => this as GMArray ?? throw new InvalidCastException($"JSON node is {GetType().Name}, not an array.");
	public GMString String => this as GMString ?? throw new InvalidCastException($"JSON node is {GetType().Name}, not a string.");
	public double Number => (this as GMNumber)?.Value ?? throw new InvalidCastException($"JSON node is {GetType().Name}, not a number.");
	public bool Bool => (this as GMBool)?.Value ?? throw new InvalidCastException($"JSON node is {GetType().Name}, not a bool.");
	public bool IsNull => this is GMNull;

	/// <summary>Byte offset of the node in the file it was read from (-1 for a node built in code).</summary>
	public long SourcePosition { get; internal set; } = -1;

	/// <summary>True when the node is a string equal to the text.</summary>
	public bool StringIs(string text) => this is GMString s && s.Value == text;

	internal abstract void Write(StringBuilder sb, int indent);

	/// <summary>
	/// The node as a UTF-8 JSON file image, in the tidied layout of GMSCJsonWriter.
	/// </summary>
	public byte[] ToUtf8JsonFileImage()
	{
		var sb = new StringBuilder();
		Write(sb, 0);
		sb.Append('\n');
		return Encoding.UTF8.GetBytes(sb.ToString());
	}

	public override string ToString()
	{
		var sb = new StringBuilder();
		Write(sb, 0);
		return sb.ToString();
	}

	internal static void WriteString(StringBuilder sb, string s)
	{
		sb.Append('"');
		foreach (char c in s)
		{
			switch (c)
			{
				case '"': sb.Append("\\\""); break;
				case '\\': sb.Append("\\\\"); break;
				case '\n': sb.Append("\\n"); break;
				case '\r': sb.Append("\\r"); break;
				case '\t': sb.Append("\\t"); break;
				case '\b': sb.Append("\\b"); break;
				case '\f': sb.Append("\\f"); break;
				default:
					if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
					else sb.Append(c);
					break;
			}
		}
		sb.Append('"');
	}

	internal static void Indent(StringBuilder sb, int indent) => sb.Append(' ', indent * 2);
}

public sealed class GMRecord : GMNode, IEnumerable<GMRecord.Field>
{
	public readonly record struct Field(string Name, GMNode Node);

	readonly List<Field> mFields = new();

	/// <summary>Path of the file the record was read from (null for a record built in code).</summary>
	public string ContainedInFile { get; set; }

	/// <summary>A new empty record, to chain Add calls on.</summary>
	public static GMRecord Of => new GMRecord();

	public int Count => mFields.Count;

	int IndexOf(string name) => mFields.FindIndex(f => f.Name == name);

	/// <summary>Adds a field; a field of the same name already present is an error.</summary>
	public GMRecord Add(string name, GMNode node)
	{
		if (IndexOf(name) >= 0)
			throw new InvalidOperationException($"JSON record already has a field '{name}'.");
		mFields.Add(new Field(name, node ?? new GMNull()));
		return this;
	}

	/// <summary>Adds a field holding null.</summary>
	public GMRecord Add(string name) => Add(name, GMNull.Instance);

	/// <summary>A record of the given fields, in order.</summary>
	public static GMRecord From(IEnumerable<Field> fields)
	{
		var r = new GMRecord();
		foreach (var f in fields) r.Add(f.Name, f.Node);
		return r;
	}

	/// <summary>The field at a place in the record; null past the end.</summary>
	public Field? FieldAtIndex(int index) => index >= 0 && index < mFields.Count ? mFields[index] : null;

	/// <summary>Removes a field that must be present.</summary>
	public GMRecord Remove(string name)
	{
		int i = IndexOf(name);
		if (i < 0)
			throw new KeyNotFoundException($"JSON record has no field '{name}' to remove.");
		mFields.RemoveAt(i);
		return this;
	}

	/// <summary>Removes a field if present.</summary>
	public GMRecord EnsureRemoved(string name)
	{
		int i = IndexOf(name);
		if (i >= 0) mFields.RemoveAt(i);
		return this;
	}

	/// <summary>Replaces the value of a field that must be present, keeping its place.</summary>
	public GMRecord Replace(string name, GMNode node)
	{
		int i = IndexOf(name);
		if (i < 0)
			throw new KeyNotFoundException($"JSON record has no field '{name}' to replace.");
		mFields[i] = new Field(name, node);
		return this;
	}

	public GMNode ValueOf(string name)
	{
		int i = IndexOf(name);
		if (i < 0)
			throw new KeyNotFoundException($"JSON record has no field '{name}'.");
		return mFields[i].Node;
	}

	public bool ContainsFieldName(string name) => IndexOf(name) >= 0;

	public bool TryFindValueOf(string name, out GMNode node)
	{
		int i = IndexOf(name);
		node = i >= 0 ? mFields[i].Node : null;
		return i >= 0;
	}

	/// <summary>
	/// True when the first field is a "$Class" tag; its name (with the dollar) and its string value
	/// (e.g. "v1") are given back.
	/// </summary>
	public bool IsClassAndVersionTagPresent(out string classString, out string versionString)
	{
		if (mFields.Count > 0 && mFields[0].Name.StartsWith('$') && mFields[0].Node is GMString s)
		{
			classString = mFields[0].Name;
			versionString = s.Value;
			return true;
		}
		classString = null;
		versionString = null;
		return false;
	}

	public Field[] ToArray() => mFields.ToArray();

	public IEnumerator<Field> GetEnumerator() => mFields.GetEnumerator();
	System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

	internal override void Write(StringBuilder sb, int indent)
	{
		if (mFields.Count == 0) { sb.Append("{}"); return; }
		sb.Append("{\n");
		foreach (var f in mFields)
		{
			Indent(sb, indent + 1);
			WriteString(sb, f.Name);
			sb.Append(':');
			f.Node.Write(sb, indent + 1);
			sb.Append(",\n");
		}
		Indent(sb, indent);
		sb.Append('}');
	}
}

public sealed class GMArray : GMNode, IEnumerable<GMNode>
{
	readonly List<GMNode> mElements = new();

	public GMArray() { }

	public static GMArray Of(params GMNode[] nodes) => From(nodes);

	public static GMArray From(IEnumerable<GMNode> nodes)
	{
		var a = new GMArray();
		a.mElements.AddRange(nodes);
		return a;
	}

	public IReadOnlyList<GMNode> Elements => mElements;
	public int Count => mElements.Count;
	public int Length => mElements.Count;
	public GMNode this[int i] => mElements[i];

	public GMArray Add(GMNode node) { mElements.Add(node); return this; }
	public GMArray ReplaceAt(int index, GMNode node) { mElements[index] = node; return this; }

	public IEnumerator<GMNode> GetEnumerator() => mElements.GetEnumerator();
	System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

	internal override void Write(StringBuilder sb, int indent)
	{
		if (mElements.Count == 0) { sb.Append("[]"); return; }
		// Arrays of plain values stay on one line; arrays holding records or arrays get a line each.
		bool simple = mElements.All(e => e is not GMRecord && e is not GMArray);
		if (simple)
		{
			sb.Append('[');
			foreach (var e in mElements) { e.Write(sb, indent); sb.Append(','); }
			sb.Append(']');
			return;
		}
		sb.Append("[\n");
		foreach (var e in mElements)
		{
			Indent(sb, indent + 1);
			e.Write(sb, indent + 1);
			sb.Append(",\n");
		}
		Indent(sb, indent);
		sb.Append(']');
	}
}

public sealed class GMString : GMNode
{
	public readonly string Value;
	public GMString(string value) { Value = value ?? string.Empty; }
	public static GMString Of(string value) => new GMString(value);
	public static implicit operator string(GMString s) => s?.Value;
	internal override void Write(StringBuilder sb, int indent) => WriteString(sb, Value);
	public override string ToString() => Value;
}

public sealed class GMNumber : GMNode
{
	public readonly double Value;
	/// <summary>The text the number was read from or is written as, so that files round-trip.</summary>
	public readonly string Text;
	public GMNumber(double value, string text = null)
	{
		Value = value;
		Text = text ?? FormatNumber(value);
	}
	public static GMNumber Of(double value) => new GMNumber(value);
	public static GMNumber Of(float value) => new GMNumber(value, FormatNumber(value));
	public static GMNumber Of(int value) => new GMNumber(value, value.ToString(CultureInfo.InvariantCulture));

	public static string FormatNumber(double value)
	{
		if (value == Math.Floor(value) && Math.Abs(value) < 1e15) return ((long)value).ToString(CultureInfo.InvariantCulture) + ".0";
		return value.ToString("R", CultureInfo.InvariantCulture);
	}
	public static string FormatNumber(float value)
	{
		if (value == MathF.Floor(value) && MathF.Abs(value) < 1e7f) return ((long)value).ToString(CultureInfo.InvariantCulture) + ".0";
		return value.ToString("R", CultureInfo.InvariantCulture);
	}

	internal override void Write(StringBuilder sb, int indent) => sb.Append(Text);
	public override string ToString() => Text;
}

public sealed class GMBool : GMNode
{
	public readonly bool Value;
	GMBool(bool value) { Value = value; }
	public static readonly GMBool True = new GMBool(true);
	public static readonly GMBool False = new GMBool(false);
	public static GMBool Of(bool value) => value ? True : False;
	internal override void Write(StringBuilder sb, int indent) => sb.Append(Value ? "true" : "false");
	public override string ToString() => Value ? "true" : "false";
}

public sealed class GMNull : GMNode
{
	public static readonly GMNull Instance = new GMNull();
	internal override void Write(StringBuilder sb, int indent) => sb.Append("null");
	public override string ToString() => "null";
}
