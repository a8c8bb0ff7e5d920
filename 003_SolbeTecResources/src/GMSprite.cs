using SolbeTec.Inspector;
using SolbeTec.Resources.FastSerialisation;
using System;
using System.Collections.Generic;
using System.Linq;
using GMSCLibrary;
using GMSCJsonLibrary.Versioning;

namespace SolbeTec.Resources
{
	/// <summary>
	/// The GMSprite class is used to store many GMSpriteFrames, and act as a wrapper for those frames.
	/// ( A user could make a "cat" sprite, which contains 8 GMSpriteFrames, each one containing an image of a cat in a different pose )
	/// </summary>
	[System.Runtime.Serialization.DataContract]
	public class GMSprite : ResourceBase, IResourceContainer, IResourceFileSystemCheck, IAmPrefabbable
	{
		public bool isPrefabSelectable => true;

		public IAmPrefabbable.eDefaultPrefabMode DefaultPrefabMode => IAmPrefabbable.eDefaultPrefabMode.Link;

		/// <summary>
		/// Moving up from v0 needs no change to the tree; newer fields fall back to their defaults
		/// when they are absent.
		/// </summary>
		public static VersionChangeResult Serialisation_Upgrade_v0_to_v1(GMSCJsonTree.GMRecord jsonTree) {
			return jsonTree;
		}

		public static VersionChangeResult Serialisation_Upgrade_v1_to_v2(GMSCJsonTree.GMRecord jsonTree) {
			return jsonTree;
		}

		public static VersionChangeResult Serialisation_Downgrade_v2_to_v1(GMSCJsonTree.GMRecord jsonTree) {
			// Downgrading from v2 to v1 drops "sourceResourceFiles", the field that v2 can write,
			// so a v1 reader never sees it.
			return jsonTree.EnsureRemoved("sourceResourceFiles");
		}

		public static VersionChangeResult Serialisation_Downgrade_v1_to_v0(GMSCJsonTree.GMRecord jsonTree) {
			// Downgrading from v1 to v0 drops "vectorHiddenGeoClipped", which v0 does not know
			// about.
			return jsonTree.EnsureRemoved("vectorHiddenGeoClipped");
		}


		/// <summary>
		/// Return the directory in the project that this resource type should exist in.
		/// </summary>
		/// <returns></returns>
		public override string GetDirectory(string _name = null)
		{
			// The name passed in wins over the resource's own name; when both are null the path is
			// just "sprites" plus an empty segment.
			return FileIO.PathCombine("sprites", _name ?? name ?? string.Empty);
		}
		#region PROPERTIES

		public const int GMSCVersion = 2;		//	Current version of the GMSC	

		#region MASK


		private eSpriteColKind mCollisionKind = eSpriteColKind.Rectangle;

		private eBboxMode mBboxMode = eBboxMode.Automatic;

		[System.Runtime.Serialization.DataMember]
		[Inspectable("SpriteEditor_CollisionMode", Category = "Inspector_Category_CollisionMask", Order = 300, AutoExpand = false, PrefabProp = true)]
		public eBboxMode bboxMode
		{
			get { return GetValue(mBboxMode, "bboxMode"); }
			set { SetValueAndThrowChange(value, ref mBboxMode, "bboxMode"); }
		}

		[System.Runtime.Serialization.DataMember]
		[Inspectable("SpriteEditor_CollisionType", CustomLayout = "Inspector_SpriteCollisionCombo", Category = "Inspector_Category_CollisionMask", Order = 310, PrefabProp = true)]
		public eSpriteColKind collisionKind
		{
			get { return GetValue(mCollisionKind, "collisionKind"); }
			set { SetValueAndThrowChange(value, ref mCollisionKind, "collisionKind"); }
		}

		#endregion

		[System.Runtime.Serialization.DataMember]
		[InspectableIgnore]
		public eGMSpriteType type
		{
			get { return GetValue(mType, "type"); }
			set { SetValueAndThrowChange(value, ref mType, "type"); }
		}
		private eGMSpriteType mType = eGMSpriteType.Bitmap;

		[System.Runtime.Serialization.DataMember]
		[Inspectable("ClassNames_Origin", Category = "Inspector_Category_Properties", Order = 160)]
		public eOrigin origin
		{
			get { return GetValue(mOrigin, "origin"); }
			set { SetValueAndThrowChange(value, ref mOrigin, "origin"); }
		}
		private eOrigin mOrigin = eOrigin.TopLeft;

		[System.Runtime.Serialization.DataMember]
		[Inspectable("SpriteEditor_Premultiply", Category = "Inspector_Category_TextureSettings", Order = 230, SameLine = true, GhostEdit = false)]
		public bool preMultiplyAlpha
		{
			get { return GetValue(mPreMultiplyAlpha, "preMultiplyAlpha"); }
			set { SetValueAndThrowChange(value, ref mPreMultiplyAlpha, "preMultiplyAlpha"); }
		}
		private bool mPreMultiplyAlpha = true;

		[System.Runtime.Serialization.DataMember]
		[Inspectable("SpriteEditor_EdgeFiltering", Category = "Inspector_Category_TextureSettings", Order = 240, GhostEdit = false)]
		public bool edgeFiltering
		{
			get { return GetValue(mEdgeFiltering, "edgeFiltering"); }
			set { SetValueAndThrowChange(value, ref mEdgeFiltering, "edgeFiltering"); }
		}
		private bool mEdgeFiltering = false;

		#region MASK STUFF

		[System.Runtime.Serialization.DataMember]
		[InspectableRange("SpriteEditor_Tolerance",
						  0f, 255f,
						  true,
						  eInspectorRangeType.Integer, Category = "Inspector_Category_CollisionMask", Order = 320)]
		public uint collisionTolerance
		{
			get { return GetValue(mCollisionTolerance, "collisionTolerance"); }
			set { SetValueAndThrowChange(value, ref mCollisionTolerance, "collisionTolerance"); }
		}
		private uint mCollisionTolerance = 0;

		[System.Runtime.Serialization.DataMember]
		public float swfPrecision
		{
			get { return GetValue(mSwfPrecision, "swfPrecision"); }
			set { SetValueAndThrowChange(value, ref mSwfPrecision, "swfPrecision"); }
		}
		private float mSwfPrecision = 2.525f;

		// Internal Flag
		[System.Runtime.Serialization.DataMember]
		public bool vectorHiddenGeoClipped {
			get { return GetValue(mVectorHiddenGeoClipped, "vectorHiddenGeoClipped"); }
			set { SetValueAndThrowChange(value, ref mVectorHiddenGeoClipped, "vectorHiddenGeoClipped"); }
		}
		private bool mVectorHiddenGeoClipped = false;

