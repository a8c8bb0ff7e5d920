/*
 * Holds an object resource's settings as DataMember properties, each stored in a backing field.
 * The sprite, mask and parent links are set through UpdateResourceReference. After loading,
 * PostDeserialise2 gives every event, object property and overridden property this object as
 * parent, runs each one's own PostDeserialise, then removes bad references. Through
 * IResourceContainer, those three lists are exposed as sub-resources, and additions are routed to
 * a list by the runtime type of the resource. EventToString and EventNames turn event type numbers
 * into names by casting them to eEventType.
 */
using System.Runtime.Serialization;
using GMSCLibrary;
using SolbeTec.Resources.FastSerialisation;

namespace SolbeTec.Resources
{
	/// <summary>
	/// An object resource: sprite, mask and parent links, flags, variable definitions and its
	/// events, each event's code in a .gml file beside the object's .yy (written from the
	/// callers in GMEvent, GMRInstance, GMOverriddenProperty and GMProject).
	/// </summary>
	[DataContract]
	public class GMObject : ResourceBase, IResourceContainer
	{
		/// <summary>Event kinds; the value is GMEvent.eventType, and the name the start of its code file name.</summary>
		public enum eEventType
		{
			/// <summary>
			/// The declaration order fixes the numbers, from Create = 0 to Gesture = 13; type 3
			/// therefore reads as "Step". A number with no member gives its own digits when it is
			/// turned into a name.
			/// </summary>
			Create, Destroy, Alarm, Step, Collision, Keyboard, Mouse, Other, Draw, KeyPress, KeyRelease, Trigger, CleanUp, Gesture,
		}

		GMSprite mSprite;
		GMSprite mMaskSprite;
		GMObject mParentObject;
		/// <summary>
		/// Unlike solid and persistent, visible and managed start out true.
		/// </summary>
		bool mVisible = true;
		bool mSolid;
		bool mPersistent;
		bool mManaged = true;
		ResourceList<GMEvent> mEventList = new ResourceList<GMEvent>();
		ResourceList<GMObjectProperty> mProperties = new ResourceList<GMObjectProperty>();
		ResourceList<GMOverriddenProperty> mOverriddenProperties = new ResourceList<GMOverriddenProperty>();

		[DataMember, GMSCSymbolicLink(typeof(ResourceSymbolicLink))]
		public GMSprite spriteId { get => GetValue(mSprite); set => UpdateResourceReference(value, ref mSprite); }

		[DataMember, GMSCSymbolicLink(typeof(ResourceSymbolicLink))]
		public GMSprite spriteMaskId { get => GetValue(mMaskSprite); set => UpdateResourceReference(value, ref mMaskSprite); }

		[DataMember, GMSCSymbolicLink(typeof(ResourceSymbolicLink))]
		public GMObject parentObjectId { get => GetValue(mParentObject); set => UpdateResourceReference(value, ref mParentObject); }

		[DataMember] public bool visible { get => GetValue(mVisible); set => SetValueAndThrowChange(value, ref mVisible); }
		[DataMember] public bool solid { get => GetValue(mSolid); set => SetValueAndThrowChange(value, ref mSolid); }
		[DataMember] public bool persistent { get => GetValue(mPersistent); set => SetValueAndThrowChange(value, ref mPersistent); }
		[DataMember] public bool managed { get => GetValue(mManaged); set => SetValueAndThrowChange(value, ref mManaged); }

		[DataMember]
		public ResourceList<GMEvent> eventList { get => GetValue(mEventList); set => SetValueAndAlwaysThrowChange(value, ref mEventList); }

		[DataMember]
		public ResourceList<GMObjectProperty> properties { get => GetValue(mProperties); set => SetValueAndAlwaysThrowChange(value, ref mProperties); }

		[DataMember]
		public ResourceList<GMOverriddenProperty> overriddenProperties { get => GetValue(mOverriddenProperties); set => SetValueAndAlwaysThrowChange(value, ref mOverriddenProperties); }

		/// <summary>
		/// For example, an object named "obj_player" gives objects/obj_player. A _name argument
		/// takes precedence over the object's own name, and with neither the path is just "objects"
		/// combined with an empty name.
		/// </summary>
		public override string GetDirectory(string _name = null) => FileIO.PathCombine("objects", _name ?? name ?? string.Empty);

		/// <summary>The .yy file and one code file per event.</summary>
		public override List<string> GetAllFilePaths()
		{
			// The .yy path comes first, followed by one code path per event in the event list's
			// order.
			var files = new List<string> { GetPath() };
			foreach (GMEvent evt in eventList)
				files.Add(evt.GetCodePath());
			return files;
		}

		/// <summary>The collision events (of any object in the project) whose target is this object.</summary>
		public IEnumerable<GMEvent> GetReferencingCollisionEvents()
		{
			// Without a project the sequence is empty.
			if (project == null) yield break;
			// Every object in the project is scanned, this one included, so a collision with
			// itself is returned. The target is matched by reference.
			foreach (var obj in project.GetProjectResources(_res => _res, true).OfType<GMObject>())
				foreach (GMEvent evt in obj.eventList)
					if (evt.eventType == (int)eEventType.Collision && evt.collisionObjectId == this)
						yield return evt;
		}

