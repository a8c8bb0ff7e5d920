/*
 * Plain data for one assignment target: its name, its expression text, and two flags marking it as
 * a var-args reference or a local reference. It has only getters and setters.
 */
namespace Bindings
{
	internal sealed class AssignmentInfo
	{
		private string name;

		private string expression;

		private bool varArgsRef;

		private bool localRef;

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

		public string Expression
		{
			get
			{
				return this.expression;
			}
			set
			{
				this.expression = value;
			}
		}

		public bool VarArgsRef
		{
			get
			{
				return this.varArgsRef;
			}
			set
			{
				this.varArgsRef = value;
			}
		}

		public bool LocalRef
		{
			get
			{
				return this.localRef;
			}
			set
			{
				this.localRef = value;
			}
		}
	}
}
