/*
 * Tracks which fold regions of a document are collapsed in one view, holding only a set of region
 * Ids while the regions themselves come from the document's FoldData. Collapse, expand, toggle and
 * apply methods change that set; the collapsing paths first move the cursor out of newly hidden
 * lines, and a change then cancels the selection and raises the view's OnFoldStateChanged. Line
 * conversions, cursor stepping and region navigation read the same set, and their loops rely on
 * FoldRegions being ordered by StartLine.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using FendaRen.Text;
using FendaRen.Commands;

namespace FendaRen.CodeFolding {
    internal class FoldState {
        public FoldState(DocumentView _view) {
			m_docView = _view;
			m_foldData = _view.GetDocument().FoldData;

			m_foldedRegions = new HashSet<int>();
		}

		private void RaiseFoldChangeEvent() {
			m_docView.CancelSelection();

			if (m_docView != null && m_docView.OnFoldStateChanged != null) {
				m_docView.OnFoldStateChanged.Throw ();
			}
		}

        /// <summary>
        /// Expands every region around the line, outer ones included, so the line becomes visible;
        /// one notification is sent, and none if no containing region was collapsed.
        /// </summary>
        public void UnfoldContainingRegions(int _lineNumber) {
			List<FoldRegion> containingRegions = m_foldData.FindContainingRegions(_lineNumber);
			bool changed = false;

			foreach (FoldRegion region in containingRegions) {
				changed |= m_foldedRegions.Remove(region.Id);
			}

			if (changed) {
				RaiseFoldChangeEvent();
			}
		}

        /// <summary>
        /// Returns false and sends no notification when the region was not collapsed.
        /// </summary>
        public bool ExpandRegion(int _foldId) {
			bool changed = m_foldedRegions.Remove(_foldId);

			if (changed) {
				RaiseFoldChangeEvent();
			}

			return changed;
		}

        /// <summary>
        /// UpdateCursor runs before the notification so the cursor is not left on a line that just
        /// became hidden.
        /// </summary>
        public bool CollapseRegion(int _foldId) {
			bool changed = m_foldedRegions.Add(_foldId);

			if (changed) {
				UpdateCursor ();
				RaiseFoldChangeEvent();
			}

			return changed;
		}

        public bool IsCollapsed(int _foldId) {
			return m_foldedRegions.Contains(_foldId);
		}

        /// <summary>
        /// Rebuilds the set with every region, nested ones included, and notifies even if nothing
        /// changed.
        /// </summary>
        public void FoldAll() {
			m_foldedRegions.Clear();

			foreach (FoldRegion region in m_foldData.FoldRegions) {
				m_foldedRegions.Add(region.Id);
			}

			UpdateCursor();
			RaiseFoldChangeEvent();
		}

        public void UnfoldAll() {
			m_foldedRegions.Clear();
			RaiseFoldChangeEvent();
		}

        /// <summary>
        /// Unlike ExpandRegion and CollapseRegion, this notifies on every call.
        /// </summary>
        public void ToggleFold(int _regionId) {
			if (m_foldedRegions.Contains(_regionId)) {
				m_foldedRegions.Remove(_regionId);
			} else {
				m_foldedRegions.Add(_regionId);
				UpdateCursor();
			}

			RaiseFoldChangeEvent();
		}

        /// <summary>
        /// Acts only when the line is a region's start line; end lines and unmarked lines are
        /// ignored.
        /// </summary>
        public void ToggleFoldAtLine(int _textLine) {
			ITextSnapshotLine line = m_docView.GetDocument().TextBuffer.CurrentSnapshot.GetLine(_textLine);

			if (line != null) {
				FoldInfo fi = line.FoldInfo;

				if (fi != null && fi.RegionStart) {
					ToggleFold(fi.Id);
				}
			}
		}

        /// <summary>
        /// Accepts either the start or the end marker, since both carry the region Id.
        /// </summary>
        public void UnfoldRegionAtLine(int _textLine) {
			ITextSnapshotLine line = m_docView.GetDocument().TextBuffer.CurrentSnapshot.GetLine(_textLine);

			if (line != null) {
				FoldInfo fi = line.FoldInfo;

				if (fi != null) {
					ExpandRegion(fi.Id);
				}
			}
		}

        /// <summary>
        /// Gives null unless the line starts a region that is currently collapsed.
        /// </summary>
        public FoldRegion GetFoldedRegionAtLine(int _textLine) {
			FoldRegion foldRegion = null;
			ITextSnapshotLine line = m_docView.GetDocument().TextBuffer.CurrentSnapshot.GetLine(_textLine);

			if (line != null) {
				FoldInfo fi = line.FoldInfo;

				if (fi != null && fi.RegionStart && IsCollapsed(fi.Id)) {
					foldRegion = m_foldData.GetRegion(fi.Id);
				}
			}

			return foldRegion;
		}

        /// <summary>
        /// Finds the region by its end line through FoldData rather than by the line's marker.
        /// </summary>
        public FoldRegion GetFoldedRegionEndAtLine(int _textLine) {
			FoldRegion fr = m_foldData.GetRegionAtEndLine(_textLine);

			return (fr != null && IsCollapsed(fr.Id)) ? fr : null;
		}

        /// <summary>
        /// Returns the first region starting after the line whose start is not inside any collapsed
        /// region reported by FindContainingRegions; null when none remains.
        /// </summary>
        public FoldRegion GetNextRegion(int _line) {
			foreach (FoldRegion region in m_foldData.FoldRegions) {
				if (region.StartLine > _line) {
					// does it overlap a folded region?
					if (
						m_foldData.FindContainingRegions(region.StartLine).Any(_cr => m_foldedRegions.Contains(_cr.Id))
					) {
						continue;
					}

					return region;
				}
			}

			return null;
		}

        /// <summary>
        /// The same search run backwards from the end of the list, for regions starting before the
        /// line.
        /// </summary>
        public FoldRegion GetPreviousRegion(int _line) {
			for (int i = m_foldData.FoldRegions.Count - 1; i >= 0; --i) {
				var region = m_foldData.FoldRegions[i];

				if (region.StartLine < _line) {
					// does it overlap a folded region?
					if (
						m_foldData.FindContainingRegions(region.StartLine).Any(_cr => m_foldedRegions.Contains(_cr.Id))
					) {
						continue;
					}

					return region;
				}
			}

			return null;
		}

        public void UpdateCursor() {
			int curLine = m_docView.CursorPos.Line;

			List<FoldRegion> regions = m_foldData.FindContainingRegions(curLine);

			int newLine = int.MaxValue;

			foreach (FoldRegion foldRegion in regions) {
				if (IsCollapsed(foldRegion.Id)) {
					newLine = Math.Min (newLine, foldRegion.StartLine);
				}
			}

			if (newLine != int.MaxValue) {
				int charPos = m_docView.GetDocument().GetLineLength(newLine);
				m_docView.CursorPos.Line = newLine;
				m_docView.CursorPos.Column = charPos;
			}
		}

        internal int AdvanceCursorLine(int _currentLine, int _lineDelta) {
			Document doc = m_docView.GetDocument();
			ITextSnapshot snapshot = doc.TextBuffer.CurrentSnapshot;

			int lineCount = doc.GetLineCount();
			int newTextLine = _currentLine;

			// we're advancing by lines; each line might be part of a collapsed region.
			// if so we'll jump to the end (if we advancing forward)
			// or the start (if we're advancing backwards)
			if (_lineDelta > 0) {
				while (newTextLine < lineCount - 1 && _lineDelta > 0) {
					FoldInfo fi = snapshot.GetLine(newTextLine).FoldInfo;

					if (fi != null && fi.RegionStart && IsCollapsed(fi.Id)) {
						FoldRegion foldRegion = m_foldData.GetRegion(fi.Id);

						newTextLine = foldRegion.EndLine + 1;

						// When the region runs to the last line there is nothing after it, so the
						// cursor stays on the region's start line.
						if (newTextLine >= lineCount) {
							newTextLine = foldRegion.StartLine;
						}
					} else {
						++newTextLine;
					}

					--_lineDelta;
				}
			} else {
				while (newTextLine > 0 && _lineDelta < 0) {
					--newTextLine;
					FoldInfo fi = snapshot.GetLine(newTextLine).FoldInfo;

					if (fi != null && !fi.RegionStart && IsCollapsed(fi.Id)) {
						FoldRegion foldRegion = m_foldData.GetRegion(fi.Id);

						newTextLine = foldRegion.StartLine;
					}

					++_lineDelta;
				}
			}

			newTextLine = MathHelper.Clamp(newTextLine, 0, lineCount - 1);

			return newTextLine;
		}

        /// <summary>
        /// Counts only outermost collapsed regions, skipping any that start at or before the end of
        /// the last region counted. Example: collapsed regions 2..8 and 4..6 give 6, not 8.
        /// </summary>
        public int GetHiddenLineCount() {
			int hiddenLines = 0;
			int nextValidStart = -1;

			foreach (FoldRegion foldRegion in m_foldData.FoldRegions) {
				if (foldRegion.StartLine > nextValidStart && IsCollapsed (foldRegion.Id)) {
					hiddenLines += foldRegion.LineCount;
					nextValidStart = foldRegion.EndLine;
				}
			}

			return hiddenLines;
		}

        public int VisibleLineToTextLine(int _visibleLine) {
			int textLine = _visibleLine;

			if (m_foldedRegions.Count == 0) {
				// numbers are the same
				return textLine;
			}

			int prevHiddenEndLine = 0;

			foreach (FoldRegion foldRegion in m_foldData.FoldRegions) {
				if (textLine <= foldRegion.StartLine) {
					break;
				}

				if (IsCollapsed (foldRegion.Id) && foldRegion.StartLine >= prevHiddenEndLine) {
					textLine += foldRegion.LineCount;
					prevHiddenEndLine = foldRegion.EndLine + 1;
				}
			}

			return textLine;
		}

        //  converts a text line number into a 'visible' line number 
        //  (ie. line numbers that the user will see/see for items that aren't hidden behind a fold)
        internal int TextLineToVisibleLine(int _textLine) {
			int visibleLine = _textLine;

			if (m_foldedRegions.Count == 0) {
				// numbers are the same
				return visibleLine;
			}

			int prevHiddenLine = -1;

			foreach (FoldRegion foldRegion in m_foldData.FoldRegions) {
				if (_textLine > foldRegion.StartLine) {
					if (IsCollapsed (foldRegion.Id)) {
						// Regions nested in one already subtracted are skipped, because their
						// lines have already been taken off.
						if (foldRegion.StartLine > prevHiddenLine) {
							prevHiddenLine = foldRegion.EndLine;

							// if the line is also overlapped by another fold; ignore it
							if (_textLine > foldRegion.EndLine) {
								visibleLine -= foldRegion.LineCount;
							} else {
								visibleLine -= (_textLine - foldRegion.StartLine);
							}
						}
					}
				} else {
					// we're done; no further regions are relevant
					break;
				}
			}

			return visibleLine;
		}

        /// <summary>
        /// Saves the positions of collapsed regions within FoldRegions, not their Ids, under the
        /// document's source file; ApplyStoredState maps them back through GetRegionByIndex.
        /// </summary>
        internal void StoreState() {
			List<int> regionStarts = new List<int>();

			for (int i = 0; i < m_foldData.FoldRegions.Count; ++i) {
				if (IsCollapsed(m_foldData.FoldRegions[i].Id)) {
					regionStarts.Add(i);
				}
			}

			StoredRegionState.StoreFoldState(m_docView.GetDocument().SourceFile, regionStarts);
		}

        /// <summary>
        /// Adds to the current set without clearing it, skips positions for which GetRegionByIndex
        /// gives null, and notifies only if something was newly collapsed.
        /// </summary>
        internal void ApplyStoredState(List<int> _regionStarts) {
			bool changed = false;

			foreach (int fr in _regionStarts) {
				FoldRegion foldRegion = m_foldData.GetRegionByIndex(fr);

				if (foldRegion != null) {
					changed |= m_foldedRegions.Add(foldRegion.Id);
				}
			}

			if (changed) {
				UpdateCursor();
				RaiseFoldChangeEvent();
			}
		}

		/// <summary>
		/// The only per-view fold state: an Id present here means that region is collapsed, and an
		/// absent Id means it is expanded.
		/// </summary>
		private HashSet<int> m_foldedRegions;
		private FoldData m_foldData;
		private DocumentView m_docView;
	}
}
