/*
 * Parses a UTF-8 JSON byte image into a GMNode tree by recursive descent over one shared byte
 * Position. A comma after the last field or element is accepted. ParseDocument calls ParseValue,
 * which looks at the next byte and hands off to the record, array, string, word or number parser.
 * Each parser advances Position, and on bad input throws a GMSCJsonReaderException built from the
 * current Position. That exception turns the byte offset into a one-based line and column with
 * OffsetToColumnAndLine, which counts characters rather than UTF-8 continuation bytes.
 */
using System.Globalization;
using System.Text;
using GMSCJsonTree;
using GMSCLibrary;

namespace GMSCJsonLibrary;

/// <summary>A JSON file image could not be read; tells where.</summary>
public class GMSCJsonReaderException : Exception, IExceptionHeading
{
	public readonly string FilePath;
	public readonly long Position;
	public readonly uint Line;
	public readonly uint Column;

	/// <summary>
	/// The base call runs before the body, so Describe works out the line and column for the
	/// message text, giving for example "a.json(3,5): ',' expected, found 'x'.". The body then
	/// works them out again to fill the fields.
	/// </summary>
	public GMSCJsonReaderException(string filePath, byte[] image, long position, string message)
		: base(Describe(filePath, image, position, message, out uint line, out uint column))
	{
		FilePath = filePath;
		Position = position;
		(Column, Line) = image.OffsetToColumnAndLine(position);
	}

	static string Describe(string filePath, byte[] image, long position, string message, out uint line, out uint column)
	{
		(column, line) = image.OffsetToColumnAndLine(position);
		return $"{filePath}({line},{column}): {message}";
	}

	public string GetHeading() => "Files that could not be read";
}

/// <summary>
/// Reads a UTF-8 JSON file image. Accepts the layout the writer produces (a comma after the last
/// field or element) as well as plain JSON. The deserialiser context and the parse options ride
/// along for the typed parse in SerialisationCompiledCode.Code.
/// </summary>
public class GMSCJsonReader
{
	public readonly string ReaderName;
	public readonly byte[] FileImage;
	public readonly GMSCDeserialiserBase Context;
	public readonly string FilePath;
	public bool ParsingDeveloperLeniencyMode { get; set; }

	/// <summary>Byte offset of the next character to read.</summary>
	public long Position { get; set; }

	public GMSCJsonReader(string readerName, byte[] fileImage, GMSCDeserialiserBase context, string filePath)
	{
		ReaderName = readerName;
		// A null image throws at once; an empty one is accepted here and later fails in ParseValue
		// with an end-of-file error.
		FileImage = fileImage ?? throw new ArgumentNullException(nameof(fileImage));
		Context = context;
		FilePath = filePath;
		// Skip a UTF-8 byte order mark.
		if (fileImage.Length >= 3 && fileImage[0] == 0xEF && fileImage[1] == 0xBB && fileImage[2] == 0xBF)
			Position = 3;
	}

	/// <summary>Reads and parses a file.</summary>
	public static GMNode ParseToDynamicTree(string filePath) =>
		ParseToDynamicTree(File.ReadAllBytes(filePath), filePath);

	public static GMNode ParseToDynamicTree(byte[] fileImage, string filePathForMessages)
	{
		var rdr = new GMSCJsonReader("GMSC", fileImage, null, filePathForMessages);
		return rdr.ParseDocument();
	}

	/// <summary>Reads one value and checks nothing but white space follows.</summary>
	public GMNode ParseDocument()
	{
		var node = ParseValue();
		SkipWhiteSpace();
		// Only white space may follow the value: for "1 2" this throws with Position on the "2".
		if (Position < FileImage.Length)
			throw Error("Unexpected text after the end of the JSON value.");
		return node;
	}

	GMSCJsonReaderException Error(string message) => new GMSCJsonReaderException(FilePath, FileImage, Position, message);

	void SkipWhiteSpace()
	{
		while (Position < FileImage.Length)
		{
			byte b = FileImage[Position];
			if (b == ' ' || b == '\t' || b == '\r' || b == '\n') Position++;
			else break;
		}
	}

	/// <summary>
	/// At the end this gives -1, which never equals a character, so callers test for a negative
	/// value to choose an end-of-file message.
	/// </summary>
	int Peek() => Position < FileImage.Length ? FileImage[Position] : -1;

	void Expect(char c)
	{
		SkipWhiteSpace();
		if (Peek() != c) throw Error(Peek() < 0 ? $"Unexpected end of file, '{c}' expected." : $"'{c}' expected, found '{(char)Peek()}'.");
		Position++;
	}

	public GMNode ParseValue()
	{
		SkipWhiteSpace();
		long start = Position;
		var node = ParseValueAt();
		// Start is taken after the white space, so it is the offset of the '{' or '['. Strings,
		// numbers and the shared true, false and null nodes keep their default position.
		if (node is GMRecord or GMArray) node.SourcePosition = start;
		return node;
	}

	GMNode ParseValueAt()
	{
		switch (Peek())
		{
			case -1: throw Error("Unexpected end of file, a value expected.");
			case '{': return ParseRecord();
			case '[': return ParseArray();
			case '"': return new GMString(ParseString());
			// ExpectWord checks the letters but not what follows them, so "trueX" reads as true
			// and the caller then reports the "X".
			case 't': ExpectWord("true"); return GMBool.True;
			case 'f': ExpectWord("false"); return GMBool.False;
			case 'n': ExpectWord("null"); return GMNull.Instance;
			default:
				int c = Peek();
				if (c == '-' || (c >= '0' && c <= '9')) return ParseNumber();
				throw Error($"Unexpected character '{(char)c}'.");
		}
	}

