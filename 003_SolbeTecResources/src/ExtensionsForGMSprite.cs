using System.Collections.Generic;
using System.Linq;

namespace SolbeTec.Resources
{
	public static class ExtensionsForGMSprite
	{
		// Helper that loads image file list from a spine atlas file (for rebuilding atlas resources)
		public static List<string> LoadImageFileListFromSpineAtlasFile(this GMSprite sprite, string atlasRelPath)
		{
			string[] lines = sprite.ResFS_ReadAllLines(atlasRelPath);
			// Returns null when the file cannot be read, and an empty list when the file has no
			// non-blank lines.
			if (lines == null)
				return null;
			
			var imageFileList = new List<string>();
			// Starts true so the first non-blank line counts as an image name. After that, only
			// the first line following a blank line is taken; the lines in between are skipped.
			bool foundEndOfFrame = true;

			foreach (var line in lines)
			{
				if (string.IsNullOrWhiteSpace(line))
				{
					foundEndOfFrame = true;
				}
				else if (foundEndOfFrame)
				{
					imageFileList.Add(line.Trim());
					foundEndOfFrame = false;
				}
			}
			return imageFileList;
		}
	}
}
