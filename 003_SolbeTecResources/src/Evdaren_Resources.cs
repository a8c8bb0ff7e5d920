using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.ComponentModel;
using System.Xml.Serialization;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Collections.Concurrent;


namespace SolbeTec.Resources
{
    /// <summary>
    /// Delegate for callback that can be used to extend validation of sprite name changes.
    /// For example to enforce a specific naming convention.
    /// </summary>
    /// <param name="_resource">the sprite being renamed. ResourceBase</param>
    /// <param name="_newName">the newly desired resource name. string</param>
    /// <param name="_broadcast">should the result be broadcasted to all registered observers. bool</param>
    /// <returns></returns>
    public delegate bool ValidateResourceName(ResourceBase _resource, string _newName, bool _broadcast);

    /// <summary>
    /// GetResources passes its results through this delegate. A lazy LINQ query returned from it is
    /// evaluated only when the caller enumerates it.
    /// </summary>
    public delegate IEnumerable<ResourceBase> ContainerSortDelegate(IEnumerable<ResourceBase> _in);
    public delegate void ActiveConfigCallback(string _config);

    // Callback used to define a context action to be run with `YYContext`.
    // `_context` is the object that is expected to be the context, and `_focus` is the object that is currently focussing the context action.
    // `_context` may be null if not context is associated with the seleciton.
    public delegate void ContextAction(object _context, object _focus);

    public delegate void TileMapRestored(TileMap _sender, object _userData);
    public delegate void TileMapChanged(TileMap _sender);
    public delegate void TileAnimationChanged(TileAnimation _sender);
    /// <summary>
    /// Receives a grid offset as two integers in x then y order.
    /// </summary>
    public delegate void TileMapGridAdjust(int _x, int _y);
    /// <summary>
    /// The added left columns and top rows are the offset that existing tiles move by. For example,
    /// growing 10x8 to 12x9 with 2 columns on the left and 1 row on top moves the old tile at (0,0)
    /// to (2,1).
    /// </summary>
    public delegate void TileMapSizeIncreased(int _addedLeftColumns, int _addedTopRows, int _newWidth, int _newHeight);
    /// <summary>
    /// Only the old and new sizes are reported here, with no offset. This differs from the increase
    /// callback.
    /// </summary>
    public delegate void TileMapSizeDecreased(int _oldWidth, int _oldHeight, int _newWidth, int _newHeight);
    public delegate bool SelectTile(int _x, int _y);
    /// <summary>
    /// Receives the tile value already in the cell, the brush value and a mask, and returns the
    /// value to store. How the masked bits combine is decided entirely by the delegate.
    /// </summary>
    public delegate uint PaintTile(uint _current, uint _brush, uint _mask);

    public interface IUILayerLockVis
    {
        bool visible { get; set; }
        bool IsVisible { get; }
        bool GetVisibleState(out bool _hiddenByParent);
        bool locked { get; set; }
        bool IsLocked { get; }
        bool GetLockedState(out bool _lockedByParent);
    }

    /// <summary>
    /// Interface for Undoable.
    /// </summary>
    public interface IUndoCommand
    {
        string Description { get; }
        ResourceBase Context { get; }
    }
    /// <summary>
    /// Interface for Undoable commands that can also Redo.
    /// </summary>
    public interface IUndoRedoCommand : IUndoCommand
    {
        object Undo();
        object Redo();
        ResourceLocator PropertyLocator { get; }
    }
    /// <summary>
    /// Interface for Undoables that are solely represted by properties.
    /// </summary>
    public interface IPropertyUndoCommand : IUndoRedoCommand
    {
        /// <summary>
        /// Typed as object, so value-type property values are boxed when stored here.
        /// </summary>
        object IFrom { get; set; }
        object ITo { get; set; }
    }

    public interface IProvideText
    {
        IReadOnlyList<DocumentLink> DocumentLinks { get; }

        /// <summary>
        /// Name of command to create a new document link.
        /// </summary>
        string CreateNewDocumentCommand { get; }

        /// <summary>
        /// Name of command to delete a linked document.
        /// </summary>
        string DeleteDocumentCommand { get; }

        /// <summary>
        /// Name of command to open document context menu.
        /// </summary>
        string DocumentContextMenuCommand { get; }

        string DocumentLinksSourceProperty { get; }
    }

