/*
 * Routes console-style text to whoever subscribes to OnWrite. Every overload checks its input,
 * then builds a four-slot object array (output type, stream, key, payload) and passes it to
 * OnWrite.Throw. The payload is a string, a List<string> or an object[]. Overloads differ only in
 * how those slots are filled: the stream defaults to Output, and the key defaults to
 * CMD_DefaultKey or comes from GetKey(stream), unless the caller supplies either. Clear uses the
 * same array shape but puts CMD_Clear in the key slot with an empty string payload. No state is
 * kept besides the event and four keys.
 */
using System;
using System.Collections.Generic;

namespace SolbeTec.Core.Utils
{
	public static class StudioConsole
	{
		/// <summary>
		/// Every method tests this for null before raising it, so with no subscriber all calls
		/// return without doing anything.
		/// </summary>
		public static WeakEvent<ConsoleOutput> OnWrite;

		/// <summary>
		/// Guid.NewGuid runs once per process, so these keys differ on every run and only identify
		/// commands within the running process.
		/// </summary>
		static Guid ms_CMD_Clear				= Guid.NewGuid();
		static Guid ms_CMD_DefaultKey			= Guid.NewGuid();
		static Guid ms_CMD_SearchKey			= Guid.NewGuid();
		static Guid ms_CMD_SourceControlKey		= Guid.NewGuid();

		public static Guid CMD_Clear
		{
			get { return ms_CMD_Clear; }
		}
		public static Guid CMD_DefaultKey
		{
			get { return ms_CMD_DefaultKey; }
		}
		public static Guid CMD_SearchKey
		{
			get { return ms_CMD_SearchKey; }
		}
		public static Guid CMD_SourceControlKey
		{
			get { return ms_CMD_SourceControlKey; }
		}

		/// <summary>
		/// Maps a stream to its fixed key, used by the overloads that take a stream but no key.
		/// </summary>
		public static Guid GetKey(eOutputStream _stream)
		{
			switch(_stream)
			{
				// The default label shares the Output case, so any unlisted enum value gets
				// CMD_DefaultKey.
				default:
				case eOutputStream.Output: return CMD_DefaultKey;
				case eOutputStream.SearchResults: return CMD_SearchKey;
				case eOutputStream.SourceControl: return CMD_SourceControlKey;
			}
		}



		//------------------------------
		public static void Clear()
		{
			if (OnWrite != null)
			{
				// A clear request is told apart from text only by CMD_Clear in the key slot; its
				// payload is an empty string.
				OnWrite.Throw(
						new object[] 
						{
							eOutputType.Write, 
							eOutputStream.Output,
							CMD_Clear,
							"",
						});
			}
		}
		/// <summary>
		/// The key is always CMD_Clear here, not GetKey(_stream); only the stream slot changes.
		/// </summary>
		public static void Clear(eOutputStream _stream)
		{
			if (OnWrite != null)
			{
				OnWrite.Throw(
						new object[] 
						{
							eOutputType.Write, 
							_stream,
							CMD_Clear,
							"",
						});
			}
		}
		//------------------------------
		public static void Write(string _text)
		{
			// Write drops both null and empty text, so an empty string never produces an event.
			if (_text == null || _text == "")
				return;

			if (OnWrite != null)
			{
				OnWrite.Throw(
						new object[] 
						{
							eOutputType.Write, 
							eOutputStream.Output,
							CMD_DefaultKey,
							_text
						});
			}
		}

		public static void Write(List<string> _text_list)
		{
			if (_text_list == null)
				return;

			// A null or empty list produces no event.
			int c = _text_list.Count;
			if (c == 0)
				return;

			if (OnWrite != null)
			{
				OnWrite.Throw(
						new object[] 
						{
							eOutputType.Write, 
							eOutputStream.Output,
							CMD_DefaultKey,
							_text_list
						});
			}
		}

