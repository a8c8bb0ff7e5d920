/*
 * Groups tree nodes under a title; new folders start empty and unlocked.
 */
using System.Collections.Generic;
using App.Tree;

namespace App.GmlRewriting
{
	internal sealed class Folder
	{
		public Folder(string title)
		{
			Title = title;
			IsLocked = false;
			Nodes = new List<TreeNode>();
		}

		/// <summary>
		/// The constructor leaves this unset, so it starts at zero.
		/// </summary>
		public int ItemCount;

		public string Title;

		public List<TreeNode> Nodes;

		public bool IsLocked;
	}
}