    /// <summary>
    /// Owner links form a chain upward, and change notifications follow that chain. Leaving Owner
    /// null ends the cascade at this object.
    /// </summary>
    public interface IChangeable
    {
        // Function defines owner of this object.  Maintained to cascade change notifications upstream.
        IChangeable Owner { get; set; }

        /// <summary>
        /// Suppression is a settable flag, not a counter. Nested code that sets and then clears it
        /// will clear it for the outer caller as well.
        /// </summary>
        bool EventsSuppressed { get; set; }
        /// <summary>
        /// Throws change event.
        /// </summary>
        /// <param name="_property"></param>
        void Throw_Change([CallerMemberName] string _property = null, object _object = null, bool _setDirty = true);

        /// <summary>
        /// Start watching resource
        /// </summary>
        /// <param name="_callback"></param>
        /// <param name="_property"> optional - list to provide to narrow notifications down to a specific property</param>
        void StartWatchingForChange(ChangedEventCallback _callback, string _property = null);

        // Stop watching resource
        void StopWatchingForChange(ChangedEventCallback _callback, string _property = null);

        void PreUndo();
        object Undo();
        void PostUndo();

        void PreRedo();
        object Redo();
        void PostRedo();

        void StoreUndoCommand(IUndoCommand _command);
    }

    public interface IUndoStackCommand : IUndoCommand
    {
        /// <summary>
        /// Perform receives the undo stack context, unlike Undo and Redo on IUndoRedoCommand, which
        /// take no arguments.
        /// </summary>
        void Perform(UndoStackContext context);
    }

    public interface IResourceContainer
    {
        bool ContainsChildren();

        bool ContainsSubResources();

        IEnumerable<ResourceBase> GetResources(ContainerSortDelegate _sort, bool _recursive);

        bool AddResource(ResourceBase _res);

        bool RemoveResource(ResourceBase _res);

        /// <summary>
        /// Retrieve resource spec. It is assumed that the GMResource containers are named after the resource type.
        /// </summary>
        /// <param name="_resourceName"> The requested resource name </param>
        /// <param name="_resourcePath"> The path to it - typically resource type plural. E.g. "/Sprites" </param>
        /// <param name="_recursive"> If we should recurse through the child directories </param>
        /// <param name="_res"> If successful, the resource will be assigned to this variable </param>
        bool GetResource(string _resourceName, string _resourcePath, bool _recursive, out ResourceBase _res);
    }

    public interface IKeyframeStore : YYPSerialiser.ISerialiserTypeTag, IChangeable
    {
        /// <summary>
        /// Returns a snapshot of all the keyframes in the store.
        /// </summary>
        /// <returns></returns>
        IReadOnlyList<IKeyframe> GetKeyframes();

        /// <summary>
        /// Adds the specified KeyFrame to the Store
        /// </summary>
        /// <param name="_keyframe"></param>
        /// <returns></returns>
        IKeyframe Add(IKeyframe _keyframe);

        /// <summary>
        /// Adds a new KeyFrame at the specified Key, with the Active Frame using the provided value.
        /// If a KeyFrame already exists at that Key, then the channel is set on that keyframe.
        /// </summary>
        /// <param name="_key"></param>
        /// <param name="_channel"></param>
        /// <param name="_value"></param>
        /// <param name="_stretch"></param>
        /// <returns></returns>
        IKeyframe Add(float _key, int _channel, IKeyframeData _value, bool _stretch, float _length = 1f);

        /// <summary>
        /// Adds a new KeyFrame at the specified Key, with the specified channel values.
        /// If a KeyFrame already exists at that Key, then the channel is set on that keyframe.
        /// </summary>
        /// <param name="_key"></param>
        /// <param name="_channels"></param>
        /// <param name="_stretch"></param>
        /// <returns></returns>
        IKeyframe Add(float _key, ChannelValueCollection<IKeyframeData> _channels, bool _stretch, float _length = 1f);


        /// <summary>
        /// Sets the values on a KeyFrame at the specified Key.  
        /// If no KeyFrame exists at that Key, then value behaves like Add.
        /// </summary>
        /// <param name="_key"></param>
        /// <param name="_channels"></param>
        /// <param name="_stretch"></param>
        /// <returns></returns>
        IKeyframe Set(float _key, ChannelValueCollection<IKeyframeData> _channels, bool _stretch, float _length = 1f);

