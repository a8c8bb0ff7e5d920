using System;
using System.Collections.Generic;

namespace SWFReader
{
	//* WARNING : no support for multiple contours - no support for holes
	public class Triangulator
	{
		/// <summary>
		/// Determinant threshold used by Snip: a corner whose cross product falls below this counts
		/// as reflex or degenerate and is never clipped.
		/// </summary>
		public const float 	EPSILON = 0.0000000001f;
				
		public Triangulator()
		{
				}
		
		// Return the area - if the area > +epsilon then the polygon is CCW and if 
		// the area is < epsilon then it is CW
		public float Area( List<Vec2> contour)
		{
			return( AreaX2( contour ) * 0.5f );
		}
		
		// Return 2 * the area				
		public long AreaX2( List<Vec2> contour )
		{
			// Shoelace sum over the closed contour; p trails q by one and starts at the last entry
			// so the wrap edge is included.
			int		n=contour.Count;			
			long	A=0;
						
			for(int p=n-1, q=0; q<n; p=q++)
			{
				A+= (long)contour[p].X * contour[q].Y - (long)contour[q].X * contour[p].Y;
			}

			return A;
		}
		
		// Returns true iff P is inside triangle A, B, C.
		public bool InsideTriangle( float Ax,float Ay,float Bx,float By,float Cx,float Cy,float Px,float Py)
		{
			float   ax, ay, bx, by, cx, cy, apx, apy, bpx, bpy, cpx, cpy;
			float   cCROSSap, bCROSScp, aCROSSbp;

			// Each test is the cross product of a triangle edge with the vector from its start
			// corner to P; all three must be non-negative for a counter-clockwise triangle.
			ax = Cx - Bx;  ay = Cy - By;
			bx = Ax - Cx;  by = Ay - Cy;
			cx = Bx - Ax;  cy = By - Ay;
			apx= Px - Ax;  apy= Py - Ay;
			bpx= Px - Bx;  bpy= Py - By;
			cpx= Px - Cx;  cpy= Py - Cy;

			aCROSSbp = ax*bpy - ay*bpx;
			cCROSSap = cx*apy - cy*apx;
			bCROSScp = bx*cpy - by*cpx;

			// Points exactly on an edge count as inside, so a vertex touching an ear's edge blocks
			// that ear.
			return ((aCROSSbp >= 0f) && (bCROSScp >= 0f) && (cCROSSap >= 0f));
		}

		/// <summary>
		/// Proper crossing test: each segment's endpoints must lie strictly on opposite sides of
		/// the other. Touching, shared endpoints and collinear overlap all return false.
		/// </summary>
		private bool LinesIntersect( Vec2 _start1, Vec2 _end1, Vec2 _start2, Vec2 _end2 )
		{
			long	dx,dy;
		    long	d;
			
			dx = _start2.X - _start1.X;  dy = _start2.Y - _start1.Y;
			long	destx = _end1.X - _start1.X;
			long	desty = _end1.Y - _start1.Y;
			
			long	d0 = dx * desty - dy * destx;
			
			dx = _end2.X - _start1.X;  dy = _end2.Y - _start1.Y;
			d = dx * desty - dy * destx;
			// The signs' product is zero or positive when both ends are on one side or one end lies on the
			// line.
			if( Math.Sign( d0 ) * Math.Sign( d ) >= 0 )
			{
				return false;
			}
	
			dx = _start1.X - _start2.X;  dy = _start1.Y - _start2.Y;
			destx = _end2.X - _start2.X;  desty = _end2.Y - _start2.Y;
			d0 = dx * desty - dy * destx;
			dx = _end1.X - _start2.X;  dy = _end1.Y - _start2.Y;
			d = dx * desty - dy * destx;
			if( Math.Sign( d0 ) * Math.Sign( d ) >= 0 )
			{
				return false;
			}
	
			return true;
		}

