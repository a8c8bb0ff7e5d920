using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace SWFReader
{
	/// <summary>
	/// The viewer window: draws one frame of the loaded SwfFile with ShapeDrawer, at one pixel per
	/// 20 twips. Left/Right step through the frames; Space switches ShapeDrawer.DrawingSnapshots on
	/// and off, and Up/Down then step the triangulation snapshot (SubShape.CurrSnapshot) shown.
	/// </summary>
	public class ShapeView : Form
	{
		private SwfFile swf;
		private List<Frame> frames = new List<Frame>();
		private int currFrame = 0;
		private int currSnapshot = 0;

		public ShapeView(SwfFile _swf)
		{
			swf = _swf;

			// A frame is the run of display list entries up to each show-frame tag, as GenerateImages takes them.
			int start = 0;
			for (int i = 0; i < swf.RootSprite.displayList.Entries.Count; i++)
			{
				if (swf.RootSprite.displayList.Entries[i].Tag == eDLTag.eShowFrame)
				{
					frames.Add(new Frame(null, start, i));
					start = i + 1;
				}
			}

			ShapeDrawer.DrawingSnapshots = false;
			DoubleBuffered = true;
			ClientSize = new Size(Math.Max(swf.Header.FrameSize.Width() / 20, 100), Math.Max(swf.Header.FrameSize.Height() / 20, 100));
			UpdateTitle();
		}

		private void UpdateTitle()
		{
			Text = string.Format("SWFReader - frame {0}/{1}", frames.Count == 0 ? 0 : currFrame + 1, frames.Count)
				+ (ShapeDrawer.DrawingSnapshots ? string.Format(" - snapshot {0}", currSnapshot) : "");
		}

		// Every sub-shape shows the same step of its own triangulation, held within its snapshot count.
		private void SetSnapshot(int _snapshot)
		{
			currSnapshot = Math.Max(_snapshot, 0);
			foreach (DictionaryItem item in swf.DictionaryItems)
			{
				List<ShapeData> shapes = new List<ShapeData>();
				if (item is Shape) shapes.Add((item as Shape).shapeData);
				else if (item is Font) shapes.AddRange((item as Font).glyphs);

				foreach (ShapeData sd in shapes)
				{
					if (sd == null) continue;
					foreach (StyleGroup sg in sd.StyleGroups)
					{
						foreach (SubShape ss in sg.SubShapes)
						{
							ss.CurrSnapshot = Math.Max(Math.Min(currSnapshot, ss.DebugSnapshots.Count - 1), 0);
						}
					}
				}
			}
		}

		protected override void OnKeyDown(KeyEventArgs e)
		{
			switch (e.KeyCode)
			{
				case Keys.Right: if (currFrame < frames.Count - 1) currFrame++; break;
				case Keys.Left: if (currFrame > 0) currFrame--; break;
				case Keys.Space: ShapeDrawer.DrawingSnapshots = !ShapeDrawer.DrawingSnapshots; SetSnapshot(currSnapshot); break;
				case Keys.Up: SetSnapshot(currSnapshot + 1); break;
				case Keys.Down: SetSnapshot(currSnapshot - 1); break;
				default: base.OnKeyDown(e); return;
			}
			UpdateTitle();
			Invalidate();
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);
			if (frames.Count == 0) return;

			Matrix33 matrix = new Matrix33();
			matrix.values[0] = 0.05f;
			matrix.values[4] = 0.05f;
			ShapeDrawer.DrawFrame(swf.RootSprite, frames[currFrame], e.Graphics, matrix, null, swf.DictionaryItems);
		}
	}
}
