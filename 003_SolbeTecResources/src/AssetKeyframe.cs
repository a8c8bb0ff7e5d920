/*
 * Keyframe data that refers to one resource through Id. The parent resource, set through
 * ParentTrack or PostDeserialise, decides how Id is stored and whether the reference is recorded.
 * A reference is added to the parent's patch list and to the resource's users only when the
 * resource lives in a different hosted file from the parent. Change notifications and the undo
 * hooks are passed up to Owner.
 */
using GMSCLibrary;
using GMXtensions;
using System.Collections.Generic;
using System.Runtime.Serialization;
using SolbeTec.Resources.FastSerialisation;
using SolbeTec.Resources.Serialization;

namespace SolbeTec.Resources;

[DataContract]
public class AssetKeyframe : IKeyframeData, YYPSerialiser.ISerialiserTypeTag, IChangeable
{
    ResourceBase mId;
    ResourceBase mParent;

    [DataMember]
    public string resourceType { get { return GetType().Name; } set { } }
    [DataMember]
    public string resourceVersion { get { return "2.0"; } set { } } // the set here is so that JSON deserialisation works properly
    [DataMember]
    [GMSCSymbolicLink(typeof(ResourceSymbolicLink))]
    public ResourceBase Id
    {
        get { return mId; }
        set 
        {
            // With a parent, the parent swaps mId by ref under the name "Id"; without one, the
            // value is stored directly.
            if (mParent != null)
                mParent.UpdateResourceReference(value, ref mId, "Id");
            else
                mId = value;
        }
    }
    /// <summary>
    /// Assigning the same parent again does nothing, so the reference is never registered twice for
    /// one parent.
    /// </summary>
    public ResourceBase ParentTrack
    {
        get { return mParent; }
        set
        {
            if (value != mParent)
            {
                mParent = value;
                // A resource hosted in the same file as the new parent is not registered;
                // otherwise it is queued for patching and told the parent refers to it.
                if (mId != null && mParent.GetHostedFilePath() != Id.GetHostedFilePath())
                {
                    mParent.m_refPatchList.Add(new ResourceBase.SIdRefProp(Id, "Id", this));
                    Id.AddReference(mParent);
                }
            }
        }
    }

    public AssetKeyframe() { }
    /// <summary>
    /// No parent exists yet, so the Id assignment is a plain store.
    /// </summary>
    public AssetKeyframe(ResourceBase _id) { Id = _id; }

    /// <summary>
    /// The clone refers to the same resource and has no parent until ParentTrack or PostDeserialise
    /// sets one.
    /// </summary>
    public virtual IKeyframeData Clone() { return new AssetKeyframe(Id); }

    public virtual void PostDeserialise(GMProject _project, ResourceBase _parent)
    {
        mParent = _parent;
        // Matches the ParentTrack rule: only a resource hosted in another file is patched and
        // referenced.
        if (Id != null && _parent.GetHostedFilePath() != Id.GetHostedFilePath())
        {
            _parent.m_refPatchList.Add(new ResourceBase.SIdRefProp(Id, "Id", this));
            Id.AddReference(_parent);
        }
    }

    public ResourceBase GetResource()
    {
        // Returns the referenced resource, or null when Id is unset.
        return Id;
    }

    #region Changeable

    /// <summary>
    /// Per-property callback lists used by the Changeable methods below.
    /// </summary>
    private readonly Dictionary<string, List<ChangedEventCallback>> watchedProperties = new Dictionary<string, List<ChangedEventCallback>>();

    [Inspector.InspectableIgnore]
    [IgnoreDataMember]
    [UndoDisable]
    public IChangeable Owner { get; set; }
    bool IChangeable.EventsSuppressed { get; set; }

    void IChangeable.PreUndo() { Owner?.PreUndo(); }
    /// <summary>
    /// The pre and post hooks forward to Owner when one is set; Undo and Redo just hand back this
    /// object.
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
        if (_object == null)
            _object = this;
        // Watchers on this keyframe are notified before the owner.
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