		/// <summary>
		/// The flag is written only when it is true, so false is the same as leaving it out, and
		/// most sprites keep their old file layout.
		/// </summary>
		public bool ShouldSerializevectorHiddenGeoClipped() { return mVectorHiddenGeoClipped; }

		[System.Runtime.Serialization.DataMember]
		[Inspectable("ClassNames_Field_Left", FieldName = "Inspector_Field_Left", Category = "Inspector_Category_CollisionMask", Order = 330)]
		public int bbox_left
		{
			get { return GetValue(mBbox_left, "bbox_left"); }
			set { SetValueAndThrowChange(value, ref mBbox_left, "bbox_left"); }
		}
		private int mBbox_left = 0;

		[System.Runtime.Serialization.DataMember]
		[Inspectable("ClassNames_Field_Right", FieldName = "Inspector_Field_Right", SameLine = true, Category = "Inspector_Category_CollisionMask", Order = 340)]
		public int bbox_right
		{
			get { return GetValue(mBbox_right, "bbox_right"); }
			set { SetValueAndThrowChange(value, ref mBbox_right, "bbox_right"); }
		}
		private int mBbox_right = 63;

		[System.Runtime.Serialization.DataMember]
		[Inspectable("ClassNames_Field_Top", FieldName = "Inspector_Field_Top", Category = "Inspector_Category_CollisionMask", Order = 350)]
		public int bbox_top
		{
			get { return GetValue(mBbox_top, "bbox_top"); }
			set { SetValueAndThrowChange(value, ref mBbox_top, "bbox_top"); }
		}
		private int mBbox_top = 0;

		[System.Runtime.Serialization.DataMember]
		[Inspectable("ClassNames_Field_Bottom", FieldName = "Inspector_Field_Bottom", Category = "Inspector_Category_CollisionMask", Order = 360)]
		public int bbox_bottom
		{
			get { return GetValue(mBbox_bottom, "bbox_bottom"); }
			set { SetValueAndThrowChange(value, ref mBbox_bottom, "bbox_bottom"); }
		}
		private int mBbox_bottom = 63;

		//=============================================

		[System.Runtime.Serialization.DataMember]
		[Inspectable("SpriteEditor_TileHor", Category = "Inspector_Category_TextureSettings", AutoExpand = false, Order = 200)]
		public bool HTile
		{
			get { return GetValue(mHTile, "HTile"); }
			set { SetValueAndThrowChange(value, ref mHTile, "HTile"); }
		}
		private bool mHTile = false;

		[System.Runtime.Serialization.DataMember]
		[Inspectable("SpriteEditor_TileVer", SameLine = true, Category = "Inspector_Category_TextureSettings", Order = 210)]
		public bool VTile
		{
			get { return GetValue(mVTile, "VTile"); }
			set { SetValueAndThrowChange(value, ref mVTile, "VTile"); }
		}
		private bool mVTile = false;

		[System.Runtime.Serialization.DataMember]
		[Inspectable("SpriteEditor_Use3D", Category = "Inspector_Category_TextureSettings", Order = 220)]
		public bool For3D
		{
			get { return GetValue(mFor3D, "For3D"); }
			set { SetValueAndThrowChange(value, ref mFor3D, "For3D"); }
		}
		private bool mFor3D = false;

		[System.Runtime.Serialization.DataMember]
		[Inspectable("SpriteEditor_DynamicTexturePage", Category = "Inspector_Category_TextureSettings", Order = 220)]
		public bool DynamicTexturePage
		{
			get { return GetValue(mDynamicTexturePage, "DynamicTexturePage"); }
			set { SetValueAndThrowChange(value, ref mDynamicTexturePage, "DynamicTexturePage"); }
		}
		private bool mDynamicTexturePage = false;

		#endregion

		// Properties
		#region SIZE
		// Thou shall always keep the size in whole pixels!

		[System.Runtime.Serialization.DataMember]
		[InspectableReadOnly(LocalisedName = "Inspector_Size", Category = "Inspector_Category_Properties", FieldName = "Inspector_Field_WidthC",
			CustomLayout = "Inspector_SpriteResizePanel", Order = 100, PrefabProp = true)]
		public int width
		{
			get { return GetValue(mWidth, "width"); }
			set { SetValueAndThrowChange(value, ref mWidth, "width"); }
		}
		private int mWidth = 64;

		[System.Runtime.Serialization.DataMember]
		[InspectableReadOnly(LocalisedName = "Inspector_Size", Category = "Inspector_Category_Properties", FieldName = "Inspector_Field_HeightC",
			CustomLayout = "Inspector_Label", Order = 110, PrefabProp = true)]
		public int height
		{
			get { return GetValue(mHeight, "height"); }
			set { SetValueAndThrowChange(value, ref mHeight, "height"); }
		}
		private int mHeight = 64;

		#endregion

		#region MISC

		[System.Runtime.Serialization.DataMember]
		[Inspectable("SpriteEditor_TextureGroup", CustomLayout = "Inspector_TexGroupGadget", GhostEdit = true, Category = "Inspector_Category_TextureSettings", Order = 250)]
		[GMSCSymbolicLink(typeof(TextureGroupsSymbolicLink))]
		public GMTextureGroup textureGroupId
		{
			get { return GetConfigValue(mTextureGroup, "textureGroupId"); }
			set { UpdateConfigResourceReference(value, ref mTextureGroup, "textureGroupId"); }
		}
		private GMTextureGroup mTextureGroup = null;

		public delegate bool ImportImageFilesCallbackDelegate(IReadOnlyList<string> _filenames, bool _asVector);
		public GMSprite.ImportImageFilesCallbackDelegate ImportImageFilesCallback;
		public bool ImportImageFiles(IReadOnlyList<string> _filenames, bool _asVector = false)
		{
			return ImportImageFilesCallback(_filenames, _asVector);
		}
		[System.Runtime.Serialization.DataMember]
		[InspectableIgnore]
		public ResourceList<uint> swatchColours
		{
			get { return GetValue(mSwatchColours, "swatchColours"); }
			set { SetValueAndAlwaysThrowChange(value, ref mSwatchColours, "swatchColours"); }
		}
		private ResourceList<uint> mSwatchColours = new ResourceList<uint>();

		// Stuff for the New Image Sprite dialog (for animated sprites, it's the size of subimages in the grid)
		[System.Runtime.Serialization.DataMember]
		[InspectableIgnore]
		public int gridX
		{
			get { return GetValue(mGridX, "gridX"); }
			set { SetValueAndThrowChange(value, ref mGridX, "gridX"); }
		}
		private int mGridX = 8;

