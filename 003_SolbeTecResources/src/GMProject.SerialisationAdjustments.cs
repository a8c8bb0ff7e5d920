namespace SolbeTec.Resources
{
	public partial class GMProject
	{
		/// <summary>
		/// Run by the loader once a project's links are resolved: entries of the resource list whose
		/// link was nulled (a file that could not be loaded, tolerated by ChooseExceptionOverNull)
		/// are dropped. True when the list changed, so the project is marked dirty and saved without them.
		/// </summary>
		internal bool ApplySerialisationAdjustments()
		{
			var dangling = resources.Where(w => w?.id == null).ToList();
			foreach (var weight in dangling)
				resources.Remove(weight);
			return dangling.Count > 0;
		}
	}
}
