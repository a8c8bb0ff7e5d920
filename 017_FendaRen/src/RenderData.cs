using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using SolbeTec.Core.Utils;
using FendaRen.CodeFolding;
using FendaRen.Config;
using FendaRen.Preferences;
using FendaRen.Text;
using ESymbolMatchType = FendaRen.Config.CodeDefinition.ESymbolMatchType;


namespace FendaRen
{
	//Lightweight data structure build for one pass render
	public class RenderData
	{
		/// <summary>
		/// A line of text
		/// </summary>
		public class TextLine
		{
			public int LineNumber;
			public string Text;
			public IList<ColourSpan> ColourSpans;

			public bool ReadOnly;

			public bool bFoldStart;
			public bool bCollapsed;
			/// <summary>
			/// -1 means the line is not in a fold region; RegionEndLine uses -1 the same way when
			/// no end line is set.
			/// </summary>
			public int FoldRegionId = -1;
			public int RegionEndLine = -1;
			public int FoldedLines;

			public TextLine(int _lineNum, string _text, IList<ColourSpan> _spans)
			{
				LineNumber = _lineNum;
				Text = _text;
				ColourSpans = _spans;
			}
		}


		public List<TextLine> TextLines; //the actual lines visible in the current view
		public TextSelection Selection, GhostSelection;
		public ESymbolMatchType SymbolMatchEnable;
		public int SymbolMatchLine;
		public int SymbolMatchDisplayX;

		public int CursorLine, CursorRenderLine, CursorColumn, CursorDisplayX;
		public bool OverwriteCursor;
		public int CursorWidth;

		public ITextStyleConfig StyleConfig;
		public IDocumentSettings Settings;
		public DocumentView DocView;

		public int TabSize;
		public bool ShowTabLines;
		public bool ShowWhitespace;
		public int MaxDisplayWidth;

		private Regex m_searchPattern;
		private Regex m_highlightWord; //higher priority than m_searchPattern
		private RegexOptions m_highlightWordOptions;
		private bool m_bHighlightInSelection;

		public TextSelection HighlightedSections;

		public bool ShowFoldRegions;

		//----

		public class TextSelection
		{
			/// <summary>
			/// Span.Line here is an index into TextLines, not a document line number.
			/// </summary>
			public List<Text.LineSpan> Spans = new List<Text.LineSpan>(); //a line 0 span indicates selection spans rows... (where an entire line is selected)
			public int LineCount
			{
				get { return Spans.Count; }
			}
		}
		//end - TextSelection

		//----	

		public CodeCompData CodeCompletions
		{
			get { return CodeEditor.CodeCompletion.GetCurrentCodeCompletions(DocView); }
		}


		//----

		public int GetRenderLineIndex(int _textLine)
		{
			// Returns -1 when the document line is not visible, either because it is scrolled away
			// or folded.
			return TextLines.FindIndex(_tl => _tl.LineNumber == _textLine);

		}

		
		//------

		public RenderData()
		{
			TextLines = new List<TextLine>();
			Selection = new TextSelection();
			GhostSelection = new TextSelection();
			HighlightedSections = new TextSelection();
		}

		//------

		internal void Build(DocumentView _view, int _startLine, int _lineCount)
		{
			var options = _view.GetDocument().Options;
			Settings = _view.GetDocument().Settings;
			StyleConfig = Settings.StyleConfig;
			DocView = _view;

			TabSize = options.TabSize;
			ShowTabLines = options.ShowTabLines;
			ShowWhitespace = options.ShowWhitespace;
			ShowFoldRegions = _view.AllowCodeFolding && _view.GetDocument().HasCodeFoldingRegions();
			
			CalculateCursorPos(_view);
			// BuildText must come before CalculateSelection, which reads TextLines to map document
			// lines to render lines.
			BuildText(_view, _startLine, _lineCount);
			CalculateSelection(_view, _view.CurrentSelection, Selection, true);

			GhostSelection.Spans.Clear();
			if (_view.GhostSelection != null)
			{
				// A ghost selection equal to the current one is skipped so the same area is not
				// drawn twice.
				if (!_view.CurrentSelection.Equals(_view.GhostSelection))
				{
					CalculateSelection(_view, _view.GhostSelection, GhostSelection, false);
				}
			}
		}

		//------