        /// <summary>
        /// Sets the specified channel of a KeyFrame at the specified Key.
        /// If no KeyFrame exists at that Key, then value behaves like Add.
        /// If no channel exists in that fames collection, then Add the channle.
        /// </summary>
        /// <param name="_key"></param>
        /// <param name="_channel"></param>
        /// <param name="_value"></param>
        /// <param name="_stretch"></param>
        /// <returns></returns>
        IKeyframe Set(float _key, int _channel, IKeyframeData _value, bool _stretch, float _length = 1f);

        /// <summary>
        /// Removes/Clears the KeyFrame data at the specified Key.
        /// </summary>
        /// <param name="_key"></param>
        IKeyframe Remove(float _key, bool _shift);

        /// <summary>
        /// Removes all KeyFrame data in the store
        /// </summary>
        void RemoveAll();

        /// <summary>
        /// Splits the Keyframe at the specified key into two consecutive keys with the same value
        /// </summary>
        /// <param name="_key"></param>
        /// <returns>The new key with the same value that is after the specified key</returns>
        IKeyframe Split(float _key);

        /// <summary>
        /// Removes the key at the specified key and if _removeAfter, will set the length of tthe previous key
        /// keep the same end point.
        /// </summary>
        /// <param name="_key"></param>
        /// <param name="_removeAfter"></param>
        /// <param name="_sequenceLength"></param>
        /// <returns></returns>
        IKeyframe Trim(float _key, bool _removeAfter, float _sequenceLength);

        /// <summary>
        /// Gets the keyframe at the specified Key, or if none exists then the closest one that is before that Key.
        /// </summary>
        /// <param name="_key"></param>
        /// <returns></returns>
        IKeyframe GetThisOrPrevious(float _key);

        /// <summary>
        /// Counterpart to GetThisOrPrevious and GetThisOrNext, but without a neighbouring-key
        /// fallback in its name.
        /// </summary>
        IKeyframe GetThisOrNull(float _key);

        /// <summary>
        /// Gets the keyframe at the specified Key, or if none exists then the closest one that is after that Key.
        /// </summary>
        /// <param name="_key"></param>
        /// <returns></returns>
        IKeyframe GetThisOrNext(float _key);

        /// <summary>
        /// Determines whether a KeyFrame exists at the specified Key.
        /// </summary>
        /// <param name="_key"></param>
        /// <param name="_ignoreCreation"> whether to ignore as a keyframe that has been automatically creaeted </param>
        /// <returns></returns>
        bool KeyExists(float _key, bool _ignoreCreation);

        /// <summary>
        /// returns the last  non-creation key
        /// </summary>
        /// <returns></returns>
        float GetLastKey();

        /// <summary>
        /// greturns the length of the (possibly) stretched key 
        /// </summary>
        /// <param name="_key"></param>
        /// <param name="_totalLength"></param>
        /// <returns></returns>
        float GetLengthOfStretched(float _key, float _totalLength);

        /// <summary>
        /// Makes a copy of the current KeyFrame store and all it's data.
        /// Notably, the Owner is set to NULL in the new store, in readiness for applying to another track owner.
        /// </summary>
        /// <returns></returns>
        IKeyframeStore Copy();

        /// <summary>
        /// This takes the owning track as an argument. Copy, by contrast, is documented to leave
        /// Owner null.
        /// </summary>
        IKeyframeStore CloneForUndoable(GMBaseTrack _owner);
    }

    /// <summary>
    /// A Keyframe is a collection of channnel-values. Each key has a float identifier as its position on the time line.
    /// This Keyframe can be independent for a track or assigned to a Keyframe store. 
    /// A keyframe can be retreived as a snapshot of the store (i.e. drawn without changes), or as a mutable object. To 
    /// collect a mutable Keyframe the target Keyframe needs to be created as Active.
    /// When done mutating, the Keyframe needs to be deactivated again
    /// </summary>
    public interface IKeyframe : YYPSerialiser.ISerialiserTypeTag, IChangeable
    {
        /// <summary>
        /// This key's internal ID - used for drag/drop.
        /// </summary>
        System.Guid id { get; }
        /// <summary>
        /// where the keyframe is on the timeline.
        /// </summary>
        float Key { get; set; }
        /// <summary>
        /// The time length of the keyframe, i.e. before the next keyframe in the timeline.
        /// </summary>
        float Length { get; set; }
        /// <summary>
        /// Whether to time-strech (true) the keyframe, or to use the original keyframe animation cadence (false)
        /// </summary>
        bool Stretch { get; set; }
        /// <summary>
        /// Whether the keyframe is switched off. Countermand with Create key if selecting away from it.
        /// </summary>
        bool Disabled { get; set; }
        /// <summary>
        /// Whether this was automatically created as a background key that is visually selectable, but is not actually a moveable key,
        /// or not.
        /// </summary>
        bool IsCreationKey {get; set;}

