/*
 * Tracks the stores, loads, used return slots and declared or undeclared local variables for one
 * piece of generated code. Each tracker gets a distinct ID from a shared static counter. The copy
 * constructor carries over only loads and stores, as new lists holding the same elements, and
 * starts the other collections empty. Merge appends another tracker's loads and stores without
 * removing duplicates.
 */
using System.Collections.Generic;
using GMAssetCompiler;
using App.Json;

namespace CurveHandles
{
	internal sealed class VarTracker
	{
		private List<CPPVarRef> storeRefs;

		private List<LoadRecord> loadRefs;

		private List<string> returnsUsed;

		private int id;

		private Dictionary<string, CPPLocalVar> declaredVars;

		private Dictionary<string, CPPLocalVar> unDeclaredVars;

		public List<CPPVarRef> StoreRefs
		{
			get
			{
				return this.storeRefs;
			}
			set
			{
				this.storeRefs = value;
			}
		}

		public List<LoadRecord> LoadRefs
		{
			get
			{
				return this.loadRefs;
			}
			set
			{
				this.loadRefs = value;
			}
		}

		public List<string> ReturnsUsed
		{
			get
			{
				return this.returnsUsed;
			}
			set
			{
				this.returnsUsed = value;
			}
		}

		public int ID
		{
			get
			{
				return this.id;
			}
			private set
			{
				this.id = value;
			}
		}

		public Dictionary<string, CPPLocalVar> DeclaredVars
		{
			get
			{
				return this.declaredVars;
			}
			set
			{
				this.declaredVars = value;
			}
		}

		public Dictionary<string, CPPLocalVar> UnDeclaredVars
		{
			get
			{
				return this.unDeclaredVars;
			}
			set
			{
				this.unDeclaredVars = value;
			}
		}

		public VarTracker()
		{
			this.LoadRefs = new List<LoadRecord>();
			this.StoreRefs = new List<CPPVarRef>();
			this.ReturnsUsed = new List<string>();
			this.DeclaredVars = new Dictionary<string, CPPLocalVar>();
			this.UnDeclaredVars = new Dictionary<string, CPPLocalVar>();
			// The counter is pre-incremented, so the first tracker gets ID 1. It is a plain static
			// increment with no locking.
			this.ID = ++VarTracker.nextId;
		}

		public VarTracker(VarTracker other)
		{
			this.LoadRefs = new List<LoadRecord>(other.LoadRefs);
			this.StoreRefs = new List<CPPVarRef>(other.StoreRefs);
			this.ReturnsUsed = new List<string>();
			this.DeclaredVars = new Dictionary<string, CPPLocalVar>();
			this.UnDeclaredVars = new Dictionary<string, CPPLocalVar>();
			this.ID = ++VarTracker.nextId;
		}

		public void Merge(VarTracker other)
		{
			// Only loads and stores are merged, so the ReturnsUsed list and both variable
			// dictionaries of other are left out.
			this.LoadRefs.AddRange(other.LoadRefs);
			this.StoreRefs.AddRange(other.StoreRefs);
		}

		public static int nextId;
	}
}
