/*
 * Defines a room instance that places a GMObject and carries overridden properties, a preview
 * sprite, a colour, a rotation, scale, image values and a creation-code file. Each CanInherit
 * value can come from a same-named instance on the owner layer's inherited layer. The preview
 * sprite is mirrored into a "sprite_index" overridden property. In the IDE,
 * UpdateSpriteIndexOverride keeps that property only when it differs from the object's default.
 * Elsewhere, SynthesiseSpriteOverride always writes it and adds a default property to the object
 * when none exists. The instance also acts as the container for its overridden properties, and it
 * derives the creation-code path from its name, its inherited instance or scriptSource, and moves
 * that file on rename.
 */
using System;

using System.Collections.Generic;
using System.Runtime.Serialization;

using SolbeTec.Inspector;

using GMSCLibrary;
using GMSCJsonLibrary.Versioning;
using GMSCJsonTree;

namespace SolbeTec.Resources;

[DataContract]
public class GMRInstance : GMRItem, IResourceContainer
{
    /// <summary>
    /// Schema version; the paired Upgrade and Downgrade methods below step a record one version at
    /// a time between v0 and v4.
    /// </summary>
    public const int GMSCVersion = 4;

    private ResourceList<GMOverriddenProperty> mProperties = [];

    [DataMember]
    [Inspectable("ObjectEditor_InstProps", null, 82, CustomLayout = "Inspector_ObjectVars", AllowCoalesce = true, Order = 300)]
    public ResourceList<GMOverriddenProperty> properties {
        // Overridden object variables for this instance; the sprite_index override methods and the
        // container methods all work on this list.
        get { return GetValue<ResourceList<GMOverriddenProperty>>(mProperties, "properties"); }
        set { SetValueAndAlwaysThrowChange(value, ref mProperties, "properties"); }
    }

    /// <summary>
    /// Serializer hook that always returns false, so previewSpriteIndex is never written; the
    /// v3-to-v4 upgrade also removes that key from older records.
    /// </summary>
    public bool ShouldSerializepreviewSpriteIndex()
    {
        return false;
    }
    
    public static GMSCJsonLibrary.Versioning.VersionChangeResult Serialisation_Upgrade_v0_to_v1(GMSCJsonTree.GMRecord jsonTree)
    {
        return jsonTree;
    }

    public static GMSCJsonLibrary.Versioning.VersionChangeResult Serialisation_Downgrade_v1_to_v0(GMSCJsonTree.GMRecord jsonTree)
    {
        // Going down to v0 removes the scriptSource and scriptLanguageType keys.
        return jsonTree.EnsureRemoved("scriptSource").EnsureRemoved("scriptLanguageType");
    }

    public static GMSCJsonLibrary.Versioning.VersionChangeResult Serialisation_Upgrade_v1_to_v2(GMSCJsonTree.GMRecord rootRecord)
    {
        return rootRecord;
    }

    public static GMSCJsonLibrary.Versioning.VersionChangeResult Serialisation_Downgrade_v2_to_v1(GMSCJsonTree.GMRecord rootRecord)
    {
        return rootRecord.EnsureRemoved("flexProperties");
    }

    public static GMSCJsonLibrary.Versioning.VersionChangeResult Serialisation_Upgrade_v2_to_v3(GMSCJsonTree.GMRecord rootRecord)
    {
        return rootRecord;
    }

    public static GMSCJsonLibrary.Versioning.VersionChangeResult Serialisation_Downgrade_v3_to_v2(GMSCJsonTree.GMRecord rootRecord)
    {
        // Going down to v3 removes both preview keys, so the record has neither previewSprite nor
        // previewSpriteIndex.
        rootRecord.EnsureRemoved("previewSprite");
        rootRecord.EnsureRemoved("previewSpriteIndex");
        return rootRecord;
    }