        /// <summary>
        /// Retrieves the value type of this Keyframe.
        /// </summary>
        /// <returns></returns>
	    Type GetValueType();

        /// <summary>
        /// Clones the Keyframe
        /// </summary>
        /// <returns>A new instance that is a clone of this Keyframe</returns>
	    IKeyframe Clone();

        /// <summary>
        /// Makes a clone The same Id
        /// </summary>
        /// <returns></returns>
        IKeyframe ShallowClone();

        /// <summary>
        /// Returns a snapshot of the existing channels
        /// </summary>
        /// <returns></returns>
	    IReadOnlyList<int> GetChannels();

	    /// <summary>
	    /// Returns the whole channel-to-value collection, unlike GetChannels, which returns only
	    /// the channel numbers.
	    /// </summary>
	    ChannelValueCollection<IKeyframeData> GetChannelCollection();

        IKeyframeData First();

        /// <summary>
        /// Determines if the specified channel exists in the Keyframe
        /// </summary>
        /// <param name="_channel"></param>
        /// <returns></returns>
	    bool HasChannel(int _channel);

        IKeyframeData GetValue(int _channel);

        void RefreshId();

        void OverrideId(System.Guid _newId);

        void PostDeserialise(GMProject _project, ResourceBase _parent);
        ResourceBase GetResource();
    }

    public interface IKeyframeData : YYPSerialiser.ISerialiserTypeTag, IChangeable
    {
        IKeyframeData Clone();

        void PostDeserialise(GMProject _project, ResourceBase _parent);
        ResourceBase GetResource();
    }

    public interface IModifier : YYPSerialiser.ISerialiserTypeTag
    {
        string LocalisedName { get; }
        string LocalisedDescription { get; }
        string Icon { get; }
        bool Vectorized { get; }
        IModifier DeepClone();
    }

    internal interface IResourcePathSource
    {
        string GetPath();

        string GetDirectory();
    }

    public interface IAmPrefabbable
    {
        string name { get; }
        string resourceType { get; }
        bool isPrefabSelectable { get; }
        /// <summary>
        /// An enum nested in an interface is referenced as IAmPrefabbable.eDefaultPrefabMode. Link
        /// is 0, so an unset value reads as Link.
        /// </summary>
        enum eDefaultPrefabMode { Link, Copy, None }
        eDefaultPrefabMode DefaultPrefabMode { get; }
    }

    public delegate void ChangedEventCallback(object _sender, string _property);

    public delegate void RefreshEventCallback(object _sender);

    public delegate void RefreshPendingCallback(object _sender);

    public delegate void RestoreEventCallback(object _sender, object _userData);

    public delegate void DeleteEventCallback(object _sender);

    public delegate void ReplacedEventCallback(object _sender, object _replacement);

    public delegate void ModifierCallback();

    public delegate ResourceBase ResourceCreateCallback();

    public interface IEffectLayer
    {
        bool effectEnabled { get; set; }
        string effectType { get; set; }
        ResourceList<GMEffectProp> properties { get; set; }
    }

    // common properties on conts and instances
    public interface IFlexCommon
    {
        eYGAlign alignItems { get; }
        eYGFlexDirection flexDirection { get; }
        eYGWrap flexWrap { get; }
        eYGAlign alignContent { get; }
        float gapRow { get; }
        float gapColumn { get; }

        FlexValue paddingLeft { get; }
        FlexValue paddingRight { get; }
        FlexValue paddingTop { get; }
        FlexValue paddingBottom { get; }
        eYGJustify justifyContent { get; }
        eYGDirection layoutDirection { get; }
    }

    public interface IProvideResources
    {
        IEnumerable<SerialiseMetaData> ProvidedResources();
    }

    public interface IProvideResourceEditors
    {
        IEnumerable<ResourceEditorMetaData> ProvidedResourceEditors();
    }

