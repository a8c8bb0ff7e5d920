using System.Collections.Generic;

namespace SolbeTec.Resources
{
    /// <summary>
    /// Room order lookups walk the whole tree on each call.
    /// </summary>
    public static class ExtensionsForGMRoom
    {
        /// A recursive search would be better served by a sorted list and binary search or better still by a dictionary
        public static GMRoomOrderNode FindRoomOrderNode(this GMRoom room)
        {
            //depth first search
            GMRoomOrderNode recurse(IList<GMRoomOrderNode> _nodes, GMRoom _roomId)
            {
                foreach (var node in _nodes)
                {
                    if (node.roomId == _roomId)
                        return node;
                    // A null children list is treated as a leaf.
                    if (node.children != null)
                    {
                        var foundNode = recurse(node.children, _roomId);
                        if (foundNode != null)
                        {
                            return foundNode;
                        }
                    }
                }

                return null;
            }
            return recurse(room.project.RoomOrderNodes, room);
        }
    }
}