    public static GMSCJsonLibrary.Versioning.VersionChangeResult Serialisation_Upgrade_v3_to_v4(GMSCJsonTree.GMRecord rootRecord)
    {
        // Upgrading to v4 drops any stored previewSpriteIndex, which agrees with the hook above
        // that never writes it.
        rootRecord.EnsureRemoved("previewSpriteIndex");
        return rootRecord;
    }

    public static GMSCJsonLibrary.Versioning.VersionChangeResult Serialisation_Downgrade_v4_to_v3(GMSCJsonTree.GMRecord rootRecord)
    {
        return rootRecord;
    }

    public GMRInstance inheritedInstance
    {
        get { return inheritedItem as GMRInstance; }
    }

    private bool mIsDnd;

    [DataMember]
    [InspectableIgnore]
    [CanInherit]
    public bool isDnd
    {
        get { return inheritItemSettings && inheritedInstance != null ? inheritedInstance.isDnd : GetValue<bool>(mIsDnd, "isDnd"); }
        set { if (inheritedInstance != null) BreakInheritance(); SetValueAndThrowChange(value, ref mIsDnd, "isDnd"); }
    }

    private GMObject mObjectRes;

    [DataMember]
    [GMSCLibrary.GMSCSymbolicLink(typeof(SolbeTec.Resources.FastSerialisation.ResourceSymbolicLink))]
    [InspectableAssetRef(typeof(GMObject), "Inspector_AssetRefFW", Order = 10, HasDefault = false, Sticky = true)]
    [CanInherit]
    public GMObject objectId
    {
        get { return inheritItemSettings && inheritedInstance != null ? inheritedInstance.objectId : GetValue<GMObject>(mObjectRes, "objectId"); }
        set
        {
            if (inheritedInstance != null)
                BreakInheritance();
            DeleteOnNullId(value);
            // The old object is captured before the reference changes, so the change listener can
            // move from the old object to the new one.
            GMObject oldObject = mObjectRes;
            UpdateResourceReference(value, ref mObjectRes, "objectId");
            SetReferencedResourceListener(oldObject, mObjectRes, ObjectChanged);
            // Runs only for an active instance that has a preview sprite. If the new object is
            // null or belongs to another project, ObjectResource?.project differs from project and
            // the preview sprite is cleared. Otherwise the sprite_index override is rebuilt
            // against the new object.
            if (IsActive && previewSprite != null)
            {
                if (ObjectResource?.project != project)
                {
                    previewSprite = null;
                }
                else
	                UpdateSpriteIndexOverride(false);
            }
        }
    }

    public GMObject ObjectResource
    {
        get { return objectId; }
    }

    public GMSprite SpriteResource
    {
        // The preview sprite takes precedence over the object's own sprite; the result is null
        // when neither is set.
        get { return previewSprite ?? objectId?.spriteId; }
    }

    private GMSprite mPreviewSprite;

    [DataMember]
    [GMSCLibrary.GMSCSymbolicLink(typeof(SolbeTec.Resources.FastSerialisation.ResourceSymbolicLink))]
    [InspectableAssetRef(typeof(GMSprite), "Inspector_AssetRefFW", Category = "Inspector_Category_GMRInstance_SpriteOverride", Order = 20, HasDefault = true)]
    [CanInherit]
    public GMSprite previewSprite
    {
        get { return inheritItemSettings && inheritedInstance != null ? inheritedInstance.previewSprite : GetValue<GMSprite>(mPreviewSprite, "previewSprite"); }
        set
        {
            if (inheritedInstance != null)
                BreakInheritance();

            GMSprite oldSprite = mPreviewSprite;
            UpdateResourceReference(value, ref mPreviewSprite, "previewSprite");
            // Moves the SpriteChanged listener from the previous local sprite to the new one.
            SetReferencedResourceListener(oldSprite, mPreviewSprite, SpriteChanged);
            if (IsActive)
                UpdateSpriteIndexOverride(value == null);
        }
    }

