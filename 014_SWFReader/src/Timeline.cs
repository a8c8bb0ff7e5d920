/*
 * Flattens a sprite's display list into per-frame lists of placed shapes and bitmaps. Nested
 * sprites and text glyphs are expanded into the same lists with combined matrices, colour
 * transforms and depth offsets. Build fills UsedItems with copies of dictionary shapes, bitmaps
 * and per-glyph font shapes, runs BuildFromSprite on the root, works out overall bounds and can
 * generate collision masks. Objects refer to UsedItems by index, and Write serialises the items
 * before the frames and masks. Write needs Build to have run first, because UsedItems is only
 * created in Build.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace SWFReader
{
	public class TimelineObject
	{
		public int CharID { get; set; }
		public int CharIndex { get; set; } //index in dictionary
		public int Depth { get; set; }
		public int ClipDepth { get; set; }
		public Matrix33 transMat { get; set; }
		public ColTransform colTrans { get; set; }
		public int MinX { get; set; }
		public int MaxX { get; set; }
		public int MinY { get; set; }
		public int MaxY { get; set; }

		public TimelineObject()
		{
			// Character ID and index start at -1. Bounds start inverted, so any real value
			// compared against them replaces them.
			CharID = -1;
			CharIndex = -1;
			colTrans = new ColTransform();
			Depth = -1;
			ClipDepth = -1;
			MinX = Int32.MaxValue;
			MaxX = Int32.MinValue;
			MinY = Int32.MaxValue;
			MaxY = Int32.MinValue;
		}

		public TimelineObject(TimelineObject _src)
		{
			CharID = _src.CharID;
			CharIndex = _src.CharIndex;
			Depth = _src.Depth;
			ClipDepth = _src.ClipDepth;
			transMat = new Matrix33(_src.transMat);
			colTrans = new ColTransform(_src.colTrans);
			MinX = _src.MinX;
			MaxX = _src.MaxX;
			MinY = _src.MinY;
			MaxY = _src.MaxY;
		}

		/// <summary>
		/// Writes in a fixed order: four ints, four colour multipliers, four colour adds, four
		/// bounds, then nine matrix values. A reader must use the same order.
		/// </summary>
		public void Write(Stream _s)
		{
			StreamHelper.WriteInteger(_s, CharID);
			StreamHelper.WriteInteger(_s, CharIndex);
			StreamHelper.WriteInteger(_s, Depth);
			StreamHelper.WriteInteger(_s, ClipDepth);
			for (int i=0; i<4; i++)
			{
				StreamHelper.WriteInteger(_s, colTrans.colmul[i]);
			}
			for (int i = 0; i < 4; i++)
			{
				StreamHelper.WriteInteger(_s, colTrans.coladd[i]);
			}
			// Integer bounds are written through WriteSingle, so they are stored as floats.
			StreamHelper.WriteSingle(_s, MinX);
			StreamHelper.WriteSingle(_s, MaxX);
			StreamHelper.WriteSingle(_s, MinY);
			StreamHelper.WriteSingle(_s, MaxY);
			// A matrix must be present here; objects built by BuildFromSprite always set one.
			for (int i = 0; i < 9; i++)
			{
				StreamHelper.WriteSingle(_s, transMat.values[i]);
			}
		}
	}

	public class TimelineFrame
	{
		public List<TimelineObject> Objects { get; set; }
		public int MinX { get; set; }
		public int MaxX { get; set; }
		public int MinY { get; set; }
		public int MaxY { get; set; }

		public TimelineFrame()
		{
			Objects = new List<TimelineObject>();
			MinX = Int32.MaxValue;
			MaxX = Int32.MinValue;
			MinY = Int32.MaxValue;
			MaxY = Int32.MinValue;
		}
		/// <summary>
		/// The object count and the frame bounds are written before the objects, so a reader knows
		/// how many objects follow.
		/// </summary>
		public void Write(Stream _s)
		{
			StreamHelper.WriteInteger(_s, Objects.Count);
			StreamHelper.WriteSingle(_s, MinX);
			StreamHelper.WriteSingle(_s, MaxX);
			StreamHelper.WriteSingle(_s, MinY);
			StreamHelper.WriteSingle(_s, MaxY);
			for (int i = 0; i < Objects.Count; i++)
			{
				Objects[i].Write(_s);
			}
		}
	}

	/// <summary>
	/// Result of flattening one frame of a nested sprite: its objects, bounds and largest depth,
	/// which the calling sprite merges into its own frame.
	/// </summary>
	public class SpriteDescription
	{
		public List<TimelineObject> objList { get; set; }
		public int minX { get; set; }
		public int maxX { get; set; }
		public int minY { get; set; }
		public int maxY { get; set; }
		public int largestDepth { get; set; }

		public SpriteDescription()
		{
		}
	}

	public class Timeline
	{
		/// <summary>
		/// Converts twips to pixels; for example, 2000 twips times 0.05 gives 100 pixels.
		/// </summary>
		public const float g_TwipScale = 0.05f;
		
		public List<DictionaryItem> UsedItems { get; set; }
		public List<TimelineFrame> Frames { get; set; }
		public int FrameRate { get; set; }
		public int MinX { get; set; }
		public int MaxX { get; set; }
		public int MinY { get; set; }
		public int MaxY { get; set; }
		public int MaskWidth { get; set; }
		public int MaskHeight { get; set; }
		public List<CollisionMask> Masks { get; set; }

		public Timeline()
		{
			Frames = new List<TimelineFrame>();
			FrameRate = 30;
			MinX = Int32.MaxValue;
			MaxX = Int32.MinValue;
			MinY = Int32.MaxValue;
			MaxY = Int32.MinValue;
			MaskWidth = 0;
			MaskHeight = 0;
			Masks = new List<CollisionMask>();
		}

		/// <summary>
		/// Each count is written before its list: item count and items, frame rate, frame count,
		/// bounds, mask count and mask size, then frames, then masks.
		/// </summary>
		public void Write(Stream _s)
		{
			StreamHelper.WriteInteger(_s, UsedItems.Count);
			for (int i = 0; i < UsedItems.Count; i++)
			{
				UsedItems[i].Write(_s);
			}
			StreamHelper.WriteInteger(_s, FrameRate);
			StreamHelper.WriteInteger(_s, Frames.Count);
			StreamHelper.WriteSingle(_s, MinX);
			StreamHelper.WriteSingle(_s, MaxX);
			StreamHelper.WriteSingle(_s, MinY);
			StreamHelper.WriteSingle(_s, MaxY);
			StreamHelper.WriteInteger(_s, Masks.Count);
			StreamHelper.WriteInteger(_s, MaskWidth);
			StreamHelper.WriteInteger(_s, MaskHeight);
			for (int i = 0; i < Frames.Count; i++)
			{
				Frames[i].Write(_s);
			}
			for (int i=0; i<Masks.Count; i++)
			{
				Masks[i].Write(_s);
			}
		}

		/// <summary>
		/// Returns the index of an item in UsedItems that has the same Id. If none exists, it adds
		/// a copy of a shape or bitmap and returns the new last index. Other item types are not
		/// added and return -1. Because lookup is by Id, repeated placements of one character share
		/// a single entry.
		/// </summary>
		private int AddDictionaryItem(DictionaryItem _item)
		{
			for (int i = 0; i < UsedItems.Count; i++)
			{
				if (UsedItems[i].Id == _item.Id)
				{
					return i;
				}
			}
			switch (_item.type)
			{
				case eDictionaryItemType.eShape:
					{
						UsedItems.Add(new Shape(_item as Shape));
						return UsedItems.Count - 1;
					}
				case eDictionaryItemType.eBitmap:
					{
						UsedItems.Add(new Bitmap(_item as Bitmap));
						return UsedItems.Count - 1;
					}
				default:
					{
						return -1;
					}
			}
		}

		/// <summary>
		/// Resets Frames and UsedItems, so each call rebuilds them from scratch; Masks is replaced
		/// at the end on every path.
		/// </summary>
		public void Build(
			Sprite _sprite, List<DictionaryItem> _dis, 
			bool _generateCollisionMasks, Rect _swfBounds, 
			int _bboxleft, int _bboxright, int _bboxtop, int _bboxbottom, int _bboxmode,
			int _colkind, bool _sepmasks)
		{
			Frames = new List<TimelineFrame>();
			UsedItems = new List<DictionaryItem>();

			//add all of the shapes and bitmaps into the used items list, regardless of if they're displayed in the timeline...we
			//still need them for the collision masks
			for (int i = 0; i < _dis.Count; i++)
			{
				if (_dis[i].type == eDictionaryItemType.eBitmap ||
					_dis[i].type == eDictionaryItemType.eShape)
				{
					AddDictionaryItem(_dis[i]);
				}
				else if (_dis[i].type == eDictionaryItemType.eFont)
				{
					// Each glyph becomes its own shape, so text can be placed and masked like any
					// other shape.
					Font font = _dis[i] as Font;
					for (int j = 0; j < font.glyphs.Count; j++)
					{
						// Example of the Id encoding: font Id 7 with glyph 2 gives 7 | (2 << 16) =
						// 131079. BuildFromSprite builds the same Id for text glyphs.
						Shape shape = new Shape();
						//encode the font char id and the glyph id into the shape id
						shape.Id = font.Id | (j << 16);
						shape.shapeData = new ShapeData(font.glyphs[j]);
						AddDictionaryItem(shape);
					}
				}
			}

			// Root call: with a null matrix and colour transform, new default instances are used.
			// Passing true as isRoot adds every frame to Frames, and depths start at offset 0.
			BuildFromSprite(_sprite, _dis, null, null, true, 0);

			//we need to work out the total extent of the SWF so we can rescale it so it fits into a size we can use as a texture
			//We can't rely on the actual SWF rect because the authoring tool does dumb things like 1) define a sprite larger than
			//the swf dimensions (eg. BG that extends past the edge of the anim), so we'll just calculate it purely from the SWF
			//frames.
			if (_swfBounds == null)
			{
				// Takes the union of all frame bounds. With no frames, the values stay inverted
				// and the mask step below is skipped.
				int minX = Int32.MaxValue, maxX = Int32.MinValue, minY = Int32.MaxValue, maxY = Int32.MinValue;

				for (int i = 0; i < Frames.Count; i++)
				{
					TimelineFrame frame = Frames[i];
					if (frame.MinX < minX) minX = frame.MinX;
					if (frame.MaxX > maxX) maxX = frame.MaxX;
					if (frame.MinY < minY) minY = frame.MinY;
					if (frame.MaxY > maxY) maxY = frame.MaxY;
				}

				MinX = minX;
				MaxX = maxX;
				MinY = minY;
				MaxY = maxY;
			}
			else
			{
				//otherwise take the bounds from the supplied swf rect
				MinX = _swfBounds.minX;
				MaxX = _swfBounds.maxX;
				MinY = _swfBounds.minY;
				MaxY = _swfBounds.maxY;
			}

			// Masks need non-empty bounds; inverted bounds give an empty mask list instead.
			if (_generateCollisionMasks && MaxX >= MinX && MaxY >= MinY)
			{
				List<CollisionMask> masks = new List<CollisionMask>();
				// Mask size uses MaxX and MaxY rather than MaxX - MinX, so size is measured from
				// zero. For example, MaxX of 6000 twips gives a width of 300.
				MaskWidth = (int)(MaxX * g_TwipScale);
				MaskHeight = (int)(MaxY * g_TwipScale);
				// Collision kind 0 or bbox mode 0 builds one mask per frame. Any other combination
				// builds a single mask from the bbox values, with no frame or dictionary data.
				if (_colkind == 0 ||
					_bboxmode == 0)
				{
					//generate collision masks from frames
					for (int i = 0; i < Frames.Count; i++)
					{
						CollisionMask mask = new CollisionMask();
						mask.GenerateFromFrame(Frames[i], _dis, MaskWidth, MaskHeight, g_TwipScale, _bboxleft, _bboxright, _bboxtop, _bboxbottom, _bboxmode, _colkind);
						masks.Add(mask);
					}
				}
				else
				{
					//generate a custom rect without going through the frames
					if (_bboxmode != 0)
					{
						CollisionMask mask = new CollisionMask();
						mask.GenerateFromFrame(null, null, MaskWidth, MaskHeight, g_TwipScale, _bboxleft, _bboxright, _bboxtop, _bboxbottom, _bboxmode, _colkind);
						masks.Add(mask);
					}
				}
				// Unless separate masks are requested, several masks are merged into one; a single
				// mask is kept as it is.
				if (_sepmasks == false && masks.Count > 1)
				{
					//merge all frames into a single mask
					CollisionMask m = new CollisionMask();
					m.GenerateFromMergedMasks(masks);
					masks = new List<CollisionMask>();
					masks.Add(m);
				}

				//save the generated masks out to the timeline
				Masks = masks;
			}
			else
			{
				Masks = new List<CollisionMask>();
			}
		}

		/// <summary>
		/// Walks the display list entries in order and gathers placed objects and bounds until a
		/// show-frame entry. For the root, each show-frame appends a TimelineFrame and starts a new
		/// object list. For a nested sprite, the first show-frame returns that frame's description,
		/// so only the child's first frame is merged into the parent. It returns null when no
		/// show-frame is reached, which is also how the root call ends.
		/// </summary>
		public SpriteDescription BuildFromSprite(Sprite _sprite, List<DictionaryItem> _dis, Matrix33 _transMat, ColTransform _colTrans, bool _isRoot, int _depthOffset)
		{
			SpriteDescription desc = new SpriteDescription();

			// Works on copies of the parent transforms; a null parent gets a newly constructed
			// default instead.
			Matrix33 spriteMat = null;
			if (_transMat != null)
			{
				spriteMat = new Matrix33(_transMat);
			}
			else
			{
				spriteMat = new Matrix33();
			}
			ColTransform spriteColTrans = null;
			if (_colTrans != null)
			{
				spriteColTrans = new ColTransform(_colTrans);
			}
			else
			{
				spriteColTrans = new ColTransform();
			}

			List<TimelineObject> objList = new List<TimelineObject>();
			int minX = Int32.MaxValue, maxX = Int32.MinValue, minY = Int32.MaxValue, maxY = Int32.MinValue;
			int largestDepth = Int32.MinValue;
			DisplayList dl = _sprite.displayList;
			for (int i = 0; i < dl.Entries.Count; i++)
			{
				DLEntry entry = dl.Entries[i];
				if (entry.Tag == eDLTag.ePlace)
				{
					// Place entries with Id 0 are skipped without a dictionary lookup.
					if (entry.Id == 0)
					{
						continue;
					}
					//find the dictionary item
					DictionaryItem it = null;
					int charIdx;
					// Linear search by Id. An Id that is not in the dictionary skips the whole
					// entry.
					for (charIdx = 0; charIdx < _dis.Count; charIdx++)
					{
						if (_dis[charIdx].Id == entry.Id)
						{
							it = _dis[charIdx];
							break;
						}
					}
					if (it == null)
					{
						continue;
					}
					switch (it.type)
					{
						case eDictionaryItemType.eShape:
						case eDictionaryItemType.eBitmap:
							{
								TimelineObject obj = new TimelineObject();
								obj.CharID = entry.Id;
								// CharIndex is the item's position in UsedItems; the item is added
								// there on first use.
								obj.CharIndex = AddDictionaryItem(it);
								// Depths add the parent offset. For example, a child at depth 2
								// inside a sprite placed at depth 5 in the root gets depth 7. Clip
								// depth is shifted only when it is positive, so 0 stays 0.
								obj.Depth = entry.Depth + _depthOffset;
								obj.ClipDepth = entry.ClipDepth;
								if (entry.ClipDepth > 0)
								{
									obj.ClipDepth += _depthOffset;
								}
								// Combines the entry's own matrix and colour transform with those
								// accumulated from the enclosing sprites.
								obj.transMat = Matrix33.Mult(entry.Matrix, spriteMat);
								obj.colTrans = ColTransform.Mult(entry.ColTrans, spriteColTrans);
								objList.Add(obj);
								int minRectX, maxRectX, minRectY, maxRectY;
								// The item's bounds under the final matrix widen the running
								// bounds for the current frame.
								it.CalculateBounds(obj.transMat, out minRectX, out maxRectX, out minRectY, out maxRectY);
								if (minRectX < minX) minX = minRectX;
								if (maxRectX > maxX) maxX = maxRectX;
								if (minRectY < minY) minY = minRectY;
								if (maxRectY > maxY) maxY = maxRectY;
								if (obj.Depth > largestDepth) largestDepth = obj.Depth;
							}
							break;
						// Each glyph of each style run becomes a separate shape object. A run
						// whose font Id matches no Font is skipped.
						case eDictionaryItemType.eTextField:
							{
								TextField txt = it as TextField;
								for (int sty = 0; sty < txt.styleEntries.Count; sty++)
								{
									TextStyleEntry styleEntry = txt.styleEntries[sty];
									//find the font
									Font chosenFont = null;
									for (int c = 0; c < _dis.Count; c++)
									{
										DictionaryItem item = _dis[c];
										if (item.Id == styleEntry.fontID &&
											item is Font)
										{
											chosenFont = item as Font;
											break;
										}
									}
									if (chosenFont != null)
									{
										ColTransform transform = new ColTransform();
										// Style colour bytes are scaled by the entry's multipliers
										// and divided by 256. For example, red 255 with multiplier
										// 128 gives 32640 / 256 = 127.
										transform.colmul[0] = (styleEntry.red * entry.ColTrans.colmul[0]) / 256;
										transform.colmul[1] = (styleEntry.green * entry.ColTrans.colmul[1]) / 256;
										transform.colmul[2] = (styleEntry.blue * entry.ColTrans.colmul[2]) / 256;
										transform.colmul[3] = (styleEntry.alpha * entry.ColTrans.colmul[3]) / 256;
										transform.coladd[0] = entry.ColTrans.coladd[0];
										transform.coladd[1] = entry.ColTrans.coladd[1];
										transform.coladd[2] = entry.ColTrans.coladd[2];
										transform.coladd[3] = entry.ColTrans.coladd[3];

										for (int g = 0; g < styleEntry.glyphEntries.Count; g++)
										{
											// The glyph matrix is combined with the entry matrix
											// here and with the sprite matrix below.
											Matrix33 glyphMat = Matrix33.Mult(styleEntry.glyphEntries[g].transMat, entry.Matrix);
											Shape shape = new Shape();
											//note we use a modified id to encode the font and glyph index into the one value
											shape.Id = chosenFont.Id | (styleEntry.glyphEntries[g].glyphIndex << 16);
											// glyphIndex indexes chosenFont.glyphs directly, so it
											// must be within that list.
											shape.shapeData = new ShapeData(chosenFont.glyphs[styleEntry.glyphEntries[g].glyphIndex]);
											// When called from Build, a shape with this Id was
											// already added for every font glyph, so the existing
											// index is returned.
											int charInde = AddDictionaryItem(shape);
											if (charInde != -1)
											{
												TimelineObject obj = new TimelineObject();
												obj.CharID = shape.Id;
												obj.CharIndex = charInde;
												obj.Depth = entry.Depth + _depthOffset;
												obj.ClipDepth = entry.ClipDepth;
												if (entry.ClipDepth > 0)
												{
													obj.ClipDepth += _depthOffset;
												}
												obj.transMat = Matrix33.Mult(glyphMat, spriteMat);
												obj.colTrans = ColTransform.Mult(transform, spriteColTrans);
												objList.Add(obj);
												int minRectX, maxRectX, minRectY, maxRectY;
												shape.CalculateBounds(obj.transMat, out minRectX, out maxRectX, out minRectY, out maxRectY);
												if (minRectX < minX) minX = minRectX;
												if (maxRectX > maxX) maxX = maxRectX;
												if (minRectY < minY) minY = minRectY;
												if (maxRectY > maxY) maxY = maxRectY;
												if (obj.Depth > largestDepth) largestDepth = obj.Depth;
											}
										}									
									}
								}
							}
							break;
						// Recurses with the combined matrix, the combined colour transform and the
						// sprite's depth as offset. The child's objects, bounds and largest depth
						// merge into the current frame.
						case eDictionaryItemType.eSprite:
							{
								Sprite spr = it as Sprite;
								int depthOff = entry.Depth + _depthOffset;
								int childOffset = depthOff;
								Matrix33 newSpriteMat = Matrix33.Mult(entry.Matrix, spriteMat);
								ColTransform newColTrans = ColTransform.Mult(entry.ColTrans, spriteColTrans);
								SpriteDescription subsp = BuildFromSprite(spr, _dis, newSpriteMat, newColTrans, false, childOffset);
								if (subsp != null)
								{
									for (int a = 0; a < subsp.objList.Count; a++)
									{
										objList.Add(subsp.objList[a]);
									}
									if (subsp.minX < minX) minX = subsp.minX;
									if (subsp.maxX > maxX) maxX = subsp.maxX;
									if (subsp.minY < minY) minY = subsp.minY;
									if (subsp.maxY > maxY) maxY = subsp.maxY;
									if (subsp.largestDepth > largestDepth) largestDepth = subsp.largestDepth;
								}
							}
							break;
					}
				}
				if (entry.Tag == eDLTag.eShowFrame)
				{
					// Stores the frame's results; a non-root call returns at its first show-frame.
					desc.objList = objList;
					desc.minX = minX;
					desc.maxX = maxX;
					desc.minY = minY;
					desc.maxY = maxY;
					desc.largestDepth = largestDepth;
					if (_isRoot == false)
					{
						return desc;
					}

					TimelineFrame frame = new TimelineFrame();
					frame.Objects = objList;
					frame.MinX = minX;
					frame.MaxX = maxX;
					frame.MinY = minY;
					frame.MaxY = maxY;
					Frames.Add(frame);
					// The root starts a fresh object list and bounds for the next frame;
					// largestDepth is not reset.
					objList = new List<TimelineObject>();
					minX = Int32.MaxValue;
					maxX = Int32.MinValue;
					minY = Int32.MaxValue;
					maxY = Int32.MinValue;
				}
			}

			// Reached by the root after all entries, or by a sprite with no show-frame; the sprite
			// branch checks for null.
			return null;
		}
	}
}