		[System.Runtime.Serialization.DataMember]
		[InspectableIgnore]
		public int gridY
		{
			get { return GetValue(mGridY, "gridY"); }
			set { SetValueAndThrowChange(value, ref mGridY, "gridY"); }
		}
		private int mGridY = 8;

		#endregion

		// Convenience Properties
		#region FRAME

		[System.Runtime.Serialization.DataMember]
		[InspectableIgnore]
		public ResourceList<GMSpriteFrame> frames
		{
			get { return GetValue(mFrames, "frames"); }
			set
			{
				// The always-throw setter raises a change even when the same list instance is
				// assigned again, which is what callers rely on after editing the list in place.
				SetValueAndAlwaysThrowChange(value, ref mFrames, "frames");

				if (project != null)
				{
					// Update frames (a new ordering might mean they need re-ordering in the watcher )
					project.Watcher.DeleteResource(this);
					project.Watcher.AddResource(this);
				}
			}
		}
		private ResourceList<GMSpriteFrame> mFrames = new ResourceList<GMSpriteFrame>();

		#endregion

		#region SEQUENCE

		/// <summary>
		/// The Sprite's Sequence is a collection of keyframes that determine when each frame starts.
		/// </summary>
		[System.Runtime.Serialization.DataMember]
		[InspectableIgnore]
		public GMSequence sequence
		{
			get { return GetValue(mSequence, "sequence"); }
			set { SetValueAndThrowChange(value, ref mSequence, "sequence"); }
		}
		private GMSequence mSequence = null;

		// pseudo public
		[InspectableIgnore]
		public bool frameCountIsLength { get { return mFrameCountIsLength; } set { } }
		private bool mFrameCountIsLength = true;
		// pseudo public
		[InspectableIgnore] public bool userSetLength { get { return mUserSetLength; } set { } }
		private bool mUserSetLength = false;

		#endregion

		#region LAYERS

		[System.Runtime.Serialization.DataMember]
		[InspectableIgnore]
		public ResourceList<GMImageLayer> layers
		{
			get { return GetValue(mLayers, "layers"); }
			set
			{
				SetValueAndAlwaysThrowChange(value, ref mLayers, "layers");
			}
		}
		private ResourceList<GMImageLayer> mLayers = new ResourceList<GMImageLayer>();


		[System.Runtime.Serialization.DataMember]
		public ResourceList<string> sourceResourceFiles
		{
			get { return GetValue(mSourceResourceFiles, "sourceResourceFiles"); }
			set { SetValueAndAlwaysThrowChange(value, ref mSourceResourceFiles, "sourceResourceFiles"); }
		}
		private ResourceList<string> mSourceResourceFiles = new ResourceList<string>();

		/// <summary>
		/// The list is written only when it holds at least one entry, so sprites with no source
		/// files save without the key.
		/// </summary>
		public bool ShouldSerializesourceResourceFiles() { return mSourceResourceFiles != null && mSourceResourceFiles.Count > 0; }


		// This member is a duplicate of information already stored in mLayers and mFrame -- it is a 
		// convenience member so I don't need to continually re-create this list on the fly.
		[NonSerialized]
		public List<GMImageLayer> m_flattenedLayers = new List<GMImageLayer>();

		#endregion

		#region CACHE
		// this member is needed because when we remove layers, we remove the associate images from each frame.
		// this will include their png files as well, so we need to keep track of them for when
		// we need to orphan remove that file properly
		// this is the only place we're doing string level image persistence at the moment, so it's fine

		[NonSerialized]
		public HashSet<string> _cachedImageFilePathsToRemove = new HashSet<string>();

		public Dictionary<string, GMShape> sourceGMShapes = new Dictionary<string, GMShape>();
		#endregion

		// added for 1.3 -> 1.4
		[System.Runtime.Serialization.DataMember]
		public GMNineSliceData nineSlice
		{
			get { return GetValue(mNineSlice, "nineSlice"); }
			set
			{
				SetValueAndAlwaysThrowChange(value, ref mNineSlice, "nineSlice");

				// The getter is read back after assignment, so the owner is set on whatever value
				// the sprite now holds, and never on null.
				if (nineSlice != null)
					nineSlice.Owner = this;
			}
		}
		private GMNineSliceData mNineSlice = null;

		#endregion

		#region SEQUENCE PROPERTIES
		// Sequence Convenience Properties

		[Inspectable("Inspector_TimeUnits", Category = "Inspector_Category_Properties", Order = 120, PrefabProp = true)]
		public eAnimSpeedType sequencePlaybackSpeedType
		{
			get
			{
				// With no sequence the getter reports frames-per-game-frame, and the setter
				// ignores the value and raises no change.
				if (sequence == null)
					return eAnimSpeedType.FramesPerGameFrame;
				return sequence.playbackSpeedType;
			}
			set
			{
				if (sequence != null)
				{
					sequence.playbackSpeedType = value;
					Throw_Change("sequencePlaybackSpeedType");
				}
			}
		}

		[InspectableRange("Sequence_Speed_Label", "Inspector_Category_Properties", 0f, 999f,
			Order = 130, PrefabProp = true)]
		public float sequenceSpeed
		{
			get
			{
				// With no sequence the speed reads as 1 and writes are dropped.
				if (sequence == null)
					return 1.0f;
				return sequence.playbackSpeed;
			}
			set
			{
				if (sequence != null)
				{
					sequence.playbackSpeed = value;
					Throw_Change("sequenceSpeed");
				}
			}
		}

		[Inspectable("Inspector_Origin", FieldName = "Inspector_Field_X", Category = "Inspector_Category_Properties", Order = 140)]
		public int xorigin
		{
			get
			{
				// The origin lives on the sequence, so with no sequence it reads as 0 and writes
				// are dropped without a change event.
				if (sequence == null)
					return 0;
				return sequence.xorigin;
			}
			set
			{
				if (sequence != null)
				{
					sequence.xorigin = value;
					Throw_Change("xorigin");
				}
			}
		}

		[Inspectable("Inspector_Origin", FieldName = "Inspector_Field_Y", Category = "Inspector_Category_Properties", Order = 150)]
		public int yorigin
		{
			get
			{
				if (sequence == null)
					return 0;
				return sequence.yorigin;
			}
			set
			{
				if (sequence != null)
				{
					sequence.yorigin = value;
					Throw_Change("yorigin");
				}
			}
		}

		#endregion

		#region HISTORY

		#endregion

		#region METHODS

		#region HELPERS
		public int flatLayerCount { get { return m_flattenedLayers == null ? 0 : m_flattenedLayers.Count; } }

