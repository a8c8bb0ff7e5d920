/*
 * Flattens a sprite's display list, including nested sprites and text field glyphs, into frames of
 * placed objects. It keeps a deduplicated list of the bitmaps and shapes those objects refer to,
 * and works out bounds and optional collision masks. Build drives the process: it resets Frames
 * and UsedItems, pre-registers dictionary items, then calls BuildFromSprite, which recurses into
 * child sprites while composing matrices, colour transforms and depth offsets. Write then
 * serialises the result. The constructor leaves UsedItems unset, so Build or the setter must run
 * before Write.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace SWFReader
{
	public sealed class Timeline
	{
		/// <summary>
		/// Each entry's position in this list is the CharIndex that placed objects use to refer to
		/// it. Entries are unique by Id.
		/// </summary>
		private List<DictionaryItem> usedItems;
		private List<TimelineFrame> frames;
		private int frameRate;
		/// <summary>
		/// The bounds start inverted, at int.MaxValue for the minimum and int.MinValue for the
		/// maximum, so the first comparison replaces them. If they stay inverted, nothing was
		/// found, and Build checks for that before making masks.
		/// </summary>
		private int minX;
		private int maxX;
		private int minY;
		private int maxY;
		private int maskWidth;
		private int maskHeight;
		private List<CollisionMask> masks;
		public List<DictionaryItem> UsedItems
		{
			get
			{
				return this.usedItems;
			}
			set
			{
				this.usedItems = value;
			}
		}
		public List<TimelineFrame> Frames
		{
			get
			{
				return this.frames;
			}
			set
			{
				this.frames = value;
			}
		}
		public int FrameRate
		{
			get
			{
				return this.frameRate;
			}
			set
			{
				this.frameRate = value;
			}
		}
		public int MinX
		{
			get
			{
				return this.minX;
			}
			set
			{
				this.minX = value;
			}
		}
		public int MaxX
		{
			get
			{
				return this.maxX;
			}
			set
			{
				this.maxX = value;
			}
		}
		public int MinY
		{
			get
			{
				return this.minY;
			}
			set
			{
				this.minY = value;
			}
		}
		public int MaxY
		{
			get
			{
				return this.maxY;
			}
			set
			{
				this.maxY = value;
			}
		}
		public int MaskWidth
		{
			get
			{
				return this.maskWidth;
			}
			set
			{
				this.maskWidth = value;
			}
		}
		public int MaskHeight
		{
			get
			{
				return this.maskHeight;
			}
			set
			{
				this.maskHeight = value;
			}
		}
		public List<CollisionMask> Masks
		{
			get
			{
				return this.masks;
			}
			set
			{
				this.masks = value;
			}
		}
		/// <summary>
		/// This is 1/20, matching the SWF twip of one twentieth of a pixel. For example, 6400 twips
		/// scale to 320.
		/// </summary>
		public const float g_TwipScale = 0.05f;
		public Timeline()
		{
			this.Frames = new List<TimelineFrame>();
			this.FrameRate = 30;
			this.MinX = int.MaxValue;
			this.MaxX = int.MinValue;
			this.MinY = int.MaxValue;
			this.MaxY = int.MinValue;
			this.MaskWidth = 0;
			this.MaskHeight = 0;
			this.Masks = new List<CollisionMask>();
		}
		/// <summary>
		/// Writes fields in a fixed order: the used-item count and items, frame rate, frame count,
		/// the four bounds as floats, the mask count, mask width and height, then the frames, then
		/// the masks. Every count comes before its items, so a reader must follow the same order.
		/// </summary>
		public void Write(Stream _s)
		{
			StreamHelper.WriteInteger(_s, this.UsedItems.Count);
			for (int i = 0; i < this.UsedItems.Count; i++)
			{
				this.UsedItems[i].Write(_s);
			}
			StreamHelper.WriteInteger(_s, this.FrameRate);
			StreamHelper.WriteInteger(_s, this.Frames.Count);
			StreamHelper.WriteSingle(_s, (float)this.MinX);
			StreamHelper.WriteSingle(_s, (float)this.MaxX);
			StreamHelper.WriteSingle(_s, (float)this.MinY);
			StreamHelper.WriteSingle(_s, (float)this.MaxY);
			StreamHelper.WriteInteger(_s, this.Masks.Count);
			StreamHelper.WriteInteger(_s, this.MaskWidth);
			StreamHelper.WriteInteger(_s, this.MaskHeight);
			for (int i = 0; i < this.Frames.Count; i++)
			{
				this.Frames[i].Write(_s);
			}
			for (int i = 0; i < this.Masks.Count; i++)
			{
				this.Masks[i].Write(_s);
			}
		}
		/// <summary>
		/// Searches by Id and returns the existing index if the item is already there. Otherwise it
		/// appends a new Bitmap or Shape built from the item and returns its index. Any other item
		/// type is not added, and the method returns -1.
		/// </summary>
		private int AddDictionaryItem(DictionaryItem _item)
		{
			int i;
			for (i = 0; i < this.UsedItems.Count; i++)
			{
				if (this.UsedItems[i].Id == _item.Id)
				{
					return i;
				}
			}
			switch (_item.ItemType)
			{
			case eDictionaryItemType.eBitmap:
				this.UsedItems.Add(new Bitmap(_item as Bitmap));
				return this.UsedItems.Count - 1;
			case eDictionaryItemType.eShape:
				this.UsedItems.Add(new Shape(_item as Shape));
				return this.UsedItems.Count - 1;
			default:
				return -1;
			}
		}
		/// <summary>
		/// Frames and UsedItems are replaced here, so calling Build again discards the previous
		/// result rather than adding to it.
		/// </summary>
		public void Build(Sprite _sprite, List<DictionaryItem> _dis, bool _generateCollisionMasks, Rect _swfBounds, int _bboxleft, int _bboxright, int _bboxtop, int _bboxbottom, int _bboxmode, int _colkind, bool _sepmasks)
		{
			this.Frames = new List<TimelineFrame>();
			this.UsedItems = new List<DictionaryItem>();
			for (int i = 0; i < _dis.Count; i++)
			{
				// Pre-registers every bitmap and shape, plus each font glyph as a shape, so
				// UsedItems indices follow dictionary order before any placement is walked.
				if (_dis[i].ItemType == eDictionaryItemType.eBitmap || _dis[i].ItemType == eDictionaryItemType.eShape)
				{
					this.AddDictionaryItem(_dis[i]);
				}
				if (_dis[i].ItemType == eDictionaryItemType.eFont)
				{
					Font font = _dis[i] as Font;
					for (int j = 0; j < font.glyphs.Count; j++)
					{
						Shape shape = new Shape();
						// The glyph index goes into the high bits of the Id. For example, font Id
						// 5 and glyph 2 give 5 | 131072 = 131077. The same formula is used when
						// text fields are expanded, so their lookups find these entries.
						shape.Id = font.Id | (j << 16);
						shape.shapeData = new ShapeData(font.glyphs[j]);
						this.AddDictionaryItem(shape);
					}
				}
			}
			// This is the root call, with no matrix, no colour transform and depth offset 0. It
			// fills Frames as a side effect, and its return value is not used.
			this.BuildFromSprite(_sprite, _dis, null, null, true, 0);
			// Without given SWF bounds, the bounds become the union of all frame bounds. With no
			// frames they stay inverted.
			if (_swfBounds == null)
			{
				int boundsMinX = int.MaxValue;
				int boundsMaxX = int.MinValue;
				int boundsMinY = int.MaxValue;
				int boundsMaxY = int.MinValue;
				for (int i = 0; i < this.Frames.Count; i++)
				{
					TimelineFrame timelineFrame = this.Frames[i];
					if (timelineFrame.MinX < boundsMinX)
					{
						boundsMinX = timelineFrame.MinX;
					}
					if (timelineFrame.MaxX > boundsMaxX)
					{
						boundsMaxX = timelineFrame.MaxX;
					}
					if (timelineFrame.MinY < boundsMinY)
					{
						boundsMinY = timelineFrame.MinY;
					}
					if (timelineFrame.MaxY > boundsMaxY)
					{
						boundsMaxY = timelineFrame.MaxY;
					}
				}
				this.MinX = boundsMinX;
				this.MaxX = boundsMaxX;
				this.MinY = boundsMinY;
				this.MaxY = boundsMaxY;
			}
			else
			{
				this.MinX = _swfBounds.minX;
				this.MaxX = _swfBounds.maxX;
				this.MinY = _swfBounds.minY;
				this.MaxY = _swfBounds.maxY;
			}
			if (_generateCollisionMasks && this.MaxX >= this.MinX && this.MaxY >= this.MinY)
			{
				List<CollisionMask> list = new List<CollisionMask>();
				// Only the maxima are scaled, so the mask spans from the origin to MaxX and MaxY.
				// For example, MaxX 6400 gives a mask 320 wide.
				this.MaskWidth = (int)((float)this.MaxX * 0.05f);
				this.MaskHeight = (int)((float)this.MaxY * 0.05f);
				// When both _colkind and _bboxmode are non-zero, one mask is built from the
				// bounding-box arguments with no frame. Otherwise each frame gets its own mask.
				if (_colkind != 0 && _bboxmode != 0)
				{
					if (_bboxmode != 0)
					{
						CollisionMask collisionMask = new CollisionMask();
						collisionMask.GenerateFromFrame(null, null, this.MaskWidth, this.MaskHeight, 0.05f, _bboxleft, _bboxright, _bboxtop, _bboxbottom, _bboxmode, _colkind);
						list.Add(collisionMask);
					}
				}
				else
				{
					for (int i = 0; i < this.Frames.Count; i++)
					{
						CollisionMask collisionMask = new CollisionMask();
						collisionMask.GenerateFromFrame(this.Frames[i], _dis, this.MaskWidth, this.MaskHeight, 0.05f, _bboxleft, _bboxright, _bboxtop, _bboxbottom, _bboxmode, _colkind);
						list.Add(collisionMask);
					}
				}
				// Unless separate masks are requested, several masks are merged into a single one.
				if (!_sepmasks && list.Count > 1)
				{
					CollisionMask collisionMask = new CollisionMask();
					collisionMask.GenerateFromMergedMasks(list);
					list = new List<CollisionMask>();
					list.Add(collisionMask);
				}
				this.Masks = list;
				return;
			}
			// This is reached when masks are off or the bounds are inverted. An empty list makes
			// Write emit a mask count of 0.
			this.Masks = new List<CollisionMask>();
		}
		/// <summary>
		/// Place entries add objects to the current list. A ShowFrame entry closes the frame. For
		/// the root, each ShowFrame becomes a TimelineFrame and collection restarts. A nested
		/// sprite returns at its first ShowFrame, so only its first frame contributes. The method
		/// returns null if no ShowFrame is reached, and always returns null for the root.
		/// </summary>
		public SpriteDescription BuildFromSprite(Sprite _sprite, List<DictionaryItem> _dis, Matrix33 _transMat, ColTransform _colTrans, bool _isRoot, int _depthOffset)
		{
			SpriteDescription spriteDescription = new SpriteDescription();
			Matrix33 matrix = null;
			if (_transMat != null)
			{
				matrix = new Matrix33(_transMat);
			}
			else
			{
				matrix = new Matrix33();
			}
			ColTransform colTransform = null;
			if (_colTrans != null)
			{
				colTransform = new ColTransform(_colTrans);
			}
			else
			{
				colTransform = new ColTransform();
			}
			List<TimelineObject> list = new List<TimelineObject>();
			int frameMinX = int.MaxValue;
			int frameMaxX = int.MinValue;
			int frameMinY = int.MaxValue;
			int frameMaxY = int.MinValue;
			int largestDepth = int.MinValue;
			DisplayList displayList = _sprite.displayList;
			for (int i = 0; i < displayList.Entries.Count; i++)
			{
				DLEntry dLEntry = displayList.Entries[i];
				if (dLEntry.Tag == eDLTag.ePlace)
				{
					// Entries with Id 0 are skipped.
					if (dLEntry.Id == 0)
					{
						continue;
					}
					DictionaryItem dictionaryItem = null;
					// The first dictionary item with a matching Id is used.
					for (int j = 0; j < _dis.Count; j++)
					{
						if (_dis[j].Id == dLEntry.Id)
						{
							dictionaryItem = _dis[j];
							break;
						}
					}
					if (dictionaryItem != null)
					{
						eDictionaryItemType type = dictionaryItem.ItemType;
						// Shapes and bitmaps are placed directly, text fields expand into glyph
						// shapes, and sprites recurse. Any other type is skipped.
						if (type != eDictionaryItemType.eShape && type != eDictionaryItemType.eBitmap)
						{
							if (type != eDictionaryItemType.eTextField)
							{
								if (type != eDictionaryItemType.eSprite)
								{
									continue;
								}
								Sprite sprite = dictionaryItem as Sprite;
								// Child depths are shifted by the parent's depth. For example,
								// with offset 0 and entry depth 3, a child entry at depth 2 ends
								// up at depth 5.
								int depth = dLEntry.Depth + _depthOffset;
								int childDepthOffset = depth;
								Matrix33 transMat = Matrix33.Mult(dLEntry.Matrix, matrix);
								ColTransform colTrans = ColTransform.Mult(dLEntry.ColTrans, colTransform);
								SpriteDescription childDescription = this.BuildFromSprite(sprite, _dis, transMat, colTrans, false, childDepthOffset);
								// Adds the child's objects, bounds and largest depth to the
								// current frame.
								if (childDescription != null)
								{
									for (int k = 0; k < childDescription.objList.Count; k++)
									{
										list.Add(childDescription.objList[k]);
									}
									if (childDescription.minX < frameMinX)
									{
										frameMinX = childDescription.minX;
									}
									if (childDescription.maxX > frameMaxX)
									{
										frameMaxX = childDescription.maxX;
									}
									if (childDescription.minY < frameMinY)
									{
										frameMinY = childDescription.minY;
									}
									if (childDescription.maxY > frameMaxY)
									{
										frameMaxY = childDescription.maxY;
									}
									if (childDescription.largestDepth > largestDepth)
									{
										largestDepth = childDescription.largestDepth;
									}
								}
							}
							else
							{
								TextField textField = dictionaryItem as TextField;
								for (int k = 0; k < textField.styleEntries.Count; k++)
								{
									TextStyleEntry textStyleEntry = textField.styleEntries[k];
									Font font = null;
									for (int j = 0; j < _dis.Count; j++)
									{
										DictionaryItem candidate = _dis[j];
										// A match needs both the font Id and the Font type.
										if (candidate.Id == textStyleEntry.fontID && candidate is Font)
										{
											font = (candidate as Font);
											break;
										}
									}
									if (font != null)
									{
										ColTransform glyphColTrans = new ColTransform();
										// The style colour scales the entry's multiplier over 256.
										// For example, red 128 with a multiplier of 256 gives 128.
										glyphColTrans.colmul[0] = textStyleEntry.red * dLEntry.ColTrans.colmul[0] / 256;
										glyphColTrans.colmul[1] = textStyleEntry.green * dLEntry.ColTrans.colmul[1] / 256;
										glyphColTrans.colmul[2] = textStyleEntry.blue * dLEntry.ColTrans.colmul[2] / 256;
										glyphColTrans.colmul[3] = textStyleEntry.alpha * dLEntry.ColTrans.colmul[3] / 256;
										// The additive terms are copied from the entry without
										// change.
										glyphColTrans.coladd[0] = dLEntry.ColTrans.coladd[0];
										glyphColTrans.coladd[1] = dLEntry.ColTrans.coladd[1];
										glyphColTrans.coladd[2] = dLEntry.ColTrans.coladd[2];
										glyphColTrans.coladd[3] = dLEntry.ColTrans.coladd[3];
										for (int l = 0; l < textStyleEntry.glyphEntries.Count; l++)
										{
											// The glyph's own matrix is combined with the entry
											// matrix here, and at the assignment to transMat below
											// it is combined with the inherited matrix.
											Matrix33 glyphMat = Matrix33.Mult(textStyleEntry.glyphEntries[l].transMat, dLEntry.Matrix);
											Shape shape = new Shape();
											shape.Id = font.Id | (textStyleEntry.glyphEntries[l].glyphIndex << 16);
											shape.shapeData = new ShapeData(font.glyphs[textStyleEntry.glyphEntries[l].glyphIndex]);
											// Glyphs were pre-registered in Build, so this usually
											// returns the index already assigned.
											int index = this.AddDictionaryItem(shape);
											if (index != -1)
											{
												TimelineObject timelineObject = new TimelineObject();
												timelineObject.CharID = shape.Id;
												timelineObject.CharIndex = index;
												timelineObject.Depth = dLEntry.Depth + _depthOffset;
												timelineObject.ClipDepth = dLEntry.ClipDepth;
												// A ClipDepth of zero or less is kept as it is.
												// Positive values are shifted into the same depth
												// space as Depth.
												if (dLEntry.ClipDepth > 0)
												{
													timelineObject.ClipDepth += _depthOffset;
												}
												timelineObject.transMat = Matrix33.Mult(glyphMat, matrix);
												timelineObject.colTrans = ColTransform.Mult(glyphColTrans, colTransform);
												list.Add(timelineObject);
												int objMinX;
												int objMaxX;
												int objMinY;
												int objMaxY;
												// The bounds come from the shape under its final
												// combined matrix.
												shape.CalculateBounds(timelineObject.transMat, out objMinX, out objMaxX, out objMinY, out objMaxY);
												if (objMinX < frameMinX)
												{
													frameMinX = objMinX;
												}
												if (objMaxX > frameMaxX)
												{
													frameMaxX = objMaxX;
												}
												if (objMinY < frameMinY)
												{
													frameMinY = objMinY;
												}
												if (objMaxY > frameMaxY)
												{
													frameMaxY = objMaxY;
												}
												if (timelineObject.Depth > largestDepth)
												{
													largestDepth = timelineObject.Depth;
												}
											}
										}
									}
								}
							}
						}
						else
						{
							TimelineObject timelineObject = new TimelineObject();
							timelineObject.CharID = dLEntry.Id;
							// CharIndex refers to UsedItems. Bitmaps and shapes were registered in
							// Build, so the existing index is found.
							timelineObject.CharIndex = this.AddDictionaryItem(dictionaryItem);
							timelineObject.Depth = dLEntry.Depth + _depthOffset;
							timelineObject.ClipDepth = dLEntry.ClipDepth;
							if (dLEntry.ClipDepth > 0)
							{
								timelineObject.ClipDepth += _depthOffset;
							}
							timelineObject.transMat = Matrix33.Mult(dLEntry.Matrix, matrix);
							timelineObject.colTrans = ColTransform.Mult(dLEntry.ColTrans, colTransform);
							list.Add(timelineObject);
							int objMinX;
							int objMaxX;
							int objMinY;
							int objMaxY;
							dictionaryItem.CalculateBounds(timelineObject.transMat, out objMinX, out objMaxX, out objMinY, out objMaxY);
							if (objMinX < frameMinX)
							{
								frameMinX = objMinX;
							}
							if (objMaxX > frameMaxX)
							{
								frameMaxX = objMaxX;
							}
							if (objMinY < frameMinY)
							{
								frameMinY = objMinY;
							}
							if (objMaxY > frameMaxY)
							{
								frameMaxY = objMaxY;
							}
							// This only skips updating largestDepth; the object has already been
							// added.
							if (timelineObject.Depth <= largestDepth)
							{
								continue;
							}
							largestDepth = timelineObject.Depth;
						}
					}
				}
				else if (dLEntry.Tag == eDLTag.eShowFrame)
				{
					// The description is rewritten at each ShowFrame. Only a nested call returns
					// it.
					spriteDescription.objList = list;
					spriteDescription.minX = frameMinX;
					spriteDescription.maxX = frameMaxX;
					spriteDescription.minY = frameMinY;
					spriteDescription.maxY = frameMaxY;
					spriteDescription.largestDepth = largestDepth;
					if (_isRoot)
					{
						TimelineFrame timelineFrame = new TimelineFrame();
						timelineFrame.Objects = list;
						timelineFrame.MinX = frameMinX;
						timelineFrame.MaxX = frameMaxX;
						timelineFrame.MinY = frameMinY;
						timelineFrame.MaxY = frameMaxY;
						this.Frames.Add(timelineFrame);
						// The object list and bounds restart for each frame, but largestDepth
						// carries over.
						list = new List<TimelineObject>();
						frameMinX = int.MaxValue;
						frameMaxX = int.MinValue;
						frameMinY = int.MaxValue;
						frameMaxY = int.MinValue;
					}
					else
					{
						return spriteDescription;
					}
				}
			}
			// Reached when no ShowFrame ended the walk, or always for the root. Build ignores this
			// value.
			return null;
		}
	}
}
