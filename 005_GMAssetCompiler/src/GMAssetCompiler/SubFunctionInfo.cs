/*
 * Describes one sub-function: its decorated and undecorated names, its offset, its argument, local
 * and static counts, its flags, and its lists of argument names, locals and instance variables.
 * One constructor reads these from a NativeFunctionRecord and resolves both names through a shared
 * string table; the other takes the values directly. The names, the offset and the Locals and
 * InstanceVars lists can only be set during construction, but the lists' contents stay mutable.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Nintendo3DSAndUapTargets;
using Naming;

namespace GMAssetCompiler
{
	public sealed class SubFunctionInfo
	{
		private string decorated;

		private string undecorated;

		private long offset;

		private List<string> args;

		private List<NamePair> locals;

		private List<NamePair> instanceVars;

		private int numArguments;

		private int numLocals;

		private int numStatics;

		private int flags;

		private StringBuilder body;

		private bool forceInline;

		private bool varArgs;

		private List<string> localNames;

		private int compiledIndex;

		private long endOffset;

		public string Decorated
		{
			get
			{
				return decorated;
			}
			private set
			{
				decorated = value;
			}
		}

		public string Undecorated
		{
			get
			{
				return undecorated;
			}
			private set
			{
				undecorated = value;
			}
		}

		public long Offset
		{
			get
			{
				return offset;
			}
			private set
			{
				offset = value;
			}
		}

		public List<string> Args
		{
			get
			{
				return args;
			}
			set
			{
				args = value;
			}
		}

		public List<NamePair> Locals
		{
			get
			{
				return locals;
			}
			private set
			{
				locals = value;
			}
		}

		public List<NamePair> InstanceVars
		{
			get
			{
				return instanceVars;
			}
			private set
			{
				instanceVars = value;
			}
		}

		public int NumArguments
		{
			get
			{
				return numArguments;
			}
			set
			{
				numArguments = value;
			}
		}

		public int NumLocals
		{
			get
			{
				return numLocals;
			}
			set
			{
				numLocals = value;
			}
		}

		public int NumStatics
		{
			get
			{
				return numStatics;
			}
			set
			{
				numStatics = value;
			}
		}

		public int Flags
		{
			get
			{
				return flags;
			}
			set
			{
				flags = value;
			}
		}

		public StringBuilder Body
		{
			get
			{
				return body;
			}
			set
			{
				body = value;
			}
		}

		public bool ForceInline
		{
			get
			{
				return forceInline;
			}
			set
			{
				forceInline = value;
			}
		}

		public bool VarArgs
		{
			get
			{
				return varArgs;
			}
			set
			{
				varArgs = value;
			}
		}

		public List<string> LocalNames
		{
			get
			{
				return localNames;
			}
			set
			{
				localNames = value;
			}
		}

		public int CompiledIndex
		{
			get
			{
				return compiledIndex;
			}
			set
			{
				compiledIndex = value;
			}
		}

		public long EndOffset
		{
			get
			{
				return endOffset;
			}
			set
			{
				endOffset = value;
			}
		}

		/// <summary>
		/// NameIndex and UndecoratedNameIndex index into _strings, so an index outside that list
		/// throws ArgumentOutOfRangeException. The argument, local and instance-variable lists all
		/// start empty.
		/// </summary>
		public SubFunctionInfo(NativeFunctionRecord _script, List<string> _strings)
		{
			Decorated = _strings[_script.NameIndex];
			Undecorated = _strings[_script.UndecoratedNameIndex];
			Offset = _script.Offset;
			Args = new List<string>();
			Locals = new List<NamePair>();
			InstanceVars = new List<NamePair>();
			NumArguments = _script.NumArguments;
			NumLocals = _script.NumLocals;
			NumStatics = 0;
			Flags = _script.Flags;
			Body = null;
		}

		/// <summary>
		/// Takes the names and counts directly. Flags, NumStatics and Body keep their defaults of
		/// 0, 0 and null, so apart from Flags the result starts in the same state as one built by
		/// the record constructor.
		/// </summary>
		public SubFunctionInfo(string _decorated, string _undecorated, long _offset, int _numArgs, int _numLocals)
		{
			Decorated = _decorated;
			Undecorated = _undecorated;
			Offset = _offset;
			NumArguments = _numArgs;
			NumLocals = _numLocals;
			Args = new List<string>();
			Locals = new List<NamePair>();
			InstanceVars = new List<NamePair>();
		}
	}
}
