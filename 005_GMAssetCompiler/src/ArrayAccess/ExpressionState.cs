/*
 * Holds one expression under construction: its text, its type, a variable tracker, a name, a store
 * count, a variable reference and a CRC32 fingerprint. Setting Expr recomputes the CRC from the
 * text with return placeholders removed. AppendPart recomputes it over Expr plus every part,
 * without stripping placeholders.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using GMAssetCompiler;
using CurveHandles;

namespace ArrayAccess
{
	internal sealed class ExpressionState
	{
		private eVM_Type type;

		private VarTracker varTracking;

		public StringBuilder builder;

		private string name;

		private uint crc;

		private int storeCount;

		private CPPVarRef varRef;

		public eVM_Type Type
		{
			get
			{
				return this.type;
			}
			set
			{
				this.type = value;
			}
		}

		public VarTracker VarTracking
		{
			get
			{
				return this.varTracking;
			}
			set
			{
				this.varTracking = value;
			}
		}

		public StringBuilder Expr
		{
			get
			{
				return this.builder;
			}
			set
			{
				this.builder = value;
				// Because placeholders are stripped, texts that differ only in their __retN__
				// markers get the same CRC. A null value throws here after the builder field is
				// already set, so Crc keeps its old value.
				this.Crc = Crc32.Compute(ExpressionState.StripReturnPlaceholders(value.ToString()));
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

		public uint Crc
		{
			get
			{
				return this.crc;
			}
			set
			{
				this.crc = value;
			}
		}

		public int StoreCount
		{
			get
			{
				return this.storeCount;
			}
			set
			{
				this.storeCount = value;
			}
		}

		public CPPVarRef VarRef
		{
			get
			{
				return this.varRef;
			}
			set
			{
				this.varRef = value;
			}
		}

		public void AppendPart(StringBuilder part)
		{
			this.parts.Add(part);
			StringBuilder stringBuilder = new StringBuilder();
			stringBuilder.Append(this.Expr);
			foreach (StringBuilder stringBuilder2 in this.parts)
			{
				stringBuilder.Append(stringBuilder2);
			}
			// Expr itself is not changed here. Placeholders are not stripped, so this CRC can
			// differ from the one the Expr setter would give for the same text.
			this.Crc = Crc32.Compute(stringBuilder.ToString());
		}

		private static string StripReturnPlaceholders(string text)
		{
			StringBuilder stringBuilder = new StringBuilder();
			stringBuilder.Append(text);
			// Starts at 1, so with NumberReturnValues of 3 it removes __ret1__ and __ret2__ only,
			// and __ret0__ stays.
			for (int i = 1; i < GML2CPP.NumberReturnValues; i++)
			{
				string oldValue = string.Format("__ret{0}__", i);
				stringBuilder.Replace(oldValue, "");
			}
			return stringBuilder.ToString();
		}

		public List<StringBuilder> parts = new List<StringBuilder>();
	}
}
