/*
 * Defines the data that sequence keyframes carry, plus the modifier tags, all as [DataContract]
 * types. Asset keyframes pass a referenced resource to the AssetKeyframe base, and each Clone
 * rebuilds from Id cast to the expected asset type. Curve-based keyframes duplicate an embedded
 * curve when there is one. BoolKeyframe, MessageEventKeyframe, MomentsEventKeyframe and
 * StringKeyframe implement IChangeable themselves: they keep per-property watcher lists and
 * forward undo, redo and change notices to an Owner. Types tagged with ISerialiserTypeTag write
 * their runtime class name and a fixed "2.0" version, and ignore both values when read back.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.Serialization;
using GMSCLibrary;
using SolbeTec.Inspector;
using SolbeTec.Resources.FastSerialisation;
using SolbeTec.Resources.WELREZO.Data;
using SolbeTec.Resources.YYPSerialiser;

namespace SolbeTec.Resources
{
	#region Asset Event Keyframes

	/// <summary>
	/// Clone passes Id through an `as` cast, so if Id holds something other than a GMSprite, the
	/// clone's base receives null.
	/// </summary>
	[DataContract]
	public class AssetSpriteKeyframe : AssetKeyframe
	{
		public AssetSpriteKeyframe() {}
		public AssetSpriteKeyframe( GMSprite _sprite ) : base( _sprite ) {}

		public override IKeyframeData Clone()
		{
			return new AssetSpriteKeyframe( this.Id as GMSprite );
		}
	};

	/// <summary>
	/// Same clone pattern as AssetSpriteKeyframe, with the asset cast to GMObject.
	/// </summary>
	[DataContract]
	public class AssetInstanceKeyframe : AssetKeyframe
	{
		public AssetInstanceKeyframe() {}
		public AssetInstanceKeyframe( GMObject _object ) : base( _object ) {}

		public override IKeyframeData Clone()
		{
			return new AssetInstanceKeyframe( this.Id as GMObject );
		}
	};

	/// <summary>
	/// Same clone pattern as AssetSpriteKeyframe, with the asset cast to GMSequence.
	/// </summary>
	[DataContract]
	public class AssetSequenceKeyframe : AssetKeyframe
	{
		public AssetSequenceKeyframe() {}
		public AssetSequenceKeyframe( GMSequence _sequence ) : base( _sequence ) {}

		public override IKeyframeData Clone()
		{
			return new AssetSequenceKeyframe( this.Id as GMSequence );
		}
	};

	/// <summary>
	/// Same clone pattern as AssetSpriteKeyframe, with the asset cast to GMParticleSystem.
	/// </summary>
	[DataContract]
	public class AssetParticleSystemKeyframe : AssetKeyframe
	{
		public AssetParticleSystemKeyframe() {}
		public AssetParticleSystemKeyframe( GMParticleSystem _asset ) : base( _asset ) {}

		public override IKeyframeData Clone()
		{
			return new AssetParticleSystemKeyframe( this.Id as GMParticleSystem );
		}
	};

	[DataContract]
	public class AudioKeyframe : AssetKeyframe
	{
		[DataMember]
		public eSoundMode Mode { get; set; }

		/// <summary>
		/// Both constructors start Mode at Single, so a keyframe built in code plays in Single mode
		/// until Mode is set.
		/// </summary>
		public AudioKeyframe()
		{
			Mode = eSoundMode.Single;
		}
		public AudioKeyframe( GMSound _sound ) : base( _sound )
		{
			Mode = eSoundMode.Single;
		}

		/// <summary>
		/// Mode is passed on to the clone.
		/// </summary>
		public override IKeyframeData Clone()
		{
			return new AudioKeyframe( this.Id as GMSound ) { Mode = this.Mode };
		}
	}

	/// <summary>
	/// Clone keeps only the script reference; an Id that is not a GMScript becomes null in the
	/// clone.
	/// </summary>
	[DataContract]
	public class CodeKeyframe : AssetKeyframe
	{
		public CodeKeyframe() {}
		public CodeKeyframe( GMScript _script ) : base( _script ) {}

		public override IKeyframeData Clone()
		{
			return new CodeKeyframe( this.Id as GMScript );
		}
	};

	/// <summary>
	/// Clone keeps only the frame reference; an Id that is not a GMSpriteFrame becomes null in the
	/// clone.
	/// </summary>
	[DataContract]
	public class SpriteFrameKeyframe : AssetKeyframe
	{
		public SpriteFrameKeyframe() {}
		public SpriteFrameKeyframe( GMSpriteFrame _frame ) : base( _frame ) {}

		public override IKeyframeData Clone()
		{
			return new SpriteFrameKeyframe( this.Id as GMSpriteFrame );
		}
	};

	[DataContract]
	public class AssetTextKeyframe : AssetKeyframe
	{
		/// <summary>
		/// Format version 1 of this keyframe, paired with the upgrade and downgrade steps below.
		/// </summary>
		public const int GMSCVersion = 1;

		/// <summary>
		/// Upgrading needs no edits: version 0 data only lacks Origin and WrapMode, so the record
		/// is returned as it is and converted to a VersionChangeResult.
		/// </summary>
		public static GMSCJsonLibrary.Versioning.VersionChangeResult Serialisation_Upgrade_v0_to_v1( GMSCJsonTree.GMRecord rootRecord )
		{
			return rootRecord;
		}

		public static GMSCJsonLibrary.Versioning.VersionChangeResult Serialisation_Downgrade_v1_to_v0( GMSCJsonTree.GMRecord rootRecord )
		{
			// We can cleanly downgrade to unversioned by simply removing the two new members.
			rootRecord.EnsureRemoved( "Origin" );
			rootRecord.EnsureRemoved( "WrapMode" );
			return rootRecord;
		}

		public AssetTextKeyframe() {}
		public AssetTextKeyframe( GMFont _font ) : base( _font ) {}

		[DataMember]
		public string Text { get; set; }
		[DataMember]
		public bool Wrap { get; set; }

		[DataMember]
		public eTextWrapMode WrapMode { get; set; }
		/// <summary>
		/// For a serialiser that honours the ShouldSerialize pattern, WrapMode is written only when
		/// it differs from LineBreak.
		/// </summary>
		public bool ShouldSerializeWrapMode() { return WrapMode != eTextWrapMode.LineBreak; }
		[DataMember]
		public int Alignment { get; set; }
		[DataMember]
		public eOrigin Origin { get; set; }
		/// <summary>
		/// For a serialiser that honours the ShouldSerialize pattern, Origin is written only when
		/// it differs from UpperLeft.
		/// </summary>
		public bool ShouldSerializeOrigin() { return Origin != eOrigin.UpperLeft; }
		[DataMember]
		public bool EnableEffects { get; set; }
		[DataMember]
		public bool EnableGlow { get; set; }
		[DataMember]
		public bool EnableOutline { get; set; }
		[DataMember]
		public bool EnableShadow { get; set; }

		/// <summary>
		/// Read-only view of Id; it is null when Id is not a GMFont.
		/// </summary>
		public GMFont Font
		{
			get { return this.Id as GMFont; }
		}

		/// <summary>
		/// Copies each data member by hand, so a new member that is not also added here is lost on
		/// cloning.
		/// </summary>
		public override IKeyframeData Clone()
		{
			return new AssetTextKeyframe( Font )
			{
				Text = this.Text,
				Wrap = this.Wrap,
				WrapMode = this.WrapMode,
				Alignment = this.Alignment,
				Origin = this.Origin,
				EnableEffects = this.EnableEffects,
				EnableGlow = this.EnableGlow,
				EnableOutline = this.EnableOutline,
				EnableShadow = this.EnableShadow
			};
		}
	};

	#endregion

    #region Animation Event Keyframes

	/// <summary>
	/// A curve keyframe that also carries an audio effect parameter.
	/// </summary>
	[DataContract]
	public class AudioEffectKeyframe : AnimCurveKeyframe
	{
		[DataMember]
		public AudioEffectParameter Parameter;

		#region Constructors

		/// <summary>
		/// Starts with a fresh parameter object.
		/// </summary>
		public AudioEffectKeyframe()
		{
			this.Parameter = new AudioEffectParameter();
		}
		/// <summary>
		/// Stores the given parameter reference without copying it.
		/// </summary>
		public AudioEffectKeyframe( AudioEffectParameter parameter )
		{
			this.Parameter = parameter;
		}

		/// <summary>
		/// Used only by Clone: it takes the source's curve id together with an already duplicated
		/// curve, or null.
		/// </summary>
		private AudioEffectKeyframe( GMAnimCurve _animCurve, GMAnimCurve _curve )
			: base( _animCurve, _curve )
		{
		}

		/// <summary>
		/// Leaves Parameter null, because it is assigned only in the other public constructors.
		/// </summary>
		public AudioEffectKeyframe( GMAnimCurve _animCurve, bool _embedded, GMRealTrack _realTrack )
			: base( _animCurve, _embedded, _realTrack )
		{
		}

		#endregion

		/// <summary>
		/// Duplicates only an embedded curve so edits to the clone's curve don't reach the source;
		/// the curve id is kept as is.
		/// </summary>
		public override IKeyframeData Clone()
		{
			var curve = EmbeddedAnimCurve;
			if ( EmbeddedAnimCurve != null )
			{
				curve = EmbeddedAnimCurve.DuplicateSimple() as GMAnimCurve;
			}

			var ret = new AudioEffectKeyframe( this.AnimCurveId, curve );
			// The parameter is assigned straight across from the source, not rebuilt.
			ret.Parameter = this.Parameter;

			return ret;
		}
	}

	/// <summary>
	/// A keyframe holding one boolean that does its own change tracking instead of inheriting it.
	/// </summary>
	[DataContract]
	public class BoolKeyframe : IKeyframeData, ISerialiserTypeTag, IChangeable
	{
		/// <summary>
		/// The getter reports the runtime class name and the setter discards any incoming value, so
		/// a renamed tag in stored data cannot change what is written next.
		/// </summary>
		[DataMember]
		public string resourceType
		{
			get { return GetType().Name; }
			set {}
		}

		[DataMember]
		public string resourceVersion
		{
			// A fixed version string, written with each keyframe and ignored when read back.
			get { return "2.0"; }
			set {}
		}

		[DataMember]
		public bool Value { get; set; }

		public BoolKeyframe() { }
		public BoolKeyframe( bool value )
		{
			this.Value = value;
		}

		public IKeyframeData Clone()
		{
			return new BoolKeyframe( this.Value );
		}

		/// <summary>
		/// There is nothing to re-link after loading, because the keyframe holds only a value.
		/// </summary>
		public void PostDeserialise( GMProject _project, ResourceBase _parent )
		{
		}


		/// <summary>
		/// Returns null because this keyframe references no resource.
		/// </summary>
		public ResourceBase GetResource()
		{
			return null;
		}

		#region Implementation of IChangeable

		/// <summary>
		/// Maps a property name to the callbacks watching it; the shared Changeable helpers read
		/// and update it.
		/// </summary>
		private readonly Dictionary<string, List<ChangedEventCallback>> watchedProperties = new Dictionary<string, List<ChangedEventCallback>>();

		/// <summary>
		/// Excluded from serialisation, the inspector and undo tracking, so it is not restored on
		/// load and has to be set by whatever contains the keyframe.
		/// </summary>
		[InspectableIgnore]
		[UndoDisable]
		[IgnoreDataMember]
		public IChangeable Owner { get; set; }


		/// <summary>
		/// Stored only: Throw_Change in this class does not check it.
		/// </summary>
		bool IChangeable.EventsSuppressed { get; set; }

		/// <summary>
		/// The undo and redo hooks only relay to Owner; with no owner they do nothing.
		/// </summary>
		void IChangeable.PreUndo()
		{
			if ( Owner != null )
			{
				Owner.PreUndo();
			}
		}

		/// <summary>
		/// Returns the keyframe itself as the undo target and changes no state here.
		/// </summary>
		object IChangeable.Undo()
		{
			return this;
		}

		void IChangeable.PostUndo()
		{
			if ( Owner != null )
			{
				Owner.PostUndo();
			}
		}

		void IChangeable.PreRedo()
		{
			if ( Owner != null )
			{
				Owner.PreRedo();
			}
		}

		object IChangeable.Redo()
		{
			return this;
		}

		void IChangeable.PostRedo()
		{
			if ( Owner != null )
			{
				Owner.PostRedo();
			}
		}

		/// <summary>
		/// A null command is dropped; a non-null one is kept only if an Owner exists to store it.
		/// </summary>
		void IChangeable.StoreUndoCommand( IUndoCommand _cmd )
		{
			if ( _cmd == null )
			{
				return;
			}

			if ( Owner != null )
			{
				Owner.StoreUndoCommand( _cmd );
			}
		}

		/// <summary>
		/// Notifies local watchers first, then repeats the call on Owner with the same arguments,
		/// so a change travels up the owner chain. When no object is given, _object becomes this,
		/// so listeners further up see the keyframe where the change started. CallerMemberName
		/// fills _property with the calling member's name.
		/// </summary>
		public void Throw_Change( [System.Runtime.CompilerServices.CallerMemberName] string _property = null, object _object = null, bool _setDirty = true )
		{
			if ( _object == null )
			{
				_object = this;
			}

			Changeable.ThrowChangeIn( watchedProperties, _property, _object );

			if ( Owner != null )
			{
				Owner.Throw_Change( _property, _object, _setDirty );
			}
		}

		void IChangeable.StartWatchingForChange( ChangedEventCallback _callback,
		                                         string _property )
		{
			Changeable.StartWatchingForChangeIn( watchedProperties, _callback, _property );
		}

		void IChangeable.StopWatchingForChange( ChangedEventCallback _callback,
		                                         string _property )
		{
			Changeable.StopWatchingForChangeIn( watchedProperties, _callback, _property );
		}

		#endregion
	}

	/// <summary>
	/// A curve keyframe with a packed colour value.
	/// </summary>
	[DataContract]
	public class ColourKeyframe : AnimCurveKeyframe
	{
		[DataMember]
		public uint Colour { get; set; }

		#region Constructors

		public ColourKeyframe() {}
		public ColourKeyframe( uint _value )
		{
			this.Colour = _value;
		}

		public ColourKeyframe( GMAnimCurve _animCurve, bool _embedded, GMRealTrack _realTrack )
			: base( _animCurve, _embedded, _realTrack )
		{
		}

		/// <summary>
		/// Used only by Clone, which pairs the source's curve id with a duplicated embedded curve
		/// or null.
		/// </summary>
		private ColourKeyframe( GMAnimCurve _animCurve, GMAnimCurve _curve )
			: base( _animCurve, _curve )
		{
		}

		#endregion

		/// <summary>
		/// Same clone pattern as AudioEffectKeyframe: duplicate only an embedded curve, keep the
		/// id, copy the colour.
		/// </summary>
		public override IKeyframeData Clone()
		{
			var curve = EmbeddedAnimCurve;
			if ( EmbeddedAnimCurve != null )
			{
				curve = EmbeddedAnimCurve.DuplicateSimple() as GMAnimCurve;
			}

			var ret = new ColourKeyframe( this.AnimCurveId, curve );
			ret.Colour = this.Colour;
			return ret;
		}

		/// <summary>
		/// Adds nothing to the base step; it only calls it.
		/// </summary>
		public override void PostDeserialise( GMProject _project, ResourceBase _parent )
		{
			base.PostDeserialise( _project, _parent );
		}
	}

	/// <summary>
	/// Same standalone IChangeable forwarding as BoolKeyframe, holding a list of event strings.
	/// </summary>
	[DataContract]
	public class MessageEventKeyframe : IKeyframeData, ISerialiserTypeTag, IChangeable
	{
		[DataMember]
		public string resourceType
		{
			get { return GetType().Name; }
			set {}
		}

		[DataMember]
		public string resourceVersion
		{
			get { return "2.0"; }
			set {}
		}

		[DataMember]
		public List<string> Events { get; set; }


		public IKeyframeData Clone()
		{
			// Gives the clone its own list, so adding to or removing from one list does not affect
			// the other; a null list stays null.
			return new MessageEventKeyframe { Events = this.Events == null ? null : new List<string>( this.Events ) };
		}

		/// <summary>
		/// No links to restore after loading.
		/// </summary>
		public void PostDeserialise( GMProject _project, ResourceBase _parent )
		{
		}


		public ResourceBase GetResource()
		{
			return null;
		}

		#region Implementation of IChangeable

		/// <summary>
		/// Per-property watcher callbacks, used as in BoolKeyframe.
		/// </summary>
		private readonly Dictionary<string, List<ChangedEventCallback>> watchedProperties = new Dictionary<string, List<ChangedEventCallback>>();

		[InspectableIgnore]
		[UndoDisable]
		[IgnoreDataMember]
		public IChangeable Owner { get; set; }


		bool IChangeable.EventsSuppressed { get; set; }

		void IChangeable.PreUndo()
		{
			if ( Owner != null )
			{
				Owner.PreUndo();
			}
		}

		object IChangeable.Undo()
		{
			return this;
		}

		void IChangeable.PostUndo()
		{
			if ( Owner != null )
			{
				Owner.PostUndo();
			}
		}

		void IChangeable.PreRedo()
		{
			if ( Owner != null )
			{
				Owner.PreRedo();
			}
		}

		object IChangeable.Redo()
		{
			return this;
		}

		void IChangeable.PostRedo()
		{
			if ( Owner != null )
			{
				Owner.PostRedo();
			}
		}

		void IChangeable.StoreUndoCommand( IUndoCommand _cmd )
		{
			if ( _cmd == null )
			{
				return;
			}

			if ( Owner != null )
			{
				Owner.StoreUndoCommand( _cmd );
			}
		}

		/// <summary>
		/// Local watchers are called before the change goes up to Owner, in the same order as
		/// BoolKeyframe.
		/// </summary>
		public void Throw_Change( [System.Runtime.CompilerServices.CallerMemberName] string _property = null, object _object = null, bool _setDirty = true )
		{
			if ( _object == null )
			{
				_object = this;
			}

			Changeable.ThrowChangeIn( watchedProperties, _property, _object );

			if ( Owner != null )
			{
				Owner.Throw_Change( _property, _object, _setDirty );
			}
		}

		void IChangeable.StartWatchingForChange( ChangedEventCallback _callback,
		                                         string _property )
		{
			Changeable.StartWatchingForChangeIn( watchedProperties, _callback, _property );
		}

		void IChangeable.StopWatchingForChange( ChangedEventCallback _callback,
		                                         string _property )
		{
			Changeable.StopWatchingForChangeIn( watchedProperties, _callback, _property );
		}

		#endregion
	}

	/// <summary>
	/// Like MessageEventKeyframe, but its events sit in a ResourceList that reports back to this
	/// keyframe through its Owner.
	/// </summary>
	[DataContract]
	public class MomentsEventKeyframe : IKeyframeData, ISerialiserTypeTag, IChangeable
	{
		[DataMember]
		public string resourceType
		{
			get { return GetType().Name; }
			set {}
		}

		[DataMember]
		public string resourceVersion
		{
			get { return "2.0"; }
			set {}
		}

		[DataMember]
		public ResourceList<string> Events { get; set; }


		public IKeyframeData Clone()
		{
			// Copies the list so the clone and the source don't share one collection, and routes the
			// copy's changes through the clone. A null list stays null.
			var clone = new MomentsEventKeyframe { Events = this.Events == null ? null : new ResourceList<string>( this.Events ) };
			if ( clone.Events != null )
				clone.Events.Owner = clone;
			return clone;
		}

		/// <summary>
		/// Points the loaded list back at this keyframe, as Clone does for its copy; without this,
		/// changes to the list would have no owner to report to.
		/// </summary>
		public void PostDeserialise( GMProject _project, ResourceBase _parent )
		{
		    if ( Events != null )
		    {
                Events.Owner = this;
		    }
		}


		public ResourceBase GetResource()
		{
			return null;
		}

		#region Implementation of IChangeable

		/// <summary>
		/// Per-property watcher callbacks, used as in BoolKeyframe.
		/// </summary>
		private readonly Dictionary<string, List<ChangedEventCallback>> watchedProperties = new Dictionary<string, List<ChangedEventCallback>>();

		[InspectableIgnore]
		[UndoDisable]
		[IgnoreDataMember]
		public IChangeable Owner { get; set; }


		bool IChangeable.EventsSuppressed { get; set; }

		void IChangeable.PreUndo()
		{
			if ( Owner != null )
			{
				Owner.PreUndo();
			}
		}

		object IChangeable.Undo()
		{
			return this;
		}

		void IChangeable.PostUndo()
		{
			if ( Owner != null )
			{
				Owner.PostUndo();
			}
		}

		void IChangeable.PreRedo()
		{
			if ( Owner != null )
			{
				Owner.PreRedo();
			}
		}

		object IChangeable.Redo()
		{
			return this;
		}

		void IChangeable.PostRedo()
		{
			if ( Owner != null )
			{
				Owner.PostRedo();
			}
		}

		void IChangeable.StoreUndoCommand( IUndoCommand _cmd )
		{
			if ( _cmd == null )
			{
				return;
			}

			if ( Owner != null )
			{
				Owner.StoreUndoCommand( _cmd );
			}
		}

		/// <summary>
		/// Same order as BoolKeyframe: local watchers first, then Owner.
		/// </summary>
		public void Throw_Change( [System.Runtime.CompilerServices.CallerMemberName] string _property = null, object _object = null, bool _setDirty = true )
		{
			if ( _object == null )
			{
				_object = this;
			}

			Changeable.ThrowChangeIn( watchedProperties, _property, _object );

			if ( Owner != null )
			{
				Owner.Throw_Change( _property, _object, _setDirty );
			}
		}

		void IChangeable.StartWatchingForChange( ChangedEventCallback _callback,
		                                         string _property )
		{
			Changeable.StartWatchingForChangeIn( watchedProperties, _callback, _property );
		}

		void IChangeable.StopWatchingForChange( ChangedEventCallback _callback,
		                                         string _property )
		{
			Changeable.StopWatchingForChangeIn( watchedProperties, _callback, _property );
		}

		#endregion
	}

	/// <summary>
	/// A curve keyframe with one float value.
	/// </summary>
	[DataContract]
	public class RealKeyframe : AnimCurveKeyframe
	{
		[DataMember]
		public float RealValue { get; set; }

		#region Constructors

		public RealKeyframe() {}
		public RealKeyframe( float _value )
		{
			this.RealValue = _value;
		}

		public RealKeyframe( GMAnimCurve _animCurve, bool _embedded, GMRealTrack _realTrack )
			: base( _animCurve, _embedded, _realTrack )
		{
		}

		private RealKeyframe( GMAnimCurve _animCurve, GMAnimCurve _curve )
			: base( _animCurve, _curve )
		{
		}

		#endregion

		public override IKeyframeData Clone()
		{
			// Starting from null gives the same result as the other curve clones, because a
			// keyframe with no embedded curve yields null either way.
			GMAnimCurve curve = null;
			if ( EmbeddedAnimCurve != null )
			{
				curve = EmbeddedAnimCurve.DuplicateSimple() as GMAnimCurve;
			}

			var ret = new RealKeyframe( AnimCurveId, curve );
			ret.RealValue = RealValue;
			return ret;
		}
	}

	/// <summary>
	/// Same standalone IChangeable forwarding as BoolKeyframe, holding one string.
	/// </summary>
	[DataContract]
	public class StringKeyframe : IKeyframeData, ISerialiserTypeTag, IChangeable
	{
		[DataMember]
		public string resourceType
		{
			get { return GetType().Name; }
			set {}
		}

		[DataMember]
		public string resourceVersion
		{
			get { return "2.0"; }
			set {}
		}

		[DataMember]
		public string String { get; set; }

		public StringKeyframe() { }
		public StringKeyframe( string str )
		{
			this.String = str;
		}

		public IKeyframeData Clone()
		{
			return new StringKeyframe( this.String );
		}

		/// <summary>
		/// No links to restore after loading.
		/// </summary>
		public void PostDeserialise( GMProject _project, ResourceBase _parent )
		{
		}


		public ResourceBase GetResource()
		{
			return null;
		}

		#region Implementation of IChangeable

		/// <summary>
		/// Per-property watcher callbacks, used as in BoolKeyframe.
		/// </summary>
		private readonly Dictionary<string, List<ChangedEventCallback>> watchedProperties = new Dictionary<string, List<ChangedEventCallback>>();

		[InspectableIgnore]
		[UndoDisable]
		[IgnoreDataMember]
		public IChangeable Owner { get; set; }


		bool IChangeable.EventsSuppressed { get; set; }

		void IChangeable.PreUndo()
		{
			if ( Owner != null )
			{
				Owner.PreUndo();
			}
		}

		object IChangeable.Undo()
		{
			return this;
		}

		void IChangeable.PostUndo()
		{
			if ( Owner != null )
			{
				Owner.PostUndo();
			}
		}

		void IChangeable.PreRedo()
		{
			if ( Owner != null )
			{
				Owner.PreRedo();
			}
		}

		object IChangeable.Redo()
		{
			return this;
		}

		void IChangeable.PostRedo()
		{
			if ( Owner != null )
			{
				Owner.PostRedo();
			}
		}

		void IChangeable.StoreUndoCommand( IUndoCommand _cmd )
		{
			if ( _cmd == null )
			{
				return;
			}

			if ( Owner != null )
			{
				Owner.StoreUndoCommand( _cmd );
			}
		}

		/// <summary>
		/// Local watchers are called before Owner, as in BoolKeyframe.
		/// </summary>
		public void Throw_Change( [System.Runtime.CompilerServices.CallerMemberName] string _property = null, object _object = null, bool _setDirty = true )
		{
			if ( _object == null )
			{
				_object = this;
			}

			Changeable.ThrowChangeIn( watchedProperties, _property, _object );

			if ( Owner != null )
			{
				Owner.Throw_Change( _property, _object, _setDirty );
			}
		}

		void IChangeable.StartWatchingForChange( ChangedEventCallback _callback,
		                                         string _property )
		{
			Changeable.StartWatchingForChangeIn( watchedProperties, _callback, _property );
		}

		void IChangeable.StopWatchingForChange( ChangedEventCallback _callback,
		                                         string _property )
		{
			Changeable.StopWatchingForChangeIn( watchedProperties, _callback, _property );
		}

		#endregion
	}

	#endregion

	#region Modifiers

	/// <summary>
	/// A modifier with no state of its own: its name, description and icon are fixed strings, and
	/// cloning just makes a new instance.
	/// </summary>
	[DataContract]
	public class DisableModifier : IModifier, ISerialiserTypeTag
	{
		[DataMember]
		public string resourceType
		{
			get { return GetType().Name; }
			set {}
		}

		[DataMember]
		public string resourceVersion
		{
			get { return "2.0"; }
			set {}
		}

		public string LocalisedName
		{
			get { return "Tag_Disable_Name"; }
		}

		public string LocalisedDescription
		{
			get { return "Tag_Disable_Description"; }
		}

		public string Icon
		{
			get { return "Gallanex/icon_disabled.png"; }
		}

		/// <summary>
		/// Each of the four modifiers here returns false.
		/// </summary>
		public bool Vectorized
		{
			get { return false; }
		}

		public IModifier DeepClone()
		{
			return new DisableModifier();
		}
	}

	[DataContract]
	public class InvisibleModifier : IModifier, ISerialiserTypeTag
	{
		[DataMember]
		public string resourceType
		{
			get { return GetType().Name; }
			set {}
		}

		[DataMember]
		public string resourceVersion
		{
			get { return "2.0"; }
			set {}
		}

		public string LocalisedName
		{
			get { return "Tag_Invisible_Name"; }
		}

		public string LocalisedDescription
		{
			get { return "Tag_Invisible_Description"; }
		}

		public string Icon
		{
			get { return "Buttons/icon_invisible.png"; }
		}

		public bool Vectorized
		{
			get { return false; }
		}

		public IModifier DeepClone()
		{
			return new InvisibleModifier();
		}
	}

	/// <summary>
	/// The only modifier with data: a destination resource, written as a symbolic link.
	/// </summary>
	[DataContract]
	public class LinkModifier : IModifier, ISerialiserTypeTag
	{
		[DataMember]
		public string resourceType
		{
			get { return GetType().Name; }
			set {}
		}

		[DataMember]
		public string resourceVersion
		{
			get { return "2.0"; }
			set {}
		}

		[DataMember]
		[GMSCSymbolicLink( typeof ( ResourceSymbolicLink ) )]
		public ResourceBase DestinationId { get; set; }

		public string LocalisedName
		{
			get { return "Tag_TrackLink_Name"; }
		}

		public string LocalisedDescription
		{
			get { return "Tag_TrackLink_Description"; }
		}

		public string Icon
		{
			get { return "DopeSheet/icon_link_track.png"; }
		}

		public bool Vectorized
		{
			get { return false; }
		}

		/// <summary>
		/// The clone shares the same destination resource as the source rather than copying it.
		/// </summary>
		public IModifier DeepClone()
		{
			return new LinkModifier { DestinationId = DestinationId };
		}
	}

	/// <summary>
	/// Same stateless shape as DisableModifier.
	/// </summary>
	[DataContract]
	public class LockedModifier : IModifier, ISerialiserTypeTag
	{
		[DataMember]
		public string resourceType
		{
			get { return GetType().Name; }
			set {}
		}

		[DataMember]
		public string resourceVersion
		{
			get { return "2.0"; }
			set {}
		}

		public string LocalisedName
		{
			get { return "Tag_Locked_Name"; }
		}

		public string LocalisedDescription
		{
			get { return "Tag_Locked_Description"; }
		}

		public string Icon
		{
			get { return "Buttons/icon_lock.png"; }
		}

		public bool Vectorized
		{
			get { return false; }
		}

		public IModifier DeepClone()
		{
			return new LockedModifier();
		}
	}
    #endregion
}
