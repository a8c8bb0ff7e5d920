/*
 * Static GDI+ helpers that render dictionary items into a Graphics. DrawFrame walks a sprite's
 * display-list range and looks up each placed id in the dictionary list. It combines the entry's
 * matrix and colour transform with the incoming ones and sends the item to the shape, text field
 * or nested sprite path. Shapes are drawn one style group and sub-shape at a time, and fills are
 * painted as triangles taken from each sub-shape's index list. When the static DrawingSnapshots
 * flag is set, the fill drawing shows triangulation snapshots instead.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace SWFReader
{ 
	public class ShapeDrawer
	{
		/// <summary>
		/// Alpha used for the contour pen in snapshot mode, 0x80 of a possible 0xFF.
		/// </summary>
		const int DRAW_TRI_ALPHA = 0x80;
		/// <summary>
		/// Static and shared by every call: while true, DrawSubShapeWithMatrix draws debug
		/// snapshots and returns before any normal fill drawing.
		/// </summary>
		public static bool DrawingSnapshots = false;

		/// <summary>
		/// Draws one sub-shape with its style colours taken as they are, with no colour transform.
		/// A fill is drawn only when it is a solid fill.
		/// </summary>
		public static void DrawShapeStyleSubShape( ShapeData _sd, StyleGroup _sg, Matrix33 _m, SubShape _ss, Graphics _g )
		{
			int w = _sd.MaxX - _sd.MinX;
			int h = _sd.MaxY - _sd.MinY;
			int minx = _sd.MinX;
			int maxx = w / 2;
			int miny = _sd.MinY;
			int maxy = h / 2;
			int n;


			n = _ss.FillStyle1;
			// A style index outside the list, for example -1, means the sub-shape has no fill, and
			// this step is skipped.
			if ( n >= 0 && n < _sg.FillStyles.Count )
			{
				FillStyleData fillstyledata = _sg.FillStyles[_ss.FillStyle1];
				if ( fillstyledata is SolidFillStyleData )
				{
					SolidFillStyleData sfsd = (fillstyledata as SolidFillStyleData);
					using ( Pen p = new Pen( Color.FromArgb( sfsd.red, sfsd.green, sfsd.blue )))
					using ( SolidBrush br = new SolidBrush( Color.FromArgb( sfsd.alpha, sfsd.red, sfsd.green, sfsd.blue )))
					{
						DrawSubShapeWithMatrix( _sd, _ss, _m, _g, p, br, null, null );
					}
				}
			}


			n = _ss.LineStyle;
			if ( n >= 0 && n < _sg.LineStyles.Count )
			{
				LineStyleData lsd = _sg.LineStyles[n];
				using ( Pen p = new Pen( Color.FromArgb( lsd.red, lsd.green, lsd.blue )))
				using ( SolidBrush b = new SolidBrush( Color.FromArgb( lsd.alpha, lsd.red, lsd.green, lsd.blue )))
				{
					DrawSubShapeWithMatrix( _sd, _ss, _m, _g, null, null, p, b );
				}
			}
		}

		/// <summary>
		/// Fills are painted only when both _p and _b are given. Triangles is a flat index list
		/// with three indices per triangle, each pointing into Points.
		/// </summary>
		public static void DrawSubShapeWithMatrix( ShapeData _sd, SubShape _ss, Matrix33 _m, Graphics _g, Pen _p, SolidBrush _b, Pen _lp, SolidBrush _lb)
		{
			int x1, y1, x2, y2, x3, y3;
			int minx = 0;
			int maxx = 0;
			int miny = 0;
			int maxy = 0;

			if ( DrawingSnapshots )
			{
				// With no snapshots recorded, nothing is drawn at all, not even the normal fill.
				if ( _ss.DebugSnapshots.Count == 0) return;
				SolidBrush b = new SolidBrush ( Color.FromArgb(255, 255, 0, 0));

				// Snapshots 0 through CurrSnapshot inclusive are drawn, so the triangles build up
				// step by step in red.
				for ( int i = 0; i <= _ss.CurrSnapshot; i++ )
				{
					TriangulatorSnapshot snap = _ss.DebugSnapshots[i];

					int t1 = snap.tri[0];
					int t2 = snap.tri[1];
					int t3 = snap.tri[2];

					_m.Mult( _ss.Points[t1],  out x1, out y1 );
					_m.Mult( _ss.Points[t2],  out x2, out y2 );
					_m.Mult( _ss.Points[t3],  out x3, out y3 );


					Point[] points = new Point[3];
					// minx, maxx, miny and maxy are all 0 in this method, so each point is just
					// the transformed coordinate.
					points[0].X = x1 + minx + maxx;
					points[0].Y = y1 + miny + maxy;
					points[1].X = x2 + minx + maxx;
					points[1].Y = y2 + miny + maxy;
					points[2].X = x3 + minx + maxx;
					points[2].Y = y3 + miny + maxy;

					_g.FillPolygon( b, points );

				}

				// draw the current contour
				Pen pp = new Pen( Color.FromArgb( DRAW_TRI_ALPHA, 255, 255, 0 ));
				pp.Width = 5;
				pp.EndCap = LineCap.ArrowAnchor;
				TriangulatorSnapshot snapsht = _ss.DebugSnapshots[_ss.CurrSnapshot];

				// i % Count wraps the last edge back to the first point. With 4 contour points,
				// the edges are 0-1, 1-2, 2-3 and 3-0.
				for ( int i = 1; i <= snapsht.contourpoints.Count; i++ )
				{
					int v1 = snapsht.contourpoints[i - 1];
					int v2 = snapsht.contourpoints[i % snapsht.contourpoints.Count];

					_m.Mult( _ss.Points[v1],  out x1, out y1 );
					_m.Mult( _ss.Points[v2],  out x2, out y2 );

					_g.DrawLine( pp, x1 + minx + maxx, y1 + miny + maxy, x2 + minx + maxx, y2 + miny + maxy );					
				}
				return;
			}

			if ( _p != null && _b != null)
			{
				// Steps by three. For example, Triangles [0,1,2, 2,3,0] gives two triangles that
				// share the edge 0-2.
				for ( int i = 0; i < _ss.Triangles.Count; i += 3 )
				{

					int t1 = _ss.Triangles[ i ];
					int t2 = _ss.Triangles[ i + 1];
					int t3 = _ss.Triangles[ i + 2];

					_m.Mult( _ss.Points[t1],  out x1, out y1 );
					_m.Mult( _ss.Points[t2],  out x2, out y2 );
					_m.Mult( _ss.Points[t3],  out x3, out y3 );


					Point[] points = new Point[3];
					points[0].X = x1 + minx + maxx;
					points[0].Y = y1 + miny + maxy;
					points[1].X = x2 + minx + maxx;
					points[1].Y = y2 + miny + maxy;
					points[2].X = x3 + minx + maxx;
					points[2].Y = y3 + miny + maxy;

					_g.FillPolygon( _b , points);
				}
			}
		}

		/// <summary>
		/// Like DrawShapeStyleSubShape, but every style colour first goes through the colour
		/// transform, and the method covers every sub-shape in the group.
		/// </summary>
		public static void DrawStyleGroupWithMatrix( ShapeData _sd, StyleGroup _sg, Matrix33 _m, ColTransform _coltrans, Graphics _g )
		{

			int n;

			for ( int i = 0; i < _sg.SubShapes.Count; i++ )
			{
				SubShape ss = _sg.SubShapes[i];

				// fill style
				n = ss.FillStyle1;
				if ( n >= 0 && n < _sg.FillStyles.Count )
				{
					FillStyleData fillstyledata = _sg.FillStyles[ss.FillStyle1];
					if ( fillstyledata is SolidFillStyleData )
					{
						SolidFillStyleData sfsd = (fillstyledata as SolidFillStyleData);

						// Multiply, shift right by 8, then add, so a colmul of 256 leaves the
						// value unchanged. For example, red 200 with colmul 128 and coladd 10
						// gives (200*128>>8)+10 = 110.
						int red   = ( sfsd.red   * _coltrans.colmul[0] >> 8 ) + _coltrans.coladd[0];
						int green = ( sfsd.green * _coltrans.colmul[1] >> 8 ) + _coltrans.coladd[1];
						int blue  = ( sfsd.blue  * _coltrans.colmul[2] >> 8 ) + _coltrans.coladd[2];
						int alpha = ( sfsd.alpha * _coltrans.colmul[3] >> 8 ) + _coltrans.coladd[3];

						// Clamped to 0..255 because Color.FromArgb throws for component values
						// outside that range.
						red   = red   < 0 ? 0 : red   > 255 ? 255 : red  ;
						green = green < 0 ? 0 : green > 255 ? 255 : green;
						blue  = blue  < 0 ? 0 : blue  > 255 ? 255 : blue ;
						alpha = alpha < 0 ? 0 : alpha > 255 ? 255 : alpha;

						using ( Pen p = new Pen( Color.FromArgb( red, green, blue )))
						using ( SolidBrush br = new SolidBrush( Color.FromArgb( alpha, red, green, blue )))
						{
							DrawSubShapeWithMatrix( _sd, ss, _m, _g, p, br, null, null );
						}
					}
					else
					{
						// A fill that is not solid has no colour here, so white (255) is used as
						// the base before the transform.
						int red   = ( 255  * _coltrans.colmul[0] >> 8 ) + _coltrans.coladd[0];
						int green = ( 255  * _coltrans.colmul[1] >> 8 ) + _coltrans.coladd[1];
						int blue  = ( 255  * _coltrans.colmul[2] >> 8 ) + _coltrans.coladd[2];
						int alpha = ( 255  * _coltrans.colmul[3] >> 8 ) + _coltrans.coladd[3];

						red   = red   < 0 ? 0 : red   > 255 ? 255 : red  ;
						green = green < 0 ? 0 : green > 255 ? 255 : green;
						blue  = blue  < 0 ? 0 : blue  > 255 ? 255 : blue ;
						alpha = alpha < 0 ? 0 : alpha > 255 ? 255 : alpha;

						using ( Pen p = new Pen( Color.FromArgb( red, green, blue )))
						using ( SolidBrush br = new SolidBrush( Color.FromArgb( alpha, red, green, blue )))
						{
							DrawSubShapeWithMatrix( _sd, ss, _m, _g, p, br, null, null );
						}
					}
				}

				// line style
				n = ss.LineStyle;
				if ( n >= 0 && n < _sg.LineStyles.Count )
				{
					LineStyleData lsd = _sg.LineStyles[n];

					// Line colours go through the same transform and are passed in the line pen
					// and brush slots.
					int red   = ( lsd.red   * _coltrans.colmul[0] >> 8 ) + _coltrans.coladd[0];
					int green = ( lsd.green * _coltrans.colmul[1] >> 8 ) + _coltrans.coladd[1];
					int blue  = ( lsd.blue  * _coltrans.colmul[2] >> 8 ) + _coltrans.coladd[2];
					int alpha = ( lsd.alpha * _coltrans.colmul[3] >> 8 ) + _coltrans.coladd[3];

					red   = red   < 0 ? 0 : red   > 255 ? 255 : red  ;
					green = green < 0 ? 0 : green > 255 ? 255 : green;
					blue  = blue  < 0 ? 0 : blue  > 255 ? 255 : blue ;
					alpha = alpha < 0 ? 0 : alpha > 255 ? 255 : alpha;

					using ( Pen p = new Pen( Color.FromArgb( red, green, blue )))
					using ( SolidBrush b = new SolidBrush( Color.FromArgb( alpha, red, green, blue )))
					{
						DrawSubShapeWithMatrix( _sd, ss, _m, _g, null, null, p, b );
					}
				}
			}
		}

		/// <summary>
		/// Style groups are drawn in list order, so later groups paint over earlier ones.
		/// </summary>
		public static void DrawShapeWithMatrix( ShapeData _sd, Matrix33 _m, ColTransform _coltrans, Graphics _g )
		{
			for ( int i = 0; i < _sd.StyleGroups.Count; i++ )
			{
				DrawStyleGroupWithMatrix( _sd, _sd.StyleGroups[i], _m, _coltrans, _g );
			}

		}




		/// <summary>
		/// Draws display-list entries from Start up to but not including End. Only place entries
		/// with a nonzero id are drawn. Each id is found by a linear search of _dis, and the first
		/// match is used.
		/// </summary>
		public static void DrawFrame( Sprite _s, Frame _f, Graphics _g, Matrix33 _m, ColTransform _colTrans, List<DictionaryItem> _dis )
		{

			for ( int i = _f.Start; i < _f.End; i++ )
			{
				DLEntry dle = _s.displayList.Entries[i];

				if ( dle.Tag == eDLTag.ePlace && dle.Id != 0 )
				{
					DictionaryItem dis = null;
					for ( int j = 0; j < _dis.Count; j++ )
					{
						if ( _dis[j].Id == dle.Id )
						{
							dis = _dis[j];
							break;
						}
					}
					if ( dis != null )
					{
						// Concatenate DisplayList Entry Matrix with the screen matrix
						Matrix33 colmat = null;
						// With no incoming matrix, the entry's own matrix is used alone. The
						// colour transform below follows the same rule.
						if ( _m != null ) colmat = Matrix33.Mult( dle.Matrix, _m );
						else colmat = dle.Matrix;

						// Concatenate DisplayList Entry ColTrans with the Screen ColTrans
						ColTransform cols = null;
						if ( _colTrans != null ) cols = ColTransform.Mult( dle.ColTrans, _colTrans );
						else cols = dle.ColTrans;

						// If it's a shape, draw it
						if ( dis is Shape )
						{
							DrawShapeWithMatrix( ( dis as Shape ).shapeData, colmat, cols, _g );
						}
						// If it's a text field, draw it
						else if ( dis is TextField )
						{
							DrawTextField( dis as TextField, _g, colmat, cols, _dis );
						}
						// If it's a sprite, draw it
						else if ( dis is Sprite )
						{
							// A nested sprite draws only its first frame: the entries before its
							// first show-frame entry, so the range is [0, j). If it has no
							// show-frame entry, nothing is drawn. The combined matrix and colour
							// transform are passed down through the recursion.
							Sprite tmpsprite = dis as Sprite;
							for ( int j = 0; j < tmpsprite.displayList.Entries.Count; j++ )
							{
								if ( tmpsprite.displayList.Entries[j].Tag == eDLTag.eShowFrame )
								{
									Frame tmpframe = new Frame( null, 0, j );
									DrawFrame( tmpsprite, tmpframe, _g, colmat, cols, _dis );
									break;
								}
							}
						}
					}
				}
			}
		}
		/// <summary>
		/// Each style entry finds its Font by fontID and draws that font's glyph shapes at each
		/// glyph entry's transform.
		/// </summary>
		public static void DrawTextField( TextField _tf, Graphics _g, Matrix33 _m, ColTransform _coltrans, List<DictionaryItem> _dis )
		{
			for ( int i = 0; i < _tf.styleEntries.Count; i++ )
			{
				TextStyleEntry e = _tf.styleEntries[i];

				// find font in dictionary
				Font tmpfont = null;

				foreach ( DictionaryItem d in _dis )
				{
					if ( d.Id == e.fontID )
					{
						if ( d is Font )
						{
							tmpfont = d as Font;
							break;
						}
					}
				}

				// A missing font ends the whole method, so later style entries are not drawn
				// either.
				if ( tmpfont == null ) return;

				ColTransform coltrans = new ColTransform();

				if (_coltrans != null) 
				{
					// The text colour becomes the multiplier, scaled by the parent's multiplier.
					// For example, red 255 with a parent colmul of 256 gives 255*256/256 = 255,
					// which then multiplies the glyph's own fill colour.
					coltrans.colmul[0] = (e.red * _coltrans.colmul[0]) / 256;
					coltrans.colmul[1] = (e.green * _coltrans.colmul[1]) / 256;
					coltrans.colmul[2] = (e.blue * _coltrans.colmul[2]) / 256;
					coltrans.colmul[3] = (e.alpha * _coltrans.colmul[3]) / 256;
				
					coltrans.coladd[0] = _coltrans.coladd[0];
					coltrans.coladd[1] = _coltrans.coladd[1];
					coltrans.coladd[2] = _coltrans.coladd[2];
					coltrans.coladd[3] = _coltrans.coladd[3];
				}
				else
				{
					coltrans.colmul[0] = e.red;
					coltrans.colmul[1] = e.green;
					coltrans.colmul[2] = e.blue;
					coltrans.colmul[3] = e.alpha;
				}
				

				// Gives Mult a matrix to combine with when the caller passed none.
				if ( _m == null ) _m = new Matrix33();
				for ( int j = 0; j < e.glyphEntries.Count; j++)
				{
					// glyphIndex selects the glyph's shape from the font's glyph list. The glyph's
					// own transform is combined with the field's matrix.
					Matrix33 mat = Matrix33.Mult( e.glyphEntries[j].transMat, _m );
					DrawShapeWithMatrix( tmpfont.glyphs[ e.glyphEntries[j].glyphIndex ], mat, coltrans, _g );
				}		
			}
		}

	}
}
