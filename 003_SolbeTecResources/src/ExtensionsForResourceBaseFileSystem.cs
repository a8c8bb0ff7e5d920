/*
 * Runs file operations on a resource through a chain of customisation folders. For a resource
 * where IsGhost is true, the chain starts at its own hosted folder and follows ghost back-links
 * from folder to folder. Reads, existence checks and path lookups then act on the last folder in
 * that chain, with the file name adjusted to the name the resource had there. Other resources get
 * a one-node chain built from their own project. Deletes ignore the chain and act only on the
 * resource's own hosted folder.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolbeTec.Resources {
	public static class ExtensionsForResourceBaseFileSystem {

		/// <summary>
		/// One step of the chain: the project folder, the resource folder within it, and the name
		/// the resource has in that step.
		/// </summary>
		public readonly record struct ResourceCustomisationChainNode(
			string ProjectFolderAbsPath,
			string ResourceFolderRelPath,
			string ResourceNameKnownAs);

		public class ResourceCustomisationException : Exception {
			public ResourceCustomisationException(string message)
				: base(message) {
			}
		}

		/// <summary>The same with the path first, as some callers write it.</summary>
		public static string ResFS_GetPathWithinOriginator(this string resRelPath, ResourceBase thisRes) => thisRes.ResFS_GetPathWithinOriginator(resRelPath);

		/// <summary>
		/// The operation just returns the path it is given, so the result is the combined path at
		/// the chain end.
		/// </summary>
		public static string ResFS_GetPathWithinOriginator(this ResourceBase thisRes, string resRelPath) {
			return TryOperationAtChainEnd(thisRes, resRelPath, null, absPath => absPath);
		}

		/// <summary>
		/// altResName is read only on the non-ghost path, where it picks the directory and name of
		/// the single terminal node; ghost resources ignore it.
		/// </summary>
		public static string ResFS_GetPathWithinOriginator(this ResourceBase thisRes, string resRelPath, string altResName) {
			return TryOperationAtChainEnd(thisRes, resRelPath, altResName, absPath => absPath);
		}

		public static string ResFS_GetOriginatorProjectPath(this ResourceBase thisRes) {
			// Uses the node-level overload and ignores the relative path, so it returns only the
			// project folder of the chain's last node.
			return TryOperationAtChainEnd(thisRes, string.Empty, null, (ResourceCustomisationChainNode node, string relPath) => node.ProjectFolderAbsPath);
		}

		/// <summary>
		/// Resolves against the resource's own hosted folder and never walks the chain.
		/// </summary>
		static string ToAbsPathInGame(this ResourceBase thisRes, string resRelPath) {
			return FileIO.PathCombine(thisRes.project.pathToProjectFolder, thisRes.GetHostedDirectory(), resRelPath);
		}

		public static bool ResFS_CheckFileExists(this ResourceBase thisRes, string resRelPath) {
			return TryOperationAtChainEnd(thisRes, resRelPath, null, FileIO.CheckFileExists);
		}

		public static bool ResFS_CheckFolderExists(this ResourceBase thisRes, string resRelPath) {
			return TryOperationAtChainEnd(thisRes, resRelPath, null, FileIO.CheckFolderExists);
		}

		public static byte[] ResFS_ReadDataFile(this ResourceBase thisRes, string resRelPath) {
			return TryOperationAtChainEnd(thisRes, resRelPath, null, FileIO.ReadDataFile);
		}

		public static string[] ResFS_ReadAllLines(this ResourceBase thisRes, string resRelPath) {
			return TryOperationAtChainEnd(thisRes, resRelPath, null, FileIO.ReadAllLines);
		}

		public static bool ResFS_DeleteFile(this ResourceBase thisRes, string resRelPath) {
			// Throws instead of deleting when the resource is customised; otherwise the delete
			// touches only the local hosted folder, never the chain end.
			if(thisRes.IsGhost())
				throw new ResourceCustomisationException($"Cannot delete file '{resRelPath}' in '{thisRes.name}' because the resource is customised.");
			return FileIO.DeleteFile(thisRes.ToAbsPathInGame(resRelPath));
		}

		public static bool ResFS_DeleteFolder(this ResourceBase thisRes, string resRelPath) {
			if(thisRes.IsGhost())
				throw new ResourceCustomisationException($"Cannot delete folder '{resRelPath}' in '{thisRes.name}' because the resource is customised.");
			return FileIO.DeleteFolder(thisRes.ToAbsPathInGame(resRelPath));
		}

		/// <summary>
		/// Builds one path from the node's project folder, its resource folder and the possibly
		/// renamed relative path, then passes it to the path-based operation.
		/// </summary>
		static T TryOperationAtChainEnd<T>(ResourceBase thisRes, string resRelPath, string altResName, Func<string, T> operation) {
			return TryOperationAtChainEnd<T>(thisRes, resRelPath, altResName, (ResourceCustomisationChainNode node, string relPath) => {
				string chainPath = FileIO.PathCombine(node.ProjectFolderAbsPath, node.ResourceFolderRelPath, relPath);
				return operation(chainPath);
			});
		}

		/// <summary>
		/// A ghost needs at least two nodes, its own folder plus at least one back-link, and fewer
		/// throws. The operation runs on the last node, with the path renamed to that node's
		/// resource name. A non-ghost runs on one node from its own project, and its path is never
		/// renamed.
		/// </summary>
		static T TryOperationAtChainEnd<T>(ResourceBase thisRes, string resRelPath, string altResName, Func<ResourceCustomisationChainNode, string, T> operation) {
			if(thisRes.IsGhost()) {
				List<ResourceCustomisationChainNode> chain = thisRes.ResFS_GetResourceCustomisationFolderChain();
				if(chain.Count > 1) {
					// This is the first folder where no ghost link file was found, so it is where
					// the files are actually read.
					ResourceCustomisationChainNode unterminatedTerminal = chain[chain.Count - 1];

					string resourceName = thisRes.name;

					string resourceNameInOriginator = unterminatedTerminal.ResourceNameKnownAs;
					resRelPath = RenameFileToFollowResourceNameIfNeedBe(resRelPath, resourceName, resourceNameInOriginator);

					return operation(unterminatedTerminal, resRelPath);
				}
				throw new ResourceCustomisationException("Expected resource customisation folder list of length 2 at least.");
			}
			// Uses GetDirectory(altResName) rather than GetHostedDirectory, and falls back to the
			// resource's own name when altResName is null.
			ResourceCustomisationChainNode terminal = new ResourceCustomisationChainNode(thisRes.project.pathToProjectFolder, FileIO.PathCombine(thisRes.project.pathToProjectFolder, thisRes.GetDirectory(altResName)), altResName ?? thisRes.name);
			return operation(terminal, resRelPath);


		}

		public static List<ResourceCustomisationChainNode> ResFS_GetResourceCustomisationFolderChain(this ResourceBase thisRes) {
			string projectPath = thisRes.project.pathToProjectFolder;
			if (thisRes.IsGhost()) {
				string yypPath = thisRes.project.pathToYYP;
				// Passes the ghost info the resource already holds, so the first link is not
				// reloaded from disk.
				return Internal_GetResourceCustomisationFolderChainFromFolder(projectPath, thisRes.GetHostedDirectory(), yypPath, thisRes.ResourceGhostInfo);
			}
			else {
				return new List<ResourceCustomisationChainNode>(1) {
					new ResourceCustomisationChainNode(projectPath, thisRes.GetHostedDirectory(), thisRes.name)
				};
			}
		}

		public static List<ResourceCustomisationChainNode> GetResourceCustomisationFolderChainFromFolder(string startProjFolder, string startRelpathToResource, string yypPathForPrefabResolution) {
			return Internal_GetResourceCustomisationFolderChainFromFolder(startProjFolder, startRelpathToResource, yypPathForPrefabResolution, null);
		}

		/// <summary>
		/// The first node takes its name from the last segment of the start path. With no ghost
		/// info, the chain is that node alone. Otherwise each back-link id is resolved to a project
		/// folder and relative path, using the given yyp and prefab search paths. Resolving stops
		/// once a folder has no ghost link file.
		/// </summary>
		private static List<ResourceCustomisationChainNode> Internal_GetResourceCustomisationFolderChainFromFolder(string startProjFolder, string startRelpathToResource, string yypPathForPrefabResolution, GhostLinkFile optionalStartResourceGhostInfo) {
			string resourceName = FileIO.GetFileName(startRelpathToResource);
			ResourceCustomisationChainNode firstNode = new ResourceCustomisationChainNode(startProjFolder, startRelpathToResource, resourceName);
			string resourceAbsFolderPath = FileIO.PathCombine(startProjFolder, startRelpathToResource);
			GhostLinkFile gDat = optionalStartResourceGhostInfo ?? GhostLinkFile.TryLoadFromFolder(resourceAbsFolderPath);
			if(gDat is null) {
				return new List<ResourceCustomisationChainNode>(1) { firstNode };
			}
			SolbeTec.Resources.Prefabs.PrefabSearchPaths prefabSearchPaths = new SolbeTec.Resources.Prefabs.PrefabSearchPaths(ProjectInfo.PrefabCentralPaths, GMProject.PathToLocalPrefabs(yypPathForPrefabResolution));
			SolbeTec.Resources.YYPSerialiser.SerialiserFileIORedirect serialiserIO = SolbeTec.Resources.YYPSerialiser.Service.GetFileIOFunctions();
			SolbeTec.Resources.YYPSerialiser.SerialiserFilePathProvider pathProvider = new SolbeTec.Resources.YYPSerialiser.SerialiserFilePathProvider(
				SolbeTec.Resources.YYPSerialiser.PathToFolderAndYYP.From(yypPathForPrefabResolution),
				prefabSearchPaths,
				serialiserIO);
			List<ResourceCustomisationChainNode> chain = new List<ResourceCustomisationChainNode>() {
				firstNode
			};
			do {
				(string nextProjPath, string nextRelPath) = pathProvider.GetProjectFolderAndRelPathFor(gDat.BackLinkSerialiserFileId);
				string nextAbsPath = FileIO.PathCombine(nextProjPath, nextRelPath);
				// A back-link to a folder already in the chain would loop forever, so it throws
				// instead; folders match by exact string equality of both paths.
				if(chain.Any(x => x.ProjectFolderAbsPath == nextProjPath && x.ResourceFolderRelPath == nextRelPath))
					throw new ResourceCustomisationException($"Resource has unexpected folder cycle in 'yy.ghost.origin' chain.  ({nextAbsPath})");

				// OldResourceName comes from the previous folder's ghost file and becomes the
				// resource's name in the folder being linked to.
				chain.Add(new ResourceCustomisationChainNode(nextProjPath, nextRelPath, gDat.OldResourceName));
				gDat = GhostLinkFile.TryLoadFromFolder(nextAbsPath);
			} while(gDat != null);
			return chain;
		}

		/// <summary>
		/// With game name "spr_b" and originator name "spr_a", "spr_b" becomes "spr_a" and
		/// "spr_b.yy" becomes "spr_a.yy". "spr_bb.png" stays the same because the character after
		/// the prefix is not '.'. "sub/spr_b.png" also stays the same, since only a leading match
		/// is renamed.
		/// </summary>
		public static string RenameFileToFollowResourceNameIfNeedBe(this string itemRelPath, string resourceNameInGame, string resourceNameInOriginator) {
			if(resourceNameInGame == resourceNameInOriginator) {
				return itemRelPath;
			}
			if(itemRelPath == resourceNameInGame) {
				return resourceNameInOriginator;
			}

			int iGameNameLen = resourceNameInGame.Length;
			if(itemRelPath.StartsWith(resourceNameInGame) && itemRelPath.Length > iGameNameLen && itemRelPath[iGameNameLen] == '.') {
				return resourceNameInOriginator + itemRelPath.Substring(iGameNameLen);
			}

			return itemRelPath;
		}

	}
}