		// Don't ask, just give
		public GMSpriteFramesTrack getFramesTrack()
		{
			// I don't know why this is happening, but probably something is 
			// null previously that we don't want to happen.  Hence, arguably the real bug
			// lies somewhere else, but only leak this call we don't do any further damge or bork.
			return (GMSpriteFramesTrack)sequence?.getRootTrackByName("frames");
		}

		public float actualSpeed
		{
			get
			{
				if (sequence == null)
					return 0.0f;
				return sequence.actualSpeed;
			}
		}

		public GMSpriteFrame GetFrameAtHead(float _head)
		{
			KeyframeStore<SpriteFrameKeyframe> keyframeStore = getFramesTrack().keyframes;
			// A head between keyframes gives null, so the caller gets null rather than a frame.
			Keyframe<SpriteFrameKeyframe> kf = keyframeStore.GetThisOrNull(_head);
			if (kf == null)
				return null;
			// Keyframes point at frames by reference; a keyframe whose frame is no longer in the
			// list gives null.
			return frames.FirstOrDefault(f => f == kf.GetValue(0).Id as GMSpriteFrame);
		}

		public float GetHeadAtFrameIndex(int _frameIndex)
		{
			// An index out of range returns -1, and so does a frame with no keyframe; either way
			// no valid head is negative.
			if (_frameIndex < 0 || _frameIndex >= frames.Count)
				return -1;
			GMSpriteFrame frameId = frames[_frameIndex];
			KeyframeStore<SpriteFrameKeyframe> keyframeStore = getFramesTrack().keyframes;
			Keyframe<SpriteFrameKeyframe> kf = keyframeStore.Keyframes.FirstOrDefault(f => frameId == f.GetValue(0).Id as GMSpriteFrame);
			if (kf == null)
				return -1.0f;
			return kf.Key;
		}

		/// <summary>
		/// Returns a list where all the folders are removed, and their contents added
		/// </summary>
		/// <param name="_includeFolders">Whether to include folders as well as layers</param>
		/// <returns></returns>
		public List<GMImageLayer> GetFlatLayerList(bool _includeFolders = false)
		{
			var __res = new List<GMImageLayer>();

			if (layers == null || !layers.Any())
				return __res;

			foreach (GMImageLayer layer in layers)
			{
				GMImageFolderLayer __folder = layer as GMImageFolderLayer;
				if (__folder != null) // it's a folder
				{
					if (_includeFolders)
						__res.Add(__folder);

					// Folders come before their contents, giving a depth-first, pre-order list.
					var __newLayers = __folder.GetLayersRecursive(_includeFolders);
					if (__newLayers != null)
						__res.AddRange(__newLayers);
				}
				else
					__res.Add(layer);
			}

			return __res;
		}

		public List<string> GetCompositePaths()
		{
			List<string> __outFiles = new List<string>();

			foreach (GMSpriteFrame frame in frames)
			{
				// When the composite or its frame is missing, the name part becomes empty and the
				// path is just ".png". SWF composites carry a "0" suffix, so a frame named "a"
				// gives "a0.png".
				string __compositePath =
						frame.compositeImage?.FrameId?.name
						+ (type == eGMSpriteType.SWF ? "0" : "")
						+ ".png";

				__outFiles.Add(__compositePath);
			}

			return __outFiles;
		}

		public int GetFrameIndexAtHead(float _head)
		{
			KeyframeStore<SpriteFrameKeyframe> keyframeStore = getFramesTrack().keyframes;
			Keyframe<SpriteFrameKeyframe> kf = keyframeStore.GetThisOrNull(_head);
			if (kf == null)
				return -1;
			// Returns -1 when no keyframe is under the head or its frame is no longer in the list.
			return frames.FindIndex(f => f == kf.GetValue(0).Id as GMSpriteFrame);
		}

		#endregion

		#region METHODS

		#region FRAME

		public GMSpriteFrame AddFrame()
		{
			// Work on the existing list if there is one; the setter at the end then raises the
			// change and resets ownership.
			var newFrames = frames ?? new ResourceList<GMSpriteFrame>();
			var newFrame = new GMSpriteFrame();

			newFrame.parent = this;
			newFrame.CreateCompositeImage(type);

			newFrames.Add(newFrame);

			// don't updating for vectors.
			if (type != eGMSpriteType.Vector)
				newFrame.UpdateComposite(this.width, this.height, new uint[width * height]);

			// This runs after the frame has been added to the list, so UpdateLayerInfo can give
			// the new frame an image for every real layer.
			UpdateLayerInfo();

			//Doing this will update the history and active file (setting the owner)
			frames = newFrames;

			return newFrame;
		}


		public delegate GMSpriteFrame AddFrameWithLayerListCallbackDelegate(List<object> _srcLayers, int _index);
		public AddFrameWithLayerListCallbackDelegate AddFrameWithLayerListCallback;
		public GMSpriteFrame AddFrame(List<object> _srcLayers, int _index)
		{
			return AddFrameWithLayerListCallback(_srcLayers, _index);
		}

		public GMSpriteFrame AddFrame(int _index, bool _blank)
		{
			var newFrames = frames ?? new ResourceList<GMSpriteFrame>();
			var newFrame = new GMSpriteFrame();

			newFrame.parent = this;
			newFrame.CreateCompositeImage(type);

			// An index of -1 means append.
			if (_index == -1)
				_index = newFrames.Count;
			newFrames.Insert(_index, newFrame);

			if (_blank && type != eGMSpriteType.Vector)
				newFrame.UpdateComposite(this.width, this.height, new uint[width * height]);

			if (m_flattenedLayers != null)
			{
				foreach (var layer in m_flattenedLayers)
				{
					newFrame.AddLayerImage(layer, _blank);
				}
			}
			// The frame has to be inserted before this assignment so the watcher is refreshed with
			// the final order.
			frames = newFrames;	//Doing this will update the history and active file (setting the owner)

			return newFrame;
		}

