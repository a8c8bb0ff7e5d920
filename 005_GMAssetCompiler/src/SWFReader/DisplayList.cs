/*
 * Records a timeline as a flat list of entries. Place entries put a character id at a depth with a
 * matrix, clip depth and colour transform, and show-frame markers separate frames. Entries are
 * appended in call order, so frames are delimited by where the markers fall.
 */
using System.Collections.Generic;

namespace SWFReader
{
	/// <summary>
	/// One display-list record; Tag tells whether it is a placement or a frame boundary.
	/// </summary>
	public sealed class DLEntry
	{
		private eDLTag _tag;

		public eDLTag Tag
		{
			get { return _tag; }
			set { _tag = value; }
		}

		private Matrix33 _matrix;

		public Matrix33 Matrix
		{
			get { return _matrix; }
			set { _matrix = value; }
		}

		private int _id;

		public int Id
		{
			get { return _id; }
			set { _id = value; }
		}

		private int _depth;

		public int Depth
		{
			get { return _depth; }
			set { _depth = value; }
		}

		private int _clipdepth;

		public int ClipDepth
		{
			get { return _clipdepth; }
			set { _clipdepth = value; }
		}

		private ColTransform _coltrans;

		public ColTransform ColTrans
		{
			get { return _coltrans; }
			set { _coltrans = value; }
		}

		public DLEntry(eDLTag _tag, Matrix33 _mat, int _id, int _depth, int _clipdepth, ColTransform _coltrans)
		{
			this.Tag = _tag;
			this.Matrix = _mat;
			this.Id = _id;
			this.Depth = _depth;
			this.ClipDepth = _clipdepth;
			this.ColTrans = _coltrans;
		}

		/// <summary>
		/// Deep-copies the matrix and colour transform through their copy constructors, so the copy
		/// can change without affecting the source entry.
		/// </summary>
		public DLEntry(DLEntry _dl)
		{
			this.Tag = _dl.Tag;
			this.Matrix = new Matrix33(_dl.Matrix);
			this.Id = _dl.Id;
			this.Depth = _dl.Depth;
			this.ClipDepth = _dl.ClipDepth;
			this.ColTrans = new ColTransform(_dl.ColTrans);
		}
	}

	public sealed class DisplayList
	{
		private List<DLEntry> _entries;

		public List<DLEntry> Entries
		{
			get { return _entries; }
			set { _entries = value; }
		}

		public DisplayList()
		{
			this.Entries = new List<DLEntry>();
		}

		/// <summary>
		/// Stores the matrix and colour transform references as given, without copying them.
		/// </summary>
		public void AddPlace(int _id, int _depth, int _clipdepth, Matrix33 _mat, ColTransform _coltrans)
		{
			DLEntry Entry = new DLEntry(eDLTag.ePlace, _mat, _id, _depth, _clipdepth, _coltrans);

			this.Entries.Add(Entry);
		}

		/// <summary>
		/// Show-frame entries carry only the tag, with no matrix or colour transform.
		/// </summary>
		public void AddShowFrame()
		{
			DLEntry Entry = new DLEntry(eDLTag.eShowFrame, null, 0, 0, 0, null);
			this.Entries.Add(Entry);
		}
	}
}
