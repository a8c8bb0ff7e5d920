/*
 * Holds one shape's drawing data as a dictionary item and offers deep copy, structural comparison,
 * stream output and bounds calculation over it. The copy constructor and Matches both defer to
 * ShapeData for the detailed work. CalculateBounds walks every style group, sub-shape and point,
 * maps each point through the given matrix, and keeps a running minimum and maximum.
 */
using System.IO;
using System.Windows.Forms;

namespace SWFReader
{
	public class Shape : DictionaryItem
	{
		// the shape data
		public ShapeData shapeData;

		public Shape()
		{
			type = eDictionaryItemType.eShape;
			shapeData = new ShapeData();
		}

		public Shape( Shape _src ) : base( (DictionaryItem)_src )
		{
			// When the source has no shape data, this field is left null rather than given an
			// empty ShapeData.
			if ( _src.shapeData != null ) shapeData = new ShapeData( _src.shapeData );
		}

		public bool Matches( Shape _src )
		{
			if ( _src == null ) return false;
			if ( type != _src.type ) return false;
			// Both sides must agree on whether shape data is null before the contents are
			// compared.
			if ( ( shapeData == null ) != ( _src.shapeData == null ) ) return false;
			if ( shapeData != null && !shapeData.Matches( _src.shapeData )) return false;
			return true;
		}

		public override void Write( Stream _s )
		{
			// The base item's data comes before the shape data in the stream.
			base.Write( _s );
			shapeData.Write( _s );
		}

		public override void CalculateBounds( Matrix33 _mat, out int _minX, out int _maxX, out int _minY, out int _maxY )
		{
			// These start values mean that a shape with no points returns min greater than max,
			// for example minX int.MaxValue and maxX int.MinValue.
			int minX =  int.MaxValue;
			int maxX =  int.MinValue;
			int minY =  int.MaxValue;
			int maxY =  int.MinValue;

			int pmaxX, pmaxY;

			for ( int i = 0; i < shapeData.StyleGroups.Count; i++ )
			{
				StyleGroup sg = shapeData.StyleGroups[i];

				for ( int j = 0; j < sg.SubShapes.Count; j++ )
				{
					SubShape ss = sg.SubShapes[j];

					for ( int k = 0; k < ss.Points.Count; k++ )
					{
						// get min, max 
						_mat.Mult( ss.Points[k], out pmaxX, out pmaxY );

						if ( pmaxX <  minX ) minX =  pmaxX;
						if ( pmaxX >  maxX ) maxX =  pmaxX;
						if ( pmaxY <  minY ) minY =  pmaxY;
						if ( pmaxY >  maxY ) maxY =  pmaxY;
					}

					// Line points are included as well as fill points, so the box covers both.
					for ( int k = 0; k < ss.LinePoints.Count; k++ )
					{
						// get min, max 
						_mat.Mult( ss.LinePoints[k], out pmaxX, out pmaxY );

						if ( pmaxX <  minX ) minX =  pmaxX;
						if ( pmaxX >  maxX ) maxX =  pmaxX;
						if ( pmaxY <  minY ) minY =  pmaxY;
						if ( pmaxY >  maxY ) maxY =  pmaxY;
					}

				}
			}

			_minX = minX;
			_maxX = maxX;
			_minY = minY;
			_maxY = maxY;

		}



	};
}