		public GMSpriteFrame AddFrame(GMSpriteFrame _copyFrom, int _index, bool _stretch, float _length)
		{
			GMSprite source = _copyFrom.Owner as GMSprite;
			if (source == null)
				return null;

			// Frames can be copied only between sprites of the same size and type; otherwise
			// nothing is added and the result is null.
			if (source.width != this.width || source.height != this.height)
				return null;

			if (source.type != this.type)
				return null;

			// Inserting the frame first also gives it images for the current layers, so the loops
			// below only fill them.
			var newFrame = AddFrame(_index, false);

			// make sure we have matching layer counts
			var flattenedLayers = m_flattenedLayers ?? new List<GMImageLayer>();
			var sourceFlattenedLayers = source.GetFlatLayerList(false);
			int l = flattenedLayers.Count;
			// The target gets new layers until it has at least as many as the source. The
			// flattened list is then rebuilt through UpdateLayerInfo, so the local reference is
			// read again below.
			for (; l < sourceFlattenedLayers.Count; ++l)
			{
				var temp = AddLayer();
				temp.name = sourceFlattenedLayers[l].name;
			}
			if (l > flattenedLayers.Count)
			{
				UpdateLayerInfo();
				flattenedLayers = m_flattenedLayers;
			}

			// Layers are matched by position in the flattened order, not by name.
			for (int i = 0; i < Math.Min(flattenedLayers.Count, sourceFlattenedLayers.Count); ++i)
			{
				var layerImg = newFrame.GetLayerImage((GMImageLayer)flattenedLayers[i]);
				var inLayerImg = _copyFrom.GetLayerImage((GMImageLayer)sourceFlattenedLayers[i]);

				if (layerImg != null && inLayerImg != null)
					layerImg.CopyFrom(inLayerImg);
			}

			// also need to create new layer images for the "new" ones
			int j = sourceFlattenedLayers.Count;
			// Target layers past the source count get blank images, because the source has nothing
			// to copy for them.
			for (; j < flattenedLayers.Count; ++j)
			{
				var layerImg = newFrame.GetLayerImage((GMImageLayer)flattenedLayers[j]);
				if (type != eGMSpriteType.Vector)
					(layerImg as GMSpriteBitmap).Update(width, height, new uint[width * height], null);
				else
					(layerImg as GMSpriteVector).CreatePreviewTexture(width, height);
			}

			newFrame.GetCompositeImage().CopyFrom(_copyFrom.GetCompositeImage());
			var tFramesTrack = getFramesTrack();
			// Editing a clone and assigning it back lets the change be undone as one step.
			var tframesKeyframeStore = (KeyframeStore<SpriteFrameKeyframe>)tFramesTrack.keyframes.CloneForUndoable(tFramesTrack);

			var index = newFrame;
			var kf = tframesKeyframeStore.Keyframes.Find(f => f.GetValue(0).Id as GMSpriteFrame == index);
			// The new frame's keyframe is removed and added again at the same key so that the
			// stretch and length options take effect.
			tframesKeyframeStore.Remove(kf.Key, true);
			tframesKeyframeStore.Add(kf.Key, (int)0, (IKeyframeData)kf.GetValue(0), _stretch, _length);

			tFramesTrack.keyframes = tframesKeyframeStore;
			UpdateSequenceLengthByFrames(tframesKeyframeStore);

			return newFrame;
		}

		#endregion

		#region LAYERS

		public GMImageLayer AddLayer()
		{
			var newLayers = layers ?? new ResourceList<GMImageLayer>();

			var newLayer = new GMImageLayer();
			// Only this overload names the layer "default"; the other AddLayer overloads leave the
			// name unset.
			newLayer.displayName = "default";
			newLayer.parent = this;
			newLayers.Add(newLayer);

			// this add the image to ALL frames of this sprite
			if (frames != null)
			{
				foreach (var frame in frames)
				{
					// Each frame gets a blank image for the new layer, so every frame keeps one
					// image per real layer.
					frame.AddLayerImage(newLayer, true);
				}
			}

			layers = newLayers;			//Doing this will update the history and active file (setting the owner)

			return newLayer;
		}

		public GMImageLayer AddLayer(int _index)
		{
			var newLayers = layers ?? new ResourceList<GMImageLayer>();

			var newLayer = new GMImageLayer();
			newLayer.parent = this;
			if (_index == -1)
				_index = newLayers.Count;

			newLayers.Insert(_index, newLayer);

			// this add the image to ALL frames of this sprite
			if (frames != null)
			{
				foreach (var frame in frames)
				{
					frame.AddLayerImage(newLayer, true);
				}
			}

			layers = newLayers;			//Doing this will update the history and active file (setting the owner)

			return newLayer;
		}

		public GMImageLayer AddLayer(GMImageFolderLayer _parent)
		{
			if (_parent == null)
				return AddLayer();

			var newLayers = _parent.layers ?? new ResourceList<GMImageLayer>();

			var newLayer = new GMImageLayer();
			newLayer.parent = this;
			newLayers.Add(newLayer);

			// this add the image to ALL frames of this sprite
			if (frames != null)
			{
				foreach (var frame in frames)
				{
					frame.AddLayerImage(newLayer, true);
				}
			}

			// Assigning to the folder rather than to the sprite raises the change on the list that
			// holds the layer.
			_parent.layers = newLayers;			//Doing this will update the history and active file (setting the owner)

			return newLayer;
		}

		public GMImageLayer AddLayer(GMImageFolderLayer _parent, int _index)
		{
			if (_parent == null)
				return AddLayer(_index);

			var newLayers = _parent.layers ?? new ResourceList<GMImageLayer>();

			var newLayer = new GMImageLayer();
			newLayer.parent = this;
			if (_index == -1)
				_index = newLayers.Count;

			newLayers.Insert(_index, newLayer);

			// this add the image to ALL frames of this sprite
			if (frames != null)
			{
				foreach (var frame in frames)
				{
					frame.AddLayerImage(newLayer, true);
				}
			}

			_parent.layers = newLayers;			//Doing this will update the history and active file (setting the owner)

			return newLayer;
		}

		public GMImageFolderLayer AddLayerFolder()
		{
			var newLayers = layers ?? new ResourceList<GMImageLayer>();

			var _newFolder = new GMImageFolderLayer();
			_newFolder.parent = this;
			newLayers.Add(_newFolder);

			// NOTE: folders containt no actual image data, they contain layers
			//       so, no frames are affected here

			layers = newLayers;			//Doing this will update the history and active file (setting the owner)

			return _newFolder;
		}

		public GMImageFolderLayer AddLayerFolder(int _index)
		{
			var newLayers = layers ?? new ResourceList<GMImageLayer>();

			var _newFolder = new GMImageFolderLayer();
			_newFolder.parent = this;
			if (_index == -1)
				_index = newLayers.Count;

			newLayers.Insert(_index, _newFolder);

			// NOTE: folders containt no actual image data, they contain layers
			//       so, no frames are affected here

			layers = newLayers;			//Doing this will update the history and active file (setting the owner)

			return _newFolder;
		}


		public GMImageFolderLayer AddLayerFolder(GMImageFolderLayer _parent)
		{
			if (_parent == null)
				return AddLayerFolder();

			var newLayers = _parent.layers ?? new ResourceList<GMImageLayer>();

			var _newFolder = new GMImageFolderLayer();
			_newFolder.parent = this;
			newLayers.Add(_newFolder);

			// NOTE: folders containt no actual image data, they contain layers
			//       so, no frames are affected here

			_parent.layers = newLayers;			//Doing this will update the history and active file (setting the owner)

			return _newFolder;
		}

