/*
 * Describes projects whose version change with ProjectTool failed, using parallel arrays where
 * FailureDetail[i] holds the output lines for FailedProjects[i]. BuildErrorFor composes the
 * message before the fields are set.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using GMSCLibrary;

namespace SolbeTec.Resources.YYPSerialiser.ExceptionTypes
{
    public class VersionChangeFailedException : Exception, IExceptionHeading
    {
	    public ImmutableArray<string> FailedProjects = ImmutableArray<string>.Empty;
	    public ImmutableArray<ImmutableArray<string>> FailureDetail = ImmutableArray<ImmutableArray<string>>.Empty;

	    public VersionChangeFailedException(ImmutableArray<string> failedProjects, ImmutableArray<ImmutableArray<string>> failureDetail)
			: base(BuildErrorFor(failedProjects, failureDetail))
	    {
		    FailedProjects = failedProjects;
		    FailureDetail = failureDetail.ToImmutableArray();
	    }

	    public string GetHeading()
	    {
		    return "Project version-change failures";
	    }

	    static string BuildErrorFor(ImmutableArray<string> failedProjects, ImmutableArray<ImmutableArray<string>> failureDetail)
	    {
		    // A length mismatch throws ArgumentException from within the base-constructor call, so
		    // no instance is created.
		    if (failedProjects.Length != failureDetail.Length)
			    throw new ArgumentException("Lists must be same length");

		    var result = new System.Collections.Generic.List<string>();

		    result.Add($"The following {failedProjects.Length} x projects failed version-change with ProjectTool:");

		    bool anyFailureDetail = failureDetail.Any(lines => !lines.IsEmpty);

		    // Example: one project with detail shows only its "--- name ---" section; two projects
		    // list both names, then one section each; with no detail at all, only the names are
		    // listed.
		    if (failedProjects.Length > 1 || !anyFailureDetail)
			    result.AddRange(failedProjects);

		    if (anyFailureDetail)
		    {
			    for (int i = 0; i < failedProjects.Length; ++i)
			    {
				    result.Add("");
				    result.Add("--- " + failedProjects[i] + " ---");
				    result.Add("");
					result.AddRange(failureDetail[i]);
			    }
		    }

		    return String.Join(Environment.NewLine, result);
	    }
	}
}