		/// <summary>
		/// For example, Write("n={0}", 5) binds here and sends "n=5". A single string argument
		/// binds to Write(string) instead.
		/// </summary>
		public static void Write(string _format, params object[] args)
		{
			if (_format == null)
				return;

			// Formatting happens before the subscriber check, so a bad format string throws
			// FormatException even when nobody listens.
			string _text = string.Format(_format, args);

			if (OnWrite != null)
			{
				OnWrite.Throw(
						new object[] 
						{
							eOutputType.Write, 
							eOutputStream.Output,
							CMD_DefaultKey,
							_text
						});
			}
		}

		/// <summary>
		/// Catches calls such as Write(1, 2) that match no more specific overload. The whole
		/// argument array is sent as the payload rather than joined into text.
		/// </summary>
		public static void Write(params object[] _objects)
		{
			if (_objects == null)
				return;
			
			if (OnWrite != null)
			{
				OnWrite.Throw(
						new object[] 
						{
							eOutputType.Write, 
							eOutputStream.Output,
							CMD_DefaultKey,
							_objects
						});
			}
		}

		//------------------------------
		public static void WriteLine(string _text)
		{
			// Unlike Write, an empty string is accepted here; only null is dropped.
			if (_text == null)
				return;

			if (OnWrite != null)
			{
				OnWrite.Throw(
						new object[] 
						{
							eOutputType.WriteLine,
							eOutputStream.Output,
							CMD_DefaultKey,
							_text
						});
			}
		}

		public static void WriteLine(List<string> _text_list)
		{
			// This overload checks only for null, so an empty list is still sent; the stream and
			// key variants below return on an empty list.
			if (_text_list == null)
				return;

			if (OnWrite != null)
			{
				OnWrite.Throw(
						new object[] 
						{
							eOutputType.WriteLine,
							eOutputStream.Output,
							CMD_DefaultKey,
							_text_list
						});
			}
		}

		public static void WriteLine(string _format, params object[] args)
		{
			if (_format == null)
				return;

			string _text = string.Format(_format, args);

			if (OnWrite != null)
			{
				OnWrite.Throw(
						new object[] 
						{
							eOutputType.WriteLine,
							eOutputStream.Output,
							CMD_DefaultKey,
							_text
						});
			}
		}

		/// <summary>
		/// Sends string.Empty with WriteLine, which lets a subscriber emit a bare line break.
		/// </summary>
		public static void WriteLine()
		{
			if (OnWrite != null)
			{
				OnWrite.Throw(
						new object[] 
						{
							eOutputType.WriteLine,
							eOutputStream.Output,
							CMD_DefaultKey,
							string.Empty
						});
			}
		}

		//------------------------------
		public static void Write(eOutputStream _stream, string _text)
		{
			if (_text == null || _text == "")
				return;

			if (OnWrite != null)
			{
				// The key slot follows the stream through GetKey, so SearchResults text carries
				// CMD_SearchKey.
				OnWrite.Throw(
						new object[] 
						{
							eOutputType.Write, 
							_stream,
							GetKey(_stream),
							_text
						});
			}
		}

		public static void Write(eOutputStream _stream, List<string> _text_list)
		{
			if (_text_list == null)
				return;

			int c = _text_list.Count;
			if (c == 0)
				return;

			if (OnWrite != null)
			{
				OnWrite.Throw(
						new object[] 
						{
							eOutputType.Write, 
							_stream,
							GetKey(_stream),
							_text_list
						});
			}
		}

		public static void Write(eOutputStream _stream, string _format, params object[] args)
		{
			if (_format == null)
				return;

			// Same format rules as above: the format must not be null, and it is formatted before
			// the subscriber check.
			string _text = string.Format(_format, args);

			if (OnWrite != null)
			{
				OnWrite.Throw(
						new object[] 
						{
							eOutputType.Write, 
							_stream,
							GetKey(_stream),
							_text
						});
			}
		}