    public interface IProvideResourceAdapters
    {
        IEnumerable<Tuple<Type, Type>> ProvidedResourceAdapters();
    }

    public enum eSpriteColKind
    {
        Precise = 0,
        Rectangle = 1,
        Ellipse = 2,
        Diamond = 3,
        PrecisePerFrame = 4,
        RectangleRotation = 5,
        SpineMesh = 6,
        NoCollision = 7
    }

    /// <summary>
    /// These are const fields, so their values are copied into every assembly that uses them.
    /// Changing one requires rebuilding those assemblies too.
    /// </summary>
    public static class ProjectMeta
    {
        public const string PackageType = "PackageType";
        public const string PTypeAsset = "Asset";
        public const string PackageName = "PackageName";
        public const string PackageID = "PackageID";
        public const string PackageVersion = "PackageVersion";
        public const string PackagePublisher = "PackagePublisher";
    }

    public interface ILostFilesHandler
    {
        void CloseProjectWithErrorMessageBox();
        void OnDataFileError(string projectPath, Action projectExistsCallback);
    }

    public interface ICanvasSettings
    {
        bool showBackdrop { get; set; }
        bool showBackdropImage { get; set; }
        string backdropImagePath { get; set; }
        float backdropImageOpacity { get; set; }
        int backdropWidth { get; set; }
        int backdropHeight { get; set; }
        float backdropXOffset { get; set; }
        float backdropYOffset { get; set; }
        int xorigin { get; set; }
        int yorigin { get; set; }
    }

    /// <summary>
    /// Flags can be combined. For example, GameMakerLanguage | DragAndDrop is 3 and adding Inherit
    /// makes 11.
    /// </summary>
    [Flags]
    public enum eNewProjectFlags
    {
        GameMakerLanguage = (1 << 0),
        DragAndDrop = (1 << 1),
        JavaScript= (1 << 2),
        Inherit = (1 << 3),
    }
    /// <summary>
    /// The non-zero values are not consecutive. Do not treat this enum as an index range or iterate
    /// it by incrementing.
    /// </summary>
    public enum eAutoTileType : int
    {
        None = 0,
        Transition = 16,
        Full = 47
    }

    public enum eDefaultScriptType : int
    {
        None = 0,
        GML = 1,
        GMLVisual = 2
    }


    public enum eGMSpriteType : int
    {
        Bitmap = 0,
        SWF = 1,
        Spine = 2,
        Vector = 3,
        Shape = Vector,
    }
    public enum eFixedPointRounding : int
    {
        Floor = 0,
        Round = 1,
        Ceil = 2,
    }
    public enum eObjectPropertyType : int
    {
        Real = 0,
        Integer = 1,
        String = 2,
        Boolean = 3,
        Expression = 4,
        Resource = 5,
        List = 6,
        Color = 7,
    };

    /// <summary>
    /// On is 0, so a default or uninitialised value means kerning is applied.
    /// </summary>
    public enum eApplyKerning : int
    {
        On = 0,
        Off = 1
    }

    public enum eBitmapFillType
    {
        Repeat = 0,
        Clamp = 1,
        RepeatPoint = 2,
        ClampPoint = 3
    }

    /// <summary>
    /// Default is 0, meaning no operation bits are set. Combinations add up, for example
    /// DisableHinting | NoScale is 17.
    /// </summary>
    [Flags, SolbeTec.Inspector.InspectorFlagDefault]
    public enum eGlyphOperations
    {
        Default = 0,
        DisableHinting = (1 << 0),
        DisableAutoHinting = (1 << 1),
        PreferAutoHinting = (1 << 2),
        Warping = (1 << 3),
        NoScale = (1 << 4),
    }
    public enum eFontHinting
    {
        Normal = 0,
        Mono = 1,
        Light = 2,
    }
    public enum eLayerBlendType
    {
        Normal = 0,
        Add = 1,
        Subtract = 2,
        Multiply = 3,
    }
    public enum eExtensionOptionType
    {
        Boolean,
        Number,
        String,
        FilePath,
        FolderPath,
        Label,
        List
    }

    public enum eEffectPropType
    {
        Real = 0,
        Colour = 1,
        Sampler = 2
    }

    public interface ILicenseModulesSource
    {
        IEnumerable<string> Modules { get; }

        /// <summary>
        /// Same as AddModules, but will generate options from all possible module names, true/false, based on the current state used.
        /// </summary>
        void AddMissingOptions();
    }


