using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using SolbeTec.Inspector;
using SolbeTec.Json;
using SolbeTec.Resources.FastSerialisation;
using System.Diagnostics;

namespace SolbeTec.Resources
{
	/// <summary>
	/// Room order tree node. It is a room leaf when roomId is set and children is null, or a group
	/// when children is non-null.
	/// </summary>
	[DataContract]
	[DebuggerDisplay("{DebugBrowserSummary,nq}")]
	public class GMRoomOrderNode
	{
		[DataMember, GMSCLibrary.GMSCSymbolicLink(typeof(ResourceSymbolicLink))]
		public GMRoom roomId { get; set; } = null!;

		string? mGroupName = null;

		[DataMember]
		public string groupName 
		{
			get => mGroupName; 
			set => mGroupName = value;
		}

		[DataMember]
		public ResourceList<GMRoomOrderNode>? children { get; set; } = null!;
		//Needs to be a ResourceList for FastReader to disambiguate between a GMRoom node (roomId) and GMRoomOrder node (children)
		//If plain ICollection or IList is used it goes wrong somehow(?). Should really use a special node type instead ::shrug::

		public GMRoomOrderNode? parent 
		{
			get;
			internal set;
		}

		// ------------------------------------------------------------------------------------

		public bool IsGroupNode => children != null;

		/// <summary>
		/// Groups report their group name and leaves the room's name; a leaf with no room gives
		/// null.
		/// </summary>
		public string? name => !IsGroupNode ? roomId?.name : mGroupName;

		//Stops GMSC writing out the null field when deserialising
		public bool ShouldSerializeroomId() => roomId != null;
		/// <summary>
		/// These hooks let GMSC leave out whichever fields a leaf or group does not use.
		/// </summary>
		public bool ShouldSerializegroupName() => groupName != null;
		public bool ShouldSerializechildren() => children != null;

		// ------------------------------------------------------------------------------------
		public GMRoomOrderNode()
		{
			//No-op, this is default constructor and will be used by deserialiser when reading by XML etc.
		}

		public GMRoomOrderNode(String _groupName)
		{
			mGroupName = _groupName;
			// A non-null children list is what makes this node a group; an empty list still counts
			// as a group.
			children = new ResourceList<GMRoomOrderNode>();
		}

		public GMRoomOrderNode(GMRoom _room)
		{
			roomId = _room;
		}

		internal void CollectRoomIds(List<GMRoom> _list)
		{
			// Only leaves carry a room; walking depth first keeps the rooms in tree order.
			if (roomId != null)
				_list.Add(roomId);
			
			if (children != null)
			{
				foreach (var child in children)
				{
					child.CollectRoomIds(_list);
				}
			}
		}

		public void CollectChildNodes(List<GMRoomOrderNode> _childNodes)
		{
			// Adds this node before its descendants, so the list comes out in pre-order with the
			// root first.
			_childNodes.Add(this);

			if (children != null)
			{
				foreach (var item in children)
				{
					item.CollectChildNodes(_childNodes);
				}	
			}
		}

		internal void PostDeserialise(GMRoomOrderNode? _parent = null)
		{
			// Parent is not serialised, so it is rebuilt here after loading; call this on the root
			// with no argument.
			parent = _parent;
			
			if (children != null)
			{
				foreach (GMRoomOrderNode? child in children)
				{
					child.PostDeserialise(this);
				}
			}
		}

		[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.RootHidden)]
		internal String DebugBrowserSummary
		{
			get => DebugBrowser.Summary.Collection(this, (x) => x.name, (x) => x.children!);
		}
	}
}