		private void CalculateCursorPos(DocumentView _view)
		{
			if (0 > _view.CursorPos.Line)
			{
				// A negative cursor line is clamped on the view itself, not just on the copy kept
				// here.
				_view.CursorPos.Line = 0;
			}

			int vCol = _view.CursorPos.Column;

			CursorLine = _view.CursorPos.Line;
			CursorColumn = vCol;
			CursorDisplayX = _view.CursorPos.DisplayX;


			//---

			var doc = _view.GetDocument();

			if (doc.Settings.Options.HighlightSymbolPairs)
			{
				SymbolMatchEnable = doc.CodeDef.GetSymbolMatch(_view.GetDocument(), _view.CursorPos, out SymbolMatchLine, out SymbolMatchDisplayX);

				if (SymbolMatchEnable == ESymbolMatchType.E_MATCH_SUCCESS)
				{
					//we should have the text position available in the symbol match...
					CursorPos match_pos = new CursorPos(new FendaRen.Text.TextPos(SymbolMatchLine, SymbolMatchDisplayX));
					match_pos.SetDisplayX(_view.GetDocument());

					SymbolMatchDisplayX = match_pos.DisplayX;
				}
			}
			else
			{
				SymbolMatchEnable = ESymbolMatchType.E_MATCH_OFF;
			}

			//using the an overwrite style cursor?

			var currSelection = _view.CurrentSelection;

			OverwriteCursor = doc.OverwriteMode;
			if (currSelection != null)
			{
				if (currSelection.IsValid() && !currSelection.IsMultiColumnEdit())
				{
					// A normal selection turns the overwrite cursor off; a multi-column edit keeps
					// it.
					OverwriteCursor = false;
				}
			}

			//which char lets fill it out?
			if (OverwriteCursor)
			{
				CursorWidth = doc.GetCharDisplayWidth(_view.CursorPos.Column, _view.CursorPos.Line);
			}
		}

		//------

		private void CalculateSelection(DocumentView _view, Selection _inputSelection, TextSelection textSel, bool _bCalcHighlightMatches)
		{
			Selection la_selection = _inputSelection;

			textSel.Spans.Clear();

			if (_bCalcHighlightMatches)
			{
				// Only the main selection resets the match pattern, so building the ghost
				// selection leaves it as it is.
				m_searchPattern = null;
			}

			if (la_selection != null)
			{
				var doc = _view.GetDocument();
				if (la_selection.IsValid())
				{
					textSel.Spans = new List<LineSpan>();
					if (la_selection.Type.IsColumnSelection())
					{
						//Each pair of text positions represent a distinct selection block, then we have to go back and forth from
						//char indices to pixel offsets this time rather than indices to start and end char indices (we want widths instead)
						//this also means we may have multi selection blocks where the same pair of start / end x pos apply to multple lines...

						LineSpan span;
						// TextLines must not be empty here. The names are swapped: end_line holds
						// the first visible line and start_line the last.
						int end_line = TextLines[0].LineNumber;
						int start_line = TextLines[TextLines.Count - 1].LineNumber;
						foreach (var cols in la_selection.SelectionSpans)
						{
							if (cols.Line >= end_line && cols.Line <= start_line)
							{
								int line_index = GetRenderLineIndex(cols.Line);
								if (line_index >= 0)
								{
									// Width is taken as the difference of two pixel offsets,
									// because tabs make character counts differ from pixels.
									int dsx = doc.CharPosToDisplayX(cols.Start, cols.Line, true);

									int width = doc.CharPosToDisplayX(cols.End, cols.Line, true);

									span = new LineSpan(line_index, dsx, width - dsx);
									textSel.Spans.Add(span);
								}
							}
						}

					}
					else
					{
						LineSpan ls1, ls2;
						ls1 = la_selection.SelectionSpans[0];
						ls2 = la_selection.SelectionSpans[la_selection.SelectionSpans.Count - 1];

						//Get the render lines that correspond to the text lines that we have selected
						int dsx, width;
						for (int li = 0; li < TextLines.Count; li++)
						{
							int tl = TextLines[li].LineNumber;

							if (tl == ls1.Line)
							{
								//Same line, greater than 0...
								dsx = doc.CharPosToDisplayX(ls1.Start, ls1.Line, true);
								width = doc.CharPosToDisplayX(ls1.End, ls1.Line, true) - dsx;

								// An empty first line in a multi-line selection still gets one
								// space width, so the line break shows as selected.
								if (width == 0 && !ls2.Equals(ls1))
								{
									//add in the width of a space
									width = doc.GetSpaceWidth();
								}

								textSel.Spans.Add(new LineSpan(li, dsx, width));
							}

							//last line in selection
							else if (tl == ls2.Line)
							{
								dsx = (ls2.End < doc.GetLineLength(ls2.Line)) ? doc.CharPosToDisplayX(ls2.Start, ls2.Line, true) : 0;
								int dsx2 = doc.CharPosToDisplayX(ls2.End, ls2.Line, true);

								// When the last span starts at column 0, the start pixel of that
								// character is used instead of its end pixel.
								if (ls2.Start == 0 && dsx > 0)
								{
									dsx = doc.CharPosToDisplayX(ls2.Start, ls2.Line, false);
								}

								width = dsx2 - dsx;
								if (width != 0)
								{
									textSel.Spans.Add(new LineSpan(li, dsx, width));
								}
							}

							//via process of selecting in the account format we implicitly select swathes of text between
							else if (tl > ls1.Line && tl < ls2.Line)
							{
								// Lines wholly inside the selection run from pixel 0 to the end of
								// their text, and an empty line gets one space width.
								width = doc.CharPosToDisplayX(doc.GetLineLength(tl), tl, true);
								if (width == 0)
								{
									width = doc.GetSpaceWidth();
								}

								textSel.Spans.Add(new LineSpan(li, 0, width));
							}
						}
					}

					//single line selections of more than one character turn on matching word highlighting...
					if ((doc.Options.HighlightMatches && la_selection.SelectionSpans.Count == 1) && _bCalcHighlightMatches)
					{
						LineSpan ls = la_selection.SelectionSpans[0];

						if (ls.Length > 1)
						{
							string line = doc.GetTextForLine(ls.Line);
							string sp = string.Empty;

							if (ls.Start < line.Length)
							{
								int len = MathHelper.Clamp(ls.Length, 0, line.Length - ls.Start);

								//NOTE this was triggering an occassional index out of bounds error, not sure how, but we protect against it above now...
								sp = line.Substring(ls.Start, len);
							}

							if (sp != string.Empty)
							{
								bool bMatch = Regex.IsMatch(sp, @"^\w+$");
								if (bMatch)
								{
									//not a partial word then?
									if (ls.Start == 0 || !Regex.IsMatch(line.Substring(ls.Start - 1, 1), @"\w"))
									{
										if (ls.End >= line.Length || !Regex.IsMatch(line.Substring(ls.End, 1), @"\w"))
										{
											// The selected text is \w only, so it can go into the
											// pattern without escaping.
											string highlight = @"\b" + sp + @"\b";
											m_searchPattern = new Regex(highlight);
										}
									}
								}
							}

						}

					}
				}

			}
		}