    /// <summary>
    /// Keeps the sprite_index override in step with previewSprite. With a sprite set, it creates,
    /// updates or removes the override. With no sprite, it either restores mPreviewSprite from the
    /// override (when _clear is false) or removes the override.
    /// </summary>
    public void UpdateSpriteIndexOverride(bool _clear)
    {
        //IDE only has this logic
        if (!ProjectInfo.IsIDE)
        {
            SynthesiseSpriteOverride();
            return;
        }

        // Looks for an existing override of sprite_index; null if none exists.
        var oldOverride = properties.Find(x => "sprite_index" == x.varName);

        if (previewSprite != null)
        {
            // This is null when there is no object or the object has no sprite_index property.
            var defaultProp = ObjectResource?.properties.Find(x => "sprite_index" == x.varName);

            //Test for changing object asset on the override
            if (oldOverride != null && oldOverride.objectId != ObjectResource)
            {
                // An override made for a different object is dropped, so a fresh one can be built
                // from the current object's default.
                properties.Remove(oldOverride);
                oldOverride = null;
            }

            //Override will only be created in the event the default property exists (in case of object changing to one with a sprite)
            if (oldOverride == null && defaultProp != null)
            {
                // A missing override is created only when the object has a default sprite_index,
                // so no override appears for objects without one.
                oldOverride = new GMOverriddenProperty(defaultProp, ObjectResource, this);
                properties.Add(oldOverride);
            }
            
            //Only do this part if we finally have one to play with. *sighs*
            if (oldOverride != null)
            {
                //Only keep the override when it differs from the default in the object
                if (previewSprite.name != defaultProp?.value)
                {
                    oldOverride.value = previewSprite.name;
                }
                else
                {
                    properties.Remove(oldOverride);
                }
                // The properties change is raised both when the override is updated and when it is
                // removed.
                Throw_Change("properties");
            }
        }
        else
        {
            // Restores the preview sprite by name from the saved override. The field is written
            // directly, so no change is raised and inheritance is not broken. If no sprite has
            // that name, mPreviewSprite becomes null.
            if (oldOverride != null && !_clear)
            {
                //Just restore the reference in the mPreviewSprite, don't throw changes
                string targetName = oldOverride.value;
                ResourceBase res = project.FindResourceByName(targetName, typeof(GMSprite));
                mPreviewSprite = res as GMSprite;
            }
            else if (oldOverride != null)
            {
                // With _clear set, the override that no longer has a sprite behind it is removed.
                properties.Remove(oldOverride);
                Throw_Change("properties");
            }
        }
    }
    
    /// <summary>
    /// The path used outside the IDE: with a preview sprite, the override is always present and
    /// always holds the sprite's name and resource, even when these match the object's default.
    /// </summary>
    public void SynthesiseSpriteOverride()
    {
        var oldOverride = properties.Find(x => "sprite_index" == x.varName);

        if (previewSprite != null)
        {
            var defaultProp = ObjectResource?.properties.Find(x => "sprite_index" == x.varName);

            // When the object lacks sprite_index, an Expression property whose value is its own
            // name is added to the object, and the object is marked changed and dirty. With no
            // object, defaultProp stays null and the override is built from null.
            if (defaultProp == null && ObjectResource != null)
            {
                defaultProp = new GMObjectProperty();
                defaultProp.name = "sprite_index";
                defaultProp.value = "sprite_index";
                defaultProp.varType = eObjectPropertyType.Expression;
                ObjectResource.AddResource(defaultProp);
                defaultProp.parent = ObjectResource;

                ObjectResource.Throw_Change("properties");
                ObjectResource.SetDirty();
            }

            //Test for changing object asset on the override
            if (oldOverride != null && oldOverride.objectId != ObjectResource)
            {
                properties.Remove(oldOverride);
                oldOverride = null;
            }

            if (oldOverride == null)
            {
                oldOverride = new GMOverriddenProperty(defaultProp, ObjectResource, this);
                properties.Add(oldOverride);
            }
            
            // Unlike the IDE path, the value is written without comparing it to the default, and
            // the sprite resource is attached as well.
            oldOverride.value = previewSprite.name;
            oldOverride.resource = previewSprite;
            Throw_Change("properties");
        }
        else
        {
            if (oldOverride != null)
            {
                properties.Remove(oldOverride);
                Throw_Change("properties");
            }
        }
    }