	void ExpectWord(string word)
	{
		for (int i = 0; i < word.Length; i++)
		{
			if (Position + i >= FileImage.Length || FileImage[Position + i] != word[i])
				throw Error($"'{word}' expected.");
		}
		Position += word.Length;
	}

	GMRecord ParseRecord()
	{
		Expect('{');
		var record = new GMRecord { ContainedInFile = FilePath };
		while (true)
		{
			SkipWhiteSpace();
			if (Peek() == '}') { Position++; return record; }
			if (Peek() != '"') throw Error(Peek() < 0 ? "Unexpected end of file in a record." : "A field name in quotes expected.");
			// The value is parsed before the duplicate check, so a syntax error inside it is
			// reported first. fieldPos lets the duplicate error point at the second name's opening
			// quote.
			long fieldPos = Position;
			string name = ParseString();
			Expect(':');
			var value = ParseValue();
			if (record.ContainsFieldName(name))
			{
				Position = fieldPos;
				throw Error($"Field '{name}' appears twice.");
			}
			record.Add(name, value);
			SkipWhiteSpace();
			// After a comma the loop skips white space and accepts '}' too, so {"a":1,} gives one
			// field.
			if (Peek() == ',') { Position++; continue; }
			if (Peek() == '}') { Position++; return record; }
			throw Error(Peek() < 0 ? "Unexpected end of file in a record." : "',' or '}' expected.");
		}
	}

	GMArray ParseArray()
	{
		Expect('[');
		var array = new GMArray();
		while (true)
		{
			SkipWhiteSpace();
			// Covers both an empty array and a trailing comma: [1,2,] gives two elements.
			if (Peek() == ']') { Position++; return array; }
			array.Add(ParseValue());
			SkipWhiteSpace();
			if (Peek() == ',') { Position++; continue; }
			if (Peek() == ']') { Position++; return array; }
			throw Error(Peek() < 0 ? "Unexpected end of file in an array." : "',' or ']' expected.");
		}
	}

	string ParseString()
	{
		Expect('"');
		// Raw bytes are collected and decoded as UTF-8 in runs, so a multi-byte character is never
		// split. Calling Flush before each escape keeps plain text and escapes in order.
		var bytes = new List<byte>();
		var sb = new StringBuilder();
		void Flush()
		{
			if (bytes.Count > 0) { sb.Append(Encoding.UTF8.GetString(bytes.ToArray())); bytes.Clear(); }
		}
		while (true)
		{
			if (Position >= FileImage.Length) throw Error("Unexpected end of file in a string.");
			byte b = FileImage[Position++];
			if (b == '"') break;
			// Only a raw line feed is refused, with Position moved back onto it; a raw tab or
			// carriage return is kept as it is.
			if (b == '\n') { Position--; throw Error("Line break in a string."); }
			if (b != '\\') { bytes.Add(b); continue; }
			Flush();
			if (Position >= FileImage.Length) throw Error("Unexpected end of file in a string.");
			byte e = FileImage[Position++];
			switch (e)
			{
				case (byte)'"': sb.Append('"'); break;
				case (byte)'\\': sb.Append('\\'); break;
				case (byte)'/': sb.Append('/'); break;
				case (byte)'n': sb.Append('\n'); break;
				case (byte)'r': sb.Append('\r'); break;
				case (byte)'t': sb.Append('\t'); break;
				case (byte)'b': sb.Append('\b'); break;
				case (byte)'f': sb.Append('\f'); break;
				case (byte)'u':
					if (Position + 4 > FileImage.Length) throw Error("Short \\u escape.");
					string hex = Encoding.ASCII.GetString(FileImage, (int)Position, 4);
					if (!int.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int code))
						throw Error("Bad \\u escape.");
					sb.Append((char)code);
					Position += 4;
					break;
				default:
					// Steps back over the letter and the backslash so the error points at the
					// backslash.
					Position -= 2;
					throw Error($"Unknown escape '\\{(char)e}'.");
			}
		}
		Flush();
		return sb.ToString();
	}

	GMNumber ParseNumber()
	{
		// The scan takes any run of digits, '.', 'e', 'E', '+' and '-', and leaves checking to
		// double.TryParse. For example "1-2" is scanned whole and then fails as a bad number. The
		// text is kept, so "1.50" is written back as "1.50".
		long start = Position;
		if (Peek() == '-') Position++;
		while (Position < FileImage.Length)
		{
			byte b = FileImage[Position];
			if ((b >= '0' && b <= '9') || b == '.' || b == 'e' || b == 'E' || b == '+' || b == '-') Position++;
			else break;
		}
		string text = Encoding.ASCII.GetString(FileImage, (int)start, (int)(Position - start));
		if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
		{
			Position = start;
			throw Error($"Bad number '{text}'.");
		}
		return new GMNumber(value, text);
	}
}

public static class DocumentOperations
{
	/// <summary>One-based column and line of a byte offset in a file image.</summary>
	public static (uint Column, uint Line) OffsetToColumnAndLine(this byte[] fileImage, long offset)
	{
		uint line = 1, column = 1;
		if (fileImage == null) return (column, line);
		long end = Math.Min(offset, fileImage.Length);
		for (long i = 0; i < end; i++)
		{
			if (fileImage[i] == '\n') { line++; column = 1; }
			// Count characters, not UTF-8 continuation bytes.
			else if ((fileImage[i] & 0xC0) != 0x80) column++;
		}
		return (column, line);
	}
}