		//------		

		public void HighlightWord(string _highlight, RegexOptions _options, bool _bSelectionOnly)
		{
			if (string.IsNullOrEmpty(_highlight))
			{
				m_highlightWord = null;
			}
			else
			{
				m_highlightWord = new Regex(_highlight, _options);
			}

			m_highlightWordOptions = _options;
			m_bHighlightInSelection = _bSelectionOnly;
		}

		//------

		private void BuildText(DocumentView _view, int _startLine, int _count)
		{
			HighlightedSections.Spans.Clear();
			TextLines.Clear();

			var doc = _view.GetDocument();
			ITextSnapshot snapshot = doc.TextBuffer.CurrentSnapshot;

			int renderline = 0;
			// _startLine counts visible lines; folded lines are skipped when mapping it to a
			// document line.
			int line = _view.FoldState.VisibleLineToTextLine(_startLine);

			int lineCount = doc.GetLineCount();
			int maxRenderWidth = -1;

			ITextSnapshotLine longestLine = null;
			CursorRenderLine = -1;

			SelectionArea selArea = null; //if we have a selection only highlight matches inside it
			if (m_highlightWord != null && m_bHighlightInSelection)
			{
				if (_view.GhostSelection != null)
				{
					selArea = _view.GhostSelection.GetSelectionArea();
				}
			}


			for (int i = 0; i < _count && line < lineCount; i++, renderline++)
			{
				ITextSnapshotLine snaps = snapshot.GetLine(line);

				LineData linedata = snaps.UserData as LineData;
				// Lines without LineData get an empty span array, so ColourSpans is never null.
				TextLine tl = new TextLine(line, snaps.GetText(), (linedata != null) ? linedata.colourSpans : new ColourSpan[0]);
				tl.ReadOnly = snaps.ReadOnly;

				TextLines.Add(tl);

				//process highlighted text...
				if (m_highlightWord != null)
				{
					// The word highlight takes priority; the search pattern from the selection is
					// used only when no word is set.
					CalcLineHighlights(m_highlightWord, tl, i, selArea);
				}
				else if (m_searchPattern != null)
				{
					CalcLineHighlights(m_searchPattern, tl, i);
				}

				//find the widest line we have, used for horizontal scroll bar calculations...
				int line_width = doc.GetDisplayWidth(line);
				if (line_width > maxRenderWidth)
				{
					maxRenderWidth = line_width;
					longestLine = snaps;
				}

				//Note the render line the cursor is at
				if (line == CursorLine)
				{
					CursorRenderLine = renderline;
				}

				line++;

				//deal with folded lines...
				if (snaps.FoldInfo != null)
				{
					tl.FoldRegionId = snaps.FoldInfo.Id;
					tl.bFoldStart = snaps.FoldInfo.RegionStart;
					if (tl.bFoldStart)
					{
						//this line starts a folding region, is it folded?
						tl.bCollapsed = _view.FoldState.IsCollapsed(snaps.FoldInfo.Id);

						FoldRegion cfold = doc.FoldData.GetRegion(snaps.FoldInfo.Id);
						if (tl.bCollapsed)
						{
							if (cfold != null)
							{
								//skip the part that's folded...
								tl.FoldedLines = cfold.LineCount;
								// Jump past the collapsed body so the next render line is the one
								// after the region.
								line = cfold.EndLine + 1;

								// Copy the spans before recolouring, so the shared LineData array
								// is not changed.
								tl.ColourSpans = new List<ColourSpan>(tl.ColourSpans);
								for (int cs = 0; cs < tl.ColourSpans.Count; cs++)
								{
									ColourSpan cspan = tl.ColourSpans[cs];
									// The first keyword span takes the folded colour and the span
									// after it the tag colour; then stop.
									if (cspan.type == eColourType.Keyword)
									{
										tl.ColourSpans[cs] = new ColourSpan(cspan.span, eColourType.FoldedRegion);

										if (cs < tl.ColourSpans.Count - 1)
										{
											tl.ColourSpans[cs+1] = new ColourSpan(tl.ColourSpans[cs+1].span, eColourType.FoldedRegionTag);
										}
										break;
									}
								}
							}
						}
						else if (cfold != null)
						{
							//add end line for this fold region if it is not collapsed...
							tl.RegionEndLine = cfold.EndLine;
						}



					}//region start
				}//fold info
			}//for lines


			// The widest visible line sets the horizontal scroll range.
			doc.SetLongestVisibleLine(longestLine, maxRenderWidth);

			MaxDisplayWidth = (int)DocView.GetDocument().MaxRenderWidth;
		}