    public bool ShouldSerializepreviewSprite()
    {
        // Checks the local field, not the inherited getter, so an instance that only inherits a
        // preview sprite does not write one.
        return mPreviewSprite != null;
    }

    private string mScriptSource = string.Empty;

    [DataMember]
    [InspectableIgnore]
    public string scriptSource
    {
        get { return GetValue<string>(mScriptSource, "scriptSource"); }
        set { SetValueAndThrowChange(value, ref mScriptSource, "scriptSource"); }
    }

    public bool ShouldSerializescriptSource()
    {
        // Empty or null script strings are left out of the serialised record.
        return !string.IsNullOrEmpty(mScriptSource);
    }

    private string mScriptLanguageType = string.Empty;

    [DataMember]
    [InspectableIgnore]
    public string scriptLanguageType
    {
        get { return GetValue<string>(mScriptLanguageType, "scriptLanguageType"); }
        set { SetValueAndThrowChange(value, ref mScriptLanguageType, "scriptLanguageType"); }
    }

    public bool ShouldSerializescriptLanguageType()
    {
        return !string.IsNullOrEmpty(mScriptLanguageType);
    }

    private bool mInheritCode;

    [DataMember]
    public bool inheritCode
    {
        get { return GetValue<bool>(mInheritCode, "inheritCode"); }
        set { SetValueAndThrowChange(value, ref mInheritCode, "inheritCode"); }
    }

    private bool mHasCreationCode;

    [DataMember]
    [InspectableIgnore]
    public bool hasCreationCode
    {
        // Reads from the inherited instance under inheritCode, not inheritItemSettings, so
        // creation code follows its own inheritance switch.
        get { return (inheritCode && inheritedInstance != null) ? inheritedInstance.hasCreationCode : GetValue<bool>(mHasCreationCode, "hasCreationCode"); }
        set
        {
            // While active, setting true turns off code inheritance first, so the instance uses
            // its own creation code; setting false leaves inheritCode as it is.
            if (ResourceState.Active == State)
            {
                if (value)
                    inheritCode = false;
            }

            SetValueAndThrowChange(value, ref mHasCreationCode, "hasCreationCode");
        }
    }

    private UInt32 mColour = 0xffffffff;

    [DataMember]
    [Inspectable("RoomProperties_Colour", null, 263, Category = "Inspector_Category_Properties", Order = 140, CustomLayout = "Inspector_Colour")]
    [CanInherit]
    public UInt32 colour
    {
        get { return inheritItemSettings && inheritedInstance != null ? inheritedInstance.colour : GetValue<UInt32>(mColour, "colour"); }
        set { if (inheritedInstance != null) BreakInheritance(); SetValueAndThrowChange(value, ref mColour, "colour"); }
    }

    private float mRotation;

    [DataMember]
    [Inspectable("InstanceProperties_Rotation", null, 272, Category = "Inspector_Category_Properties", Order = 150, CustomLayout = "Inspector_RotationGadget")]
    [CanInherit]
    public float rotation
    {
        get { return inheritItemSettings && inheritedInstance != null ? inheritedInstance.rotation : GetValue<float>(mRotation, "rotation"); }
        set { if (inheritedInstance != null) BreakInheritance(); SetValueAndThrowChange(value, ref mRotation, "rotation"); }
    }

