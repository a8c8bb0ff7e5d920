/*
 * Undo commands not tied to one collection: one merges a run of consecutive property commands on
 * an undo stack, and two wrap caller-supplied delegates. CollapseRepeatedUndoCommand works on an
 * UndoStackContext, reading its Stack and resetting its Index. The delegate commands return their
 * focus object from Undo and Redo and expose no property locator.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using EvdaRen.Server.Assets;

namespace SolbeTec.Resources;

public class CollapseRepeatedUndoCommand : IUndoStackCommand
{
	private int mStart;

	public ResourceBase Context
	{
		// Reading Context always throws InvalidOperationException.
		get => throw new InvalidOperationException();
	}

	public string Description
	{
		get => "Collapsed multiple undo commands";
	}

	public CollapseRepeatedUndoCommand(int start = 0)
	{
		mStart = start;
	}

	/// <summary>
	/// Starting at mStart, end moves over the following entries that are IPropertyUndoCommand and
	/// for which start_property != next_property is false. The first entry then takes the last
	/// entry's IFrom, and the rest of the run is removed. For example, with mStart 0 and entries 0
	/// to 3 matching, end is 3, RemoveRange(1, 3) leaves one entry, and Index becomes 0.
	/// </summary>
	public void Perform(UndoStackContext context)
	{		
		if (mStart >= context.Stack.Count)
			return;

		var start_command = context.Stack[mStart] as IPropertyUndoCommand;
		if (start_command == null)
			return;

		var start_property = start_command.PropertyLocator.GetProperty();

		var end = mStart;
		for (int i = mStart + 1; i < context.Stack.Count; ++i)
		{
			var next_command = context.Stack[i] as IPropertyUndoCommand;
			if (next_command == null)
				break;

			var next_property = next_command.PropertyLocator.GetProperty();

			if (start_property != next_property)
				break;

			end = i;
		}

		if (end > 0)
		{
			var end_command = context.Stack[end] as IPropertyUndoCommand;
			if (end_command == null)
				return;

			start_command.IFrom = end_command.IFrom;
			context.Stack.RemoveRange(mStart + 1, end - mStart);
			context.Index = 0;
		}
	}
}

public class UndoActionCommand : IUndoRedoCommand
{
	private readonly string mDescription;
	private UndoFocus mObject;
	private Action UndoAction;
	private Action RedoAction;

	public ResourceBase Context
	{
		// The first element of the focus's Ids, or null when there are none.
		get => mObject.Ids.FirstOrDefault();
	}

	public UndoActionCommand(string _description, UndoFocus _object, Action _undo, Action _redo)
	{
		mDescription = _description;
		mObject = _object;
		UndoAction = _undo;
		RedoAction = _redo;
	}

	public object Undo()
	{
		UndoAction();
		return mObject;
	}

	public object Redo()
	{
		RedoAction();
		return mObject;
	}

	public string Description
	{
		get => mDescription;
	}


	public ResourceLocator PropertyLocator
	{
		get
		{
			return null;
		}
	}

	/// <summary>
	/// Follows the ShouldSerialize naming pattern, which serializers such as Json.NET check before
	/// writing Description.
	/// </summary>
	public bool ShouldSerializeDescription()
	{
		return false;
	}
}


public sealed class UndoActionContextCommand : IUndoRedoCommand
{
	private readonly object mContext;
	private readonly UndoFocus mFocus;

	private readonly ContextAction UndoAction;
	private readonly ContextAction RedoAction;

	public ResourceBase Context
	{
		get => mFocus?.Ids.FirstOrDefault();
	}

	public string Description
	{
		get;
	}

	public ResourceLocator PropertyLocator
	{
		get
		{
			return null;
		}
	}

	public bool ShouldSerializeDescription()
	{
		return false;
	}

	public UndoActionContextCommand(string _description, UndoFocus _focus, object _context, ContextAction _undo, ContextAction _redo)
	{
		// The focus is required because it is passed to both delegates and returned by Undo and
		// Redo.
		if (_focus == null)
			throw new Exception("Focus is null");

		Description = _description;
		mContext = _context;
		mFocus = _focus;

		UndoAction = _undo;
		RedoAction = _redo;
	}

	public object Undo()
	{
		UndoAction(mContext, mFocus);

		return mFocus;
	}

	public object Redo()
	{
		RedoAction(mContext, mFocus);

		return mFocus;
	}
}
