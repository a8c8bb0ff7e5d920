/*
 * Holds one room view's settings: view and viewport rectangles, borders, speeds, visibility and a
 * followed object. A view can inherit these from another view's settings, and it passes its
 * changes to an owner. Each CanInherit property reads from inheritedSettings while inherit is on
 * and a source is set; otherwise it reads its own backing field. Writing any of them while a
 * source exists first calls BreakInheritance, which turns inherit off and copies every CanInherit
 * value from the source into this view. The view then keeps the inherited values except the one
 * written. Change notifications go to local watchers and then up through Owner, and undo hooks are
 * forwarded to Owner the same way.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using GMSCLibrary;
using SolbeTec.Inspector;
using SolbeTec.Resources.FastSerialisation;

namespace SolbeTec.Resources;

[DataContract]
public class GMRView : IChangeable
{
	private int mHBorder = 32;
	private int mVBorder = 32;
	private int mHSpeed = -1;
	private int mVSpeed = -1;

	/// <summary>
	/// Callbacks registered through StartWatchingForChange, grouped by property name and used by
	/// Throw_Change to notify local watchers.
	/// </summary>
	private readonly Dictionary<string, List<ChangedEventCallback>> watchedProperties = [];

	[DataMember]
	public bool inherit
	{
		get => mInherit;
		// Stores without comparing and always raises an "inherit" notification, even when the
		// value is unchanged.
		set
		{
			mInherit = value;
			Throw_Change();
		}
	}

	public GMRView inheritedSettings;

	private bool mInherit;

	/// <summary>
	/// Null when there is no owner, no owner's owner, or that owner is not a room.
	/// </summary>
	public GMRoom? OwnerRoom => Owner?.Owner as GMRoom;

	[DataMember]
	[CanInherit]
	public bool visible
	{
		// Inherited value only when both inherit is on and a source exists; with inherit on but no
		// source, the local field is returned.
		get => inherit && inheritedSettings != null ? inheritedSettings.visible : mVisible;
		set
		{
			// If a source exists but inherit is already off, BreakInheritance only raises the
			// inherit notification and copies nothing.
			if (inheritedSettings != null)
			{
				BreakInheritance();
			}

			Changeable.SetValueAndThrowChangeIn(value, ref mVisible, this, nameof(visible), true);
		}
	}
	private bool mVisible;

	[DataMember]
	[CanInherit]
	[Inspectable(Category = "Inspector_Category_View")]
	public int xview
	{
		get => inherit && inheritedSettings != null ? inheritedSettings.xview : mXView;
		set
		{
			if (inheritedSettings != null)
			{
				BreakInheritance();
			}

			Changeable.SetValueAndThrowChangeIn(value, ref mXView, this, nameof(xview), true);
		}
	}
	private int mXView;

	[DataMember]
	[CanInherit]
	[Inspectable(Category = "Inspector_Category_View")]
	public int yview
	{
		get => inherit && inheritedSettings != null ? inheritedSettings.yview : mYView;
		set
		{
			if (inheritedSettings != null)
			{
				BreakInheritance();
			}

			Changeable.SetValueAndThrowChangeIn(value, ref mYView, this, nameof(yview), true);
		}
	}
	private int mYView;

	[DataMember]
	[CanInherit]
	[InspectableLowerBound(LowerBound = 0, Category = "Inspector_Category_View")]
	public int wview
	{
		get => inherit && inheritedSettings != null ? inheritedSettings.wview : mWView;
		set
		{
			if (inheritedSettings != null)
			{
				BreakInheritance();
			}

			Changeable.SetValueAndThrowChangeIn(value, ref mWView, this, nameof(wview), true);
		}
	}
	private int mWView;

	[DataMember]
	[CanInherit]
	[InspectableLowerBound(LowerBound = 0, Category = "Inspector_Category_View")]
	public int hview
	{
		get => inherit && inheritedSettings != null ? inheritedSettings.hview : mHView;
		set
		{
			if (inheritedSettings != null)
			{
				BreakInheritance();
			}

			Changeable.SetValueAndThrowChangeIn(value, ref mHView, this, nameof(hview), true);
		}
	}
	private int mHView;

	[DataMember]
	[CanInherit]
	[Inspectable(Category = "Inspector_Category_Viewport")]
	public int xport
	{
		get => inherit && inheritedSettings != null ? inheritedSettings.xport : mXPort;
		set
		{
			if (inheritedSettings != null)
			{
				BreakInheritance();
			}

			Changeable.SetValueAndThrowChangeIn(value, ref mXPort, this, nameof(xport), true);
		}
	}
	private int mXPort;

	[DataMember]
	[CanInherit]
	[Inspectable(Category = "Inspector_Category_Viewport")]
	public int yport
	{
		get => inherit && inheritedSettings != null ? inheritedSettings.yport : mYPort;
		set
		{
			if (inheritedSettings != null)
			{
				BreakInheritance();
			}

			Changeable.SetValueAndThrowChangeIn(value, ref mYPort, this, nameof(yport), true);
		}
	}
	private int mYPort;

	[DataMember]
	[CanInherit]
	[InspectableLowerBound(LowerBound = 0, Category = "Inspector_Category_Viewport")]
	public int wport
	{
		get => inherit && inheritedSettings != null ? inheritedSettings.wport : mWPort;
		set
		{
			if (inheritedSettings != null)
			{
				BreakInheritance();
			}

			Changeable.SetValueAndThrowChangeIn(value, ref mWPort, this, nameof(wport), true);
		}
	}
	private int mWPort;

	[DataMember]
	[CanInherit]
	[InspectableLowerBound(LowerBound = 0, Category = "Inspector_Category_Viewport")]
	public int hport
	{
		get => inherit && inheritedSettings != null ? inheritedSettings.hport : mHPort;
		set
		{
			if (inheritedSettings != null)
			{
				BreakInheritance();
			}

			Changeable.SetValueAndThrowChangeIn(value, ref mHPort, this, nameof(hport), true);
		}
	}
	private int mHPort;

	[DataMember]
	[CanInherit]
	[InspectableLowerBound(LowerBound = 0)]
	public int hborder
	{
		get => inherit && inheritedSettings != null ? inheritedSettings.hborder : mHBorder;
		set
		{
			if (inheritedSettings != null)
			{
				BreakInheritance();
			}

			Changeable.SetValueAndThrowChangeIn(value, ref mHBorder, this, nameof(hborder), true);
		}
	}

	[DataMember]
	[CanInherit]
	[InspectableLowerBound(LowerBound = 0)]
	public int vborder
	{
		get => inherit && inheritedSettings != null ? inheritedSettings.vborder : mVBorder;
		set
		{
			if (inheritedSettings != null)
			{
				BreakInheritance();
			}

			Changeable.SetValueAndThrowChangeIn(value, ref mVBorder, this, nameof(vborder), true);
		}
	}

	[DataMember]
	[CanInherit]
	public int hspeed
	{
		get => inherit && inheritedSettings != null ? inheritedSettings.hspeed : mHSpeed;
		set
		{
			if (inheritedSettings != null)
			{
				BreakInheritance();
			}

			Changeable.SetValueAndThrowChangeIn(value, ref mHSpeed, this, nameof(hspeed), true);
		}
	}

	[DataMember]
	[CanInherit]
	public int vspeed
	{
		get => inherit && inheritedSettings != null ? inheritedSettings.vspeed : mVSpeed;
		set
		{
			if (inheritedSettings != null)
			{
				BreakInheritance();
			}

			Changeable.SetValueAndThrowChangeIn(value, ref mVSpeed, this, nameof(vspeed), true);
		}
	}

	[DataMember]
	[CanInherit]
	[GMSCSymbolicLink(typeof(ResourceSymbolicLink))]
	public GMObject? objectId
	{
		get => inherit && inheritedSettings != null ? inheritedSettings.objectId : mObjectRes;
		set
		{
			if (inheritedSettings != null)
			{
				BreakInheritance();
			}

			// While a project is loading no watch is set up here; SetOwner starts watching the
			// stored object afterwards.
			if (!ProjectInfo.IsLoading)
			{
				Changeable.WatchResource(mObjectRes, value, OnObjectChanged, OnObjectDeleted);
			}

			Changeable.SetValueAndThrowChangeIn(value, ref mObjectRes, this, nameof(objectId), true);
			// Raises a second notification named "objectId", since CallerMemberName inside a
			// setter gives the property name.
			Throw_Change();
		}
	}
	private GMObject? mObjectRes;

	/// <summary>
	/// Must run after the object is assigned; it begins watching mObjectRes with null as the
	/// previous resource, so renames and deletions of an object loaded earlier are observed.
	/// </summary>
	internal void SetOwner(IChangeable _owner)
	{
		Owner = _owner;
		Changeable.WatchResource(null, mObjectRes, OnObjectChanged, OnObjectDeleted);
	}

	private void OnObjectChanged(object _sender, string _property)
	{
		// Only a rename marks the owning room dirty; other property changes of the followed object
		// are ignored.
		if (_property == "name")
		{
			OwnerRoom?.SetDirty();
		}
	}

	private void OnObjectDeleted(object _sender)
	{
		// Goes through the property setter, so the watch update, inheritance break and change
		// notifications run as for any other write.
		objectId = null;
	}

	internal void BreakInheritance()
	{
		// inherit is cleared before copying so that the property setters called by
		// UpdateInheritance see inherit off and do not start another copy.
		var wasInherited = inherit;
		inherit = false;
		if (wasInherited)
		{
			UpdateInheritance();
		}
	}

	private void UpdateInheritance()
	{
		if (inheritedSettings != null)
		{
			// Example: with the source at xview 5 and yview 7, writing xview = 10 copies 5 and 7
			// locally, then the setter stores 10, leaving xview 10 and yview 7.
			foreach (var property in GetType().GetProperties())
			{
				if (Attribute.IsDefined(property, typeof(CanInheritAttribute)))
				{
					try
					{
						// An exception from any single property is caught, so the loop goes on
						// with the remaining properties.
						property.SetValue(this, property.GetValue(inheritedSettings));
					}
					catch (Exception)
					{
					}
				}
			}
		}
		// Runs even when there is no source, adding to the notification already raised by the
		// inherit setter.
		Throw_Change(nameof(inherit));
	}

	#region IChangeable

	[InspectableIgnore]
	[UndoDisable]
	[IgnoreDataMember]
	public IChangeable? Owner { get; set; }

	bool IChangeable.EventsSuppressed { get; set; }

	void IChangeable.PreUndo() => Owner?.PreUndo();

	/// <summary>
	/// Undo and redo return this view itself, while the Pre and Post hooks are forwarded to the
	/// owner.
	/// </summary>
	object IChangeable.Undo() => this;

	void IChangeable.PostUndo() => Owner?.PostUndo();

	void IChangeable.PreRedo() => Owner?.PreRedo();

	object IChangeable.Redo() => this;

	void IChangeable.PostRedo() => Owner?.PostRedo();

	void IChangeable.StoreUndoCommand(IUndoCommand? _cmd)
	{
		// Null commands are dropped; others are stored by the owner chain, so this view keeps no
		// undo history of its own.
		if (_cmd == null)
		{
			return;
		}

		Owner?.StoreUndoCommand(_cmd);
	}

	public void Throw_Change([CallerMemberName] string? _property = null, object? _object = null, bool _setDirty = true)
	{
		// Defaults to this view, so owners receive the view as the changed object unless a caller
		// passes another one.
		_object ??= this;

		Changeable.ThrowChangeIn(watchedProperties, _property, _object);

		// The same property name, object and dirty flag are passed up, so each ancestor notifies
		// its own watchers in turn.
		Owner?.Throw_Change(_property, _object, _setDirty);
	}

	void IChangeable.StartWatchingForChange(ChangedEventCallback _callback, string? _property)
	{
		Changeable.StartWatchingForChangeIn(watchedProperties, _callback, _property);
	}

	void IChangeable.StopWatchingForChange(ChangedEventCallback _callback, string? _property)
	{
		Changeable.StopWatchingForChangeIn(watchedProperties, _callback, _property);
	}

	#endregion
}