    public bool flipX
    {
        // Derived from the sign of scaleX with no field of its own; for example, scaleX -2 gives
        // true. A zero scale has sign 0 and reads as false.
        get { return inheritItemSettings && inheritedInstance != null ? inheritedInstance.flipX : System.Math.Sign(scaleX) < 0; }
        set
        {
            if (inheritedInstance != null)
                BreakInheritance();
            // The target sign is compared with the current one. For example, setting true while
            // scaleX is 2 negates the scale to -2, and setting true while it is already -2 does
            // nothing.
            var newScale = value ? -1 : 1;
            if (newScale != System.Math.Sign(scaleX))
            {
                scaleX = -scaleX;
                Throw_Change("flipX");
            }
        }
    }

    public bool flipY
    {
        get { return inheritItemSettings && inheritedInstance != null ? inheritedInstance.flipY : System.Math.Sign(scaleY) < 0; }
        set
        {
            if (inheritedInstance != null)
                BreakInheritance();
            var newScale = value ? -1 : 1;
            if (newScale != System.Math.Sign(scaleY))
            {
                scaleY = -scaleY;
                Throw_Change("flipY");
            }
        }
    }

    private float mScaleX = 1;

    [DataMember]
    [InspectableRange(LocalisedName = "CanvasItem_Scale", Category = "Inspector_Category_Properties", Order = 120, FieldName = "Inspector_Field_X", MinRange = -99999.0f, MaxRange = 99999.0f, StepIncrement = 0.1f)]
    [CanInherit]
    public float scaleX
    {
        get { return inheritItemSettings && inheritedInstance != null ? inheritedInstance.scaleX : GetValue<float>(mScaleX, "scaleX"); }
        set 
        {
            if (inheritedInstance != null)
                BreakInheritance();
            var oldOne = mScaleX;
            // flipX is raised only when the stored value really changed and its sign changed; for
            // example, 1 to -1 raises it, but 1 to 2 does not.
            if (SetValueAndThrowChange(value, ref mScaleX, "scaleX"))
            {
                if (Math.Sign(oldOne) != Math.Sign(mScaleX))
                {
                    Throw_Change("flipX");
                }
            }
        }
    }

    private float mScaleY = 1;
    
    [DataMember]
    [InspectableRange(LocalisedName = "CanvasItem_Scale", Category = "Inspector_Category_Properties", Order = 130, FieldName = "Inspector_Field_Y", MinRange = -99999.0f, MaxRange = 99999.0f, StepIncrement = 0.1f)]
    [CanInherit]
    public float scaleY
    {
        get { return inheritItemSettings && inheritedInstance != null ? inheritedInstance.scaleY : GetValue<float>(mScaleY, "scaleY"); }
        set 
        {
            if (inheritedInstance != null)
                BreakInheritance();
            var oldOne = mScaleY;
            if (SetValueAndThrowChange(value, ref mScaleY, "scaleY"))
            {
                if (Math.Sign(oldOne) != Math.Sign(mScaleY))
                {
                    Throw_Change("flipY");
                }
            }
        }
    }

    private int mImageIndex;

    [DataMember]
    [Inspectable("InstanceProperties_ImageIndex", null, 357, Category = "Inspector_Category_Properties", Order = 200)]
    [CanInherit]
    public int imageIndex
    {
        get { return inheritItemSettings && inheritedInstance != null ? inheritedInstance.imageIndex : GetValue<int>(mImageIndex, "imageIndex"); }
        set { if (inheritedInstance != null) BreakInheritance(); SetValueAndThrowChange(value, ref mImageIndex, "imageIndex"); }
    }

    private float mImageSpeed = 1;

    [DataMember]
    [Inspectable("InstanceProperties_ImageSpeed", null, 366, Category = "Inspector_Category_Properties", Order = 210, StepIncrement = 0.2f)]
    [CanInherit]
    public float imageSpeed
    {
        get { return inheritItemSettings && inheritedInstance != null ? inheritedInstance.imageSpeed : GetValue<float>(mImageSpeed, "imageSpeed"); }
        set { if (inheritedInstance != null) BreakInheritance(); SetValueAndThrowChange(value, ref mImageSpeed, "imageSpeed"); }
    }