		public override void PostDeserialise2(GMProject _project)
		{
			// The base runs first. Each child gets its parent set before its own PostDeserialise,
			// and RemoveBadReferences runs only after all three lists are done.
			base.PostDeserialise2(_project);
			foreach (GMEvent evt in eventList)
			{
				evt.parent = this;
				evt.PostDeserialise(_project);
			}
			foreach (GMObjectProperty prop in properties)
			{
				prop.parent = this;
				prop.PostDeserialise(_project);
			}
			foreach (GMOverriddenProperty prop in overriddenProperties)
			{
				prop.parent = this;
				prop.PostDeserialise(_project);
			}
			RemoveBadReferences();
		}

		protected override void SetIChangeableOwners()
		{
			// A list that is null is skipped.
			if (eventList != null) eventList.Owner = this;
			if (properties != null) properties.Owner = this;
			if (overriddenProperties != null) overriddenProperties.Owner = this;
		}

		#region IResourceContainer
		public bool ContainsChildren() => false;
		/// <summary>
		/// The object reports no children, but the three lists count as its sub-resources.
		/// </summary>
		public bool ContainsSubResources() => true;

		public IEnumerable<ResourceBase> GetResources(ContainerSortDelegate _sort, bool _recursive)
		{
			// The result lists events first, then object properties, then overridden properties;
			// ordering is left to _sort.
			var result = new List<ResourceBase>();
			result.AddRange(eventList);
			result.AddRange(properties);
			result.AddRange(overriddenProperties);
			return _sort(result);
		}

		public bool AddResource(ResourceBase _res)
		{
			// The runtime type picks the list. Any other resource is refused with false, and its
			// parent is left untouched.
			switch (_res)
			{
				case GMEvent evt: eventList.Add(evt); break;
				case GMObjectProperty prop: properties.Add(prop); break;
				case GMOverriddenProperty over: overriddenProperties.Add(over); break;
				default: return false;
			}
			_res.parent = this;
			return true;
		}

		/// <summary>
		/// The result is the list's own Remove result, so it is false for a resource not in the
		/// list or of another type.
		/// </summary>
		public bool RemoveResource(ResourceBase _res) => _res switch
		{
			GMEvent evt => eventList.Remove(evt),
			GMObjectProperty prop => properties.Remove(prop),
			GMOverriddenProperty over => overriddenProperties.Remove(over),
			_ => false,
		};

		public bool GetResource(string _resourceName, string _resourcePath, bool _recursive, out ResourceBase _res)
		{
			_res = null;
			// A non-blank path has to match this object's hosted file path; a blank path matches
			// any. The object's own name is checked before its sub-resources.
			if (!string.IsNullOrWhiteSpace(_resourcePath) && _resourcePath != GetHostedFilePath()) return false;
			if (_resourceName == name) { _res = this; return true; }
			// The first match by name wins, searching events, then object properties, then
			// overridden properties.
			_res = eventList.Cast<ResourceBase>().Concat(properties).Concat(overriddenProperties).FirstOrDefault(r => r.name == _resourceName);
			return _res != null;
		}
		#endregion
	}

	/// <summary>Names of object events, as used for their code files.</summary>
	public static class EventToString
	{
		/// <summary>"Step_0"; a collision event is named after the other object: "Collision_obj_wall".</summary>
		public static string GetEventName_Simple(int _eventType, int _eventNum, string _collisionObjectName)
		{
			// For example, type 3 with number 0 gives "Step_0". Type 4 with target "obj_wall"
			// gives "Collision_obj_wall", and the event number is not used.
			string kind = ((GMObject.eEventType)_eventType).ToString();
			return _eventType == (int)GMObject.eEventType.Collision ? kind + "_" + _collisionObjectName : kind + "_" + _eventNum;
		}
	}

	/// <summary>Labels of object events for the editor's document list.</summary>
	public static class EventNames
	{
		/// <summary>The event's short label (its kind) and, as detail, its number or collision target.</summary>
		public static string GetShortName(GMEvent _event, out string _kind, out string _detail)
		{
			_kind = ((GMObject.eEventType)_event.eventType).ToString();
			// A collision with no target gives an empty detail. For example, a Draw event with
			// number 64 returns "Event_Draw" with the detail "64".
			_detail = _event.eventType == (int)GMObject.eEventType.Collision
				? _event.collisionObjectId?.name ?? string.Empty
				: _event.eventNum.ToString();
			return "Event_" + _kind;
		}

		/// <summary>
		/// The kind is lower-cased into the icon name, so a Draw event gives "AT_icon_event_draw"
		/// inside a two-item JSON-style array.
		/// </summary>
		public static string GetEventIconPath(int _eventType, int _eventNum) =>
			$"[\"asset_type_icon_font\", \"AT_icon_event_{((GMObject.eEventType)_eventType).ToString().ToLowerInvariant()}\"]";
	}
}
