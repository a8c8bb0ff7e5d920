/*
 * Builds a folder name that no child folder of the container already uses.
 */
using System.Collections.Generic;
using System.Linq;

namespace SolbeTec.Resources
{
    public static class ExtensionsForIResourceContainer
    {
        public static string MakeUniqueFolderName(this IResourceContainer _parent, string _baseName, bool _isNewResource = true)
        {
            int idx = 1;

            // New resources start at base + "1"; otherwise the bare base is tried first. After
            // that the loop tries base1, base2 and onward while a sibling folder already has that
            // name.
            string resName = _baseName + (_isNewResource ? idx.ToString() : ""); //First test with number 1, then see what other numbers might have been used
            
            IEnumerable<string> existingNames = _parent.GetResources(ContainerSorting.ChildContainerFilter, false).Select((ResourceBase _resId) => _resId.name);
            while (existingNames.Contains(resName))
            {
                resName = _baseName + idx++;
            }
            
            return resName;
        }
    }
}
