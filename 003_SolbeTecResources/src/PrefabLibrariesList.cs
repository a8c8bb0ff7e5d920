using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.Immutable;

namespace SolbeTec.Resources
{
	/// <summary>
	/// Maintains a list of Prefab projects for the current session only.
	/// Provides a static object that tracks weak references for prefab projects that have been opened.
	/// This is pretty dumb. It's only being done this way like the others in the case that this class
	/// needs additional functionality in the future.
	/// </summary>
	public class PrefabLibrariesList
	{
		/// <summary>
		/// Reading this property also prunes entries whose projects have been collected, so it
		/// changes the stored list. It returns strong references to the live projects at the time
		/// of the call.
		/// </summary>
		public ImmutableArray<GMProject> PrefabProjects
		{
			get
			{
				List<GMProject> projectList = new List<GMProject>();

				// Update the list with the projects still alive
				foreach (WeakReference<GMProject> wr in m_prefabProjectWeakReferencesList)
				{
					if (wr.TryGetTarget(out GMProject proj) == true)
					{
						projectList.Add(proj);
					}
				}

				// The list of weak prefab projects contained old references --> free those.
				if (projectList.Count != m_prefabProjectWeakReferencesList.Count)
				{
					// This rebuilds the list from the live projects only. The new weak references
					// point at the same objects, so the projects stay collectable.
					m_prefabProjectWeakReferencesList =
						projectList.Select(proj => new WeakReference<GMProject>(proj)).ToList();
				}

				return projectList.ToImmutableArray();
			}
		}

		/// <summary>
		/// The list is unchanged if the project already exists in the list
		/// </summary>
		public void EnsureAdded(GMProject project)
		{
			// Projects that are not prefab projects are ignored, so they never enter the list.
			if (project.IsPrefabProject() == true)
			{
				// Project already contained in the list, do not add again.
				foreach (WeakReference<GMProject> wr in m_prefabProjectWeakReferencesList)
				{
					if (wr.TryGetTarget(out GMProject proj) == true && project == proj)
					{
						return;
					}
				}

				// Add the project to the list
				m_prefabProjectWeakReferencesList.Add(new WeakReference<GMProject>(project));
			}
		}
		public void Remove(GMProject project)
		{
			if (project.IsPrefabProject() == true)
			{
				foreach (WeakReference<GMProject> wr in m_prefabProjectWeakReferencesList)
				{
					if (wr.TryGetTarget(out GMProject proj) == true && project == proj)
					{
						// This removes while enumerating, which is only allowed because the return
						// below ends the loop straight away.
						m_prefabProjectWeakReferencesList.Remove(wr);
						return;
					}
				}
			}
		}

		// List of prefab projects
		List<WeakReference<GMProject>> m_prefabProjectWeakReferencesList = new List<WeakReference<GMProject>>();
	}
}
