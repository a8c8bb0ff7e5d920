/*
 * Describes one tree node by kind and name, with children, string-keyed folders and a current
 * folder; new nodes have empty text and are not hidden.
 */
using System.Collections.Generic;
using App.GmlRewriting;
using Metadata;

namespace App.Tree
{
	internal sealed class TreeNode
	{
		public TreeNode(NodeKind kind, string name)
		{
			Name = name;
			Kind = kind;
			Text = "";
			IsHidden = false;
		}

		/// <summary>
		/// Null until a caller assigns it, as are Folders and CurrentFolder.
		/// </summary>
		public List<TreeNode> Children;

		public Dictionary<string, Folder> Folders;

		public string Text;

		public Folder CurrentFolder;

		public NodeKind Kind;

		public string Name;

		public double Score;

		public bool IsHidden;
	}
}
