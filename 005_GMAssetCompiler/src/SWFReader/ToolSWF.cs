/*
 * Holds plain data types for the SWF reader. Frame names a range of display-list entries. Sprite
 * is a dictionary item that owns a display list and a list of current entries. SwfBitmapEntry
 * pairs a Bitmap with a separate-texture-page flag. BuildShapeDataTask bundles a shape, its
 * define-shape tag and a tolerance into one unit of work.
 */
using System.Collections.Generic;
using System.Drawing;

using Ionic.Zip;

namespace SWFReader
{
	// Frame Sprite named chunk of Display list
	public sealed class Frame
	{
		private string name;
		private int start;
		private int end;

		public string Name
		{
			get { return name;}
			set { name = value;}
		}
		public int Start
		{
			get { return start;}
			set { start = value;}
		}
		public int End
		{
			get { return end;}
			set { end = value;}
		}

		/// <summary>
		/// Start is inclusive and End is exclusive, because ShapeDrawer.DrawFrame loops while the
		/// index is below End. A sprite's first frame is built as Frame(null, 0, index of its first
		/// eShowFrame).
		/// </summary>
		public Frame(string _name, int _start, int _end)
		{
			Name = _name;
			Start = _start;
			End = _end;
		}	
	}
	
	// Objects that we can draw (Sprites, Shapes and TextFields)
	public sealed class Sprite : DictionaryItem
	{
		public DisplayList displayList;
		public List<DLEntry> currentEntries;

		public Sprite()
		{
			ItemType = eDictionaryItemType.eSprite;
			// Id starts at -1. DrawFrame finds items by matching Id, and it skips entries whose Id
			// is 0.
			Id = -1;
			displayList = new DisplayList();
			currentEntries = new List<DLEntry>();
		}
	}
	
	// One of our texture page Bitmaps
	public sealed class SwfBitmapEntry
	{
		private System.Drawing.Bitmap m_BitmapEntry;
		/// <summary>
		/// Set through SeperateTexturePage; it starts false, with Image null.
		/// </summary>
		private bool m_bIsSeperatePage;
	
		public System.Drawing.Bitmap Image
		{
			get { return m_BitmapEntry; }
			set { m_BitmapEntry = value; }
		}
		public bool SeperateTexturePage
		{
			get { return m_bIsSeperatePage; }
			set { m_bIsSeperatePage = value; }
		}
		
		public SwfBitmapEntry()
		{
			Image = null;
			SeperateTexturePage = false;
		}
	}
	
	// Shape data processing task
	public sealed class BuildShapeDataTask
	{
		#region Privates
		private Shape shape;
		private float shapeTolerance;
		private SWFDefineShapeTag shapeTag;
		#endregion
		
		#region Setters/Getters
		public Shape m_Shape
		{
			get { return shape; }
			set { shape = value; }
		}
		public float m_ShapeTolerance
		{
			get { return shapeTolerance; }
			set { shapeTolerance = value; }
		}
		public SWFDefineShapeTag m_ShapeTag
		{
			get { return shapeTag; }
			set { shapeTag = value; }
		}
		#endregion
		
		public BuildShapeDataTask()
		{
			m_Shape = null;
			// The task starts with no shape or tag, and the tolerance defaults to 1.0.
			m_ShapeTolerance = 1.0f;
			m_ShapeTag = null;
		}
	}

}
