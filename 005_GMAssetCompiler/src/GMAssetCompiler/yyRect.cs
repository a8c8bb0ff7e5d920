/*
 * Packs rectangles into a root area by tracking a list of free rectangles that may overlap. Create
 * makes a root whose FreeRects holds only itself. FindBestFit picks the origin of a free rectangle
 * for a width-by-height item. Place anchors the item there, splits every free rectangle it
 * overlaps into up to four edge strips, drops duplicates by PackedKey and removes rectangles
 * contained in others. FreeRects and the running best Score live on the root, and Place expects a
 * target from the root's FreeRects, such as FindBestFit's result.
 */
using System;
using System.Collections.Generic;
using FileTransfer;

namespace GMAssetCompiler
{
	public sealed class yyRect
	{
		/// <summary>
		/// Packs X, Y, Width and Height into 16 bits each so equal rectangles compare in one step;
		/// X=1, Y=2, W=3, H=4 gives 0x0004000300020001.
		/// </summary>
		public ulong PackedKey;
		public bool IsUsed;
		public ushort X;
		public ushort Y;
		public ushort Width;
		public ushort Height;
		public ushort Right;
		public ushort Bottom;
		public int Area;
		/// <summary>
		/// Starts as Area; on the root, FindBestFit reuses it as the running best score.
		/// </summary>
		public int Score;
		/// <summary>
		/// Set only on the root by Create; other rectangles leave it null.
		/// </summary>
		public List<yyRect> FreeRects;
		public override string ToString()
		{
			return string.Format("{0},{1}, {2},{3},  {4}", new object[]
			{
				X,
				Y,
				Width,
				Height,
				Area
			});
		}
		public static yyRect Create(int width, int height)
		{
			yyRect root = new yyRect(0, 0, width, height);
			root.FreeRects = new List<yyRect>();
			root.FreeRects.Add(root);
			return root;
		}
		/// <summary>
		/// All values are truncated to 16 bits, so coordinates or sizes above 65535 wrap.
		/// </summary>
		public yyRect(int _x, int _y, int _width, int _height)
		{
			FreeRects = null;
			X = (ushort)_x;
			Y = (ushort)_y;
			Width = (ushort)_width;
			Height = (ushort)_height;
			Right = (ushort)(X + Width);
			Bottom = (ushort)(Y + Height);
			Area = (int)(Width * Height);
			Score = Area;
			PackedKey = (ulong)X | (ulong)Y << 16 | (ulong)Width << 32 | (ulong)Height << 48;
		}
		/// <summary>
		/// Returns the parts of this rectangle left of, right of, above and below the given area,
		/// as full-height or full-width strips that can overlap each other. Edges that only touch
		/// do not count as overlap and give null with covered false; an area covering this
		/// rectangle gives null with covered true. Example: 0,0,100,100 split by 0,0,30,20 yields
		/// 30,0,70,100 and 0,20,100,80.
		/// </summary>
		private List<yyRect> Split(int x, int y, int width, int height, out bool covered)
		{
			covered = false;
			List<yyRect> result;
			if (x < Right && x + width > X && y < Bottom && y + height > Y)
			{
				if (X >= x && Right <= x + width && Y >= y && Bottom <= y + height)
				{
					covered = true;
					result = null;
				}
				else
				{
					if (x == X && y == Y && width == Width && height == Height)
					{
						covered = true;
						result = null;
					}
					else
					{
						List<yyRect> list = new List<yyRect>();
						if (x > X)
						{
							int leftWidth = x - X;
							list.Add(new yyRect(X, Y, leftWidth, Height));
						}
						int right = x + width;
						if (right < Right)
						{
							list.Add(new yyRect(right, Y, Right - right, Height));
						}
						if (y > Y)
						{
							int topHeight = y - Y;
							list.Add(new yyRect(X, Y, Width, topHeight));
						}
						int bottom = y + height;
						if (bottom < Bottom)
						{
							list.Add(new yyRect(X, bottom, Width, Bottom - bottom));
						}
						result = list;
					}
				}
			}
			else
			{
				result = null;
			}
			return result;
		}
		/// <summary>
		/// For each free rectangle that fits the item and each fitting free origin, splits the
		/// former by the item placed at the latter's origin. A full cover sets the best position
		/// outright. Otherwise the largest leftover strip, or for a non-overlapping pair the
		/// candidate's own Score, must beat the running best. Returns null for an empty list or
		/// when no free rectangle is at least width by height.
		/// </summary>
		public yyRect FindBestFit(int width, int height)
		{
			this.Score = 0;
			yyRect result;
			if (this.FreeRects.Count == 0)
			{
				result = null;
			}
			else
			{
				int area = width * height;
				yyRect best = null;
				foreach (yyRect candidate in this.FreeRects)
				{
					bool covered = false;
					if (candidate.Area >= area && (int)candidate.Width >= width && (int)candidate.Height >= height)
					{
						foreach (yyRect position in this.FreeRects)
						{
							if (position.Area >= area && (int)position.Width >= width && (int)position.Height >= height)
							{
								List<yyRect> list = candidate.Split((int)position.X, (int)position.Y, width, height, out covered);
								if (list == null & covered)
								{
									this.Score = candidate.Score;
									best = position;
								}
								else
								{
									if (list != null && list.Count > 0)
									{
										using (List<yyRect>.Enumerator enumerator = list.GetEnumerator())
										{
											while (enumerator.MoveNext())
											{
												yyRect piece = enumerator.Current;
												if (piece != null && this.Score < piece.Score)
												{
													this.Score = piece.Score;
													best = position;
												}
											}
											// Once split pieces were scored, moves to the next
											// position without the candidate-score check.
											continue;
										}
									}
									if (this.Score < candidate.Score)
									{
										this.Score = candidate.Score;
										best = position;
									}
								}
							}
						}
					}
				}
				result = best;
			}
			return result;
		}
		/// <summary>
		/// Null both when the item covers this rectangle and when nothing is left over; covered
		/// tells those cases apart.
		/// </summary>
		private List<yyRect> SplitAtOrigin(int width, int height, out bool covered)
		{
			covered = false;
			List<yyRect> list = this.Split((int)this.X, (int)this.Y, width, height, out covered);
			List<yyRect> result;
			if (list != null && list.Count > 0)
			{
				result = list;
			}
			else
			{
				result = null;
			}
			return result;
		}
		/// <summary>
		/// Count is reread for each incoming rectangle, so duplicates within rects are dropped too;
		/// each check is a linear scan.
		/// </summary>
		private void AddFreeRects(List<yyRect> rects)
		{
			foreach (yyRect current in rects)
			{
				bool found = false;
				int count = this.FreeRects.Count;
				for (int i = 0; i < count; i++)
				{
					if (this.FreeRects[i].PackedKey == current.PackedKey)
					{
						found = true;
						break;
					}
				}
				if (!found)
				{
					this.FreeRects.Add(current);
				}
			}
		}
		/// <summary>
		/// Compares every pair from a snapshot, nulls entries of FreeRects lying inside another,
		/// then compacts the list. Equal rectangles count as containing each other, so keys are
		/// kept unique through AddFreeRects.
		/// </summary>
		public void RemoveContained()
		{
			int count = this.FreeRects.Count;
			yyRect[] rects = this.FreeRects.ToArray();
			for (int i = 0; i < count; i++)
			{
				yyRect outer = rects[i];
				if (outer != null)
				{
					for (int j = i + 1; j < count; j++)
					{
						yyRect inner = rects[j];
						if (inner != null)
						{
							if ((int)inner.X >= (int)outer.X && (int)inner.Y >= (int)outer.Y && (int)inner.Right <= (int)outer.Right && (int)inner.Bottom <= (int)outer.Bottom)
							{
								this.FreeRects[j] = null;
							}
							if ((int)outer.X >= (int)inner.X && (int)outer.Y >= (int)inner.Y && (int)outer.Right <= (int)inner.Right && (int)outer.Bottom <= (int)inner.Bottom)
							{
								this.FreeRects[i] = null;
							}
						}
					}
				}
			}
			this.FreeRects = this.FreeRects.FindAll((yyRect rect) => rect != null);
		}
		/// <summary>
		/// The item goes at target's top-left corner; a null target yields (-1, -1).
		/// </summary>
		public PackPosition Place(yyRect target, int width, int height)
		{
			PackPosition result;
			if (target == null)
			{
				result = new PackPosition(-1, -1);
			}
			else
			{
				bool covered = false;
				List<yyRect> list = target.SplitAtOrigin(width, height, out covered);
				int x = (int)target.X;
				int y = (int)target.Y;
				if (covered || (list != null && list.Count > 0))
				{
					// The root stays listed here even when used; the overlap pass below removes it
					// once it overlaps the item.
					if (target != this)
					{
						this.FreeRects.Remove(target);
					}
					if (list != null && list.Count > 0)
					{
						if (this.FreeRects == null)
						{
							this.FreeRects = new List<yyRect>(64);
						}
						this.AddFreeRects(list);
					}
				}
				// Overlapping free rectangles are collected by index and nulled after the loop,
				// since the list cannot change while it is enumerated.
				List<int> removed = new List<int>(64);
				List<yyRect> added = new List<yyRect>(64);
				int index = 0;
				foreach (yyRect current in this.FreeRects)
				{
					covered = false;
					list = current.Split(x, y, width, height, out covered);
					if (covered || (list != null && list.Count > 0))
					{
						removed.Add(index);
						if (list != null && list.Count > 0)
						{
							added.AddRange(list);
						}
					}
					index++;
				}
				foreach (int current2 in removed)
				{
					this.FreeRects[current2] = null;
				}
				this.FreeRects = this.FreeRects.FindAll((yyRect rect) => rect != null);
				if (added.Count > 0)
				{
					this.AddFreeRects(added);
				}
				// Exact duplicates are already filtered by AddFreeRects; this prunes strips that
				// lie inside larger ones.
				this.RemoveContained();
				result = new PackPosition(x, y);
			}
			return result;
		}
	}
}
