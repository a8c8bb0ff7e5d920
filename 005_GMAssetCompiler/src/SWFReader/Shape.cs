/*
 * Shape is a dictionary item that owns one ShapeData. It can be deep-copied, compared with another
 * shape, and written to a stream, with the base item fields first and then the shape data.
 * CalculateBounds pushes every fill point and line point of every subshape through a matrix and
 * keeps the running minimum and maximum of the integer results.
 */
using System;
using System.IO;
using Ionic.Zlib;
using System.Drawing.Drawing2D;

namespace SWFReader
{
	public sealed class Shape : DictionaryItem
	{
		public ShapeData shapeData;

		public Shape()
		{
			ItemType = eDictionaryItemType.eShape;
			shapeData = new ShapeData();
		}

		// copy constructor
		public Shape(Shape _src) : base(_src)
		{
			// shape data
			if (_src.shapeData!=null) shapeData = new ShapeData(_src.shapeData);
		}

		// compares 
		public bool Matches(Shape _src)
		{
			if (_src == null) return false;
			if (ItemType!= _src.ItemType) return false;
			// The shapes differ if only one of them has shape data; two shapes with no shape data
			// still match.
			if ((shapeData == null) != (_src.shapeData == null)) return false;
			if ( (shapeData!=null) && (!shapeData.Matches(_src.shapeData))) return false;
			return true;
		}

		public override void Write(Stream _s)
		{
			base.Write(_s);
			shapeData.Write(_s);
		}

		// get bounds
		public override void CalculateBounds( Matrix33 _mat, out int _minX, out int _maxX, out int _minY, out int _maxY)
		{		
			int minx, maxx, miny, maxy;
			// The minimums start at Int32.MaxValue and the maximums at Int32.MinValue. With no
			// points at all they come back unchanged, so min is greater than max.
			minx = System.Int32.MaxValue;
			maxx = System.Int32.MinValue;
			miny = System.Int32.MaxValue;
			maxy = System.Int32.MinValue;
		
			for (int sg=0; sg<shapeData.StyleGroups.Count; sg++)
			{			
				StyleGroup stygrp = shapeData.StyleGroups[sg];
				
				// iterate through all the points
				for (int s=0; s<stygrp.SubShapes.Count; s++)
				{
					SubShape subshape = stygrp.SubShapes[s];
											
					for (int p=0; p<subshape.Points.Count; p++)
					{					
						int pptx, ppty;
						_mat.Mult( subshape.Points[p], out pptx, out ppty );
						
						if (pptx<minx) minx=pptx;
						if (pptx>maxx) maxx=pptx;
						if (ppty<miny) miny=ppty;
						if (ppty>maxy) maxy=ppty;
					}
					
					// Line points are measured as well as fill points, so stroked outlines count
					// toward the bounds.
					for (int p=0; p<subshape.LinePoints.Count; p++)
					{					
						int pptx, ppty;
						_mat.Mult( subshape.LinePoints[p], out pptx, out ppty );
						if (pptx<minx) minx=pptx;
						if (pptx>maxx) maxx=pptx;
						if (ppty<miny) miny=ppty;
						if (ppty>maxy) maxy=ppty;
					}
				}
			}

			_minX = minx;
			_maxX = maxx;
			_minY = miny;
			_maxY = maxy;
		}



	}
}
