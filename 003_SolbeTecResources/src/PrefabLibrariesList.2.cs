using GMSCJsonTree;
using GMSCLibrary;
using GMSCLibrary.Grapher;
using GMSCLibrary.Helper;
using GMSCStandardLibrary;
using GMSCStandardLibrary.Grapher;
using GMSCJsonLibrary.Versioning;
using Newtonsoft.Json;
using System.Collections.Frozen;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using SolbeTec.GMSCIntegration;

namespace SolbeTec.Resources
{
	/// <summary>
	/// Holds linked prefab projects only weakly, so a project dropped elsewhere is not kept alive
	/// by this list and simply stops being reported.
	/// </summary>
	public class PrefabLibrariesList
	{
		/// <summary>
		///   Gets the linked Prefab projects, in the currently set Prefab central paths
		/// </summary>
		public ImmutableArray<GMProject> PrefabProjects
		{
			get
			{
				// yield
				List<GMProject> results = new();
				foreach(WeakReference<GMProject> projProbe in m_prefabProjectWeakReferencesList)
				{
					if(projProbe.TryGetTarget(out GMProject proj))                    // do strong ref
					{
						results.Add(proj);
					}
				}

				// update the weak references
				if(results.Count != m_prefabProjectWeakReferencesList.Count)
				{
					// The list is rebuilt from the live targets only when some reference has died,
					// pruning dead entries; order of the survivors is kept.
					m_prefabProjectWeakReferencesList = results.Select(proj => new WeakReference<GMProject>(proj)).ToList();
				}

				return results.ToImmutableArray();
			}
		}

		/// <summary>
		///   Ensures the given project gets added to the list of projects. 
		///   This is what allows it to come back in the property <see cref="PrefabProjects"/>
		/// </summary>
		public void EnsureAdded(GMProject project)
		{
			// Projects that are not prefab projects are ignored without error.
			if(project.IsPrefabProject())
			{
				foreach(WeakReference<GMProject> projectProbe in m_prefabProjectWeakReferencesList)
				{
					// Compares by reference, so the same project instance is never added twice
					// while it is alive.
					if(projectProbe.TryGetTarget(out GMProject p) && project == p)
					{
						return;
					}
				}
				m_prefabProjectWeakReferencesList.Add(new WeakReference<GMProject>(project));
			}
		}

		private List<WeakReference<GMProject>> m_prefabProjectWeakReferencesList = new List<WeakReference<GMProject>>();
	}
}