		public static void Write(eOutputStream _stream, params object[] _objects)
		{
			if (_objects == null)
				return;
			
			if (OnWrite != null)
			{
				// GetKey picks the key, and the object array goes out unchanged as the payload.
				OnWrite.Throw(
						new object[] 
						{
							eOutputType.Write, 
							_stream,
							GetKey(_stream),
							_objects
						});
			}
		}

		//------------------------------
		public static void WriteLine(eOutputStream _stream, string _text)
		{
			// Empty strings pass and null is dropped, the same as the Output-only WriteLine.
			if (_text == null)
				return;

			if (OnWrite != null)
			{
				OnWrite.Throw(
						new object[] 
						{
							eOutputType.WriteLine, 
							_stream,
							GetKey(_stream),
							_text
						});
			}
		}

		public static void WriteLine(eOutputStream _stream, List<string> _text_list)
		{
			if (_text_list == null)
				return;

			int c = _text_list.Count;
			if (c == 0)
				return;

			if (OnWrite != null)
			{
				OnWrite.Throw(
						new object[] 
						{
							eOutputType.WriteLine, 
							_stream,
							GetKey(_stream),
							_text_list
						});
			}
		}

		public static void WriteLine(eOutputStream _stream, string _format, params object[] args)
		{
			if (_format == null)
				return;

			string _text = string.Format(_format, args);

			if (OnWrite != null)
			{
				OnWrite.Throw(
						new object[] 
						{
							eOutputType.WriteLine, 
							_stream,
							GetKey(_stream),
							_text
						});
			}
		}

		/// <summary>
		/// A blank line on the given stream, keyed by GetKey.
		/// </summary>
		public static void WriteLine(eOutputStream _stream)
		{
			if (OnWrite != null)
			{
				OnWrite.Throw(
						new object[] 
						{
							eOutputType.WriteLine, 
							_stream,
							GetKey(_stream),
							string.Empty
						});
			}
		}

		//------------------------------
		public static void Write(Guid _key, string _text)
		{
			// The Guid overloads fix the stream to Output and take the caller's key as is. Passing
			// CMD_Clear here therefore puts a clear key beside real text.
			if (_text == null || _text == "")
				return;

			if (OnWrite != null)
			{
				OnWrite.Throw(
						new object[] 
						{
							eOutputType.Write, 
							eOutputStream.Output,
							_key,
							_text
						});
			}
		}

		public static void Write(Guid _key, List<string> _text_list)
		{
			if (_text_list == null)
				return;

			int c = _text_list.Count;
			if (c == 0)
				return;

			if (OnWrite != null)
			{
				OnWrite.Throw(
						new object[] 
						{
							eOutputType.Write, 
							eOutputStream.Output,
							_key,
							_text_list
						});
			}
		}

		public static void Write(Guid _key, string _format, params object[] args)
		{
			if (_format == null)
				return;

			// The key is passed through untouched, and only the text is formatted.
			string _text = string.Format(_format, args);

			if (OnWrite != null)
			{
				OnWrite.Throw(
						new object[] 
						{
							eOutputType.Write, 
							eOutputStream.Output,
							_key,
							_text
						});
			}
		}

		public static void Write(Guid _key, params object[] _objects)
		{
			if (_objects == null)
				return;
			
			if (OnWrite != null)
			{
				// The caller's key goes with the raw object array on the Output stream.
				OnWrite.Throw(
						new object[] 
						{
							eOutputType.Write, 
							eOutputStream.Output,
							_key,
							_objects
						});
			}
		}

		//------------------------------
		public static void WriteLine(Guid _key, string _text)
		{
			// Only null is rejected, so an empty string is still sent with the caller's key.
			if (_text == null)
				return;

			if (OnWrite != null)
			{
				OnWrite.Throw(
						new object[] 
						{
							eOutputType.WriteLine,
							eOutputStream.Output,
							_key,
							_text
						});
			}
		}

		public static void WriteLine(Guid _key, List<string> _text_list)
		{
			if (_text_list == null)
				return;

			int c = _text_list.Count;
			if (c == 0)
				return;

			if (OnWrite != null)
			{
				OnWrite.Throw(
						new object[] 
						{
							eOutputType.WriteLine,
							eOutputStream.Output,
							_key,
							_text_list
						});
			}
		}

