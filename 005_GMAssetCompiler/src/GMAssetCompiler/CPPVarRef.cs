/*
 * Describes one variable reference in the generated code. It records the object or context it
 * belongs to, the variable's index, any array indices and its name. Flags mark it as volatile,
 * local, built-in, self or other, or reached through an object reference expression. Every member
 * is a plain get/set property over a private field, with no validation and only the C# defaults,
 * so ints start at 0, bools at false and references at null.
 */
using System.Collections.Generic;
using ArrayAccess;
using CurveHandles;
using MemberDefinitions;

namespace GMAssetCompiler
{
	internal sealed class CPPVarRef
	{
		private int objInd;

		private int contextID;

		/// <summary>
		/// Kept separate from ContextID, and nothing in this class copies one into the other.
		/// </summary>
		private int originalContextID;

		private ExpressionState objRefExpr;

		private string varInd;

		private List<string> arrInd;

		private string name;

		private string indexName;

		private bool isVolatile;

		private bool local;

		private eKind kind;

		private eKind prevKind;

		private BuiltinVariable var;

		private bool selfOrOther;

		private bool builtIn;

		private string builtInName;

		private bool objectRef;

		private bool notLoadedDifferentIndices;

		public int ObjInd
		{
			get
			{
				return this.objInd;
			}
			set
			{
				this.objInd = value;
			}
		}

		public int ContextID
		{
			get
			{
				return this.contextID;
			}
			set
			{
				this.contextID = value;
			}
		}

		public int OriginalContextID
		{
			get
			{
				return this.originalContextID;
			}
			set
			{
				this.originalContextID = value;
			}
		}

		/// <summary>
		/// An ExpressionState, so it carries its own text, type and CRC for the object part of the
		/// reference.
		/// </summary>
		public ExpressionState ObjRefExpr
		{
			get
			{
				return this.objRefExpr;
			}
			set
			{
				this.objRefExpr = value;
			}
		}

		public string VarInd
		{
			get
			{
				return this.varInd;
			}
			set
			{
				this.varInd = value;
			}
		}

		/// <summary>
		/// Null until assigned, so a caller must create the list before adding indices.
		/// </summary>
		public List<string> ArrInd
		{
			get
			{
				return this.arrInd;
			}
			set
			{
				this.arrInd = value;
			}
		}

		public string Name
		{
			get
			{
				return this.name;
			}
			set
			{
				this.name = value;
			}
		}

		public string IndexName
		{
			get
			{
				return this.indexName;
			}
			set
			{
				this.indexName = value;
			}
		}

		public bool Volatile
		{
			get
			{
				return this.isVolatile;
			}
			set
			{
				this.isVolatile = value;
			}
		}

		public bool Local
		{
			get
			{
				return this.local;
			}
			set
			{
				this.local = value;
			}
		}

		public eKind Kind
		{
			get
			{
				return this.kind;
			}
			set
			{
				this.kind = value;
			}
		}

		/// <summary>
		/// Nothing here copies Kind into PrevKind on change, so callers must set it themselves when
		/// Kind is replaced.
		/// </summary>
		public eKind PrevKind
		{
			get
			{
				return this.prevKind;
			}
			set
			{
				this.prevKind = value;
			}
		}

		public BuiltinVariable Var
		{
			get
			{
				return this.var;
			}
			set
			{
				this.var = value;
			}
		}

		public bool SelfOrOther
		{
			get
			{
				return this.selfOrOther;
			}
			set
			{
				this.selfOrOther = value;
			}
		}

		public bool BuiltIn
		{
			get
			{
				return this.builtIn;
			}
			set
			{
				this.builtIn = value;
			}
		}

		public string BuiltInName
		{
			get
			{
				return this.builtInName;
			}
			set
			{
				this.builtInName = value;
			}
		}

		public bool ObjectRef
		{
			get
			{
				return this.objectRef;
			}
			set
			{
				this.objectRef = value;
			}
		}

		public bool NotLoadedDifferentIndices
		{
			get
			{
				return this.notLoadedDifferentIndices;
			}
			set
			{
				this.notLoadedDifferentIndices = value;
			}
		}
	}
}
