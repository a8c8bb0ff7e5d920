/*
 * Base for adapters that wrap one ResourceBase and add type-specific behaviour. Lifecycle and
 * project hooks are empty virtuals for subclasses to override. Change watching, change
 * notification and event suppression go straight to the wrapped resource. The IChangeable undo and
 * redo members do nothing and return the adapter itself, and Owner always reflects the resource's
 * owner. Per-property feature flags come from a map that subclasses supply by overriding
 * FeatureFlagsOfProperties.
 */
using System.Collections.Generic;
using BindingFlags = System.Reflection.BindingFlags;
using CallerMemberNameAttribute = System.Runtime.CompilerServices.CallerMemberNameAttribute;
using MethodImpl = System.Runtime.CompilerServices.MethodImplAttribute;
using MethodImplOptions = System.Runtime.CompilerServices.MethodImplOptions;
using PropertyInfo = System.Reflection.PropertyInfo;
using SolbeTec.Resources.ExecutableCommandFramework;

namespace SolbeTec.Resources
{
	public abstract class ResourceAdapter : IChangeable
	{
		public ResourceBase Resource { get; }
		/// <summary>
		/// This map is empty unless a subclass overrides it; keys are property names and values are
		/// the flag text that FeatureFlagFor returns.
		/// </summary>
		protected virtual Dictionary<string, string> FeatureFlagsOfProperties { get; } =
			new Dictionary<string, string>();
		
		public ResourceAdapter(ResourceBase _resource) =>
			Resource = _resource;

		#region Methods

		public virtual void PreDelete() { }
		public virtual void Deleted() { }
		public virtual void Restored() { }
		public virtual void Refresh() { }
		public virtual void Renamed(string _oldName) { }
		public virtual void PostDeserialise(GMProject _project) { }
		public virtual void PostImport(GMProject _project) { }
		public virtual void PostDuplicate(ResourceBase _from) { }

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void StartWatchingForChange(ChangedEventCallback _callback, string _property) =>
			Resource.StartWatchingForChange(_callback, _property);

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void StopWatchingForChange(ChangedEventCallback _callback, string _property) =>
			Resource.StopWatchingForChange(_callback, _property);

		/// <summary>
		/// With no property argument, CallerMemberName supplies the caller's name, so a setter of a
		/// property Size reports "Size"; _setDirty defaults to true.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void Throw_Change
			(
				[CallerMemberName] string _property = null,
				object _object = null,
				bool _setDirty = true
			) =>
			Resource.Throw_Change(_property, _object, _setDirty);
		#endregion // Methods

		#region IChangeable Interface

		[UndoDisableAttribute]
		public IChangeable Owner { get => Resource.Owner; set { } }
		public bool EventsSuppressed { get => Resource.EventsSuppressed; set => Resource.EventsSuppressed = value; }
		
		// Undo
		public void PreUndo() { }
		public object Undo() =>
			this;
		public void PostUndo() { }
		
		// Redo
		public void PreRedo() { }
		public object Redo() =>
			this;
		public void PostRedo() { }
		
		public void StoreUndoCommand(IUndoCommand _cmd) { }
		
		#endregion // IChangeable Interface

		#region Virtual Methods

		public virtual IEnumerable<IExecutableCommand> GetSaveCommands()
		{
			yield break;
		}
		public virtual void AddedToProject(GMProject _project) { }
		public virtual void Finalise() { }
		/// <summary>
		/// This returns null, not an empty list, unless a subclass overrides it.
		/// </summary>
		public virtual List<string> GetAssociatedScriptFiles() =>
			default;

		public virtual void PostUpgrade() { }
		#endregion // Virtual Methods

		#region Properties

		/// <summary>
		/// Returns the Feature Flag of the properties of the adapter. This will be null if no Flag was defined explicitly.
		/// </summary>
		public string FeatureFlagFor(string propertyName)
		{
			// A missing key leaves featureFlag null, and that null is returned; a null
			// propertyName throws from the dictionary.
			FeatureFlagsOfProperties.TryGetValue(propertyName, out string featureFlag);
			return featureFlag;
		}
		#endregion // Properties
	}
}
