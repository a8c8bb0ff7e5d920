/*
 * Describes one foldable span of lines and keeps the FoldInfo markers on its first and last
 * snapshot lines pointing at its Id. Assigning StartLineObject or EndLineObject moves the marker
 * from the old line to the new one.
 */
using SolbeTec.Core.Utils;
using PTR_HandlesRecord = System.IntPtr;
using FendaRen.Text;

using System;

namespace FendaRen.CodeFolding {
    public class FoldRegion
	{
		public int StartLine;
		public int EndLine;
		public string Tag;
		/// <summary>
		/// Taken from a counter shared by all instances, so Ids are unique within a run and rise in
		/// creation order.
		/// </summary>
		public int Id;

		public ITextSnapshotLine StartLineObject {
			get { return m_startLineObject; }
			set {
				if (value != m_startLineObject) {
					// The old line's marker is cleared only if it still carries this region's Id,
					// so a marker since taken over by another region survives.
					if (m_startLineObject != null && m_startLineObject.FoldInfo != null && m_startLineObject.FoldInfo.Id == this.Id) {
						m_startLineObject.FoldInfo = null;
					}

					m_startLineObject = value;

					if (m_startLineObject != null) {
						m_startLineObject.FoldInfo = new FoldInfo (this.Id, true);
					}
				}
			}
		}

		public ITextSnapshotLine EndLineObject {
			get { return m_endLineObject; }
			set {
				// Also re-stamps when the same line is assigned again but its marker is missing or
				// now names another region.
				if (value != m_endLineObject || (value != null && m_endLineObject?.FoldInfo?.Id != this.Id)) {
					if (m_endLineObject != null && m_endLineObject.FoldInfo != null && m_endLineObject.FoldInfo.Id == this.Id) {
						m_endLineObject.FoldInfo = null;
					}

					m_endLineObject = value;

					if (m_endLineObject != null) {
						m_endLineObject.FoldInfo = new FoldInfo (this.Id, false);
					}
				}
			}
		}

		/// <summary>
		/// Lines hidden below the still-visible start line when collapsed: StartLine 10 and EndLine
		/// 15 give 5.
		/// </summary>
		public int LineCount {
			get { return EndLine - StartLine; }
		}

        public FoldRegion(int _startLine, string _tag) {
			StartLine = _startLine;
			Tag = _tag;
			Id = ms_foldId++;
		}

		public int CompareTo(FoldRegion _other) {
			return StartLine - _other.StartLine;
		}

		private ITextSnapshotLine m_startLineObject = null;
		private ITextSnapshotLine m_endLineObject = null;

		private static int ms_foldId = 0;
	}
}