    /// <summary>
    /// Forwards only spriteId and name changes of the placed object, with the property name
    /// prefixed by "objectId.", so listeners can tell a change inside the object from a change of
    /// the reference itself.
    /// </summary>
    private void ObjectChanged(object _sender, string _property)
    {
        //Pass up the reference changes through an identifier so we don't think the object itself changed.

        if (_property.StartsWith("spriteId") || _property.StartsWith("name"))
        {
            Throw_Change("objectId." + _property, null, false);
        }
    }

    /// <summary>
    /// The same forwarding for the preview sprite, with the property name prefixed by
    /// "previewSprite.".
    /// </summary>
    private void SpriteChanged(object _sender, string _property)
    {
        //Pass up the reference changes through an identifier so we don't think the object itself changed.

        if (_property.StartsWith("spriteId") || _property.StartsWith("name"))
        {
            Throw_Change("previewSprite." + _property, null, false);
        }
    }

    public override void UpdateInheritance()
    {
        // Only active instances relink; any other state returns before the base update runs.
        if (ResourceState.Active != State)
            return;

        base.UpdateInheritance();

        // If no inherited item is set, this takes the instance with the same name on the inherited
        // instance layer, or null when there is none.
        if (inheritedItemId == null)
        {
            var inheritLayer = OwnerLayer?.inheritedLayer as GMRInstanceLayer;
            inheritedItemId = inheritLayer?.instances.Find(x => x.name == this.name);
        }

        // Settings inheritance is not switched on while the project is loading, and it is never
        // switched off here.
        if (inheritedItem != null && !ProjectInfo.IsLoading)
        {
            if (OwnerLayer?.inheritLayerSettings == true)
                inheritItemSettings = true;
        }
    }

    public override void InheritAll(bool _fromNewRoom = true)
    {
        base.InheritAll(_fromNewRoom);
        // Code is inherited too only when the call comes from a new room; other calls inherit just
        // what the base class handles.
        if (_fromNewRoom)
        {
            inheritCode = true;
        }
    }

    public override void RemoveInheritance()
    {
        base.RemoveInheritance();
        // Removing inheritance also stops the instance from using the inherited creation code.
        inheritCode = false;
    }

    public override void PostDeserialise2(GMProject _project)
    {
        base.PostDeserialise2(_project);

        // Properties get their parent and finish deserialising first, because the sprite_index
        // lookup below reads their values.
        foreach (var prop in properties)
        {
            prop.parent = this;
            prop.PostDeserialise(_project);
        }

        // With _clear false, the IDE restores mPreviewSprite from a saved override; outside the
        // IDE, the override is synthesised.
        UpdateSpriteIndexOverride(false);

        // Passes null as the old object, so a listener is only added for the loaded object.
        SetReferencedResourceListener(null, mObjectRes, ObjectChanged);
        parent?.m_refPatchList.AddRange(m_refPatchList);

        RemoveBadReferences();

        // Code inheritance is turned off when, after loading, there is no inherited item to take
        // the code from.
        if (inheritCode)
        {
            if (inheritedItemId == null)
                inheritCode = false;
        }
    }

    public override void PostImport(GMProject _project)
    {
        base.PostImport(_project);
        DeleteOnNullId(objectId);
    }

    protected override void SetIChangeableOwners()
    {
        base.SetIChangeableOwners();

        if (properties != null)
            properties.Owner = this;
    }

    public bool ContainsChildren()
    {
        return false;
    }

    public bool ContainsSubResources()
    {
        return true;
    }

    public IEnumerable<ResourceBase> GetResources(ContainerSortDelegate _sort, bool _recursive)
    {
        List<ResourceBase> baseList = [];

        foreach (var prop in properties)
            baseList.Add(prop);

        return _sort(baseList);
    }