		//------

		private void CalcLineHighlights(Regex _toMatch, TextLine _tl, int _renderLineIndex, SelectionArea _selArea = null)
		{
			var doc = DocView.GetDocument();
			string Text = _tl.Text;

			int startPos = 0;
			if (_selArea != null)
			{
				//if we have a sel area, make sure the line is inside it
				if (_tl.LineNumber < _selArea.Start.Line || _tl.LineNumber > _selArea.End.Line)
				{
					return;
				}

				if (_tl.LineNumber == _selArea.End.Line)
				{
					// Trim the end before the start, because the end column is counted from the
					// real line start.
					Text = Text.Substring(0, Math.Min(Text.Length, _selArea.End.Column));
				}

				if (_tl.LineNumber == _selArea.Start.Line)
				{
					startPos = Math.Min(Text.Length, _selArea.Start.Column);
					Text = Text.Substring(startPos);
				}
			}

			var matches = _toMatch.Matches(Text);
			if (matches.Count > 0)
			{
				foreach (Match match in matches)
				{
					// startPos turns the index in the trimmed text back into a column of the full
					// line.
					int match_index = match.Index + startPos;
					int match_end = match_index + match.Length;

					var currentSelection = DocView.CurrentSelection;

					//don't highlight the current selection if/as it matches...
					if (currentSelection != null && currentSelection.IsValid() && currentSelection.SelectionSpans.Count == 1)
					{
						var ls = currentSelection.SelectionSpans[0];
						// A match starting where the single selection starts is not highlighted,
						// so the selection itself is not drawn twice.
						if (_tl.LineNumber == ls.Line && ls.Start == match_index)
						{
							continue;
						}
					}

					int dsx = doc.CharPosToDisplayX(match_index, _tl.LineNumber, true);
					int dex = doc.CharPosToDisplayX(match_end, _tl.LineNumber, true);

					var lspan = new LineSpan(_renderLineIndex, dsx, dex - dsx);
					HighlightedSections.Spans.Add(lspan);
				}
			}

		}
	}//end - RenderData
}//end - FendaRen
