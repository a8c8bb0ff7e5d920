using System;
using System.Collections.Generic;
using FileTransfer;

namespace GMAssetCompiler
{
	public sealed class yyRect
	{
		public ulong PackedKey;
		public bool IsUsed;
		public ushort X;
		public ushort Y;
		public ushort Width;
		public ushort Height;
		public ushort Right;
		public ushort Bottom;
		public int Area;
		public int Score;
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
		private List<yyRect> Split(int x, int y, int width, int height, out bool covered)
		{
			covered = false;
			List<yyRect> result;
			if (x < Right && x + width > X && y < Bottom && y + height > Y)
			{
				bool flag2 = X >= x && Right <= x + width && Y >= y && Bottom <= y + height;
				if (flag2)
				{
					covered = true;
					result = null;
				}
				else
				{
					bool flag3 = x == X && y == Y && width == Width && height == Height;
					if (flag3)
					{
						covered = true;
						result = null;
					}
					else
					{
						List<yyRect> list = new List<yyRect>();
						bool flag4 = x > X;
						if (flag4)
						{
							int leftWidth = x - X;
							list.Add(new yyRect(X, Y, leftWidth, Height));
						}
						int right = x + width;
						bool flag5 = right < Right;
						if (flag5)
						{
							list.Add(new yyRect(right, Y, Right - right, Height));
						}
						bool flag6 = y > Y;
						if (flag6)
						{
							int topHeight = y - Y;
							list.Add(new yyRect(X, Y, Width, topHeight));
						}
						int bottom = y + height;
						bool flag7 = bottom < Bottom;
						if (flag7)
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
		public yyRect FindBestFit(int width, int height)
		{
			this.Score = 0;
			bool flag = this.FreeRects.Count == 0;
			yyRect result;
			if (flag)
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
					bool flag3 = candidate.Area >= area && (int)candidate.Width >= width && (int)candidate.Height >= height;
					if (flag3)
					{
						foreach (yyRect position in this.FreeRects)
						{
							bool flag4 = position.Area >= area && (int)position.Width >= width && (int)position.Height >= height;
							if (flag4)
							{
								List<yyRect> list = candidate.Split((int)position.X, (int)position.Y, width, height, out covered);
								bool flag5 = list == null & covered;
								if (flag5)
								{
									this.Score = candidate.Score;
									best = position;
								}
								else
								{
									bool flag6 = list != null && list.Count > 0;
									if (flag6)
									{
										using (List<yyRect>.Enumerator enumerator = list.GetEnumerator())
										{
											while (enumerator.MoveNext())
											{
												yyRect piece = enumerator.Current;
												bool flag7 = piece != null && this.Score < piece.Score;
												if (flag7)
												{
													this.Score = piece.Score;
													best = position;
												}
											}
											continue;
										}
									}
									bool flag8 = this.Score < candidate.Score;
									if (flag8)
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
		private List<yyRect> SplitAtOrigin(int width, int height, out bool covered)
		{
			covered = false;
			List<yyRect> list = this.Split((int)this.X, (int)this.Y, width, height, out covered);
			bool flag = list != null && list.Count > 0;
			List<yyRect> result;
			if (flag)
			{
				result = list;
			}
			else
			{
				result = null;
			}
			return result;
		}
		private void AddFreeRects(List<yyRect> rects)
		{
			foreach (yyRect current in rects)
			{
				bool flag = false;
				int count = this.FreeRects.Count;
				for (int i = 0; i < count; i++)
				{
					bool flag2 = this.FreeRects[i].PackedKey == current.PackedKey;
					if (flag2)
					{
						flag = true;
						break;
					}
				}
				bool flag3 = !flag;
				if (flag3)
				{
					this.FreeRects.Add(current);
				}
			}
		}
		public void RemoveContained()
		{
			int count = this.FreeRects.Count;
			yyRect[] rects = this.FreeRects.ToArray();
			for (int i = 0; i < count; i++)
			{
				yyRect outer = rects[i];
				bool flag = outer != null;
				if (flag)
				{
					for (int j = i + 1; j < count; j++)
					{
						yyRect inner = rects[j];
						bool flag2 = inner != null;
						if (flag2)
						{
							bool flag3 = (int)inner.X >= (int)outer.X && (int)inner.Y >= (int)outer.Y && (int)inner.Right <= (int)outer.Right && (int)inner.Bottom <= (int)outer.Bottom;
							if (flag3)
							{
								this.FreeRects[j] = null;
							}
							bool flag4 = (int)outer.X >= (int)inner.X && (int)outer.Y >= (int)inner.Y && (int)outer.Right <= (int)inner.Right && (int)outer.Bottom <= (int)inner.Bottom;
							if (flag4)
							{
								this.FreeRects[i] = null;
							}
						}
					}
				}
			}
			this.FreeRects = this.FreeRects.FindAll((yyRect rect) => rect != null);
		}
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
				bool flag2 = covered || (list != null && list.Count > 0);
				if (flag2)
				{
					bool flag3 = target != this;
					if (flag3)
					{
						this.FreeRects.Remove(target);
					}
					bool flag4 = list != null && list.Count > 0;
					if (flag4)
					{
						bool flag5 = this.FreeRects == null;
						if (flag5)
						{
							this.FreeRects = new List<yyRect>(64);
						}
						this.AddFreeRects(list);
					}
				}
				List<int> removed = new List<int>(64);
				List<yyRect> added = new List<yyRect>(64);
				int index = 0;
				foreach (yyRect current in this.FreeRects)
				{
					covered = false;
					list = current.Split(x, y, width, height, out covered);
					bool flag6 = covered || (list != null && list.Count > 0);
					if (flag6)
					{
						removed.Add(index);
						bool flag7 = list != null && list.Count > 0;
						if (flag7)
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
				bool flag8 = added.Count > 0;
				if (flag8)
				{
					this.AddFreeRects(added);
				}
				this.RemoveContained();
				result = new PackPosition(x, y);
			}
			return result;
		}
	}
}