		public GMImageFolderLayer AddLayerFolder(GMImageFolderLayer _parent, int _index)
		{
			if (_parent == null)
				return AddLayerFolder(_index);

			var newLayers = _parent.layers ?? new ResourceList<GMImageLayer>();

			var _newFolder = new GMImageFolderLayer();
			_newFolder.parent = this;
			if (_index == -1)
				_index = newLayers.Count;

			newLayers.Insert(_index, _newFolder);

			// NOTE: folders containt no actual image data, they contain layers
			//       so, no frames are affected here

			_parent.layers = newLayers;			//Doing this will update the history and active file (setting the owner)

			return _newFolder;
		}

		#endregion

		#region SEQUENCE

		/// <summary>
		/// If the frameCountIsLength flag is true, then this function will set the Sequence's length to the new number of frames
		/// </summary>
		public void UpdateSequenceLengthByFrames(KeyframeStore<SpriteFrameKeyframe> store)
		{
			// The length follows the frames only while the frame count drives it and the user has
			// not set a length. It ends where the last keyframe ends, e.g. key 3 with length 1
			// gives 4. The sequence must not be null here.
			if (frameCountIsLength && !userSetLength && store.Keyframes.Count > 0)
			{
				Keyframe<SpriteFrameKeyframe> lastkf = store.Keyframes[store.Keyframes.Count - 1];
				sequence.length = lastkf.Key + lastkf.Length;
			}
		}

		[UndoDisable]
		public float sequenceLength
		{
			get
			{
				if (sequence == null)
					return 0.0f;
				return sequence.length;
			}
		}
		#endregion

		#endregion

		public void UpdateLayerInfo(bool _checkLoaded = true, bool _createImages = true)
		{
			// Folders are left out, so images are only ever made for real layers.
			m_flattenedLayers = GetFlatLayerList();

			if (m_flattenedLayers != null && m_flattenedLayers.Any())
			{
				if (frames == null)
					return;

				// NOTE: we only want to create sprite image objects of real layers
				//       we don't want to create them for folders

				foreach (var layer in m_flattenedLayers)
				{
					foreach (var frame in frames)
					{
						// Existing images are kept, so running this again only fills in what is
						// missing.
						if (frame.images == null || !frame.images.Any(_i => _i.LayerId == layer))
							frame.AddLayerImage(layer, _createImages);
					}
				}
			}
		}

		public void RemoveLayer(GMImageLayer _layer)
		{
			ResourceBase layerParent = null;
			// A layer is removed only from the list that holds it directly, either the sprite or
			// the first folder found that contains it; a layer found in neither is ignored.
			if (layers.Contains(_layer))
				layerParent = this;
			else
			{
				var parentFolders = GetFlatLayerList(true).Select(_l => _l as GMImageFolderLayer).Where(_folder => _folder != null).ToList();
				foreach (var parent in parentFolders)
				{
					if (parent.layers.Contains(_layer))
					{
						layerParent = parent;
						break;
					}
				}
			}

			if (layerParent == null) return;

			// NOTE: you can only remove layers from the parent object
			//       that parent can either be the GMSprite or a GMImageFolderLayer

			List<GMImageLayer> removedLayers = new List<GMImageLayer>();
			// Removing a folder removes the images of every real layer under it.
			CollectSubLayers(_layer, removedLayers);

			// remove sprite images associated with each layer
			foreach (var frame in frames)
			{
				// remove layer images
				var layerImagesToRemove = frame.images.Where(_img => removedLayers.Contains(_img.LayerId)).ToList();
				foreach (var lImg in layerImagesToRemove)
				{
					var filePath = lImg.GetFilePath();
					if (FileIO.CheckFileExists(filePath))
					{
						// NOTE: all this is to do here is add a string to the string cache in our
						//       project, then at the very end of the save procedure, we will clear
						//       that cache and delete all these files that are no longer needed
						//       this way we are sure that all xml, json, png files have been saved
						//       before anything get deleted
						_cachedImageFilePathsToRemove.Add(filePath);
					}
				}

				frame.images = frame.images.Except(layerImagesToRemove).ToResourceList();
			}

			// remove the layer
			if (layerParent is GMImageFolderLayer)
			{
				var _folder = (GMImageFolderLayer)layerParent;
				_folder.layers.Remove(_layer);
				// Assigning the list back to itself raises the change through the always-throw
				// setter.
				_folder.layers = _folder.layers;	// to trigger update in editor & history 
			}
			else
			{
				layers.Remove(_layer);
				layers = layers;	// to trigger update in editor & history
			}
		}

		private void CollectSubLayers(GMImageLayer _layer, List<GMImageLayer> _layerList)
		{
			var _folder = _layer as GMImageFolderLayer;

			// if it has sub-layers
			if (_folder != null)
			{
				foreach (var _l in _folder.layers)
				{
					// Recursion goes through nested folders; only leaf layers end up in the list.
					CollectSubLayers(_l, _layerList);
				}
			}

			// if it's an actual layer
			if (_folder == null)
				_layerList.Add(_layer);
		}

		public string GetFramePath(int layer, int frame)
		{
			// The frame and layer indices are positional, and the layer index counts top-level
			// layers only.
			return FileIO.PathCombine(
				"layers",
				frames[frame]?.name,
				layers[layer]?.name + ".png"
				);
		}

		public void DeleteFrameData(GMSpriteFrame _frame)
		{
			// This function is called by the ImageEditor when right clicking a frame to delete the frame.
			// This wants to remove any associated file details; NOT the actually frame.

			int frameIdx = frames.IndexOf(_frame);
			// A frame that is not in this sprite is ignored.
			if (-1 == frameIdx)
				return;

			// The file watcher is paused while files are deleted, so these deletions do not come
			// back as external changes.
			this.WhileNotWatchingFilesDo(delegate
			{
				string _projectFolder = project.pathToProjectFolder;

				// Delete all the png layer sub-images for this frame
				for (int i = 0; i < layers.Count; i++)
				{
					// remove folder if exists
					FileIO.DeleteFolder(FileIO.FolderName(FileIO.PathCombine(_projectFolder, GetDirectory(), GetFramePath(i, frameIdx))));
				}

				// Delete the png file of the composite image of this frame
				FileIO.DeleteFile(FileIO.PathCombine(_projectFolder, GetDirectory(), $"{_frame.name}.png"));
			});
		}

