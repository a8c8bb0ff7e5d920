using System.Diagnostics;

namespace SolbeTec.Resources.YYPSerialiser.NoteTaking;

public class InwardLinker
{
	// A bunch of things are needed when these YYFile types are loaded:
	public List<(ResourceBase origFolder, ResourceBase valueOfTree)> DeferredFolderAssignments = new();

	// Out-events are simpler because the target will already be loaded and therefore
	// can be directly updated:
	// EG: resource.appropriateList.Add(otherThingToLinkOut)
	// Given object can be null if YY file loading has just directly been caused
	// by change in the open-resources screen.
	internal void ApplyInwardLinkActions(object? objectBeingRefreshedIfAny)
	{
		try
		{
			foreach (var (orig, valueOfTree) in this.DeferredFolderAssignments)
			{
				// With no refreshed object, every deferred assignment is applied. Otherwise the
				// entry whose tree is the object being refreshed is skipped.
				if (objectBeingRefreshedIfAny == null || valueOfTree != objectBeingRefreshedIfAny)
				{
					orig.references.Add(valueOfTree);
				}
			}
		}
		catch (Exception e)
		{
			Trace.WriteLine(
				"GMSC LINK PHASE II:  Exception occurred when applying inward-link actions." +
				"  State-changes may have been applied to pre-existing objects." +
				"  The pre-existing in-memory data may now be in an inconsistent state.");
			Trace.WriteLine(e.ToString());
			// A bare rethrow keeps the original stack trace after logging.
			throw;
		}
	}
}
