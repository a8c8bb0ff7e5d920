/*
 * Two-dimensional points that report changes through IChangeable. A Point keeps its own table of
 * change watchers and an optional Owner. Throw_Change notifies the local watchers and then
 * forwards the same property, object and dirty flag to the Owner; the undo and redo hooks and
 * StoreUndoCommand also pass up to the Owner. This lets a point held inside a larger object route
 * notifications and undo bookkeeping to it. PathPoint adds a speed that raises a change when set,
 * and helper methods give exact comparison, dot product, length and in-place normalisation.
 */
using System;
using System.Text.Json.Serialization;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using EvdaRen.Server.Assets;
using SolbeTec.Inspector;

namespace SolbeTec.Resources;

[DataContract]
public class PathPoint : Point
{
	private float mSpeed;

	/// <summary>
	/// Throw_Change takes the caller member name, so setting speed raises a change for "speed".
	/// </summary>
	[DataMember]
	public float speed { get => mSpeed; set { mSpeed = value; Throw_Change(); } }

	/// <summary>
	/// The base constructor sets x and y first; Owner is still null at that point, so the speed
	/// change goes no further than this point's own watchers.
	/// </summary>
	public PathPoint(float _x, float _y, float _speed) : base(_x, _y)
	{
		speed = _speed;
	}
}

[DataContract]
public class Point : IChangeable
{
	private readonly Dictionary<string, List<ChangedEventCallback>> watchedProperties = new Dictionary<string, List<ChangedEventCallback>>();

	protected float mX;
	protected float mY;

	[DataMember]
	public float x
	{
		get => Changeable.GetValue(mX);
		set => Changeable.SetValueAndThrowChangeIn(value, ref mX, this);
	}

	[DataMember]
	public float y
	{
		get => Changeable.GetValue(mY);
		set => Changeable.SetValueAndThrowChangeIn(value, ref mY, this);
	}

	public Point(float _x, float _y)
	{
		x = _x;
		y = _y;
	}

	public Point()
	{
	}

	/// <summary>
	/// Not serialized; it must be assigned for changes, undo hooks and stored commands to reach an
	/// enclosing object.
	/// </summary>
	[InspectableIgnore, UndoDisableAttribute, IgnoreDataMember]
	public IChangeable Owner
	{
		get;
		set;
	}

	bool IChangeable.EventsSuppressed { get; set; }

	void IChangeable.PreUndo()
	{
		Owner?.PreUndo();
	}

	object IChangeable.Undo()
	{
		return this;
	}

	void IChangeable.PostUndo()
	{
		Owner?.PostUndo();
	}

	void IChangeable.PreRedo()
	{
		Owner?.PreRedo();
	}

	object IChangeable.Redo()
	{
		return this;
	}

	void IChangeable.PostRedo()
	{
		Owner?.PostRedo();
	}

	/// <summary>
	/// Null commands are dropped; others go to the Owner, and with no Owner they are discarded.
	/// </summary>
	void IChangeable.StoreUndoCommand(IUndoCommand _cmd)
	{
		if (_cmd == null)
			return;

		Owner?.StoreUndoCommand(_cmd);
	}

	/// <summary>
	/// _object defaults to this, and that same object travels up the Owner chain, so a watcher on
	/// an enclosing object is told which point changed.
	/// </summary>
	public void Throw_Change([CallerMemberName] string _property = null, object _object = null, bool _setDirty = true)
	{
		if (_object == null)
			_object = this;

		Changeable.ThrowChangeIn(watchedProperties, _property, _object);

		Owner?.Throw_Change(_property, _object, _setDirty);
	}

	void IChangeable.StartWatchingForChange(ChangedEventCallback _callback, string _property)
	{
		Changeable.StartWatchingForChangeIn(watchedProperties, _callback, _property);
	}

	void IChangeable.StopWatchingForChange(ChangedEventCallback _callback, string _property)
	{
		Changeable.StopWatchingForChangeIn(watchedProperties, _callback, _property);
	}

    #region Helper Functions

    //  Helper functions for vector (point) maths

    /// <summary>
    /// Is this point the same location as the other point?
    /// </summary>
    public bool SameAs(Point _otherPoint)
    {
        if ((x == _otherPoint.x) && (y == _otherPoint.y))
            return true;

        return false;
    }

	/// <summary>
	/// Length is taken once before either division, so y is divided by the original length: (3, 4)
	/// has length 5 and becomes (0.6, 0.8), returning false. A zero length sets both coordinates to
	/// 0 and returns true.
	/// </summary>
	public bool Normalise()
	{
        float length = Length();
        if (length == 0)
        {
            x = 0.0f;
            y = 0.0f;
            return true;
        }

        x /= length;
        y /= length;

		return false;
    }

	public float Dot(Point _otherPoint)
	{
	    return (x * _otherPoint.x + y * _otherPoint.y);
	}

	public float Length()
	{
	    return (float)Math.Sqrt(x * x + y * y);
	}

	/// <summary>
	/// Applies the same exact comparison as SameAs.
	/// </summary>
	public bool Matches(Point _otherPoint)
	{
		if (x == _otherPoint.x && y == _otherPoint.y)
			return true;

		return false;
	}

    #endregion
}
