using System.Collections.Immutable;

namespace SolbeTec.Resources.YYPSerialiser.Versioning;

/// <summary>
/// As ProjectTool project (which supports resource-downgrading) reference was removed, this class
/// was created.  ProjectTool will set the RunProjectTool property.
/// </summary>
public static class ProjectToolAccessManager
{
	public interface IProjectTool
	{
		/// <summary>
		/// Callers treat success false as a failure to start the process, and a nonzero return code
		/// as a failure of the tool itself.
		/// </summary>
		public (bool success, int returnCode, ImmutableArray<string> stdoutStderrCombined) FileChangeVersion(
			string source, string destination, bool attachDebug);
	}
	
	public static void Init(IProjectTool runProjectTool) => RunProjectTool = runProjectTool;

	/// <summary>
	/// Null until Init is called. Any downgrade attempted before then throws
	/// ProjectToolInvocationException.
	/// </summary>
	public static IProjectTool? RunProjectTool { get; private set; }
}