		// Returns true iff the triangle AB-BC-CA is an "ear" 
		private bool Snip( List<Vec2> contour, int u, int v, int w, int n, int[] V )
		{
			int   p;
			float Ax, Ay, Bx, By, Cx, Cy, Px, Py;

			Ax = contour[V[u]].X;
			Ay = contour[V[u]].Y;
			Bx = contour[V[v]].X;
			By = contour[V[v]].Y;
			Cx = contour[V[w]].X;
			Cy = contour[V[w]].Y;

			// Cross product of AB and AC; anything not clearly positive means a clockwise or flat
			// corner in the CCW ordering built by the callers.
			if ( EPSILON > (((Bx-Ax)*(Cy-Ay)) - ((By-Ay)*(Cx-Ax))) ) 
			{
				return false;
			}

			for (p=0;p<n;p++)
			{
				// p, u, v and w are positions in V, not contour indices, so the comparison skips
				// the triangle's own slots.
				if( (p == u) || (p == v) || (p == w) ) continue;

				Px = contour[V[p]].X;
				Py = contour[V[p]].Y;

				// points that coincide with a corner of the triangle are not tested
				if( Px == Ax && Py == Ay || Px == Bx && Py == By || Px == Cx && Py == Cy )
				{
					continue;
				}
				
				if (InsideTriangle( Ax,Ay,Bx,By,Cx,Cy,Px,Py )) 
				{					
					return false;
				}
			}

			
			// make sure edges don't intersect with any of our edges
			int	i = n - 1;
			
			for( p = 0; p < n; p++ )
			{
				// create segment for i->j
				Vec2 edge_start1 = contour[ V[ i ] ];
				Vec2 edge_end1 = contour[ V[ p ] ];
				
				// does segment intersect with segment we are working on
				Vec2	s2 = contour[ V[ u ] ];
				Vec2	e2 = contour[ V[ v ] ];
				
				if( LinesIntersect( edge_start1, edge_end1, s2, e2 ) )
				{
					return false;
				}
				
				// does segment intersect with segment we are working on
				s2 = contour[V[v]];
				e2 = contour[V[w]];
				
				if( LinesIntersect( edge_start1, edge_end1, s2, e2 ) )
				{
					return false;
				}
				
				// does segment intersect with segment we are working on
				s2 = contour[V[w]];
				e2 = contour[V[u]];
				
				if( LinesIntersect( edge_start1, edge_end1, s2, e2 ) )
				{
					return false;
				}
				
				i = p;
			}
			
			return true;
		}
		
		// SWF conversion sometimes outputs a zero area segment into the contour (CA -> CB -> CA), which is then causing an unpredictable crash in the triangulation below
		// So we try to remove any zero length segments first, before triangulating
		public int[] PruneZeroAreaSegments( List<Vec2> contour, int[] V, int nv )
		{	
			// Each removal restarts the scan, so nv shrinks by 2 per pass until no matching pair
			// remains or only 2 vertices are left.
			bool 	complete		    = false;
			int[]	outputVerticesBuffer	= new int[ nv ];
			
			for( int i = 0; i < nv; i++ )
			{
				outputVerticesBuffer[ i ] = V[ i ];
			}

			while( !complete )
				{
				complete = true;

				// check the segments
				if( nv > 2)
				{
					// check the segment lengths
					for( int i = 0; i < nv && nv > 2; i++ )
					{
						int		n1_index = i;
						// Compares a vertex with the one two steps ahead; equal positions mean the
						// path goes out and straight back, e.g. A,B,A, a spike with no area.
						int		n2_index = ( i + 2 ) % nv;

						int		n1_contour_index = outputVerticesBuffer[ n1_index ];
						int		n2_contour_index = outputVerticesBuffer[ n2_index ];

						Vec2	n1_pos = contour[ n1_contour_index ];
						Vec2	n2_pos = contour[ n2_contour_index ];

						if( n1_pos.X == n2_pos.X && n1_pos.Y == n2_pos.Y )
						{
							int[]	newOutputVerticesBuffer = new int[ nv - 2 ];
							
							int		writeIndex = 0;
							// The copy starts at the second twin and runs round the ring, dropping
							// the first twin and the spike tip between them. Example: with nv=5
							// [P,A,B,A,Q] and i=1, the result is [A,Q,P].
							int		readIndex = n2_index;
							
							for( int j = 0; j < nv - 2; j++ )
							{
								newOutputVerticesBuffer[ writeIndex ] = outputVerticesBuffer[ readIndex ];
								 
								if( writeIndex > 0 )
								{
									if( newOutputVerticesBuffer[ writeIndex ] == newOutputVerticesBuffer[ writeIndex - 1 ] )
									{
										Console.WriteLine( "hello" );
									}
								}
								
								writeIndex++;
								readIndex = ( readIndex + 1 ) % nv;
							}

							outputVerticesBuffer 	= newOutputVerticesBuffer;
							nv -= 2;
							
							complete	= false;
							break;
						}
					}
				}
			}
								
			return( outputVerticesBuffer );
		}
		
