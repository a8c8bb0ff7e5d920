/*
 * Keeps a separate undo history for each resource. Each history is a list with the newest command
 * at index 0, plus an Index that counts how many entries from the front are currently undone.
 * StoreUndoCommand drops those undone entries and pushes the new command at the front. Undo runs
 * the entry at Index and then moves Index up by one; Redo moves Index down by one and runs that
 * entry. State changes call Throw_Change, which notifies local watchers and then Owner. Undo and
 * Redo do not call the Pre and Post methods, so callers that want those notifications must make
 * those calls around them.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

namespace SolbeTec.Resources
{
	public sealed class UndoStack
	{
		// Strings used to describe a change in the Stack
		public const string PreUndoAction = "PreUndo";
		public const string UndoAction = "Undo";
		public const string PostUndoAction = "PostUndo";
		public const string PreRedoAction = "PreRedo";
		public const string RedoAction = "Redo";
		public const string PostRedoAction = "PostRedo";
		public const string NewUndoAction = "NewUndoAction";
		public const string UndoSystemActive = "UndoSystemActive";
		
		/// <summary>
		/// Holds one history per resource. StoreUndoCommand creates an entry lazily, and Clear
		/// removes it.
		/// </summary>
		private readonly Dictionary<ResourceBase, UndoStackContext> contexts = new Dictionary<ResourceBase, UndoStackContext>();

		private readonly Dictionary<string, List<ChangedEventCallback>> watchedProperties = new Dictionary<string, List<ChangedEventCallback>>();

		private bool mIsActive;

		[SolbeTec.Inspector.InspectableIgnore]
		[UndoDisable]
		[IgnoreDataMember]
		public IChangeable Owner { get; set; }

		public bool EventsSuppressed { get; set; }

		/// <summary>
		/// The setter raises UndoSystemActive on every assignment, even when the value does not
		/// change.
		/// </summary>
		public bool IsActive
		{
			get { return mIsActive; }
			set
			{
				mIsActive = value;
				Throw_Change(UndoSystemActive);
			}
		}

		/// <summary>
		/// This is an iterator, so the null and lookup checks run only when enumeration starts. It
		/// yields the newest command first.
		/// </summary>
		public IEnumerable<IUndoCommand> ReadStack(ResourceBase resourceContext)
		{
			if (resourceContext == null)
				yield break;
			UndoStackContext context;
			if (!contexts.TryGetValue(resourceContext, out context))
				yield break;
				
			foreach (IUndoCommand cmd in context.Stack)
			{
				yield return cmd;
			}
		}

		public int GetIndex(ResourceBase resourceContext)
		{
			if (resourceContext == null)
				return 0;
			UndoStackContext context;
			if (!contexts.TryGetValue(resourceContext, out context))
				return 0;
			return context.Index;
		}

		/// <summary>
		/// Index &lt; Count means some entry is not yet undone. For example, with Count 3 and Index
		/// 3 everything is undone, so this returns false.
		/// </summary>
		public bool CanUndo(ResourceBase resourceContext)
		{
			if (resourceContext == null)
				return false;
			UndoStackContext context;
			if (!contexts.TryGetValue(resourceContext, out context))
				return false;
			return IsActive && 0 < context.Stack.Count && context.Index < context.Stack.Count;
		}

		/// <summary>
		/// Any undone entry can be redone, so this only needs Index &gt; 0.
		/// </summary>
		public bool CanRedo(ResourceBase resourceContext)
		{
			if (resourceContext == null)
				return false;
			UndoStackContext context;
			if (!contexts.TryGetValue(resourceContext, out context))
				return false;
			return IsActive && 0 < context.Index;
		}

		public bool SaveStack(string _path)
		{
			return false;
		}

		public void LoadStack(string _path)
		{
		}

		public bool Remove(IUndoCommand _cmd)
		{
			UndoStackContext context;
			if (_cmd == null || !contexts.TryGetValue(_cmd.Context, out context))
				return false;
			var ret = context.Stack.Remove(_cmd);
			if (ret)
				Throw_Change(NewUndoAction);
			return ret;
		}

		/// <summary>
		/// When the system is inactive, only _force clears the history. The whole history for the
		/// resource is dropped, and the notification fires even if the resource had no entry.
		/// </summary>
		public bool Clear(ResourceBase resourceContext, bool _force = false)
		{ // clears given resource's undo context
			if (!_force && !IsActive)
				return false;

			contexts.Remove(resourceContext);
			Throw_Change(NewUndoAction);
			return true;
		}

		public void PreUndo()
		{
			Throw_Change(PreUndoAction);
			Owner?.PreUndo();
		}

		public object Undo(ResourceBase resourceContext)
		{
			if (resourceContext == null)
				return null;
			UndoStackContext context;
			if (!contexts.TryGetValue(resourceContext, out context))
				return null;
				
			if (context.Stack.Count > context.Index && context.Index >= 0)
			{
				// The post-increment runs the current entry and then steps past it. For example,
				// with Stack [C,B,A] and Index 0, C is undone and Index becomes 1.
				IUndoRedoCommand cmd = context.Stack.ElementAt(context.Index++) as IUndoRedoCommand;
				// Index has already advanced at this point, so an entry that is not an
				// IUndoRedoCommand is stepped over without raising an event.
				if (cmd == null)
					return null;
				object ret = cmd.Undo();
				Throw_Change(UndoAction);
				return ret;
			}

			return null;
		}

		public void PostUndo()
		{
			Throw_Change(PostUndoAction);
			Owner?.PostUndo();
		}

		public void PreRedo()
		{
			Throw_Change(PreRedoAction);
			Owner?.PreRedo();
		}

		public object Redo(ResourceBase resourceContext)
		{
			if (resourceContext == null)
				return null;
			UndoStackContext context;
			if (!contexts.TryGetValue(resourceContext, out context))
				return null;
			
			if (0 < context.Index)
			{
				// The pre-decrement steps back onto the most recently undone entry. For example,
				// with Index 1, Stack[0] is redone and Index becomes 0.
				IUndoRedoCommand cmd = context.Stack.ElementAt(--context.Index) as IUndoRedoCommand;
				if (cmd == null)
					return null;
				object ret = cmd.Redo();
				Throw_Change(RedoAction);
				return ret;
			}

			return null;
		}

		public void PostRedo()
		{
			Throw_Change(PostRedoAction);
			Owner?.PostRedo();
		}

		// "Append"  - not quite appending, this is when we want to store an Undo action
		public void StoreUndoCommand(IUndoCommand _cmd)
		{
			if (!IsActive) // don't want undo getting in the way when we don't want it
				return;
			if (_cmd == null)
				return;

			// Stack commands change an existing history instead of being recorded in it.
			if (_cmd is IUndoStackCommand)
			{
				ProcessStackCommand((IUndoStackCommand)_cmd, ((IUndoStackCommand)_cmd).Context);
				return;
			}
			
			UndoStackContext context = null;
			// A new history is created the first time a resource stores a command. A null Context
			// leaves context null, and the command is dropped below.
			if (_cmd.Context != null && !contexts.TryGetValue(_cmd.Context, out context))
			{
				context = new UndoStackContext();
				contexts[_cmd.Context] = context;
			}
			
			if (context == null)
				return;
				
			// Discards the undone entries at the front, which loses the redo history. For example,
			// with [C,B,A] and Index 2, C and B are removed; storing D then gives [D,A].
			while (0 < context.Index && context.Stack.Count > 0)
			{
				context.Stack.RemoveAt(0);
				context.Index--;
			}
			
			context.Index = 0;
			context.Stack.Insert(0, _cmd);

			IUndoRedoCommand rCmd = _cmd as IUndoRedoCommand;
			// When the recorded property carries UndoCollapseAttribute, a
			// CollapseRepeatedUndoCommand(0) is applied to this resource's history.
			if (null != rCmd && (rCmd.PropertyLocator?.GetProperty()?.Item2?.IsDefined(typeof(UndoCollapseAttribute)) ?? false))
				ProcessStackCommand(new CollapseRepeatedUndoCommand(0), _cmd.Context);
			
			Throw_Change(NewUndoAction);
		}

		private void ProcessStackCommand(IUndoStackCommand _cmd, ResourceBase _context)
		{
			UndoStackContext context;
			if (_context == null || !contexts.TryGetValue(_context, out context))
				return;
			_cmd.Perform(context);
		}

		/// <summary>
		/// _object defaults to this stack. Local watchers are notified before Owner.
		/// </summary>
		public void Throw_Change([CallerMemberName] string _property = null, object _object = null, bool _setDirty = false)
		{
			if (_object == null)
				_object = this;
			Changeable.ThrowChangeIn(watchedProperties, _property, _object);
			Owner?.Throw_Change(_property, _object, _setDirty);
		}

		public void StartWatchingForChange(ChangedEventCallback _callback, string _property = null)
		{
			Changeable.StartWatchingForChangeIn(watchedProperties, _callback, _property);
		}

		public void StopWatchingForChange(ChangedEventCallback _callback, string _property = null)
		{
			Changeable.StopWatchingForChangeIn(watchedProperties, _callback, _property);
		}
	}

	/// <summary>
	/// Stack is ordered newest first. Index stays between 0 and Stack.Count and counts the undone
	/// entries at the front.
	/// </summary>
	public sealed class UndoStackContext
	{
		public List<IUndoCommand> Stack { get; }
		public int Index { get; set; }

		public UndoStackContext()
		{
			Stack = new List<IUndoCommand>();
			Index = 0;
		}
	}
}