    public bool AddResource(ResourceBase _res)
    {
        // Rejects the instance itself and any resource already parented here, returning false.
        if (_res == this)
            return false;

        if (_res.parent == this)
            return false;

        if (_res is GMOverriddenProperty prop)
        {
	        //Allow for duplicate properties for load operations
	        if (ProjectInfo.IsLoading || !properties.Contains(prop))
            {
                properties.Add(prop);
                return true;
            }
        }

        return false;
    }

    public bool RemoveResource(ResourceBase _res)
    {
        return _res is GMOverriddenProperty v && properties.Remove(v);
    }

    public bool GetResource(string _resourceName, string _resourcePath, bool _recursive, out ResourceBase _res)
    {
        // Matches this instance by name first, where a blank path or this instance's hosted file
        // path counts as a match; the properties are then checked the same way against their own
        // paths.
        if (_resourceName == this.name && (string.IsNullOrWhiteSpace(_resourcePath) || _resourcePath == GetHostedFilePath()))
        {
            _res = this;
            return true;
        }

        foreach (var prop in properties)
        {
            if (_resourceName == prop.name && (string.IsNullOrWhiteSpace(_resourcePath) || _resourcePath == prop.GetHostedFilePath()))
            {
                _res = prop;
                return true;
            }
        }

        _res = null;
        return false;
    }

    /// <summary>
    /// Order of precedence: the inherited instance's path when code is inherited (passing _name
    /// through), then a non-empty scriptSource, then a generated name. For example, the name
    /// "inst_A" gives "InstanceCreationCode_inst_A.gml".
    /// </summary>
    public string GetCodePath(string _name = null)
    {
        if (inheritCode && inheritedItem != null)
            return inheritedInstance.GetCodePath(_name);

        // Legacy workaround for legacy scriptSource system
        if (!string.IsNullOrEmpty(scriptSource))
            return scriptSource;

        string instanceName = _name ?? name;
        return $"InstanceCreationCode_{instanceName}.gml";
    }

    public string GetFullCreationCodePath(string _projectDir, string _instanceName = null)
    {
        if (inheritCode && inheritedInstance != null)
            return inheritedInstance.GetFullCreationCodePath(_projectDir, _instanceName);

        // Joins the project folder, the folder of this instance's hosted file and the code file
        // name.
        return FileIO.PathCombine(_projectDir, FileIO.FolderName(GetHostedFilePath()), GetCodePath(_instanceName));
    }

    [Inspectable("InstanceProperties_CreationCode", null, 579, CustomLayout = "Inspector_InstCCPreview", AllowCoalesce = false, AutoExpand = false, Order = 310)]
    public string CreationCodePath
    {
        get
        {
            if (inheritCode && inheritedInstance != null)
                return inheritedInstance.CreationCodePath;

            // The same join as GetFullCreationCodePath, using the project's own folder and the
            // current name.
            string projectPath = project.pathToProjectFolder;
            return FileIO.PathCombine(projectPath, FileIO.FolderName(GetHostedFilePath()), GetCodePath());
        }
    }

    protected override bool Rename(string _newName)
    {
        // An inactive instance or a read-only project reports success without renaming anything.
        if (!IsActive || project?.isReadOnly == true)
            return true;

        // The old name is captured first, because base.Rename replaces name and the old code file
        // name is built from it.
        var oldName = name;
        if (base.Rename(_newName))
        {
            // rename code file as well
            if (hasCreationCode && !inheritCode)
            {
                var oldPath = GetCodePath(oldName);
                var newPath = GetCodePath(_newName);
                // A failed file move makes Rename return false, even though base.Rename has
                // already succeeded.
                if (!RenameResourceFile(FileIO.FolderName(GetHostedFilePath()), oldPath, newPath))
                    return false;
            }

            return true;
        }

        return false;
    }
    
    public override ResourceBase GetReferencedResource()
    {
        return objectId;
    }
}
