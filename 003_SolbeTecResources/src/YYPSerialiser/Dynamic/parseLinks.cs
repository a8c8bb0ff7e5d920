/*
 * Finds project and prefab link records in a parsed resource tree by a depth-first walk, and edits
 * those links in place. Each link record keeps a reference to its original GMRecord, so the
 * renaming and link-setting methods mutate the tree they are given. The editing methods parse with
 * includeYYPLinks false.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using GMSCJsonTree;


namespace SolbeTec.Resources.YYPSerialiser.Dynamic
{
	public record ProjectLinkRecord(string ResourceName, string RelativePath, GMRecord link);

	public record PrefabLinkRecord(string ResourceName, string RelativePath, string Library, GMRecord link);

	public record LinkRecords(
		ImmutableList<ProjectLinkRecord> ProjectLinksInFile,
		ImmutableList<PrefabLinkRecord> PrefabLinksInFile);

	public static class LinksParser
	{
		public static LinkRecords LinksFromTree(GMNode fileTree, bool includeYYPLinks)
		{
			var projectLinksInFile = new List<ProjectLinkRecord>();
			var prefabLinksInFile = new List<PrefabLinkRecord>();

            // The matcher is configured per call, so includeYYPLinks changes which records count
            // as links.
            GMNodePatternMatching patternMatching = new(includeYYPLinks);

			void recurse(GMNode node)
			{
				switch (node)
				{
					case GMRecord record:
						{
							// A record is tested as a project link first, so one matching both
							// patterns is recorded only as a project link.
							if (patternMatching.IsProjectLink(record)) 
							{
                                projectLinksInFile.Add(new ProjectLinkRecord(
                                    record.ValueOf("name").String.Value,
                                    record.ValueOf("path").String.Value,
                                    record));

                            } else if (patternMatching.IsPrefabLink(record))
							{
                                prefabLinksInFile.Add(new PrefabLinkRecord(
                                    record.ValueOf("name").String.Value,
                                    record.ValueOf("path").String.Value,
                                    record.ValueOf("link").String.Value,
                                    record));

                            }

							// Link records are still descended into, so links nested inside them
							// are also collected.
							foreach (var field in record)
							{
								recurse(field.Node);
							}

							break;
						}
					
					case GMArray array:
					{
						foreach (var child in array)
						{
							recurse(child);
						}

						break;
					}
				}
			}


			recurse(fileTree);


			return new LinkRecords(
				ProjectLinksInFile: projectLinksInFile.ToImmutableList(),
				PrefabLinksInFile: prefabLinksInFile.ToImmutableList()
			);
		}
		
		/// <summary>
		/// Tags every project link with the given project name as its "link" value and returns the
		/// same, now mutated, tree.
		/// </summary>
		public static GMNode UpdateProjectLinksToPrefabLinks(GMNode _tree, string _projectName)
		{
			var nodes = LinksFromTree(_tree, false);

			foreach (var x in nodes.ProjectLinksInFile)
			{
				x.link.Add("link", GMSCJsonTree.GMString.Of(_projectName));
			}

			return _tree;
		}

		/// <summary>
		///		Project links whose path matches an old resource path get the new path
		///		If their name also matches the old resource name, they get the new name too
		/// </summary>
		public static void ApplyLinkRenaming(GMNode _tree, (string oldResourceName, string oldResourcePath, string newResourceName, string newResourcePath)[] oldNamesToNewNames)
		{
            
			//Early exit optimisation
			if(oldNamesToNewNames.Length == 0)
			{
				return;
			}
            

			// Only project links are considered; prefab links are never renamed.
			var nodes = LinksFromTree(_tree, false);

			foreach (var x in nodes.ProjectLinksInFile)
			{
				foreach (var oldNameTo in oldNamesToNewNames)
				{

					// RelativePath holds the value read before any replacement, so every entry is
					// compared against the original path; with entry ("spr_a",
					// "sprites/spr_a/spr_a.yy", "spr_b", "sprites/spr_b/spr_b.yy"), a link named
					// "spr_a" gets both new values, while a link with that path but another name
					// gets only the new path.
					if (x.RelativePath == oldNameTo.oldResourcePath)
					{
						x.link.Replace("path", GMSCJsonTree.GMString.Of(oldNameTo.newResourcePath));

						if (x.ResourceName == oldNameTo.oldResourceName)
						{
							x.link.Replace("name", GMSCJsonTree.GMString.Of(oldNameTo.newResourceName));
						}
					}
				}
			}
		}

		
		/// <summary>
		/// Gives every project link lacking a "link" field the package id and version, so it
		/// resolves against that package.
		/// </summary>
		public static void SetRelativeLinksToAbsolute(GMNode tree, string packageIdAndVersion)
		{
			var links = LinksFromTree(tree, false);

			foreach (var x in links.ProjectLinksInFile)
			{
				var record = x.link;

				// Links that already name a package are left unchanged.
				if (!record.ContainsFieldName("link"))
				{
					record.Add("link", GMSCJsonTree.GMString.Of(packageIdAndVersion));
				}
			}
		}
    }
}