    // Fill types in the Spine animation editor
    public enum eFillStyleType
    {
        //Spine specific File Styles
        Invalid = 0,
        Solid = 1,
        Gradient = 2,
        LinearGradient = 3,
        RadialGradient = 4,
        Bitmap = 5,
    }

    // This interface should be implemented by any resources that may have problematic files
    // associated with it.
    public interface IResourceFileSystemCheck
    {
        IEnumerable<string> GetFileSystemStatusReport();
    }

    /// <summary>
    /// Values are implicit from 0 in declaration order, and default(ResourceState) is Created.
    /// Inserting a member shifts the numbers of every member after it.
    /// </summary>
    public enum ResourceState
    {
        Created,
        Deserialising,
        Serialising,
        Destroyed,
        Active,
        Undoing,
        Redoing,
        Deleted = Destroyed, Normal = Active, Inactive = Created
    }

    /// <summary>
    /// default(ResourceSCMState) is Unknown.
    /// </summary>
    public enum ResourceSCMState
    {
        Unknown,
        Clean,
        Modified,
        Conflicted, NotInRepo
    }

    /// <summary>
    /// Backed by byte, so values must fit 0 to 255. Only SWF is fixed at 0; Json through SVG_data
    /// follow as 1 to 6 and renumber if a member is inserted.
    /// </summary>
    public enum eSpriteAssociatedFile : byte
    {
        SWF = 0,
        Json,
        Atlas,
        SpineTexture,
        Bitmap,
        SVG,
        SVG_data,
    }

    public enum eSoundMode
    {
        Single,
        Loop
    }

    /// <summary>
    /// Automatic is 0, so an unset mode is Automatic.
    /// </summary>
    public enum eBboxMode
    {
        Automatic,      // Calculates from image
        FullImage,      // Entire image
        Manual          // Manual parameters
    }

    public enum eGradientSpreadMethod
    {
        Pad,
        Reflect,
        Repeat
    }

    public enum eGradientUnits
    {
        UserSpaceOnUse,
        ObjectBoundingBox
    }

    public enum eAnimSpeedType
    {
        FramesPerSecond = 0,
        FramesPerGameFrame = 1
    }

    public enum eSequencePlayback
    {
        /// <summary>
        /// None is below zero. Code that uses the value as a non-negative index, or casts it to an
        /// unsigned type, must handle None first.
        /// </summary>
        None     = -1,
        Normal   = 0,
        Once     = Normal,
        Loop     = 1,
        PingPong = 2
    }

    public enum eSequenceTimeUnits
    {
        Time = 0,
        Frames = 1
    }

    public enum eInterpolationMode
    {
        None = 0,
        Linear = 1
    }

    public enum eAnimCurveType
    {
        Linear = 0,
        CentripetalCatmullRom = 1,
        Bezier2D = 2
    }
    /// <summary>
    /// Several names share a value: Primary, X and R are 0, and Y and G are 1. ToString and
    /// Enum.GetName cannot tell them apart, so compare numerically.
    /// </summary>
    public enum eAnimCurveChannels
    {
        Primary = 0,
        X = 0,
        Y = 1,
        R = 0,
        G = 1,
        B = 2,
        A = 3
    }
    public enum eAnimCurveGraphType
    {
        Bezier = 0,
        Graph = 1
    }

    /// <summary>
    /// Flags, so traits combine bitwise and None means no trait is set. New traits need their own
    /// bit.
    /// </summary>
    [Flags]
    public enum eTrackTraits
    {
        None                        = 0,
        ChildrenShouldIgnoreOrigin  = (1 << 0),
    }

    public enum eTrackBackgroundResize
    {
        Disabled,
        Keys,
        ChildKeys,
        ParentKeys
    }

    /// <summary>
    /// Members after MissingResource take consecutive values. TranslationPath is 11, which makes
    /// Count 12, the number of entries before it.
    /// </summary>
    public enum eBuiltinCanvasGizmo : int
    {
        MissingResource = 0,
        Group,
        AudioEmitter,
        Sound,
        Sequence,
        ClippingMask,
        DeltaGhosting,
        Origin,
        ZeroZero,
        AxisTransform,
        ShowAxes,
        TranslationPath,
        Count,             // Always last, it helps with validation etc.