		internal override void ClearDirty()
		{
			base.ClearDirty();

			if (type == eGMSpriteType.Bitmap)
			{
				if (frames == null)
					return;

				foreach (var frame in frames)
				{
					// clear dirty flags on images
					foreach (var image in frame.images)
					{
						var bitmap = image as GMSpriteBitmap;
						if (bitmap != null)
							bitmap.isDirty = false;
					}

					// clear dirty flag on composited frame image
					frame.compositeImage.isDirty = false;
				}
			}
		}

		public override List<string> GetAllFilePaths()
		{
			//Append this resource's path
			List<string> files = new List<string> { GetPath() };

			int numLayers = layers.Count;
			int numFrames = frames.Count;
			// A sprite can have zero frames; then only the resource file itself is listed.
			if (frames.Count == 0) return files;

			// NOTE: a sprite can be imported with 0 frames

			// Only if it's bitmap do we need to read output files
			if (type != eGMSpriteType.Vector)
			{
				files.AddRange(GetCompositePaths());
			}

			if (type == eGMSpriteType.Vector)
			{
				if (numFrames > 0)
				{
					files.Add(frames[0].compositeImage?.FrameId?.name + ".png");
				}

				if (sourceResourceFiles != null)
				{
					foreach (var file in sourceResourceFiles)
						files.Add(file);
				}

				for (int ck = 0; ck < numFrames; ++ck)
				{
					if (frames[ck].sourceResourceFiles == null || frames[ck].sourceResourceFiles.Count == 0)
						files.Add(frames[ck].compositeImage?.FrameId?.name + ".svg");
				}
			}
			else if (type == eGMSpriteType.Bitmap)
			{
				// need to iterate layers, skip over folders, get data files, add to files

				for (int i = 0; i < numLayers; ++i)
				{
					// Only top-level folders are skipped here; layers nested inside folders are
					// not listed.
					if (layers[i] is GMImageFolderLayer) continue;

					for (int j = 0; j < numFrames; ++j)
					{
						files.Add(GetFramePath(i, j));
					}
				}
			}
			else if (type == eGMSpriteType.Spine)
			{
				for (int i = 0; i < numFrames; ++i)
				{
					files.AddRange(frames[i].GetAssociatedFilesAsGMSpriteRelativePaths(eSpriteAssociatedFile.Json));
					files.AddRange(frames[i].GetAssociatedFilesAsGMSpriteRelativePaths(eSpriteAssociatedFile.Atlas));
					files.AddRange(frames[i].GetAssociatedFilesAsGMSpriteRelativePaths(eSpriteAssociatedFile.SpineTexture));
				}
			}
			else if (type == eGMSpriteType.SWF)
			{
				// SWF data is kept on the first frame only.
				files.AddRange(frames[0].GetAssociatedFilesAsGMSpriteRelativePaths(eSpriteAssociatedFile.SWF));
			}

			return files;
		}

		public override void PostDeserialise2(GMProject _project)
		{
			bool createDefaultSprite = false;

			if (textureGroupId == null)
			{
				MessageIO.ShowInfo("TextureGroup missing for Sprite - " + name + " - resetting to Default Texture Group");
				// A missing texture group falls back to the project's first group, which may be
				// null when the project has none.
				textureGroupId = _project.TextureGroups.FirstOrDefault();
				SetDirty();
			}
			else if (textureGroupId.project != _project && !_project.IsPrefabProject())
			{
				textureGroupId =
					ProjectInfo.Current?.TextureGroups.FirstOrDefault()
					;
				SetDirty();
			}

			textureGroupId?.AddReference(this);

			if (layers?.Any() == true)
			{
				foreach (var layer in layers)
				{
					layer.parent = this;
					layer.PostDeserialise(_project);
				}
			}
			else
			{
				MessageIO.ShowInfo("Sprite - " + name + " - has missing layers; resetting to default Sprite.");
				createDefaultSprite = true;
			}

			if (frames != null)
			{
				foreach (var frame in frames)
				{
					frame.parent = this;
					frame.PostDeserialise(_project);
				}
			}
			else
			{
				MessageIO.ShowInfo("Sprite - " + name + " - has missing frames; resetting to default Sprite.");
				createDefaultSprite = true;
			}

			if (width <= 0 || height <= 0)
			{
				MessageIO.ShowInfo("Sprite - " + name + " - has zero width/height; resetting to default Sprite.");
				width = height = 64;
				createDefaultSprite = true;
			}

			// Any missing layers, missing frames or bad size throw away layers, frames and
			// sequence, and AddedToProject then rebuilds the default sprite.
			if (createDefaultSprite)
			{
				this.mLayers = null;
				this.mFrames = null;
				this.mSequence = null;
				AddedToProject(_project);
			}
			else if (sequence != null)
			{
				sequence.parent = this;
				sequence.spriteId = this;	// it isn't changeable, so no need to use isChangeable
				sequence.PostDeserialise(_project);

				// sequence vector replaced with sequence loop
				if (sequence.playback != eSequencePlayback.Loop)
				{
					sequence.playback = eSequencePlayback.Loop;
					sequence.SetDirty();
				}
			}

			// children stuff
			base.PostDeserialise2(_project);

			// remove children that shouldnt be there
			RemoveBadReferences();

			// This runs last so that the size repair above is applied before the full-image
			// bounding box is worked out.
			FixCollisionKind();
		}


		public override void PostImport(GMProject _project)
		{
			base.PostImport(_project);
			if (textureGroupId?.project != _project)
			{
				textureGroupId = _project.TextureGroups.FirstOrDefault();
				textureGroupId?.AddReference(this);
				SetDirty();
			}

			if (_project != sequence?.project)
				sequence?.PostImport(_project);

			FixCollisionKind();
		}


		protected override void SetIChangeableOwners()
		{
			if (swatchColours != null)
				swatchColours.Owner = this;

			if (frames != null)
				frames.Owner = this;

			if (layers != null)
				layers.Owner = this;

			if (nineSlice != null)
				nineSlice.Owner = this;
		}


		private void FixFrameLayerIds()
		{
			var __flatLayerList = GetFlatLayers(false);
			foreach (var frm in frames)
			{
				frm.parent = this;
				frm.compositeImage.FrameId = frm;

				foreach (var sprImage in frm.images)
				{
					sprImage.parent = this;
					sprImage.FrameId = frm;

					// search the newly created duplicate sprite layers for the matching layer to this frame image
					var targetLayer = __flatLayerList.Find(_layer => _layer.name == sprImage.LayerId?.name);

					sprImage.LayerId = targetLayer;
				}
			}

			if (sequence != null)
				sequence.spriteId = this;
		}