		public static void WriteLine(Guid _key, string _format, params object[] args)
		{
			if (_format == null)
				return;

			string _text = string.Format(_format, args);

			if (OnWrite != null)
			{
				OnWrite.Throw(
						new object[] 
						{
							eOutputType.WriteLine,
							eOutputStream.Output,
							_key,
							_text
						});
			}
		}

		/// <summary>
		/// A blank line tagged with the caller's key on Output.
		/// </summary>
		public static void WriteLine(Guid _key)
		{
			if (OnWrite != null)
			{
				OnWrite.Throw(
						new object[] 
						{
							eOutputType.WriteLine,
							eOutputStream.Output,
							_key,
							string.Empty
						});
			}
		}

		//------------------------------
		public static void Write(eOutputStream _stream, Guid _key, string _text)
		{
			// Both stream and key come from the caller, and nothing is derived, so a key need not
			// match GetKey of the stream.
			if (_text == null || _text == "")
				return;

			if (OnWrite != null)
			{
				OnWrite.Throw(
						new object[] 
						{
							eOutputType.Write, 
							_stream,
							_key,
							_text
						});
			}
		}

		public static void Write(eOutputStream _stream, Guid _key, List<string> _text_list)
		{
			if (_text_list == null)
				return;

			int c = _text_list.Count;
			if (c == 0)
				return;

			if (OnWrite != null)
			{
				OnWrite.Throw(
						new object[] 
						{
							eOutputType.Write, 
							_stream,
							_key,
							_text_list
						});
			}
		}

		public static void Write(eOutputStream _stream, Guid _key, string _format, params object[] args)
		{
			if (_format == null)
				return;

			// Formatting runs before the subscriber check, as in the other format overloads.
			string _text = string.Format(_format, args);

			if (OnWrite != null)
			{
				OnWrite.Throw(
						new object[] 
						{
							eOutputType.Write, 
							_stream,
							_key,
							_text
						});
			}
		}

		public static void Write(eOutputStream _stream, Guid _key, params object[] _objects)
		{
			if (_objects == null)
				return;
			
			if (OnWrite != null)
			{
				OnWrite.Throw(
						new object[] 
						{
							eOutputType.Write, 
							_stream,
							_key,
							_objects
						});
			}
		}

		//------------------------------
		public static void WriteLine(eOutputStream _stream, Guid _key, string _text)
		{
			if (_text == null)
				return;

			if (OnWrite != null)
			{
				// Only null is dropped, and both slots are taken from the caller.
				OnWrite.Throw(
						new object[] 
						{
							eOutputType.WriteLine, 
							_stream,
							_key,
							_text
						});
			}
		}

		public static void WriteLine(eOutputStream _stream, Guid _key, List<string> _text_list)
		{
			if (_text_list == null)
				return;

			int c = _text_list.Count;
			// An empty list returns without an event, as in the other stream and key list
			// overloads.
			if (c == 0)
				return;

			if (OnWrite != null)
			{
				OnWrite.Throw(
						new object[] 
						{
							eOutputType.WriteLine, 
							_stream,
							_key,
							_text_list
						});
			}
		}

		public static void WriteLine(eOutputStream _stream, Guid _key, string _format, params object[] args)
		{
			if (_format == null)
				return;

			string _text = string.Format(_format, args);

			if (OnWrite != null)
			{
				OnWrite.Throw(
						new object[] 
						{
							eOutputType.WriteLine, 
							_stream,
							_key,
							_text
						});
			}
		}

		/// <summary>
		/// A blank line with an explicit stream and key.
		/// </summary>
		public static void WriteLine(eOutputStream _stream, Guid _key)
		{
			if (OnWrite != null)
			{
				OnWrite.Throw(
						new object[] 
						{
							eOutputType.WriteLine, 
							_stream,
							_key,
							string.Empty
						});
			}
		}
}
}