        /// <summary>
        /// Reserved is fixed at 10000, far above Count, so it stays outside the range Count is used
        /// to check.
        /// </summary>
        Reserved = 10000
    }

    /// <summary>
    /// None is 0 and the others follow as 1 to 4, so default(eShaderType) is None.
    /// </summary>
    public enum eShaderType
    {
        None = 0,
        GLSLES,
        GLSL,
        HLSL11,
        PSSL
    }

    /// <summary>
    /// Horizontal and vertical names share values: Left and Top are 0, HCentre and VCentre are 1,
    /// Right and Bottom are 2. Only Justify has no vertical twin. ToString of these values cannot
    /// tell which axis was meant.
    /// </summary>
    public enum eTextAlignment : int
    {
        Left = 0,
        Top = 0,

        HCentre = 1,
        VCentre = 1,

        Right = 2,
        Bottom = 2,

        Justify = 3,
    }

    public enum eTextWrapMode : int
    {
        Default = 0,
        SplitWords = 1,
        LineBreak = Default,
    }

    public enum eGMConversionMode : int
    {
        Automatic = 0,
        Required = 1,
    }

    /// <summary>
    /// Round is 0 for both cap and join styles, so unset values read as Round.
    /// </summary>
    public enum eLineCapStyle : int
    {
        Round = 0,
        None = 1,
        Square = 2,
    }

    public enum eLineJoinStyle : int
    {
        Round = 0,
        Bevel = 1,
        Miter = 2,
    }

    /// <summary>
    /// Values are explicit, so members can be reordered without changing their numbers.
    /// </summary>
    public enum eGMSoundCompression : int
    {
        Uncompressed = 0,
        Compressed = 1,
        DecompressOnLoad = 2,
        CompressedAndStreamed = 3,
    }

    /// <summary>
    /// The leading underscore is needed because C# identifiers cannot start with a digit. The same
    /// applies to _3D in the channel format.
    /// </summary>
    public enum eGMSoundBitDepth : int
    {
        _8bit = 0,
        _16bit = 1,
    }

    public enum eGMSoundChannelFormat : int
    {
        Mono = 0,
        Stereo = 1,
        _3D = 2,
    }

    public enum eFontInterpreter : int
    {
        TrueType40 = 0,
        TrueType35 = 1,
    }

    public enum eAntiAliasMode : int
    {
        Mono = 0,
        Normal = 1,
    }

    public enum ePSysEmitMode
    {
        Stream,
        Burst,
    }

    public enum ePSysDistribution
    {
        Linear,
        Gaussian,
        InverseGaussian,
    }

    public enum ePSysEmitterShape
    {
        Rectangle,
        Ellipse,
        Diamond,
        Line,
    }

    public enum ePSysDrawOrder
    {
        NewOnTop,
        OldOnTop,
    }

    public enum ePSEmitterTimeUnits
    {
        Seconds,
        Frames,
    }

    /// <summary>
    /// Values are explicit from 0 to 8. Auto is 0, so an unset alignment reads as Auto.
    /// </summary>
    public enum eYGAlign
    {
        YGAlignAuto = 0,
        YGAlignFlexStart = 1,
        YGAlignCenter = 2,
        YGAlignFlexEnd = 3,
        YGAlignStretch = 4,
        YGAlignBaseline = 5,
        YGAlignSpaceBetween = 6,
        YGAlignSpaceAround = 7,
        YGAlignSpaceEvenly = 8,
    }

    public enum eYGDisplay
    {
        YGDisplayFlex = 0,
        YGDisplayNone = 1
    }

    /// <summary>
    /// Inherit is 0, so an unset layout direction reads as Inherit.
    /// </summary>
    public enum eYGDirection
    {
        YGDirectionInherit = 0,
        YGDirectionLTR = 1,
        YGDirectionRTL = 2
    }

    /// <summary>
    /// Column is 0, so an unset flex direction is Column, not Row.
    /// </summary>
    public enum eYGFlexDirection
    {
        YGFlexDirectionColumn = 0,
        YGFlexDirectionColumnReverse = 1,
        YGFlexDirectionRow = 2,
        YGFlexDirectionRowReverse = 3
    }

    /// <summary>
    /// All is a separate value of 2, not Column and Row combined. This enum is not marked Flags.
    /// </summary>
    public enum eYGGutter
    {
        YGGutterColumn = 0,
        YGGutterRow = 1,
        YGGutterAll = 2
    }
}
