/*
 * Keyframe data for a real-valued track whose value comes from an animation curve. The curve is
 * held either as a reference to a shared curve resource (AnimCurveId) or as a curve owned by this
 * keyframe (EmbeddedAnimCurve). The parent track, set by the three-argument constructor or by
 * PostDeserialise, decides how reference changes are recorded: with a parent, writes to
 * AnimCurveId go through the track's UpdateResourceReference, and without one they are plain
 * stores. Change notifications and undo hooks are passed up to Owner.
 */
using GMSCLibrary;
using GMXtensions;
using System.Collections.Generic;
using System.Runtime.Serialization;
using SolbeTec.Resources.FastSerialisation;
using SolbeTec.Resources.Serialization;

namespace SolbeTec.Resources;

[DataContract]
public class AnimCurveKeyframe : IKeyframeData, YYPSerialiser.ISerialiserTypeTag, IChangeable
{
    /// <summary>
    /// Backing field for AnimCurveId; write it through the property so the parent track's reference
    /// bookkeeping stays in step.
    /// </summary>
    GMAnimCurve mAnimCurveId;
    [DataMember]
    public GMAnimCurve EmbeddedAnimCurve;
    GMRealTrack mParent;

    [DataMember]
    public string resourceType { get { return GetType().Name; } set { } }
    [DataMember]
    public string resourceVersion { get { return "2.0"; } set { } } // the set here is so that JSON deserialisation works properly
    /// <summary>
    /// True when either slot holds a curve, so an embedded curve alone is enough.
    /// </summary>
    public bool IsCurveKey { get { return (EmbeddedAnimCurve != null || AnimCurve != null); } }

    [DataMember]
    [GMSCSymbolicLink(typeof(ResourceSymbolicLink))]
    public GMAnimCurve AnimCurveId
    {
        get { return mAnimCurveId; }
        set 
        {
            // With a parent, the track swaps the stored reference itself under the property name
            // "AnimCurveId", so mAnimCurveId is updated by ref rather than here.
            if (mParent != null)
                mParent.UpdateResourceReference(value, ref mAnimCurveId, "AnimCurveId");
            else
                mAnimCurveId = value;
        }
    }

    public bool ShouldSerializeEmbeddedAnimCurve { get { return EmbeddedAnimCurve != null; } }
    public bool ShouldSerializeAnimCurveId { get { return AnimCurveId != null; } }

    /// <summary>
    /// The embedded curve wins when both slots are set; the referenced curve is used only when
    /// nothing is embedded.
    /// </summary>
    public GMAnimCurve AnimCurve { get { return (EmbeddedAnimCurve == null) ? AnimCurveId : EmbeddedAnimCurve; } }

    public AnimCurveKeyframe() { }
    public AnimCurveKeyframe(GMAnimCurve _animCurve, bool _embedded, GMRealTrack _realTrack) 
    {
        // The parent is assigned first so the AnimCurveId assignments below are routed through the
        // track's reference update.
        mParent = _realTrack;
        AnimCurveId = _animCurve;
        EmbeddedAnimCurve = _embedded ? new GMAnimCurve() : null;
        // For an embedded keyframe the end state is the curve in EmbeddedAnimCurve and AnimCurveId
        // cleared to null, so only one slot is filled.
        if(_embedded)
        {
            EmbeddedAnimCurve = _animCurve;
            AnimCurveId = null;
        }
    }

    /// <summary>
    /// Used by Clone; no parent is set here, so AnimCurveId is stored directly.
    /// </summary>
    protected AnimCurveKeyframe(GMAnimCurve _animCurve, GMAnimCurve _curve) 
    {
        AnimCurveId = _animCurve;
        EmbeddedAnimCurve = _curve;
    }

    /// <summary>
    /// Only an embedded curve gets duplicated into the embedded slot, so the clone of a
    /// referencing keyframe keeps following the same id, and no parent is set.
    /// </summary>
    public virtual IKeyframeData Clone() { return new AnimCurveKeyframe(AnimCurveId, CloneEmbeddedCurve()); }
    protected GMAnimCurve CloneEmbeddedCurve()
    {
        // A referencing keyframe yields null, so its clone has an empty embedded slot.
        if (EmbeddedAnimCurve == null)
            return null;
        return EmbeddedAnimCurve.DuplicateSimple() as GMAnimCurve;
    }

    public virtual void PostDeserialise(GMProject _project, ResourceBase _parent)
    {
        // The as-cast leaves mParent null when the parent is not a GMRealTrack, and AnimCurveId
        // writes then become plain stores.
        mParent = _parent as GMRealTrack;
        if (EmbeddedAnimCurve != null)
        {
            // The embedded curve is given its parent before its own PostDeserialise runs.
            EmbeddedAnimCurve.parent = _parent;
            EmbeddedAnimCurve.PostDeserialise(_project);
        }
        if (AnimCurveId != null)
        {
            // The referenced curve is queued in the parent's patch list under the name
            // "AnimCurveId", and the curve records the parent as one of its users.
            _parent.m_refPatchList.Add(new ResourceBase.SIdRefProp(AnimCurveId, "AnimCurveId", this));
            AnimCurveId.AddReference(_parent);
        }
    }

    public ResourceBase GetResource() 
    {
        // Only the referenced curve is returned; a keyframe with only an embedded curve gives
        // null.
        return AnimCurveId;
    }

    #region Changeable

    /// <summary>
    /// Callbacks per property name, filled by StartWatchingForChange and fired by Throw_Change.
    /// </summary>
    private readonly Dictionary<string, List<ChangedEventCallback>> watchedProperties = new Dictionary<string, List<ChangedEventCallback>>();

    [Inspector.InspectableIgnore]
    [IgnoreDataMember]
    [UndoDisable]
    public IChangeable Owner { get; set; }
    bool IChangeable.EventsSuppressed { get; set; }

    void IChangeable.PreUndo() { Owner?.PreUndo(); }
    /// <summary>
    /// Undo and Redo return this object; the Pre and Post hooks only forward to Owner and do
    /// nothing without one.
    /// </summary>
    object IChangeable.Undo() { return this; }
    void IChangeable.PostUndo() { Owner?.PostUndo(); }
    void IChangeable.PreRedo() { Owner?.PreRedo(); }
    object IChangeable.Redo() { return this; }
    void IChangeable.PostRedo() { Owner?.PostRedo(); }

    void IChangeable.StoreUndoCommand(IUndoCommand _cmd)
    {
        if (_cmd == null)
            return;
        Owner?.StoreUndoCommand(_cmd);
    }

    /// <summary>
    /// Notifies the resource that a property of this object has changed.
    /// </summary>
    /// <param name="_property">Property that changed.</param>
    /// <param name="_object">The object that has had its property changed, if not just 'this'.</param>
    public void Throw_Change([System.Runtime.CompilerServices.CallerMemberName] string _property = null, object _object = null, bool _setDirty = true)
    {
        // Local watchers are notified first, then the change bubbles up to Owner.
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

    #endregion
}