		/// <summary>
		/// Same setup as Process, but returns after the first ear found and adds only that one
		/// triangle to result.
		/// </summary>
		public bool GetAnEar( List<Vec2> contour, List<int> result )
		{
			int		n=contour.Count-1; //we duplicate the first coordinate to close the polygon, therefore a contour of 3 points has 4 entries
			if( n < 3 )
			{
				return false;
			}
				
			int	k;

			// we want a counter-clockwise polygon in V
			int[] V = new int[ n ];

			// Negative or zero area gets reversed order, so V is always counter-clockwise as Snip
			// requires.
			if( 0.0f < Area( contour ) )
			{
				for( k = 0 ; k < n ; k++ )
				{
					V[ k ] = k;
				}
			}
			
			else
			{
				for( k = 0 ; k < n ; k++ )
				{
					V[ k ] = ( n - 1 ) - k;
			}
			}

			int nv = n;
			// Allows two full passes round the ring without finding an ear before giving up.
			int count  = 2 * nv;
			
			int	i = nv-1;
		  
			while( nv > 2 )
			{
				
				// if we loop, it is probably a non-simple polygon
				if( 0 >= (count--) )
				{
					if(nv==3) return true; //sometimes just one triangle remains, special case
					return false;
				}
			
				// three consecutive vertices in current polygon, <u,v,w>
				int u = ( i < nv ) ? i : 0;
				i = u + 1;
				int v = ( i < nv ) ? i : 0;     				       
				i = v + 1;
				int w = ( i < nv ) ? i : 0;
				i = v;

				if( Snip( contour, u, v, w, nv, V ) )
				{
					int a,b,c;

					// true names of the vertices
					a = V[ u ];
					b = V[ v ];
					c = V[ w ];
					
					// output Triangle
					result.Add( a );
					result.Add( b );
					result.Add( c );
					
					return true;
				}
			}
			
			return false;
		}

		public bool Process( List<Vec2> contour, List<int> result, List<TriangulatorSnapshot> snaps, bool _fudgeTriangulation ) 
		{
			int	n=contour.Count-1; //we duplicate the first coordinate to close the polygon, therefore a contour of 3 points has 4 entries
			if( n < 3 )
			{
				return false;
			}
				
			int	k;

			// we want a counter-clockwise polygon in V
			int[] V = new int[ n ];

			if( 0.0f < Area( contour ) )
			{
				for( k = 0 ; k < n ; k++ )
				{
					V[ k ] = k;
				}
			}
			
			else
			{
				for( k = 0 ; k < n ; k++ )
				{
					V[ k ] = ( n - 1 ) - k;
				}
			}

			int nv = n;
			// The first snapshot holds the starting ring with an empty triangle; later ones hold
			// the ring after each clip together with the triangle just cut.
			TriangulatorSnapshot	snapshot = new TriangulatorSnapshot( V, nv, new int[ 3 ] );
			snaps.Add( snapshot );

			int count  = 2 * nv;
			int	earPos = 0;
			//  remove nv-2 Vertices, creating 1 triangle every time
			
			int	i = nv-1;
		  
			while( nv > 2 )
			{
				
				// if we loop, it is probably a non-simple polygon
				if( 0 >= (count--) )
				{
					if(nv==3) return true; //sometimes just one triangle remains, special case
					return false;
				}
			
				// three consecutive vertices in current polygon, <u,v,w>
				int u = ( i < nv ) ? i : 0;
				i = u + 1;
				int v = ( i < nv ) ? i : 0;     				       
				i = v + 1;
				int w = ( i < nv ) ? i : 0;
				i = v;

				if( Snip( contour, u, v, w, nv, V ) )
				{
					int a,b,c,s,t;

					// true names of the vertices
					a=V[u]; b=V[v]; c=V[w];
					
					// output Triangle
					result.Add( a );
					result.Add( b );
					result.Add( c );

					earPos++;
					
					// remove v from remaining polygon
					for( s=v,t=v+1; t<nv; s++,t++ )
					{
						// Shifts later slots down to close the gap left by v; the order of the
						// ring is unchanged.
						V[ s ] = V[ t ];
					}
					nv--;

					if( nv > 1)
						v = (v + (nv - 2) ) % nv;
					
					// Check to see if we didnt create a zero area segment by doing our snip
					// SWF conversion sometimes outputs a zero area segment into the contour (CA -> CB -> CA), which is then causing an unpredictable crash in the triangulation below
					// So we try to remove any zero length segments first, before triangulating
					int[]	pruned_v	= this.PruneZeroAreaSegments( contour, V, nv );
					
					// Pruning only shortens the ring, so a length change means at least one spike
					// was removed.
					if( pruned_v.Length != nv )
					{
						// A zero area segment was removed, so continue on the pruned polygon
						nv		= pruned_v.Length;
						V		= pruned_v;
						
						// After pruning, the ring is rotated, so the search starts again from the
						// first slot.
						v		= 0;
					}

					i = v;

					TriangulatorSnapshot	snapshot2 = new TriangulatorSnapshot( V, nv, new int[ 3 ] { a, b, c } );
					snaps.Add( snapshot2 );
					
					
					// The failure budget is reset after every clip because the ring has changed
					// and earlier failures no longer apply.
					count=2*nv;   // resest error detection counter
				}
			}
			
			return true;
		}
	}
}
