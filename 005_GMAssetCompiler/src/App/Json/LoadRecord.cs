/*
 * Holds one recorded load. It is either a variable load, carrying its kind, assignment info and
 * variable reference, or a string load, where only Kind and String are set. Type, Ref and
 * RefVariable are read-only aliases of Kind, Load and Assignment.
 */
using System;
using GMAssetCompiler;
using Bindings;

namespace App.Json
{
	internal sealed class LoadRecord
	{
		private LoadKind kind;

		private AssignmentInfo assignment;

		private CPPVarRef load;

		private string text;

		public LoadKind Kind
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

		public AssignmentInfo Assignment
		{
			get
			{
				return this.assignment;
			}
			set
			{
				this.assignment = value;
			}
		}

		public CPPVarRef Load
		{
			get
			{
				return this.load;
			}
			set
			{
				this.load = value;
			}
		}

		public string String
		{
			get
			{
				return this.text;
			}
			set
			{
				this.text = value;
			}
		}

		/// <summary>
		/// These aliases read the same fields, so setting Kind, Load or Assignment also changes
		/// what Type, Ref and RefVariable return.
		/// </summary>
		public LoadKind Type => this.Kind;
		public CPPVarRef Ref => this.Load;
		public AssignmentInfo RefVariable => this.Assignment;

		public LoadRecord(LoadKind loadKind, AssignmentInfo assignmentInfo, CPPVarRef varRef)
		{
			this.Kind = loadKind;
			this.Assignment = assignmentInfo;
			this.Load = varRef;
		}

		/// <summary>
		/// String-only records always get String and leave Assignment and Load null, so readers
		/// should check Kind first.
		/// </summary>
		public LoadRecord(string value)
		{
			this.Kind = LoadKind.String;
			this.String = value;
		}
	}
}
