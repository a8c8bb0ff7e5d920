/*
 * Renders SWF shape data into a System.Drawing Graphics by filling triangles that are already
 * stored on each subshape. DrawFrame walks a frame's display-list entries and looks up each added
 * item by Id in the dictionary list. It composes the entry's matrix and colour transform with the
 * ones passed in, then dispatches on the item type. Shapes go down through DrawShapeWithMatrix,
 * then DrawStyleGroupWithMatrix, then DrawSubShapeWithMatrix. Text fields draw their font glyph
 * shapes the same way, and sprites recurse into their first frame. The static DrawingSnapshots
 * flag switches every subshape draw to a debug view of triangulator snapshots.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace SWFReader
{
	public sealed class ShapeDrawer
	{
		/// <summary>
		/// This is shared by all callers: while it is true, DrawSubShapeWithMatrix ignores the
		/// brushes passed in and draws snapshot triangles and contours instead.
		/// </summary>
		public static bool		DrawingSnapshots = false; // change this to draw all the snapshots
		
		/// <summary>
		/// Alpha of the yellow contour pen that is used only in snapshot mode.
		/// </summary>
		const int DRAW_TRI_ALPHA = 128;

		// draw shape style subshape
		public static void DrawShapeStyleSubShape(ShapeData _sd, StyleGroup _sg, Matrix33 _m, SubShape _ss, Graphics _g)
		{
			// Draws one subshape using its group's fill style and then its line style, with no
			// colour transform applied.
			int width = _sd.MaxX - _sd.MinX;
			int height = _sd.MaxY - _sd.MinY;
			int stx = _sd.MinX;
			int sty = _sd.MinY;
		
			// A negative or out-of-range fill index means no fill, and only solid fills are drawn
			// here.
			int fs1 = _ss.FillStyle1;
			if ((fs1 >= 0) && (fs1 < _sg.FillStyles.Count))
			{
				FillStyleData fsd = _sg.FillStyles[fs1];
				if (fsd is SolidFillStyleData)
				{
					SolidFillStyleData sfsd = fsd as SolidFillStyleData;
					using (Pen p = new Pen(Color.FromArgb(sfsd.red, sfsd.green, sfsd.blue)))
					{
						using (SolidBrush b = new SolidBrush(Color.FromArgb(sfsd.alpha, sfsd.red, sfsd.green, sfsd.blue)))
						{
							DrawSubShapeWithMatrix(_sd, _ss, _m, _g, p, b, null, null);
						}
					}
				}
			}
		
			// This call passes the pen and brush in the line slots. In normal mode
			// DrawSubShapeWithMatrix fills only when the first pen and brush are non-null, so this
			// call only has a visible effect in snapshot mode.
			int ls = _ss.LineStyle;
			if ((ls>=0) && (ls < _sg.LineStyles.Count))
			{
				LineStyleData sfsd = _sg.LineStyles[ls];
				using (Pen p = new Pen(Color.FromArgb(sfsd.red, sfsd.green, sfsd.blue)))
				{
					using (SolidBrush b = new SolidBrush(Color.FromArgb(sfsd.alpha, sfsd.red, sfsd.green, sfsd.blue)))
					{
						DrawSubShapeWithMatrix(_sd, _ss, _m, _g, null, null, p, b);
					}
				}
			}
		}

		/// <summary>
		/// Triangles is a flat list of index triples into Points. Each triple is transformed by _m
		/// into integer coordinates and filled with _b. _p is only checked for null, and _lp and
		/// _lb are not read in this body.
		/// </summary>
		public static void DrawSubShapeWithMatrix(ShapeData _sd, SubShape _ss, Matrix33 _m, Graphics _g, Pen _p, SolidBrush _b, Pen _lp, SolidBrush _lb)
		{
			// make the shape go back to the top left corner
			int stx = 0;
			// stx and sty are zero offsets that are added to every coordinate drawn.
			int sty = 0;

			if (DrawingSnapshots)
			{
				// With no snapshots recorded, snapshot mode draws nothing at all for this
				// subshape.
				if (_ss.DebugSnapshots.Count==0) return;
			
				// draw triangles
			
				using (SolidBrush b = new SolidBrush(Color.FromArgb(255,255,0,0)))
				{
					// Snapshots 0 through CurrSnapshot are drawn in opaque red, which needs
					// CurrSnapshot to be less than DebugSnapshots.Count.
					for (int t=0; t<=_ss.CurrSnapshot; t++)
					{
						TriangulatorSnapshot snapshot = _ss.DebugSnapshots[t];
						
						// Only the first triangle of each snapshot is drawn.
						int idx1 = snapshot.Triangles[0];
						int idx2 = snapshot.Triangles[1];
						int idx3 = snapshot.Triangles[2];
						
						int x1,y1;
						int x2,y2;
						int x3,y3;
						_m.Mult( _ss.Points[idx1], out x1, out y1);
						_m.Mult( _ss.Points[idx2], out x2, out y2);
						_m.Mult( _ss.Points[idx3], out x3, out y3);

						
						Point[] polypoints = new Point[3];
						polypoints[0].X = x1+stx;
						polypoints[0].Y = y1+sty;
						polypoints[1].X = x2+stx;
						polypoints[1].Y = y2+sty;
						polypoints[2].X = x3+stx;
						polypoints[2].Y = y3+sty;
						_g.FillPolygon( b, polypoints );
					}
				}
				
				// draw the current contour
				using (Pen p = new Pen(Color.FromArgb(DRAW_TRI_ALPHA, 255, 255, 0)))
				{
					p.Width = 5;
					p.EndCap = LineCap.ArrowAnchor;
					TriangulatorSnapshot snapshot = _ss.DebugSnapshots[_ss.CurrSnapshot];
					// c runs from 1 to Count so that c % Count wraps the last point back to the
					// first and closes the contour. For 3 points it draws 0→1, 1→2 and 2→0.
					for (int c=1; c<=snapshot.contourpoints.Count; c++)
					{
						int c1 = snapshot.contourpoints[c-1];
						int c2 = snapshot.contourpoints[c%snapshot.contourpoints.Count];
						
						int x1,y1;
						int x2,y2;
						_m.Mult( _ss.Points[c1], out x1, out y1);
						_m.Mult( _ss.Points[c2], out x2, out y2);
						
						_g.DrawLine( p, x1 + stx, y1 + sty, x2 + stx, y2 + sty );
					}
				}
				
			}
			else
			{
				if ((_p!=null) && (_b!=null))
				{
					// Stepping by 3 reads one triangle per pass, so Triangles.Count must be a
					// multiple of 3 or the index goes out of range.
					for (int t=0; t<_ss.Triangles.Count; t+=3)
					{
						int idx1 = _ss.Triangles[t+0];
						int idx2 = _ss.Triangles[t+1];
						int idx3 = _ss.Triangles[t+2];
						
						int x1,y1;
						int x2,y2;
						int x3,y3;
						_m.Mult( _ss.Points[idx1], out x1, out y1);
						_m.Mult( _ss.Points[idx2], out x2, out y2);
						_m.Mult( _ss.Points[idx3], out x3, out y3);

						
						Point[] polypoints = new Point[3];
						polypoints[0].X = x1+stx;
						polypoints[0].Y = y1+sty;
						polypoints[1].X = x2+stx;
						polypoints[1].Y = y2+sty;
						polypoints[2].X = x3+stx;
						polypoints[2].Y = y3+sty;
						_g.FillPolygon( _b, polypoints );
					}
				}
			}
		}

		// draw style group with transformation
		public static void DrawStyleGroupWithMatrix(ShapeData _sd, StyleGroup _sg, Matrix33 _m, ColTransform _coltrans, Graphics _g)
		{
			// Each subshape gets its fill pass and then its line pass before the next subshape, so
			// later subshapes paint over earlier ones.
			int sb=0;
			while (true)
			{
				if (sb>=_sg.SubShapes.Count) break;
				SubShape subShape = _sg.SubShapes[sb];
			
				int fs1 = subShape.FillStyle1;
				if ((fs1 >= 0) && (fs1 < _sg.FillStyles.Count))
				{
					FillStyleData fsd = _sg.FillStyles[fs1];
					if (fsd is SolidFillStyleData)
					{
						SolidFillStyleData sfsd = fsd as SolidFillStyleData;
						
						int r,g,b,a;
						// Each channel is multiplied by the transform's multiplier, shifted right
						// by 8, has the add term added, and is then clamped to 0–255. For example,
						// red 200 with multiplier 128 and add 10 gives (25600>>8)+10 = 110, and a
						// multiplier of 256 leaves the channel unchanged.
						r = ((sfsd.red*  _coltrans.colmul[0])>>8) + _coltrans.coladd[0];
						g = ((sfsd.green*_coltrans.colmul[1])>>8) + _coltrans.coladd[1];
						b = ((sfsd.blue* _coltrans.colmul[2])>>8) + _coltrans.coladd[2];
						a = ((sfsd.alpha*_coltrans.colmul[3])>>8) + _coltrans.coladd[3];
						r = (r<0 ? 0 : (r>255 ? 255 : r));
						g = (g<0 ? 0 : (g>255 ? 255 : g));
						b = (b<0 ? 0 : (b>255 ? 255 : b));
						a = (a<0 ? 0 : (a>255 ? 255 : a));
					
						using (Pen p = new Pen(Color.FromArgb(r,g,b)))
						{
							using (SolidBrush sb2 = new SolidBrush(Color.FromArgb(a,r,g,b )) )
							{
								DrawSubShapeWithMatrix(_sd, subShape, _m, _g, p, sb2, null, null);
							}
						}
					}
					else
					{
						// A fill that is not solid is drawn as white (255 in every channel) put
						// through the same transform, so its colour comes entirely from the colour
						// transform.
						int r,g,b,a;
						r = ((255*  _coltrans.colmul[0])>>8) + _coltrans.coladd[0];
						g = ((255*_coltrans.colmul[1])>>8) + _coltrans.coladd[1];
						b = ((255* _coltrans.colmul[2])>>8) + _coltrans.coladd[2];
						a = ((255*_coltrans.colmul[3])>>8) + _coltrans.coladd[3];
						r = (r<0 ? 0 : (r>255 ? 255 : r));
						g = (g<0 ? 0 : (g>255 ? 255 : g));
						b = (b<0 ? 0 : (b>255 ? 255 : b));
						a = (a<0 ? 0 : (a>255 ? 255 : a));
					
						using (Pen p = new Pen(Color.FromArgb(r,g,b)))
						{
							using (SolidBrush sb2 = new SolidBrush(Color.FromArgb(a,r,g,b )) )
							{
								DrawSubShapeWithMatrix(_sd, subShape, _m, _g, p, sb2, null, null);
							}
						}
					}
				}
			
				// Line styles use the same colour arithmetic, but the pen and brush go into the
				// line slots of DrawSubShapeWithMatrix.
				int ls = subShape.LineStyle;
				if (ls >= 0)
				if (ls < _sg.LineStyles.Count)
				{
					LineStyleData lsd = _sg.LineStyles[ls];	
				
					int r,g,b,a;
					r = ((lsd.red*  _coltrans.colmul[0])>>8) + _coltrans.coladd[0];
					g = ((lsd.green*_coltrans.colmul[1])>>8) + _coltrans.coladd[1];
					b = ((lsd.blue* _coltrans.colmul[2])>>8) + _coltrans.coladd[2];
					a = ((lsd.alpha*_coltrans.colmul[3])>>8) + _coltrans.coladd[3];
					r = (r<0 ? 0 : (r>255 ? 255 : r));
					g = (g<0 ? 0 : (g>255 ? 255 : g));
					b = (b<0 ? 0 : (b>255 ? 255 : b));
					a = (a<0 ? 0 : (a>255 ? 255 : a));
				
					using (Pen p = new Pen(Color.FromArgb(r,g,b)))
					{
						using (SolidBrush sb2 = new SolidBrush(Color.FromArgb(a,r,g,b )) )
						{
							DrawSubShapeWithMatrix(_sd, subShape, _m, _g, null, null, p, sb2);
						}
					}
				}

				sb++;
			}
		}


		// draw shape with transformation
		public static void DrawShapeWithMatrix(ShapeData _sd, Matrix33 _m, ColTransform _coltrans, Graphics _g)
		{	
			// Style groups are drawn in list order, so later groups cover earlier ones.
			for (int sg=0; sg<_sd.StyleGroups.Count; sg++)
				DrawStyleGroupWithMatrix(_sd, _sd.StyleGroups[sg], _m, _coltrans, _g);
		}
		
		// drawing a frame
		public static void DrawFrame(Sprite _s, Frame _f, Graphics _g, Matrix33 _m, ColTransform _colTrans, List<DictionaryItem> _dis)
		{
			// loop through entries in the frame
			for (int d=_f.Start;d<_f.End; d++)
			{		
				// Entries from Start up to but not including End are drawn. Only eAdd entries with
				// a nonzero Id are drawn, and every other tag is skipped.
				DLEntry dle = _s.displayList.Entries[d];

				eDLTag tag = dle.Tag;			
				if (tag == eDLTag.eAdd && dle.Id != 0)
				{
 					DictionaryItem di = null; // parent object to draw
 					// This is a linear search; the first dictionary item with a matching Id is
 					// used, and an unknown Id draws nothing.
 					for (int s=0;s<_dis.Count;s++) if (_dis[s].Id == dle.Id) { di = _dis[s]; break; }

					if (di!=null)
					{
						Matrix33 mat = null;
						// The entry's own matrix is combined with the parent's. At the top level a
						// null _m means the entry matrix is used alone, and the colour transform
						// below follows the same rule.
						if (_m!=null) mat = Matrix33.Mult(dle.Matrix, _m);	// apply your passed in matrix
						else mat = dle.Matrix;
						
						ColTransform coltrans = null;
						if (_colTrans!=null) coltrans = ColTransform.Mult(dle.ColTrans, _colTrans); // apply your passed in color transform
						else coltrans = dle.ColTrans;									
					
						if (di is Shape) // Shape Drawing					
						{
							DrawShapeWithMatrix( (di as Shape).shapeData, mat, coltrans, _g  );
						}
						else if (di is TextField)	// TextField drawing
						{
							DrawTextField(di as TextField, _g, mat, coltrans, _dis );
						}
						else if (di is Sprite) // sub-frame drawing
						{											
							Sprite spri = di as Sprite;
							
							int fr = 0;
							// Finds the first eShowFrame. The Frame(null,0,fr) built below then
							// covers every entry before it, and a sprite with no eShowFrame is
							// skipped.
							for (fr=0;fr<spri.displayList.Entries.Count; fr++) // find the first frame
							{
								if (spri.displayList.Entries[fr].Tag == eDLTag.eShowFrame)
									break;
							}	
							
							if (fr < spri.displayList.Entries.Count)
							{
								Frame sf = new Frame(null,0,fr);
								// The recursion passes the composed matrix and colour transform
								// down, so nested sprites pick up every ancestor's transform, and
								// it reuses the same dictionary list.
								DrawFrame(spri, sf, _g, mat, coltrans, _dis);
							}
						}
					}
				}
			}
		}
		
		// TextField drawing
		public static void DrawTextField(TextField _tf, Graphics _g, Matrix33 _m, ColTransform _coltrans, List<DictionaryItem> _dis)
		{
			// For each style entry, the first Font whose Id equals fontID is used; an entry whose
			// font is missing draws nothing. Each glyph is then drawn as a shape from font.glyphs
			// at glyphIndex, using the glyph's transMat combined with the incoming matrix, or with
			// a new Matrix33 when none is given.
			for (int st=0; st<_tf.styleEntries.Count; st++)
			{
				TextStyleEntry textStyle = _tf.styleEntries[st];
				
				Font font = null;				
				foreach( DictionaryItem di in _dis )
				{
					if ((di.Id ==textStyle.fontID) && (di is Font))
					{
						// found the font
						font = di as Font;
						break;
					}
				}
				
				// if we have a font then draw it
				if (font != null)
				{
					// comes from the stupid text parent tags
					ColTransform coltrans = new ColTransform();
					// The text colour is folded into the multipliers, and the parent's add terms
					// are copied over. For example, red 255 with a parent multiplier of 256 gives
					// 255*256/256 = 255.
					if (_coltrans!=null) // copy coltrans over and multiply it in
					{
						coltrans.colmul[0] = (textStyle.red*_coltrans.colmul[0])/256;
						coltrans.colmul[1] = (textStyle.green*_coltrans.colmul[1])/256;
						coltrans.colmul[2] = (textStyle.blue*_coltrans.colmul[2])/256;
						coltrans.colmul[3] = (textStyle.alpha*_coltrans.colmul[3])/256;
						coltrans.coladd[0] = _coltrans.coladd[0];
						coltrans.coladd[1] = _coltrans.coladd[1];
						coltrans.coladd[2] = _coltrans.coladd[2];
						coltrans.coladd[3] = _coltrans.coladd[3];
					}
					else // copy text color over
					{
						// With no parent transform, the text colour becomes the multipliers
						// directly, and the add terms are left as the new ColTransform sets them.
						coltrans.colmul[0] = textStyle.red;
						coltrans.colmul[1] = textStyle.green;
						coltrans.colmul[2] = textStyle.blue;
						coltrans.colmul[3] = textStyle.alpha;
					}
					
					// combine our transformation matrix with the passed in one
					if (_m == null) _m = new Matrix33();
					
					// loop through all the glyphs in this formatting entry
					for (int g=0; g<textStyle.glyphEntries.Count; g++)
					{
						// transWithMat = glyphEntries[g].transMat with _m
						Matrix33 transWithMat = Matrix33.Mult( textStyle.glyphEntries[g].transMat, _m );
						
						// draw font shape using shape drawer
						ShapeDrawer.DrawShapeWithMatrix( font.glyphs[ textStyle.glyphEntries[g].glyphIndex ], transWithMat, coltrans, _g );
					}
					
				}
			}
		}
	}
}