		private void FixCollisionKind()
		{
			// Spine sprites cannot use shape masks, so these are changed to SpineMesh; precise
			// kinds are kept.
			if (type == eGMSpriteType.Spine && (collisionKind == eSpriteColKind.NoCollision ||
							collisionKind == eSpriteColKind.Rectangle ||
							collisionKind == eSpriteColKind.Ellipse ||
							collisionKind == eSpriteColKind.Diamond))
			{
				collisionKind = eSpriteColKind.SpineMesh;
			}

			if (bboxMode == eBboxMode.FullImage)
			{
				bbox_top = 0;
				bbox_left = 0;
				// Bounds are inclusive, so a 64x64 image gives 0..63.
				bbox_bottom = height - 1;
				bbox_right = width - 1;
			}
		}

		protected override void DuplicateExtraActions1(ResourceBase res, GMProject _destProject)
		{
			(res as GMSprite).FixFrameLayerIds();
		}

		public override void PostDuplicate(ResourceBase _from)
		{
			if (layers != null)
				foreach (var l in layers)
				{
					l.parent = this;
					l.PostDeserialise(null);
				}

			if (frames != null)
				foreach (var f in frames)
				{
					f.parent = this;
					f.PostDeserialise(null);
				}

			base.PostDuplicate(_from);

			// The copy keeps the source's texture group, or falls back to the first group of this
			// project.
			textureGroupId = (_from as GMSprite)?.textureGroupId ?? project.TextureGroups.FirstOrDefault();
		}

		public ResourceList<GMImageLayer> GetFlatLayers(bool _includeFolders)
		{
			return RetrieveSubLayers(layers, _includeFolders);
		}

		private ResourceList<GMImageLayer> RetrieveSubLayers(ResourceList<GMImageLayer> _layers, bool _includeFolders)
		{
			var _res = new ResourceList<GMImageLayer>();
			if (_layers != null)
			{
				foreach (var _l in _layers)
				{
					GMImageFolderLayer _f = _l as GMImageFolderLayer;

					if (_f == null || _includeFolders)
						_res.Add(_l);
					if (_f != null)
						_res.AddRange(RetrieveSubLayers(_f.layers, _includeFolders));
				}
			}

			return _res;
		}

		public string GetSourceResourceFilePath(string _file)
		{
			string __projectFolderPath = project.pathToProjectFolder;
			string __spriteDirectory = FileIO.PathCombine(__projectFolderPath, FileIO.FolderName(GetHostedFilePath()));
			return FileIO.PathCombine(__spriteDirectory, _file);
		}

		public delegate float GetSWFPrecisionValueFromQualityCallbackDelegate(float _precision);
		public static GetSWFPrecisionValueFromQualityCallbackDelegate GetSWFPrecisionValueFromQualityCallback;
		public static float GetSWFPrecisionValueFromQuality(float _precision)
		{
			return GetSWFPrecisionValueFromQualityCallback(_precision);
		}

		public delegate string iconFileCallbackDelegate();
		public iconFileCallbackDelegate iconFileCallback;
		public string iconFile
		{
			get
			{
				return iconFileCallback();
			}
		}

		public delegate bool GeneratePreviewCallbackDelegate(bool _force);
		public GeneratePreviewCallbackDelegate GeneratePreviewCallback;
		public bool GeneratePreview(bool _force)
		{
			return GeneratePreviewCallback(_force);
		}

		public void ExportStateUpdated()
		{
			Throw_Change("sprite_export");
		}

		public float getAssetDuration()
		{
			if (sequence == null || sequence.playbackSpeed == 0.0f)
				return 0.0f;

			// The duration is length over speed, e.g. 8 over 4 gives 2. A zero speed or no
			// sequence gives 0 so there is no division by zero.
			return sequence.length / sequence.playbackSpeed;
		}
		#region IResourceContainer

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
			List<ResourceBase> __res = new List<ResourceBase>();

			if (layers != null)
			{
				foreach (var _layer in layers)
				{
					__res.Add(_layer);
				}
			}

			if (frames != null)
			{
				foreach (var _frame in frames)
				{
					__res.Add(_frame);
				}
			}

			if (sequence != null)
			{
				__res.Add(sequence);
			}

			if (_recursive)
			{
				foreach (var _l in layers)
				{
					var _f = _l as GMImageFolderLayer;
					if (_f != null)
					{
						__res.AddRange(_f.GetResources(ContainerSorting.None, _recursive));
					}
				}
			}

			return _sort(__res);
		}

		public bool AddResource(ResourceBase _res)
		{
			if (_res == this)
				return false;

			if (_res.parent == this)
				return false;

			var _layer = _res as GMImageLayer;
			if (_layer != null)
			{
				// Duplicates are allowed during loading; at other times a layer or frame already
				// in the list is not added again.
				if (ProjectInfo.IsLoading || !layers.Contains(_layer))
				{
					layers.Add(_layer);
					return true;
				}
			}

			var _frame = _res as GMSpriteFrame;
			if (_frame != null)
			{
				if (ProjectInfo.IsLoading || !frames.Contains(_frame))
				{
					frames.Add(_frame);
					return true;
				}
			}

			return false;
		}

		public bool RemoveResource(ResourceBase _res)
		{
			var _layer = _res as GMImageLayer;
			if (_layer != null)
			{
				return layers.Remove(_layer);
			}

			var _frame = _res as GMSpriteFrame;
			if (_frame != null)
			{
				return frames.Remove(_frame);
			}

			return false;
		}

		public bool GetResource(string _resourceName, string _resourcePath, bool _recursive, out ResourceBase _res)
		{
			if (!String.IsNullOrWhiteSpace(_resourcePath))
			{
				// A path that is given must match this sprite's hosted file, or the lookup fails
				// straight away.
				if (_resourcePath != GetHostedFilePath())
				{
					_res = null;
					return false;
				}
			}

			if (_resourceName == name)
			{
				_res = this;
				return true;
			}

			if (layers != null)
			{
				foreach (var _layer in layers)
				{
					if (_resourceName == _layer.name)
					{
						_res = _layer;
						return true;
					}
				}
			}

			if (frames != null)
			{
				foreach (var _frame in frames)
				{
					if (_resourceName == _frame.name)
					{
						_res = _frame;
						return true;
					}
				}
			}

			if (_recursive)
			{
				if (layers != null)
				{
					foreach (var _l in layers)
					{
						var _f = _l as GMImageFolderLayer;
						if (_f != null)
						{
							if (_f.GetResource(_resourceName, _resourcePath, _recursive, out _res))
								return true;
						}
					}
				}
			}

			_res = null;
			return false;
		}
		#endregion
		#region File System Checks
		public IEnumerable<string> GetFileSystemStatusReport()
		{
			return ResourceFileSystemChecker.GetDefaultFileSystemStatusReport(this);
		}
		#endregion

		#endregion
	}
}
