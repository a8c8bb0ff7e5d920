/*
 * Describes one local variable of the generated code: its name, its VM type, the variable
 * reference it stands for, whether it has been loaded and how many stores it has had.
 */
using System;

namespace GMAssetCompiler
{
	internal sealed class CPPLocalVar
	{
		private string name;

		private eVM_Type type;

		private CPPVarRef varRef;

		private bool loaded;

		private int storeCount;

		public CPPLocalVar(string _name)
		{
			this.Name = _name;
			// New variables start typed as eVMT_Variable with zero stores. VarRef stays null and
			// Loaded false until a caller sets them.
			this.Type = eVM_Type.eVMT_Variable;
			this.StoreCount = 0;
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

		public bool Loaded
		{
			get
			{
				return this.loaded;
			}
			set
			{
				this.loaded = value;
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
	}
}
